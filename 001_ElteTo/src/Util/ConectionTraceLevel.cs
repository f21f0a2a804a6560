/*
 * Trace levels in order from Off (0) through Verbose (4).
 */
namespace ElteTo.Util
{
    public enum ConectionTraceLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Verbose
    }
}
