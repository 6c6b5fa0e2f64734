using System.Security.Cryptography;
using System.Text;

namespace DorsaDex.RanLauncher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        string root = AppContext.BaseDirectory;
        // Client folders may be moved or renamed, so identity is the physical path, not its name.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Substring(0, 24);
        // A Local\ name limits the one-instance rule to the current session.
        using var mutex = new Mutex(true, @"Local\DorsaDexRanLauncher-" + key, out bool owner);
        if (!owner) { MessageBox.Show("Launcher ของ Client นี้เปิดอยู่แล้ว", "RAN DorsaDex"); return; }
        Application.Run(new LauncherForm(root));
    }
}
