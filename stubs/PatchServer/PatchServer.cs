// Stand-in for the launcher's HTTPS patch server, which can't be had here. It serves a release
// folder over HTTP on this machine: <base>manifest.json lists every file of the folder with its
// size and SHA256, hashed when the manifest is asked for, and <base>files/<sha256>.bin sends the
// bytes of the file that had that hash then.
// Usage: mono PatchServer.exe http://127.0.0.1:8480/patch/ <release folder> <version>
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorsaDex.RanLauncher.Stubs;

public sealed class PatchServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string release, version;
    private Dictionary<string, string> files = new();
    public PatchServer(string prefix, string release, string version) {
        this.release = Path.GetFullPath(release).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        this.version = version;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(Listen);
    }
    private async Task Listen() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }
    private void Serve(HttpListenerContext context) {
        using var response = context.Response;
        string path = context.Request.Url.AbsolutePath;
        try {
            if (path.EndsWith("/manifest.json")) {
                byte[] body = Manifest();
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            } else if (path.Contains("/files/") && files.TryGetValue(Path.GetFileNameWithoutExtension(path), out string? file)) {
                using var input = File.OpenRead(file);
                response.ContentLength64 = input.Length;
                input.CopyTo(response.OutputStream);
            } else response.StatusCode = 404;
        }
        // The launcher hung up or the server is stopping.
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }
    public byte[] Manifest() {
        var entries = new List<object>();
        var hashes = new Dictionary<string, string>();
        foreach (string full in Directory.GetFiles(release, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
            string path = full.Substring(release.Length).Replace(Path.DirectorySeparatorChar, '/');
            string sha256;
            using (var input = File.OpenRead(full)) sha256 = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
            hashes[sha256] = full;
            string policy = path.Equals("option.ini", StringComparison.OrdinalIgnoreCase) ? "seed" : path.StartsWith("โปรช่วยกด/", StringComparison.OrdinalIgnoreCase) ? "bundled" : "managed";
            entries.Add(new { path, size = new FileInfo(full).Length, sha256, policy });
        }
        files = hashes;
        return JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, version, files = entries });
    }
    public void Dispose() => listener.Close();
    private static void Main(string[] args) {
        using var server = new PatchServer(args[0], args[1], args[2]);
        Console.WriteLine("Patch server stand-in: " + args[0] + " serves " + args[1] + ", version " + args[2]);
        Thread.Sleep(Timeout.Infinite);
    }
}
