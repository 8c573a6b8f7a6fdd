using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    private const int BackendPort = 17881;
    private static int DbPort = 45449;          // set at start: the first free port among these
    private static readonly int[] DbPorts = { 45449, 46449, 44449, 55449 };
    private const string Title = "MMU Frontier";

    private static LauncherScreen Splash;
    private static bool Hidden;
    private static Process Server;
    private static bool UpdateOnly;             // --update-only: update the game, start nothing
    private static int AfterPid;                // --after <pid>: a process to wait for before anything starts
    private static string Extra = "";           // --extra "...": switches passed to the game
    private static string[] Args = new string[0];
    private static readonly object Logging = new object();  // one writer at a time: a log's lines come from several threads

    private static string Data { get { return Path.Combine(Root, "data"); } }
    private static string Logs { get { return Path.Combine(Data, "logs"); } }
    private static string PgBin { get { return Path.Combine(Root, "pgsql", "bin"); } }
    private static string PgData { get { return Path.Combine(Data, "pgdata"); } }
    private static string Node { get { return Path.Combine(Root, "node", "node.exe"); } }
    private static string Backend { get { return Path.Combine(Root, "backend"); } }
    private static string Game { get { return Path.Combine(Root, @"game\MMUSteam\Binaries\Win64\MMUSteam.exe"); } }

    // a free TCP port on 127.0.0.1 - start and end immediately, used only for probing
    private static bool PortFree(int port)
    {
        try
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch { return false; }
    }

    // the port a database already running belongs to (postmaster.pid: pid, data dir, start time, port)
    private static int RunningDbPort()
    {
        try
        {
            var l = File.ReadAllLines(Path.Combine(PgData, "postmaster.pid"));
            int port;
            // The port is on the fourth line of postmaster.pid. A file that is missing, short or
            // unreadable gives 0.
            if (l.Length > 3 && int.TryParse(l[3].Trim(), out port)) return port;
        }
        catch { }
        return 0;
    }

    // the game asks for its update by leaving this file: once the game has closed, the launcher
    // starts again
    private static string UpdateAsked { get { return Path.Combine(Data, @"update\update-now.txt"); } }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [STAThread]
    private static int Main(string[] args)
    {
        Args = args;
        if (args.Contains("/uninstall")) return Uninstall(false);
        if (args.Contains("/uninstall-now")) return Uninstall(true);

        // the leftover of a version put in just before: the .exe must not stay as the running image
        // (renames and deletes would fail with "access denied" for ever)
        try
        {
            string old = Application.ExecutablePath + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch { }

        // no game next to this file: the installed game is looked up and started from there
        if (!Directory.Exists(Path.Combine(Root, "game"))) return IntoTheGame();

        UpdateOnly = args.Contains("--update-only");
        int extraAt = Array.IndexOf(args, "--extra");
        // The text is appended as it stands to the game's command line, with no quoting.
        if (extraAt >= 0 && extraAt + 1 < args.Length) Extra = args[extraAt + 1];
        int afterAt = Array.IndexOf(args, "--after");
        // A pid that cannot be parsed leaves AfterPid at 0, so nothing is waited for.
        if (afterAt >= 0 && afterAt + 1 < args.Length) int.TryParse(args[afterAt + 1], out AfterPid);
        Hidden = args.Contains("--hidden");

        Application.EnableVisualStyles();
        Splash = new LauncherScreen(Updater.InstalledVersion(Root));
        Splash.Text = Title;
        Splash.ShowInTaskbar = true;
        Splash.TopMost = true;
        try { Splash.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        if (Hidden)
        {
            // --hidden: the window stays out of sight and out of the taskbar
            Splash.Opacity = 0;
            Splash.ShowInTaskbar = false;
            Splash.TopMost = false;
            Splash.Quiet = true;
        }
        Splash.Shown += delegate
        {
            // As a background thread, it does not keep the process alive once Application.Run
            // returns after the window closes.
            var t = new Thread(Run) { IsBackground = true };
            t.Start();
        };
        // Run only starts once the window has been shown, so Splash.Invoke from the worker thread
        // has a window handle to post to.
        Application.Run(Splash);
        return 0;
    }

    // the desktop's icons are drawn from their own cache: after a version's icons are put in the
    // desktop is invited to look again (told once per version - the icons file remembers which)
    private static void RefreshIcons()
    {
        try
        {
            string done = Path.Combine(Data, @"update\icons.txt");
            string now = Updater.InstalledVersion(Root);
            // The stored version text must match exactly. Any other text, or no file, sends the
            // notice again.
            if (File.Exists(done) && File.ReadAllText(done) == now) return;
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);    // SHCNE_ASSOCCHANGED
            Directory.CreateDirectory(Path.GetDirectoryName(done));
            File.WriteAllText(done, now);
            Log("launcher", "the desktop's icons told to look again (" + now + ")");
        }
        catch { }
    }

    private static void Say(string text)
    {
        Log("launcher", text);
        if (Splash != null) Splash.Say(text);
    }

    // the version whose notes were shown (or whose release carried none) - so they are shown once
    private static string NotesSeen { get { return Path.Combine(Data, @"update\notes-seen.txt"); } }

    private static void NotesShown(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NotesSeen));
            File.WriteAllText(NotesSeen, version);
        }
        catch { }
    }

    // the player's version changed since the notes were last shown: they are brought up
    private static void WhatsNew()
    {
        try
        {
            string version = Updater.VersionNumber(Updater.InstalledVersion(Root));
            string changelog = Path.Combine(Root, "changelog.json");
            if (version.Length == 0 || !File.Exists(changelog)) return;
            // only once an update has been put in
            if (!File.Exists(Path.Combine(Data, @"update\installed.txt"))) return;
            string seen = File.Exists(NotesSeen) ? File.ReadAllText(NotesSeen).Trim() : "";
            // An empty seen value on a first run still reads notes from the start of the changelog
            // up to this version.
            if (seen == version) return;                   // this version's notes are behind it already
            var notes = Updater.Notes(File.ReadAllText(changelog), seen, version);
            // This is recorded before the count check, so a version whose releases carried no
            // notes is also marked as seen and is not looked at again.
            NotesShown(version);                           // shown once, however it is read
            if (notes.Count == 0) return;
            Log("launcher", "what's new in " + version + ": " + notes.Count + " releases' notes shown");
            Splash.ShowNotes("WHAT'S NEW IN " + version, notes);
        }
        catch (Exception e) { Log("launcher", "no notes shown: " + e.Message); }
    }

    // waits for the game's window to answer, or at most the time given
    private static void WaitForTheGameWindow(Process game, int atMostMs)
    {
        var seen = Stopwatch.StartNew();
        while (seen.ElapsedMilliseconds < atMostMs)
        {
            Thread.Sleep(250);
            try
            {
                game.Refresh();
                if (game.HasExited) break;
                // the window's handle is there soon after the start - its first picture takes a
                // few seconds more
                if (game.MainWindowHandle != IntPtr.Zero && seen.ElapsedMilliseconds > 2500) break;
            }
            catch { break; }
        }
    }

    private static void Log(string file, string text)
    {
        try
        {
            Directory.CreateDirectory(Logs);
            lock (Logging) File.AppendAllText(Path.Combine(Logs, file + ".log"), DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
        }
        catch { }
    }

    private static void Fail(string text)
    {
        Log("launcher", "FAILED: " + text);
        // Invoke blocks until the popup is dismissed, so Stop runs only after the player has read
        // the message.
        Splash.Invoke(new MethodInvoker(delegate
        {
            Splash.TopMost = false;
            // a hidden launcher shows no popup
            if (!Hidden) MessageBox.Show(Splash, text + "\n\nDetails: " + Logs, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }));
        Stop();
        Splash.BeginInvoke(new MethodInvoker(Splash.Close));
    }

    private static void Run()
    {
        try
        {
            // --after: the process named there closes first
            if (AfterPid > 0)
            {
                Say("Closing the game for its update...");
                try
                {
                    // The wait is at most 2 minutes. A pid that no longer exists throws, and that
                    // is ignored.
                    using (Process old = Process.GetProcessById(AfterPid)) old.WaitForExit(120000);
                }
                catch { }
            }
            // Only a game started from this folder's Game path counts. A copy elsewhere does not
            // block this start.
            if (Process.GetProcessesByName("MMUSteam").Any(p => SamePath(p, Game)))
            {
                Splash.Invoke(new MethodInvoker(delegate
                {
                    MessageBox.Show(Splash, "MMU Frontier is already running.", Title);
                    Splash.Close();
                }));
                return;
            }
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Logs);
            KillOrphans();

            // 0) the game files: the update server first (only what changed comes), the installed ones otherwise
            Updater.Step = Splash.Step;
            Updater.Found = delegate(string from, string to, List<Updater.Release> notes)
            {
                Splash.Found(from, to, notes);
                // Recording the target version here makes WhatsNew find it as seen and stay quiet.
                // With no notes, nothing is recorded, and WhatsNew may still look after the
                // install.
                if (notes.Count > 0) NotesShown(to);     // shown in this window: WHAT'S NEW stays quiet for it
            };
            string updateError;
            // true means the launcher itself was replaced. The new copy is started with the same
            // switches, and this one closes without starting anything.
            if (Updater.Run(Root, Say, delegate(string m) { Log("update", m); }, Stop, out updateError))
            {
                Log("launcher", "the launcher was updated - the new one starts");
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, PassOn()) { UseShellExecute = false, WorkingDirectory = Root });
                Splash.BeginInvoke(new MethodInvoker(Splash.Close));
                return;
            }
            // A failed update is not fatal. The installed version is started after a 3 second
            // pause that lets the message be read.
            if (updateError != null)
            {
                Splash.Failed();
                Say("The update did not finish (" + updateError + ") - starting the version you have...");
                Thread.Sleep(3000);
            }

            RefreshIcons();
            WhatsNew();
            if (UpdateOnly)
            {
                Log("launcher", "update only: done" + (updateError != null ? " - FAILED: " + updateError : ""));
                Splash.BeginInvoke(new MethodInvoker(Splash.Close));
                return;
            }

            // 1) settings - generated at the first start (the database password, the district key, a pilot)
            var s = Settings();
            string dbPassword = s["db"];

            // 2) the database (its own cluster, its own port)
            Splash.Launch(1);
            if (!File.Exists(Path.Combine(PgData, "PG_VERSION")))
            {
                Say("Preparing the game's database (first start)...");
                string pw = Path.Combine(Data, "init.pw");
                // initdb reads the password from a file, so it never appears on the command line.
                File.WriteAllText(pw, dbPassword);
                int init = RunWait(Path.Combine(PgBin, "initdb.exe"),
                    Q("-D", PgData) + " -U mmu_dev " + Q("--pwfile=" + pw) + " -A scram-sha-256 -E UTF8 --locale=C",
                    Root, null, "database-init", 180000, true);
                // the password file does not stay in the install folder
                try { File.Delete(pw); } catch { }
                if (init != 0) { Fail("The game's database could not be prepared (initdb " + init + ")."); return; }
            }
            Say("Starting the game's database...");
            // a database already running (pg_ctl status 0) is used as it is: its port is written in
            // its own postmaster.pid, and the backend is given that one
            if (RunWait(Path.Combine(PgBin, "pg_ctl.exe"), Q("-D", PgData) + " status", Root, null, null, 20000, false) != 0)
            {
                // the first free port of the list
                DbPort = DbPorts.FirstOrDefault(PortFree);
                if (DbPort == 0)
                {
                    Fail("The game's database found no free port (tried " + string.Join(", ", DbPorts) + ").");
                    return;
                }
                Log("launcher", "the database's port: " + DbPort);
                int start = RunWait(Path.Combine(PgBin, "pg_ctl.exe"),
                    Q("-D", PgData) + " " + Q("-l", Path.Combine(Logs, "database.log")) + " -o \"-p " + DbPort + " -c listen_addresses=127.0.0.1\" -w -t 90 start",
                    Root, null, null, 120000, false);
                if (start != 0) { Fail("The game's database did not start (pg_ctl " + start + ", port " + DbPort + ")."); return; }
            }
            else
            {
                int running = RunningDbPort();
                // If the pid file gave no port, DbPort keeps its starting value of 45449.
                if (running > 0) DbPort = running;
                Log("launcher", "the database was running, on port " + DbPort);
            }
            var dbEnv = new Dictionary<string, string> { { "PGPASSWORD", dbPassword } };
            string psql = Path.Combine(PgBin, "psql.exe");
            string conn = "-h 127.0.0.1 -p " + DbPort + " -U mmu_dev -d postgres";
            // The mustSay "1" turns this into an existence test. It returns 0 only when psql
            // printed exactly 1, and anything else, including an error, leads to CREATE DATABASE.
            if (RunWait(psql, conn + " -tAc \"SELECT 1 FROM pg_database WHERE datname='mmu_steam_dev'\"", Root, dbEnv, "database-make", 30000, true, "1") != 0)
            {
                if (RunWait(psql, conn + " -c \"CREATE DATABASE mmu_steam_dev\"", Root, dbEnv, "database-make", 30000, true) != 0)
                { Fail("The game's database could not be made."); return; }
            }

            // 3) the game's server (MMU_DEV_AUTH=1)
            Splash.Launch(2);
            Say("Starting the game's server...");
            var benv = new Dictionary<string, string>();
            benv["MMU_DATABASE_URL"] = "postgresql://mmu_dev:" + dbPassword + "@127.0.0.1:" + DbPort + "/mmu_steam_dev";
            benv["MMU_DISTRICT_KEY"] = s["key"];
            benv["MMU_DEV_AUTH"] = "1";
            benv["MMU_BACKEND_PORT"] = BackendPort.ToString();
            if (RunWait(Node, Q(Path.Combine(Backend, @"src\migrate.mjs")), Backend, benv, "server-migrate", 120000, true) != 0)
            { Fail("The game's server could not update its database."); return; }
            Server = StartLogged(Node, Q(Path.Combine(Backend, @"src\server.mjs")), Backend, benv, "server");
            var up = false;
            // The loop tries 80 times with 250 ms between tries, about 20 s, plus up to 1.5 s per
            // health request. It ends early once the server's process has exited.
            for (int i = 0; i < 80 && !up; i++)
            {
                Thread.Sleep(250);
                up = Healthy();
                // A server that has exited will not come up, so the polling stops at once.
                if (Server.HasExited) break;
            }
            if (!up) { Fail("The game's server did not start."); return; }

            // 4) the game, pointed at it
            Splash.Launch(3);
            Say("Starting the game...");
            // a request for an update left from an earlier run is cleared before the game starts
            string asked = UpdateAsked;
            // Clearing it here means only a request made during this game session leads to a
            // relaunch.
            try { if (File.Exists(asked)) File.Delete(asked); } catch { }

            var p = new ProcessStartInfo(
                Game,
                "\"/Game/Maps/AresPrototype?MMUPilot=" + s["pilot"] + "\" -MMUMenu -MMULauncher -windowed -ResX=1600 -ResY=900 -ExecCmds=\"t.MaxFPS 120\" " + Extra);
            p.UseShellExecute = false;
            p.WorkingDirectory = Path.GetDirectoryName(Game);
            // MMU_* from the launcher's own environment does not reach the game: only the values set here
            foreach (string key in p.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MMU_", StringComparison.OrdinalIgnoreCase)).ToList())
                p.EnvironmentVariables.Remove(key);
            p.EnvironmentVariables["MMU_DISTRICT_KEY"] = s["key"];
            p.EnvironmentVariables["MMU_DEV_AUTH"] = "1";
            p.EnvironmentVariables["MMU_BACKEND_URL"] = "http://127.0.0.1:" + BackendPort;
            Process game = Process.Start(p);
            Log("launcher", "game started (pid " + game.Id + ")");
            // with notes shown, the launcher's window stays until the game's window answers
            if (Splash.HasNotes && !Hidden) WaitForTheGameWindow(game, 30000);
            else Thread.Sleep(2500);
            Splash.BeginInvoke(new MethodInvoker(Splash.Hide));
            game.WaitForExit();
            Log("launcher", "game closed (exit " + game.ExitCode + ")");

            // The server and database are stopped before any relaunch, so the new launcher finds
            // its ports and data folder free.
            Stop();
            if (File.Exists(asked))
            {
                try { File.Delete(asked); } catch { }
                Log("launcher", "the game asked for its update - the launcher starts again");
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, PassOn()) { UseShellExecute = false, WorkingDirectory = Root });
            }
            Splash.BeginInvoke(new MethodInvoker(Splash.Close));
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }

    // this launcher's own switches, passed on to the launcher started next
    private static string PassOn()
    {
        var l = new List<string>();
        for (int i = 0; i < Args.Length; i++)
        {
            // The pid is skipped along with the switch, so the launcher started next does not wait
            // on a process that has already closed.
            if (Args[i] == "--after") { i++; continue; }   // --after and its pid are not passed on
            l.Add(Args[i].Contains(" ") ? "\"" + Args[i] + "\"" : Args[i]);
        }
        return string.Join(" ", l.ToArray());
    }

    private static void Stop()
    {
        try
        {
            if (Server != null && !Server.HasExited) { Server.Kill(); Server.WaitForExit(5000); }
        }
        catch { }
        KillOrphans();
        // "-m fast" stops the database without waiting for its clients to disconnect, and -w waits
        // up to 30 s for it to go down.
        try { RunWait(Path.Combine(PgBin, "pg_ctl.exe"), Q("-D", PgData) + " -m fast -w -t 30 stop", Root, null, null, 40000, false); }
        catch { }
    }

    // a server from this folder's node left behind
    private static void KillOrphans()
    {
        foreach (Process n in Process.GetProcessesByName("node"))
        {
            if (SamePath(n, Node))
            {
                try { n.Kill(); n.WaitForExit(3000); }
                catch { }
            }
        }
    }

    private static bool SamePath(Process p, string path)
    {
        // Reading MainModule can throw, for example for a process of another user or with higher
        // rights. Such a process then counts as not being this one.
        try { return String.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static bool Healthy()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + BackendPort + "/health");
            r.Timeout = 1500;
            r.Proxy = null;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                return resp.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    // one setting per line in data/settings.txt, generated at the launcher's first start
    private static Dictionary<string, string> Settings()
    {
        string path = Path.Combine(Data, "settings.txt");
        var d = new Dictionary<string, string>();
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int c = line.IndexOf('=');
                // A line with no '=', or with '=' first, is skipped. For a key given twice, the
                // later line wins. Only the value is trimmed, not the key.
                if (c > 0) d[line.Substring(0, c)] = line.Substring(c + 1).Trim();
            }
        }
        bool changed = false;
        if (!d.ContainsKey("db")) { d["db"] = Hex(24); changed = true; }
        if (!d.ContainsKey("key")) { d["key"] = Hex(32); changed = true; }
        if (!d.ContainsKey("pilot")) { d["pilot"] = Guid.NewGuid().ToString(); changed = true; }
        // The file is written only when a value was generated, so existing passwords and keys stay
        // as they are from one start to the next.
        if (changed) File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        return d;
    }

    private static string Hex(int bytes)
    {
        byte[] b = new byte[bytes];
        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
        // 24 bytes give 48 lowercase hex characters, and 32 bytes give 64.
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    private static string Q(string a) { return "\"" + a + "\""; }
    private static string Q(string flag, string a) { return flag + " \"" + a + "\""; }

    // run a tool, capture its output into the log file; mustSay: the output, trimmed, has to be
    // exactly this (psql -tAc "SELECT 1" prints the 1)
    private static int RunWait(string exe, string args, string cwd, Dictionary<string, string> env, string log, int timeoutMs, bool capture, string mustSay = null)
    {
        var p = new ProcessStartInfo(exe, args);
        p.UseShellExecute = false;
        p.CreateNoWindow = true;
        p.WorkingDirectory = cwd;
        p.RedirectStandardOutput = capture;
        p.RedirectStandardError = capture;
        if (env != null) foreach (var kv in env) p.EnvironmentVariables[kv.Key] = kv.Value;
        var said = new StringBuilder();
        using (var pr = new Process())
        {
            pr.StartInfo = p;
            if (capture)
            {
                pr.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) lock (said) said.AppendLine(e.Data); };
                pr.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) lock (said) said.AppendLine(e.Data); };
            }
            pr.Start();
            if (capture) { pr.BeginOutputReadLine(); pr.BeginErrorReadLine(); }
            // A tool that outlives the timeout is killed and reported as -1, which every caller
            // treats as a failure.
            if (!pr.WaitForExit(timeoutMs))
            {
                try { pr.Kill(); }
                catch { }
                if (log != null) Log(log, "TIMED OUT: " + Path.GetFileName(exe) + " " + args);
                return -1;
            }
            // the parameterless WaitForExit() also waits until the redirected output has been read
            pr.WaitForExit();
            string acc;
            lock (said) acc = said.ToString();
            if (log != null) Log(log, Path.GetFileName(exe) + " -> " + pr.ExitCode + Environment.NewLine + acc.Replace(EnvValue(env, "PGPASSWORD"), "***"));
            // When mustSay is given, it replaces the exit code: 0 on an exact match, 1 otherwise.
            if (mustSay != null) return acc.Trim() == mustSay ? 0 : 1;
            return pr.ExitCode;
        }
    }

    private static string EnvValue(Dictionary<string, string> env, string key)
    {
        string v;
        // String.Replace throws when asked to replace an empty string, so with no password a "\0"
        // stands in as the value to mask. A NUL never occurs in the captured text, so the log
        // passes through unchanged.
        return (env != null && env.TryGetValue(key, out v) && v.Length > 0) ? v : "\0";
    }

    // a process the launcher keeps: its output goes to its log file, it is stopped with the launcher
    private static Process StartLogged(string exe, string args, string cwd, Dictionary<string, string> env, string log)
    {
        var p = new ProcessStartInfo(exe, args);
        p.UseShellExecute = false;
        p.CreateNoWindow = true;
        p.WorkingDirectory = cwd;
        p.RedirectStandardOutput = true;
        p.RedirectStandardError = true;
        // env must not be null here, unlike in RunWait.
        foreach (var kv in env) p.EnvironmentVariables[kv.Key] = kv.Value;
        var pr = new Process();
        pr.StartInfo = p;
        pr.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) Log(log, e.Data); };
        pr.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) Log(log, e.Data); };
        pr.Start();
        pr.BeginOutputReadLine();
        pr.BeginErrorReadLine();
        return pr;
    }

    // -- a player's shortcut: the game's folder is told by the install record, and run from there --
    private static int IntoTheGame()
    {
        Application.EnableVisualStyles();
        string where = null;
        try
        {
            using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MMUFrontier"))
            {
                if (key != null) where = Convert.ToString(key.GetValue("InstallLocation"));
            }
        }
        catch { }
        // When the registry gives no usable folder, this fixed folder is tried before giving up.
        if (string.IsNullOrEmpty(where) || !Directory.Exists(Path.Combine(where, "game"))) where = @"C:\Games\MMU Frontier";
        if (!Directory.Exists(Path.Combine(where, "game")))
        {
            MessageBox.Show("MMU Frontier is not installed on this PC.\n\nDownload the full installer (MMU-Frontier-Setup.exe) and run it first.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        string game = Path.Combine(where, @"game\MMUSteam\Binaries\Win64\MMUSteam.exe");
        string target = Path.Combine(where, "MMU Frontier.exe");
        // A process name is its file name without ".exe", so the installed launcher appears under
        // Title.
        if (Process.GetProcessesByName("MMUSteam").Any(p => SamePath(p, game)) || Process.GetProcessesByName(Title).Any(p => SamePath(p, target)))
        {
            MessageBox.Show("MMU Frontier is running - close it, then run this again.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        try
        {
            // The copy only happens when running from somewhere else. Copying over the running
            // image would fail.
            if (!String.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                // A read-only target is made writable first so that the overwrite can succeed.
                if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                File.Copy(Application.ExecutablePath, target, true);     // this launcher replaces the installed one
            }
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = where });
            return 0;
        }
        catch (Exception e)
        {
            MessageBox.Show("MMU Frontier could not be updated: " + e.Message + "\n\nThe game is in " + where + ".", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // -- taking MMU Frontier off this PC: its shortcuts, its firewall rules and its game folder --
    private static bool Elevated()
    {
        return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private static int Uninstall(bool now)
    {
        // Without /uninstall-now, or without administrator rights, the player is asked first and
        // the program starts again elevated. A declined elevation prompt throws and is ignored.
        if (!now || !Elevated())
        {
            if (MessageBox.Show("Remove MMU Frontier from this PC, with this PC's pilots and saved progress?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "/uninstall-now") { Verb = "runas", UseShellExecute = true }); }
            catch { }
            return 0;
        }
        foreach (Process p in Process.GetProcessesByName("MMUSteam"))
        {
            if (SamePath(p, Game))
            {
                try { p.Kill(); p.WaitForExit(5000); }
                catch { }
            }
        }
        KillOrphans();
        try { RunWait(Path.Combine(PgBin, "pg_ctl.exe"), Q("-D", PgData) + " -m fast -w -t 30 stop", Root, null, null, 40000, false); }
        catch { }
        // The exit codes are ignored, because a rule that is missing is not an error here.
        RunWait("netsh.exe", "advfirewall firewall delete rule name=\"MMU Frontier\"", Root, null, null, 30000, false);
        RunWait("netsh.exe", "advfirewall firewall delete rule name=\"MMU Frontier (dev build)\"", Root, null, null, 30000, false);
        foreach (string shortcut in new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "MMU Frontier.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MMU Frontier.lnk") })
        {
            try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch { }
        }
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Title);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
        // false: a missing key does not throw.
        try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MMUFrontier", false); }
        catch { }
        // this program still runs from the folder: it is removed after this process has closed
        MessageBox.Show("MMU Frontier was removed from this PC.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The launcher's own .exe lies inside Root and cannot be deleted while it runs. cmd waits
        // 4 seconds so this process can exit, then removes the folder. Its working directory is
        // the temp folder so that cmd itself does not hold Root open.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 4 /nobreak >nul & rmdir /s /q \"" + Root + "\"") { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        return 0;
    }

    /// <summary>
    /// BaseDirectory ends with a backslash (a / under Mono). Trimming it keeps paths such as the
    /// quoted rmdir argument from ending in \" , and the updater's relative paths whole.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
}
