/*
 * Fixed names for kernel objects; the Local\ prefix places each name in the current Windows
 * session's namespace, not the global one.
 */
namespace NorbeVio.Tray;

internal static class SingleInstanceNames
{
    public const string MutexName = @"Local\NorbeVioTray";
    public const string ShowWindowEventName = @"Local\NorbeVioTrayShowWindow";
    public const string UpdateShutdownEventName = @"Local\NorbeVioTrayUpdateShutdown";
    public const string UninstallShutdownEventName = @"Local\NorbeVioTrayUninstallShutdown";
}
