/*
 * Studio log severities; Info is an alias of Information (1), so Warning is 2 and Error is 3.
 */
namespace TalvoVia;

public enum StudioLogLevel
{
    Trace,
    Information,
    Info = Information,
    Warning,
    Error
}
