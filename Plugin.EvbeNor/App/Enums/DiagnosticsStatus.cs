/*
 * Two-valued outcome of a diagnostics check, either success or error.
 */
namespace Plugin.EvbeNor.App.Enums
{
    public enum DiagnosticsStatus
    {
        Success,
        Error
    }
}
