using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using DorsaDex.RanLauncher.Stubs;

// The launcher and the tests share one game process name, one environment and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaDex.RanLauncher.Tests;

/// <summary>
/// A release folder and a client folder in a temp directory, laid out as stubs/start.sh lays them
/// out: the client has an older param.ini, lacks data/glogic/glogic.rcc, keeps its own option.ini
/// and holds a launcher.manifest.json of version R1. Serve starts the stand-in patch server on the
/// release as version R2; until then nothing listens at DORSADEX_PATCH_BASE.
/// </summary>
sealed class ClientFolder : IDisposable
{
    public readonly string Release, Root;
    readonly string top = Path.Combine(Path.GetTempPath(), "ran-" + Guid.NewGuid().ToString("N")), prefix;
    PatchServer? server;
    public ClientFolder() {
        Release = Path.Combine(top, "release");
        Root = Path.Combine(top, "client");
        Directory.CreateDirectory(Path.Combine(Release, "data", "glogic"));
        Directory.CreateDirectory(Root);
        File.Copy(Game.Value, Path.Combine(Release, "MiniA.exe"));
        File.Copy(Game.Value, Path.Combine(Root, "MiniA.exe"));
        File.WriteAllText(Path.Combine(Release, "param.ini"), "revision=2");
        File.WriteAllText(Path.Combine(Release, "data", "glogic", "glogic.rcc"), "glogic revision 2");
        File.WriteAllText(Path.Combine(Release, "option.ini"), "resolution=1280x720");
        File.WriteAllText(Path.Combine(Root, "param.ini"), "revision=1");
        File.WriteAllText(Path.Combine(Root, "option.ini"), "resolution=1920x1080");
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/patch/";
        free.Stop();
        Environment.SetEnvironmentVariable("DORSADEX_PATCH_BASE", prefix);
        using (var r1 = new PatchServer(prefix, Release, "R1")) File.WriteAllBytes(Path.Combine(Root, PatchEngine.LocalManifest), r1.Manifest());
    }
    public void Serve() => server = new PatchServer(prefix, Release, "R2");
    public string Read(string path) => File.ReadAllText(Path.Combine(Root, path));
    /// <summary>Brings the client's game files to the release's, as a repair would.</summary>
    public void Update() {
        Directory.CreateDirectory(Path.Combine(Root, "data", "glogic"));
        foreach (string path in new[] { "param.ini", "data/glogic/glogic.rcc" }) File.Copy(Path.Combine(Release, path), Path.Combine(Root, path), true);
    }
    public string[] TempFiles() => Directory.GetFiles(Root, "*.tmp", SearchOption.AllDirectories);
    // Only the handle is released here; Dispose ends the game.
    public void StartGame() {
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(Root, "MiniA.exe")) { WorkingDirectory = Root, UseShellExecute = false });
    }
    public void Dispose() {
        server?.Dispose();
        foreach (var game in Process.GetProcessesByName("MiniA")) using (game) { game.Kill(); game.WaitForExit(); }
        Directory.Delete(top, true);
    }
    // The stand-in game from stubs/minia.c, built once with the machine's cc.
    static readonly Lazy<string> Game = new(() => {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "minia.c"))) repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar))!;
        string exe = Path.Combine(Path.GetTempPath(), "ran-game-" + Guid.NewGuid().ToString("N"));
        using var cc = Process.Start("cc", $"-o \"{exe}\" \"{Path.Combine(repo, "stubs", "minia.c")}\"")!;
        cc.WaitForExit();
        return exe;
    });

    // Mono's Windows Forms sends what the form posts, its awaits and progress among them, to the
    // thread that first used it, so every form of the tests lives on this one thread.
    static readonly BlockingCollection<Action> work = new();
    static readonly Lazy<Thread> ui = new(() => {
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    });
    public static void OnUi(Action test) {
        _ = ui.Value;
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => {
            try { test(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }
    /// <summary>Shows the launcher on this client and waits until its startup check ends.</summary>
    public LauncherForm Open() {
        // Awaits and progress in the form come back through the message loop that Wait pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new LauncherForm(Root);
        form.Show();
        Wait(() => Label(form, "state") != "กำลังอ่านข้อมูล Client..." && !Field<bool>(form, "busy"));
        return form;
    }
    /// <summary>Clicks the button with this text, as a player does, and waits until its work ends.</summary>
    public static void Click(LauncherForm form, string text) {
        Field<LauncherSurface>(form, "surface").Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        Wait(() => !Field<bool>(form, "busy"));
    }
    public static string Label(LauncherForm form, string name) => Field<Label>(form, name).Text;
    public static T Field<T>(LauncherForm form, string name) => (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
    public static void Wait(Func<bool> done) {
        var time = Stopwatch.StartNew();
        while (!done()) {
            if (time.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
