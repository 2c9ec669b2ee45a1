/*
 * Gives the whole process an explicit AppUserModelID through shell32, which Windows uses to group
 * the process's taskbar windows and notifications. It logs success or failure and never throws to
 * the caller.
 */
namespace NorbeVio.Tray;

using System.Runtime.InteropServices;

internal static class WindowsShellIdentity
{
    public const string AppUserModelId = "Cyrafen.VPN.Tray";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void Apply(TrayLogger logger)
    {
        try
        {
            var result = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            // The call returns an HRESULT, and negative values mean failure. The X8 format prints
            // the full 32-bit pattern, so -1 appears as 0xFFFFFFFF.
            if (result < 0)
            {
                logger.Error($"Unable to set Windows AppUserModelID. HRESULT=0x{result:X8}.");
                return;
            }

            logger.Info("Windows AppUserModelID set to Cyrafen.VPN.Tray.");
        }
        catch (Exception error)
        {
            logger.Error("Unable to set Windows AppUserModelID.", error);
        }
    }
}
