// The project's own thin binding over CSFML 2.5: loads Debian's versioned CSFML libraries and looks up exports by name.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SFML;

internal static class Native
{
    internal const string SystemLib = "csfml-system", WindowLib = "csfml-window", GraphicsLib = "csfml-graphics", AudioLib = "csfml-audio";

    private static readonly Dictionary<string, IntPtr> handles = new();
    private static readonly ConcurrentDictionary<(string Prefix, string Name), IntPtr> exports = new();

    // Debian ships only lib<name>.so.2.5 in the runtime packages (the bare .so comes with -dev), on every architecture.
    [ModuleInitializer]
    internal static void Register() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!name.StartsWith("csfml-", StringComparison.Ordinal)) return IntPtr.Zero;
        lock (handles)
        {
            if (handles.TryGetValue(name, out var known)) return known;
            foreach (var file in new[] { $"lib{name}.so.2.5", $"lib{name}.so", name })
                if (NativeLibrary.TryLoad(file, assembly, searchPath, out var handle)) return handles[name] = handle;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Address of the CSFML function <paramref name="prefix"/> + <paramref name="name"/>, for the calls that differ
    /// only by the object type in their name (sfRenderWindow_clear / sfRenderTexture_clear, ...). Looked up once.
    /// </summary>
    internal static IntPtr Export(string library, string prefix, string name) =>
        exports.TryGetValue((prefix, name), out var address) ? address : exports[(prefix, name)] = Lookup(library, prefix + name);

    private static IntPtr Lookup(string library, string symbol)
    {
        var handle = Resolve(library, typeof(Native).Assembly, null);
        if (handle == IntPtr.Zero) throw new DllNotFoundException($"lib{library}.so.2.5 could not be loaded.");
        return NativeLibrary.GetExport(handle, symbol);
    }

    /// <summary>Zero-terminated UTF-32 code points, as CSFML's sfUint32* strings take them.</summary>
    internal static uint[] Utf32(string text)
    {
        var bytes = Encoding.UTF32.GetBytes(text + "\0");
        var codes = new uint[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, codes, 0, bytes.Length);
        return codes;
    }

    internal static IntPtr Check(IntPtr pointer, string what) =>
        pointer != IntPtr.Zero ? pointer : throw new InvalidOperationException($"CSFML could not create {what}.");
}
