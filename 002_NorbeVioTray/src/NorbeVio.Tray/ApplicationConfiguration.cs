namespace NorbeVio.Tray;

/// <summary>The Windows Forms start-up settings that newer SDKs generate; .NET Framework has no generator.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
