/*
 * Keeps a game client folder in step with a remote patch manifest. It loads and validates a local
 * or remote manifest, hashes local files to find those that are missing or differ, downloads
 * replacements by content hash, and starts the game. Every manifest path passes through Resolve,
 * which rejects unsafe names, paths outside the root and reparse points along the way. CheckAsync
 * stores verified hashes in a per-user encrypted sidecar keyed by size and write time, so later
 * checks can skip rehashing. UpdateAsync takes the list that CheckAsync returns, and SaveManifest
 * writes a manifest beside the files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorsaDex.RanLauncher;

/// <summary>
/// One instance serves the single folder fixed at construction and owns an HttpClient that Dispose
/// releases.
/// </summary>
public sealed class PatchEngine : IDisposable
{
    // DORSADEX_PATCH_BASE points a run or a test at another patch server.
    public static string PatchBase => Environment.GetEnvironmentVariable("DORSADEX_PATCH_BASE") ?? "https://patch-server.example/patch/";
    /// <summary>
    /// Resolve refuses manifest entries with this name, so a patch can never replace the launcher's
    /// own manifest.
    /// </summary>
    public const string LocalManifest = "launcher.manifest.json";
    /// <summary>
    /// This name is refused by Resolve in the same way, which keeps the sidecar out of reach of
    /// patch downloads.
    /// </summary>
    public const string HashCacheFile = "launcher.hash-cache.dat";
    private readonly string root;
    private readonly HttpClient http;
    /// <summary>
    /// A stored hash is reused only while both the file size and the last-write ticks equal the
    /// values seen when it was computed.
    /// </summary>
    private sealed record CachedHash(long Size, long LastWriteTimeUtcTicks, string Sha256);
    /// <summary>
    /// ReadCache ties the whole cache to one manifest version and replaces it with an empty one
    /// when the version differs.
    /// </summary>
    private sealed record HashCache(int Schema, string ManifestVersion, Dictionary<string, CachedHash> Files);
    private static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public PatchEngine(string directory) {
        // Redirects are disabled, and the client has no timeout of its own because each request
        // links its own deadline: 45 seconds for the manifest and 30 minutes per file.
        http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        // The root is normalized once so that the prefix test in Resolve and the upward walk in
        // CheckLinks compare like with like.
        root = Path.GetFullPath(directory);
    }
    public static bool GameRunning() {
        // Each Process is disposed, and the method returns true as soon as any process with this
        // name has not exited.
        foreach (Process p in Process.GetProcessesByName("MiniA")) using (p) {
                if (!p.HasExited) return true;
            }
        return false;
    }
    public string Resolve(string relative, bool checkLinks = true) {
        // Only forward-slash relative paths are accepted, so "data\x" and "C:/x" are both refused.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || Path.IsPathRooted(relative)) throw new InvalidDataException("เส้นทางไฟล์ใน Manifest ไม่ถูกต้อง");
        // Each segment fails if it is empty (as in "a//b"), a dot segment, ends in a space or dot,
        // holds an invalid character, or is a device name such as "NUL" or "com1.txt".
        foreach (string part in relative.Split('/')) if (part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("เส้นทางไฟล์ใน Manifest ไม่ปลอดภัย");
        if (relative.Equals("DorsaDex RAN Launcher.exe", StringComparison.OrdinalIgnoreCase) || relative.Equals(LocalManifest, StringComparison.OrdinalIgnoreCase) || relative.Equals(HashCacheFile, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifest พยายามแก้ตัว Launcher");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Reject both prefix tricks such as root2 and escapes such as "banana\..\..\oma".
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("เส้นทางไฟล์อยู่นอก Client");
        // Validate passes false because files may not exist yet; the name and containment rules
        // still apply.
        if (checkLinks) CheckLinks(full);
        return full;
    }
    /// <summary>
    /// The walk starts at the target and climbs through each parent up to the root itself. Any
    /// existing level that is a reparse point throws, and missing levels are skipped.
    /// </summary>
    private void CheckLinks(string full) {
        // A symbolic directory could move the trusted child to another disk.
        for (string? cur = full; cur != null && cur.Length >= root.Length; cur = Path.GetDirectoryName(cur)) {
            // Existence is tested first because GetAttributes throws for a path that does not
            // exist.
            if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("พบลิงก์โฟลเดอร์ที่ไม่ปลอดภัยใน Client");
            if (cur.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
        }
    }
    public void Validate(PatchManifest m) {
        // A manifest is accepted only with schema 1, a non-blank version of at most 64 characters,
        // and 3 to 100000 entries.
        if (m.Schema != 1 || string.IsNullOrWhiteSpace(m.Version) || m.Version.Length > 64 || m.Files.Count is < 3 or > 100000) throw new InvalidDataException("Manifest รุ่นนี้ไม่รองรับ");
        // Paths are deduplicated case-insensitively, so "MiniA.exe" and "minia.exe" count as the
        // same entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files) {
            Resolve(f.Path, false);
            // Size must lie between 0 and 8 GiB inclusive, the hash must be exactly 64 hex digits,
            // and the policy must be one of the three known values.
            if (!seen.Add(f.Path) || f.Size is < 0 or > 8L * 1024 * 1024 * 1024 || !Regex.IsMatch(f.Sha256, "^[0-9A-Fa-f]{64}$") || f.Policy is not ("managed" or "seed" or "bundled")) throw new InvalidDataException("ข้อมูลไฟล์ใน Manifest ไม่ถูกต้อง");
            // Anything under this folder must be bundled, which means neither CheckAsync nor
            // UpdateAsync ever touches it.
            if (f.Path.StartsWith("โปรช่วยกด/", StringComparison.OrdinalIgnoreCase) && f.Policy != "bundled") throw new InvalidDataException("Manifest พยายามเปลี่ยนโฟลเดอร์โปรช่วยกด");
            // option.ini may only be seed, so an existing copy is never replaced.
            if (f.Path.Equals("option.ini", StringComparison.OrdinalIgnoreCase) && f.Policy != "seed") throw new InvalidDataException("Manifest พยายามเขียนทับการตั้งค่าส่วนตัว");
        }
        // The three core game files must be present as managed entries, which is why fewer than 3
        // entries is rejected above.
        foreach (string required in new[] { "MiniA.exe", "param.ini", "data/glogic/glogic.rcc" }) if (!m.Files.Any(f => f.Path.Equals(required, StringComparison.OrdinalIgnoreCase) && f.Policy == "managed")) throw new InvalidDataException("Manifest ไม่มีไฟล์หลักของเกม");
    }
    public PatchManifest LoadLocal() {
        // A JSON body of null deserializes to null and is turned into an error here; a missing
        // file throws from ReadAllText.
        PatchManifest m = JsonSerializer.Deserialize<PatchManifest>(File.ReadAllText(Path.Combine(root, LocalManifest)), json) ?? throw new InvalidDataException("ไม่มี Manifest ในชุด Client");
        Validate(m);
        return m;
    }
    public async Task<PatchManifest> LoadRemoteAsync(CancellationToken cancel) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The single 45-second deadline covers both the headers and the whole body read.
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var res = await http.GetAsync(PatchBase + "manifest.json", HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        res.EnsureSuccessStatusCode();
        // A declared length above 32 MiB (33554432 bytes) fails early; the loop below enforces the
        // same bound when the length is absent or understated.
        if (res.Content.Headers.ContentLength > 32L * 1024 * 1024) throw new InvalidDataException("Manifest ใหญ่เกินขอบเขต");
        using var input = await res.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) != 0) {
            if (output.Length + read > 32L * 1024 * 1024) throw new InvalidDataException("Manifest ใหญ่เกินขอบเขต");
            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
        }
        PatchManifest m = JsonSerializer.Deserialize<PatchManifest>(output.ToArray(), json) ?? throw new InvalidDataException("อ่าน Manifest ไม่สำเร็จ");
        Validate(m);
        return m;
    }
    /// <summary>
    /// The entropy comes from the lowercased root, so a sidecar copied into another folder fails to
    /// decrypt and falls back to an empty cache.
    /// </summary>
    private byte[] CacheEntropy => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
    private HashCache EmptyCache(string version) => new(1, version, new(StringComparer.OrdinalIgnoreCase));
    private HashCache ReadCache(string version) {
        string full = Path.Combine(root, HashCacheFile);
        try {
            CheckLinks(full);
            // A missing sidecar, or one larger than 32 MiB, is simply treated as empty.
            if (!File.Exists(full) || new FileInfo(full).Length > 32L * 1024 * 1024) return EmptyCache(version);
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(full), CacheEntropy, DataProtectionScope.CurrentUser);
            HashCache? cache = JsonSerializer.Deserialize<HashCache>(data, json);
            // Wrong schema, a different version, null Files or more than 100000 entries all yield
            // an empty cache. A valid dictionary is rebuilt case-insensitively because
            // deserialization uses the default comparer.
            return cache is not { Schema: 1 } || cache.ManifestVersion != version || cache.Files is not { Count: <= 100000 } ? EmptyCache(version) : cache with { Files = new(cache.Files, StringComparer.OrdinalIgnoreCase) };
        }
        // A damaged, copied, or stale sidecar is only an optimization and must never affect safety.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException) { return EmptyCache(version); }
    }
    private void SaveCache(HashCache cache) {
        string full = Path.Combine(root, HashCacheFile);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            CheckLinks(full);
            byte[] protectedData = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache), CacheEntropy, DataProtectionScope.CurrentUser);
            // CreateNew on a fresh GUID name ensures the temp file is newly created, not an
            // existing file that is reused.
            using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(protectedData);
            // The stream is closed explicitly so the handle is released before the Move below.
            stream.Dispose();
            // Links are checked again just before the sidecar is replaced.
            CheckLinks(full);
            File.Move(temp, full, true);
        }
        // Failure to remember hashes must not block launch or corrupt the game files.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
        finally {
            // The temp file remains only if Move did not run, and it is removed here.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Hashing runs on the thread pool, and passing fullHash as true ignores the sidecar entirely.
    /// </summary>
    public Task<List<PatchFile>> CheckAsync(PatchManifest m, IProgress<PatchProgress> progress, CancellationToken cancel, bool fullHash = false) => Task.Run(() => CheckFilesAsync(m, progress, cancel, fullHash), cancel);
    private async Task<List<PatchFile>> CheckFilesAsync(PatchManifest m, IProgress<PatchProgress> progress, CancellationToken cancel, bool fullHash) {
        var needed = new List<PatchFile>();
        // Bundled entries are never checked, so they never appear in the returned list.
        var files = m.Files.Where(f => f.Policy != "bundled").ToList();
        // The sidecar supplies a previous hash only when path, size, and NTFS timestamp are unchanged.
        // Full Verify and a new Manifest version deliberately discard every previous result.
        var previous = fullHash ? EmptyCache(m.Version) : ReadCache(m.Version);
        // The next cache is built only from files verified in this run, so entries for removed or
        // changed files drop out.
        var next = EmptyCache(m.Version);
        for (int i = 0; i < files.Count; i++) {
            cancel.ThrowIfCancellationRequested();
            var f = files[i];
            // The link check runs for every file, so a reparse point anywhere aborts the whole
            // check.
            string p = Resolve(f.Path);
            var info = new FileInfo(p);
            // A Seed file belongs only to the player; once present it must never be compared,
            // downloaded, or overwritten by the patch server.
            if (f.Policy == "seed" && info.Exists) {
                continue;
            }
            // A missing file or a size mismatch needs a download without any hashing.
            bool ok = info.Exists && info.Length == f.Size;
            if (ok) {
                long timestamp = info.LastWriteTimeUtc.Ticks;
                // The cached hash is trusted only if it is not a full check and the entry's size,
                // ticks and expected hash all equal the current values.
                if (!(!fullHash && previous.Files.TryGetValue(f.Path, out var cached) && cached is not null && cached.Size == f.Size && cached.LastWriteTimeUtcTicks == timestamp && string.Equals(cached.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase))) {
                    using var stream = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
                    ok = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
                    info.Refresh();
                    // If the file changed while it was being hashed, the check aborts instead of
                    // storing a hash against a new timestamp.
                    if (!info.Exists || info.Length != f.Size || info.LastWriteTimeUtc.Ticks != timestamp) throw new IOException("ไฟล์เปลี่ยนระหว่างตรวจ กรุณาตรวจอัปเดตอีกครั้ง");
                }
                // Only a verified byte-for-byte match may seed a future quick check. A mismatch
                // is not cached and will always be repaired by downloading the Manifest file.
                if (ok) next.Files[f.Path] = new(f.Size, timestamp, f.Sha256);
            }
            if (!ok) needed.Add(f);
            // Progress is reported on every 50th file and the last one; with 120 files that is i =
            // 0, 50, 100 and 119.
            if (i % 50 == 0 || i == files.Count - 1) progress.Report(new PatchProgress("กำลังตรวจไฟล์", f.Path, i + 1, files.Count, i + 1, files.Count));
        }
        cancel.ThrowIfCancellationRequested();
        // The sidecar is saved only after the loop completes, so a cancelled check leaves the old
        // cache in place.
        SaveCache(next);
        return needed;
    }
    public async Task UpdateAsync(List<PatchFile> files, IProgress<PatchProgress> progress, CancellationToken cancel) {
        if (GameRunning()) throw new IOException("กรุณาปิดเกมก่อนอัปเดตหรือซ่อมไฟล์");
        long total = files.Sum(f => f.Size), done = 0;
        for (int i = 0; i < files.Count; i++) {
            var f = files[i];
            // Resolve with link checking runs before the skip test, so even skipped entries must
            // have safe paths.
            string dest = Resolve(f.Path);
            if (f.Policy == "bundled" || (f.Policy == "seed" && File.Exists(dest))) continue;
            if (GameRunning()) throw new IOException("กรุณาปิดเกมก่อนอัปเดตหรือซ่อมไฟล์");
            // Parents are created before CheckLinks so that the whole chain exists and can be
            // inspected.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            CheckLinks(dest);
            // The temp file sits next to its destination, so the final Move is a rename within the
            // same folder.
            string tmp = dest + ".dorsadex-" + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                deadline.CancelAfter(TimeSpan.FromMinutes(30));
                // Files are addressed on the server by their lowercase SHA-256, not by path.
                string remote = PatchBase + "files/" + f.Sha256.ToLowerInvariant() + ".bin";
                using var res = await http.GetAsync(remote, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                res.EnsureSuccessStatusCode();
                if (res.Content.Headers.ContentLength is { } declared && declared != f.Size) throw new InvalidDataException("ขนาดไฟล์จาก Patch Server ไม่ตรง");
                using var input = await res.Content.ReadAsStreamAsync(deadline.Token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long received = 0;
                var buffer = new byte[1 << 18];
                using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 18, true)) {
                    var tick = Stopwatch.StartNew();
                    int read;
                    while ((read = await input.ReadAsync(buffer, deadline.Token)) != 0) {
                        received += read;
                        // The download stops as soon as more bytes arrive than the manifest size
                        // allows.
                        if (received > f.Size) throw new InvalidDataException("ขนาดไฟล์ดาวน์โหลดเกินที่กำหนด");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                        // The stopwatch limits download progress reports to at most one per 100
                        // ms.
                        if (tick.ElapsedMilliseconds >= 100) { progress.Report(new PatchProgress("กำลังดาวน์โหลด", f.Path, done + received, total, i + 1, files.Count)); tick.Restart(); }
                    }
                }
                // The file is accepted only if both the exact byte count and the SHA-256 match the
                // manifest.
                if (received != f.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ไฟล์ดาวน์โหลดไม่ผ่านการตรวจ SHA256");
                CheckLinks(dest);
                // The game check and link check are repeated right before replacement because both
                // may have changed during the download.
                if (GameRunning()) throw new IOException("กรุณาปิดเกมก่อนเปลี่ยนไฟล์");
                // A Seed file that appeared during the download belongs to the player and is never replaced.
                if (f.Policy == "seed" && File.Exists(dest)) continue;
                File.Move(tmp, dest, true);
                // The done counter only grows for files that were actually replaced.
                done += received;
                progress.Report(new PatchProgress("อัปเดตไฟล์แล้ว", f.Path, done, total, i + 1, files.Count));
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
    public void SaveManifest(PatchManifest m) {
        string full = Path.Combine(root, LocalManifest);
        // Links are checked on the manifest path before writing, then the file is replaced through
        // a temp file.
        CheckLinks(full);
        string tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(tmp, JsonSerializer.Serialize(m, json));
            File.Move(tmp, full, true);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public void Play() {
        if (GameRunning()) throw new IOException("เกมเปิดอยู่แล้ว");
        // Resolve keeps the executable inside the root and free of reparse points, and the game
        // runs from the root with the argument "app_run".
        ProcessStartInfo info = new() { FileName = Resolve("MiniA.exe"), Arguments = "app_run", WorkingDirectory = root, UseShellExecute = false };
        // The handle is disposed at once; the launcher does not wait for the game.
        using var process = Process.Start(info) ?? throw new IOException("ระบบไม่ได้สร้าง Game Process กรุณาลองใหม่");
    }
    public void Dispose() => http.Dispose();
}
public sealed record PatchManifest(int Schema, string Version, List<PatchFile> Files);
/// <summary>
/// Policy is "managed", "seed" or "bundled", as enforced by Validate.
/// </summary>
public sealed record PatchFile(string Path, long Size, string Sha256, string Policy);
/// <summary>
/// Current and Total count files while checking and bytes while downloading; Done and Count give
/// the file position.
/// </summary>
public sealed record PatchProgress(string Message, string File, long Current, long Total, int Done, int Count);
