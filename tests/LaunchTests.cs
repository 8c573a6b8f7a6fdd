/*
 * Runs the installed launcher end to end through the bash scripts and reads back what it leaves
 * behind: the settings file, the text the game's executable wrote, the logs, the database folder
 * and whether the backend port still listens. The tests cover a normal start followed by a second
 * start, a database that cannot be prepared, and a launcher started from a folder other than the
 * install.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class LaunchTests
{
    /// <summary>
    /// Each test checks that nothing listens here afterwards, so a server left running shows up as
    /// a failure.
    /// </summary>
    private const int BackendPort = 17881;

    [Fact]
    public void StartAndPlayHandsTheGameItsSettingsThenStopsEverything()
    {
        string dir = Install.Make();
        Assert.Equal(0, Install.Start(dir, "--extra", "-MMUExtra=1 -MMUTest"));

        string settings = Path.Combine(dir, "data", "settings.txt");
        var had = File.ReadAllLines(settings);
        // Reads a key=value line from the settings, so the pilot and key the game received can be
        // compared with what was stored.
        string Setting(string key) => had.Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        string game = File.ReadAllText(Path.Combine(dir, "game", "MMUSteam", "Binaries", "Win64", "MMUSteam.txt"));
        Assert.StartsWith("/Game/Maps/AresPrototype?MMUPilot=" + Setting("pilot") + "\n", game);
        Assert.Contains("\nMMU_DISTRICT_KEY=" + Setting("key") + "\n", game);
        Assert.Contains("\nMMU_BACKEND_URL=http://127.0.0.1:" + BackendPort + "\n", game);
        // The single --extra text reaches the game as one line per space-separated argument.
        Assert.Contains("\n-MMUExtra=1\n-MMUTest\n", game);
        Assert.Contains("health 200", game);
        Assert.Contains("migrated mmu_steam_dev", Install.Log(dir, "server-migrate"));
        // the server's two streams, written at once, lose no line in its log
        Assert.Equal(200, Regex.Matches(Install.Log(dir, "server"), @" (out|err) \d+\n").Count);
        Assert.False(File.Exists(Path.Combine(dir, "data", "pgdata", "postmaster.pid")));
        Assert.False(Install.Listening(BackendPort));

        // a second start keeps the settings and finds the database made
        Assert.Equal(0, Install.Start(dir));
        Assert.Equal(had, File.ReadAllLines(settings));
        Assert.Single(Regex.Matches(Install.Log(dir, "database-make"), "CREATE DATABASE"));
        // Each of the two starts logs the game closing once, hence a count of two.
        Assert.Equal(2, Regex.Matches(Install.Log(dir, "launcher"), "game closed").Count);
    }

    [Fact]
    public void ADatabaseThatCannotBePreparedEndsAHiddenLauncherWithNothingRunning()
    {
        string dir = Install.Make();
        // A pgdata folder that already holds a stray file makes preparing the database fail. The
        // hidden launcher is still expected to exit with 0 and to leave no password file, no lock
        // file and no listening server.
        Directory.CreateDirectory(Path.Combine(dir, "data", "pgdata"));
        File.WriteAllText(Path.Combine(dir, "data", "pgdata", "left-behind.txt"), "");
        Assert.Equal(0, Install.Start(dir, "--hidden"));

        Assert.Contains("FAILED: The game's database could not be prepared", Install.Log(dir, "launcher"));
        Assert.False(File.Exists(Path.Combine(dir, "data", "init.pw")));
        Assert.False(File.Exists(Path.Combine(dir, "data", "pgdata", "postmaster.pid")));
        Assert.False(Install.Listening(BackendPort));
    }

    [Fact]
    public void ThePlayersShortcutPutsItsLauncherInTheInstallAndStartsItThere()
    {
        string dir = Install.Make();
        string shortcut = Install.Folder();
        // One extra zero byte makes this copy differ from the installed launcher. Started from the
        // shortcut folder, it must land over the install's copy and run there, creating no data
        // folder beside itself.
        byte[] newer = File.ReadAllBytes(Path.Combine(dir, "MMU Frontier.exe")).Concat(new byte[] { 0 }).ToArray();
        File.WriteAllBytes(Path.Combine(shortcut, "MMU Frontier.exe"), newer);
        Assert.Equal(0, Install.Start(shortcut));

        Assert.Equal(newer, File.ReadAllBytes(Path.Combine(dir, "MMU Frontier.exe")));
        Assert.Contains("game closed", Install.Log(dir, "launcher"));
        Assert.False(Directory.Exists(Path.Combine(shortcut, "data")));
    }
}
