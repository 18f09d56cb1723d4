using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace TalvoVia;

/// <summary>
/// When the default load context cannot resolve TalvoVia.Protocol, loads it from this
/// assembly's own directory so the host and game resolve against one shared instance instead of
/// failing.
/// </summary>
internal static class ProtocolCompatibilityLoader
{
    private const string ProtocolAssemblyName = "TalvoVia.Protocol";

    /// <summary>
    /// Runs when this module first loads, so the handler is attached before any code touches a
    /// Protocol type.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        AssemblyLoadContext.Default.Resolving += ResolveProtocol;
    }

    private static Assembly? ResolveProtocol(AssemblyLoadContext context, AssemblyName name)
    {
        // The Resolving event fires for every failed load; other assemblies must return null so
        // other handlers and normal failure still apply.
        if (!string.Equals(name.Name, ProtocolAssemblyName, StringComparison.Ordinal))
        {
            return null;
        }

        // Location can be empty for assemblies loaded from bytes or single-file bundles, so there
        // is no directory to probe.
        string? directory = Path.GetDirectoryName(typeof(ProtocolCompatibilityLoader).Assembly.Location);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        string candidate = Path.Combine(directory, ProtocolAssemblyName + ".dll");

        // A missing file returns null and leaves the load failing as it would have without this
        // handler.
        return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
    }
}
