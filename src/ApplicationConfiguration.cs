namespace DorsaDex.RanLauncher;

/// <summary>
/// net48 has no generated ApplicationConfiguration, so this is the plain set-up it would give.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
