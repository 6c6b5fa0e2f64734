/*
 * Each test builds a fresh ClientFolder, drives the launcher through its buttons or as its own
 * process, and then checks labels, button states and the client's files. Form tests run inside
 * OnUi so every form shares the one UI thread, and Open returns only after the startup check ends.
 */
using System.Diagnostics;
using static DorsaDex.RanLauncher.Tests.ClientFolder;

namespace DorsaDex.RanLauncher.Tests;

/// <summary>One test a job of shared/jobs.md, through the launcher as a player uses it.</summary>
public class JobTests
{
    [Fact]
    public void Start_OpensTheLauncherOnItsOwnFolderAndChecksAtOnce() {
        using var client = new ClientFolder();
        client.Serve();
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Append(Path.Combine(AppContext.BaseDirectory, "DorsaDex RAN Launcher.exe"))) File.Copy(file, Path.Combine(client.Root, Path.GetFileName(file)));
        // Started from another folder: the launcher takes the folder it lies in as the client.
        using var launcher = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(client.Root, "DorsaDex RAN Launcher.exe")}\"") { WorkingDirectory = client.Release, UseShellExecute = false })!;
        // The hash cache appearing in Root shows the startup check ran on the client folder, not
        // the working directory. The launcher is killed either way so it does not outlive the
        // test.
        try { Wait(() => File.Exists(Path.Combine(client.Root, PatchEngine.HashCacheFile))); }
        finally { launcher.Kill(); launcher.WaitForExit(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Check_ShowsWhatNeedsUpdatingFromTheServerOrFromTheLocalManifest(bool online) {
        using var client = new ClientFolder();
        if (online) client.Serve();
        OnUi(() => {
            using var form = client.Open();
            // Both modes count 2 because param.ini differs and data/glogic/glogic.rcc is missing,
            // while option.ini is not counted. Offline, the version comes from the R1 local
            // manifest.
            Assert.Equal("มี 2 ไฟล์ที่ต้องอัปเดตหรือซ่อม", Label(form, "state"));
            Assert.Equal(online ? "CLIENT R2  •  ONLINE" : "CLIENT R1  •  OFFLINE", Label(form, "version"));
            Assert.Equal(online, Field<Button>(form, "update").Enabled);
            Assert.Equal(!online, Field<Button>(form, "retry").Visible);
        });
    }

    [Theory]
    [InlineData("ซ่อมไฟล์")]
    [InlineData("ลองใหม่")]
    [InlineData("ดาวน์โหลดอัปเดต  ↓")]
    public void RepairAndUpdate_DownloadWhatChangedAndEndReady(string button) {
        using var client = new ClientFolder();
        // Retry shows after an offline check; the server is back when it is clicked.
        bool retry = button == "ลองใหม่";
        if (!retry) client.Serve();
        OnUi(() => {
            using var form = client.Open();
            if (retry) client.Serve();
            Click(form, button);
            Assert.Equal("READY • อัปเดตครบ พร้อมเล่น", Label(form, "state"));
            Assert.Equal("revision=2", client.Read("param.ini"));
            Assert.Equal("glogic revision 2", client.Read("data/glogic/glogic.rcc"));
            // option.ini keeps the client's 1920x1080 although the release holds 1280x720.
            Assert.Equal("resolution=1920x1080", client.Read("option.ini"));
            using var engine = new PatchEngine(client.Root);
            Assert.Equal("R2", engine.LoadLocal().Version);
            Assert.Empty(client.TempFiles());
            Assert.True(Field<Button>(form, "play").Enabled);
        });
    }

    [Fact]
    public void Play_StartsTheGameInTheClientFolderAndCloses() {
        using var client = new ClientFolder();
        client.Serve();
        // The client matches the release before the check, so the launcher opens ready to play.
        client.Update();
        OnUi(() => {
            // No using here, because clicking play disposes the form, as IsDisposed then confirms.
            var form = client.Open();
            Assert.Equal("READY • ไฟล์เกมพร้อมเล่น", Label(form, "state"));
            Click(form, "เริ่มเล่นเลย  ›");
            Assert.True(form.IsDisposed);
            string log = Path.Combine(client.Root, "minia.log");
            // Waiting for both lines keeps the comparison from reading a log that is only partly
            // written.
            Wait(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            Assert.Equal(new[] { Path.GetFullPath(client.Root), "app_run" }, File.ReadAllLines(log));
        });
    }
}
