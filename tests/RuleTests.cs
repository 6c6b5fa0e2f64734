/*
 * Tests the rules under the jobs mostly against PatchEngine directly, and the last one through the
 * form: manifest validation, when the hash cache is trusted, failed downloads leaving the target
 * untouched, and refused repairs. Every test but the first builds its own ClientFolder.
 */
using static DorsaDex.RanLauncher.Tests.ClientFolder;

namespace DorsaDex.RanLauncher.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A well-formed 64-digit hex SHA256 used by every valid entry. The 9F86D0 row tests a
    /// truncated one.
    /// </summary>
    const string Hash = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

    /// <summary>
    /// Each row changes the third entry in one respect: a path that climbs out, uses backslashes,
    /// is absolute, has an empty segment, a device name or a trailing dot, names a launcher file or
    /// differs from MiniA.exe only in case, or another name, policy, size or hash.
    /// </summary>
    [Theory]
    [InlineData("../outside.ini", "managed")]
    [InlineData("data\\param.ini", "managed")]
    [InlineData("/etc/param.ini", "managed")]
    [InlineData("data//param.ini", "managed")]
    [InlineData("data/NUL.txt", "managed")]
    [InlineData("data/param.", "managed")]
    [InlineData("DorsaDex RAN Launcher.exe", "managed")]
    [InlineData("launcher.hash-cache.dat", "managed")]
    [InlineData("MINIA.EXE", "managed")]
    [InlineData("other.ini", "managed")]
    [InlineData("param.ini", "seed")]
    [InlineData("option.ini", "managed")]
    [InlineData("โปรช่วยกด/macro.exe", "managed")]
    [InlineData("param.ini", "optional")]
    [InlineData("param.ini", "managed", -1L)]
    [InlineData("param.ini", "managed", 1L, "9F86D0")]
    public void Validate_RefusesUnsafePathsTheLaunchersFilesAndBadEntries(string path, string policy, long size = 1, string sha256 = Hash) {
        using var engine = new PatchEngine(Path.GetTempPath());
        PatchManifest With(PatchFile third) => new(1, "R2", new() { new("MiniA.exe", 1, Hash, "managed"), new("data/glogic/glogic.rcc", 1, Hash, "managed"), third });
        // The baseline must pass, so any exception from the next call comes from the changed third
        // entry alone.
        engine.Validate(With(new("param.ini", 1, Hash, "managed")));
        Assert.Throws<InvalidDataException>(() => engine.Validate(With(new(path, size, sha256, policy))));
    }

    [Theory]
    [InlineData(false, "R2", 0)]
    [InlineData(true, "R2", 1)]
    [InlineData(false, "R3", 1)]
    public async Task HashCache_IsTrustedOnlyByAQuickCheckOfTheSameVersion(bool fullHash, string version, int pending) {
        using var client = new ClientFolder();
        client.Serve();
        client.Update();
        // The same size and time with other bytes below: only a hash shows the change.
        string param = Path.Combine(client.Root, "param.ini");
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(param, time);
        using var engine = new PatchEngine(client.Root);
        var manifest = await engine.LoadRemoteAsync(CancellationToken.None);
        var progress = new Progress<PatchProgress>();
        Assert.Empty(await engine.CheckAsync(manifest, progress, CancellationToken.None));
        // revision=0 is as long as revision=2 (10 bytes) and the time is set back, so size and
        // write time still match the first check.
        File.WriteAllText(param, "revision=0");
        File.SetLastWriteTimeUtc(param, time);
        // R2 with a quick check counts 0 and misses the change. A full hash or version R3 counts
        // 1, for param.ini.
        Assert.Equal(pending, (await engine.CheckAsync(manifest with { Version = version }, progress, CancellationToken.None, fullHash)).Count);
    }

    [Theory]
    [InlineData("param.ini", 1L, true)]
    [InlineData("param.ini", 0L, true)]
    [InlineData("option.ini", 0L, false)]
    public async Task Update_LeavesTheTargetAsItWasWhenADownloadFailsItsChecks(string path, long extraSize, bool fails) {
        using var client = new ClientFolder();
        client.Serve();
        using var engine = new PatchEngine(client.Root);
        var file = (await engine.LoadRemoteAsync(CancellationToken.None)).Files.Single(f => f.Path == path);
        // Without a size fault, the release changes after the manifest was read: the SHA256 fails.
        if (extraSize == 0) File.WriteAllText(Path.Combine(client.Release, path), "revision=3");
        string before = client.Read(path);
        // An extraSize of 1 makes the entry claim one byte more than the server sends.
        var update = engine.UpdateAsync(new() { file with { Size = file.Size + extraSize } }, new Progress<PatchProgress>(), CancellationToken.None);
        // The server lists option.ini as seed and the client already holds one, so that row ends
        // with no error.
        if (fails) await Assert.ThrowsAsync<InvalidDataException>(() => update);
        else await update;
        Assert.Equal(before, client.Read(path));
        Assert.Empty(client.TempFiles());
    }

    [Theory]
    [InlineData(true, "กรุณาปิดเกมก่อนอัปเดตหรือซ่อมไฟล์")]
    [InlineData(false, "ติดต่อ HTTPS Patch Server ไม่ได้ กรุณาลองใหม่")]
    public void Repair_IsRefusedWhileTheGameRunsOrWhenOffline(bool gameRunning, string message) {
        using var client = new ClientFolder();
        // With the game running the server is up, so only the game can cause the refusal. The
        // other row leaves the server down.
        if (gameRunning) {
            client.Serve();
            client.StartGame();
        }
        OnUi(() => {
            using var form = client.Open();
            Click(form, "ซ่อมไฟล์");
            Assert.Equal("ทำรายการยังไม่สำเร็จ", Label(form, "state"));
            Assert.Equal(message, Label(form, "current"));
            Assert.Equal("revision=1", client.Read("param.ini"));
            Assert.False(Field<Button>(form, "play").Enabled);
        });
    }
}
