using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Updater.Run against releases made by the publisher and served on 127.0.0.1
public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own release and root
    /// folders.
    /// </summary>
    private readonly string releases = Install.Folder(), root = Install.Folder();
    private readonly Process server;
    private readonly int port;

    public UpdateTests()
    {
        server = Install.Serve(releases, out port);
        // update.json points the updater at this test's server. version.json marks the root as
        // build 100, which Updater.Installed reports until an update completes.
        File.WriteAllText(Path.Combine(root, "update.json"), "{\"base\":\"http://127.0.0.1:" + port + "\"}");
        File.WriteAllText(Path.Combine(root, "version.json"), "{\"version\":\"v1.0\",\"build\":\"100\"}");
    }

    public void Dispose()
    {
        server.Kill();
    }

    // a folder holding these files (paths relative with /), published as a release
    private void Release(string build, string version, Dictionary<string, byte[]> files)
    {
        string folder = Install.Folder();
        foreach (var f in files)
        {
            string path = Path.Combine(folder, f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, f.Value);
        }
        Publish.Release(folder, releases, build, version);
    }

    private string Update(out string failed)
    {
        var log = new StringBuilder();
        // Only the message callback is recorded, and the tests search that text for phrases such
        // as "up to date" and "pieces to download".
        Updater.Run(root, delegate(string s) { }, delegate(string m) { log.AppendLine(m); }, delegate { }, out failed);
        return log.ToString();
    }

    private string At(string rel) { return Path.Combine(root, rel); }

    [Fact]
    public void AReleaseIsPutInPlaceAndTheNextBringsOnlyThePiecesThisPcLacks()
    {
        byte[] big = ChunkerTests.Random(8 << 20, 1);
        var files = new Dictionary<string, byte[]>
        {
            { "game/MMUSteam/Content/Paks/big.pak", big },
            { "game/MMUSteam/Binaries/Win64/MMUSteam.exe", ChunkerTests.Random(5000, 2) },
            { "backend/dropped.txt", Encoding.UTF8.GetBytes("in the first release only") },
            { "data/defaults.txt", Encoding.UTF8.GetBytes("the player's from now on") },
        };
        Release("201", "v2.1", files);
        string failed;
        Update(out failed);
        Assert.Null(failed);
        foreach (var f in files) Assert.Equal(f.Value, File.ReadAllBytes(At(f.Key)));
        Assert.Equal("201", Updater.Installed(root));
        // installed.txt lists exactly the release's paths, data/defaults.txt included.
        Assert.Equal(files.Keys.OrderBy(k => k), File.ReadAllLines(At("data/update/installed.txt")).OrderBy(k => k));
        Assert.Contains("up to date: 201", Update(out failed));

        // the next: part of the large file changed, a file dropped, a stale .pak beside them
        string before = Path.GetTempFileName(), after = Path.GetTempFileName();
        File.WriteAllBytes(before, big);
        byte[] changed = (byte[])big.Clone();
        // 2000 random bytes overwrite the file at 5 MiB without changing its length. The new
        // pieces whose hash is not among the old file's are the expected download: one, or two if
        // the change crosses a cut.
        Array.Copy(ChunkerTests.Random(2000, 3), 0, changed, 5 << 20, 2000);
        File.WriteAllBytes(after, changed);
        var held = new HashSet<string>(Chunker.Pieces(before, null).Select(p => p.Hash));
        int lacking = Chunker.Pieces(after, null).Count(p => !held.Contains(p.Hash));
        Assert.InRange(lacking, 1, 2);
        files["game/MMUSteam/Content/Paks/big.pak"] = changed;
        files.Remove("backend/dropped.txt");
        files.Remove("data/defaults.txt");
        Release("202", "v2.2", files);
        // old.pak was never in a release but sits in the Paks folder, and the test expects it
        // removed. dropped.txt goes because the new release lacks it, while data/defaults.txt,
        // also dropped, is expected to stay.
        File.WriteAllText(At("game/MMUSteam/Content/Paks/old.pak"), "stale");

        // The log must report exactly the lacking count, so pieces already held in the installed
        // big.pak are reused rather than downloaded.
        Assert.Contains(lacking + " pieces to download", Update(out failed));
        Assert.Null(failed);
        Assert.Equal(changed, File.ReadAllBytes(At("game/MMUSteam/Content/Paks/big.pak")));
        Assert.False(File.Exists(At("backend/dropped.txt")));
        Assert.False(File.Exists(At("game/MMUSteam/Content/Paks/old.pak")));
        Assert.True(File.Exists(At("data/defaults.txt")));
        Assert.Equal("202", Updater.Installed(root));
    }

    [Fact]
    public void ADamagedPieceFailsTheUpdateAndLeavesTheOldBuild()
    {
        Release("201", "v2.1", new Dictionary<string, byte[]> { { "game/MMUSteam/Content/Paks/big.pak", ChunkerTests.Random(3 << 20, 4) } });
        // Flipping every bit of one byte in the middle of the first packed .gz piece found
        // corrupts it.
        string piece = Directory.GetFiles(Path.Combine(releases, "chunks"), "*.gz", SearchOption.AllDirectories).First();
        byte[] damaged = File.ReadAllBytes(piece);
        damaged[damaged.Length / 2] ^= 0xff;
        File.WriteAllBytes(piece, damaged);

        string failed;
        Update(out failed);
        Assert.NotNull(failed);
        // No file with the .mmu-new suffix may remain after the failure, and the installed build
        // stays at 100.
        Assert.Empty(Directory.GetFiles(root, "*.mmu-new", SearchOption.AllDirectories));
        Assert.Equal("100", Updater.Installed(root));
    }

    [Fact]
    public void ACopyNewerThanTheServersLatestIsKept()
    {
        Release("201", "v2.1", new Dictionary<string, byte[]> { { "game/MMUSteam/Content/Paks/big.pak", ChunkerTests.Random(1000, 5) } });
        // The local copy becomes build 300, above the server's 201, so nothing is written and the
        // game folder is never created.
        File.WriteAllText(At("version.json"), "{\"version\":\"v3.0\",\"build\":\"300\"}");

        string failed;
        Assert.Contains("newer than the server's latest", Update(out failed));
        Assert.Null(failed);
        Assert.False(Directory.Exists(At("game")));
        Assert.Equal("300", Updater.Installed(root));
    }

    [Fact]
    public void AnUpdateOnlyStartUpdatesTheGameAndTheLauncherThenStartsNothing()
    {
        // The server's port reaches the install script as UPDATE_PORT, so this install updates
        // from this test's releases.
        string dir = Install.Make(port);
        string launcher = Path.Combine(dir, "MMU Frontier.exe");
        byte[] newer = File.ReadAllBytes(launcher).Concat(new byte[] { 0 }).ToArray();
        // The release carries a launcher one byte longer than the running one, so the update must
        // replace the launcher itself.
        Release("201", "v2.1", new Dictionary<string, byte[]> { { "MMU Frontier.exe", newer }, { "game/MMUSteam/Content/Paks/new.pak", ChunkerTests.Random(1000, 6) } });
        string paks = Path.Combine(dir, "game", "MMUSteam", "Content", "Paks");
        Directory.CreateDirectory(paks);
        File.WriteAllText(Path.Combine(paks, "old.pak"), "stale");
        Assert.Equal(0, Install.Start(dir, "--update-only"));

        Assert.Equal("201", Updater.Installed(dir));
        Assert.True(File.Exists(Path.Combine(paks, "new.pak")));
        Assert.False(File.Exists(Path.Combine(paks, "old.pak")));
        // the new launcher was started with the same switch, and removed the one set aside
        Assert.Equal(newer, File.ReadAllBytes(launcher));
        Assert.False(File.Exists(launcher + ".old"));
        string log = Install.Log(dir, "launcher");
        Assert.Contains("the launcher was updated - the new one starts", log);
        Assert.Contains("update only: done", log);
        // No pgdata folder means the update-only start never prepared the database.
        Assert.False(Directory.Exists(Path.Combine(dir, "data", "pgdata")));
    }

    [Fact]
    public void WhatsNewIsShownOnceAfterAnUpdateWhoseNotesTheWindowDidNotShow()
    {
        // a changelog over 1 MiB is not read while updating
        string changelog = "{\"releases\":[{\"version\":\"2.1\",\"title\":\"Docks\",\"notes\":[\"New docks\"]}]}" + new string(' ', 1 << 20);
        // The changelog is padded with spaces past 1 MiB, so the window shows no notes while
        // updating. Over two update-only starts the notes are expected to be logged once.
        Release("201", "v2.1", new Dictionary<string, byte[]> { { "changelog.json", Encoding.UTF8.GetBytes(changelog) } });
        string dir = Install.Make(port);
        Assert.Equal(0, Install.Start(dir, "--update-only"));
        Assert.Equal(0, Install.Start(dir, "--update-only"));

        Assert.Single(Regex.Matches(Install.Log(dir, "launcher"), "what's new in 2.1: 1 releases' notes shown"));
    }
}
