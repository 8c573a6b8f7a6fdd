using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
public static class Updater
{
    public const string DefaultBase = "https://downloads.example/download/steam-updates/";

    // What is being done, and how much of it is done (a slot: 1 = checking
    // what is here, 2 = what is already here, 3 = downloading, 4 = putting
    // it together, 5 = putting it in place, 6 = done).
    public static Action<int, long, long> Step = delegate(int slot, long done, long total) { };

    // The versions found (the number had, the number gone to) and the
    // releases between them (most recent first, up to three).
    public static Action<string, string, List<Release>> Found
        = delegate(string had, string gone, List<Release> found) { };

    // A version, and what changed in it. The .Version is only good for ordering.
    public class Release
    {
        public string Version = "";
        public string Title = "";
        public List<string> Notes = new List<string>();
    }

    // One file in the release: its path under the game's folder, its
    // size, its whole hash, and the pieces it is made of, in order.
    class RFile
    {
        public string Path;
        public long Size;
        public string Hash;
        public List<RPiece> Pieces = new List<RPiece>();
    }

    // One piece: its hash, its length, and its size as it is sent.
    class RPiece
    {
        public string Hash;
        public int Length, Sent;
    }

    // A piece this computer has already: the file it is in, and where.
    class Held
    {
        public string File;
        public long At;
        public int Length;
    }

    // Brings the install up to the server's latest build. Returns true when
    // the running program itself was replaced and has to be started again.
    public static bool Run(string root, Action<string> say, Action<string> log, Action stopAll, out string failed)
    {
        failed = null;
        // The server is reached over TLS 1.2, which .NET 4.5 does not enable by default.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The limit sits above the four workers, so the notes and other requests are not queued
        // behind them.
        ServicePointManager.DefaultConnectionLimit = 8;
        string dataDir = Path.Combine(root, "data");
        string upDir  = Path.Combine(dataDir, "update");
        string baseUrl = Base(root);

        say("Looking for an update...");
        Dictionary<string, object> latest;
        // The ticks make every request address unique, so no cache in between returns an old
        // latest.json.
        try { latest = Parse(Encoding.UTF8.GetString(Get(baseUrl + "latest.json?t=" + DateTime.UtcNow.Ticks, 2500))); }
        catch (Exception e) { log("no update looked at (" + baseUrl + "latest.json): " + e.Message); return false; }
        string build    = Str(latest, "build");
        string version  = Str(latest, "version");
        string manifest = Str(latest, "manifest");
        if (build.Length == 0 || manifest.Length == 0) { log("latest.json says no build"); return false; }

        string current = Installed(root);
        if (current == build) { log("up to date: " + build); return false; }
        // This copy is newer than the server's latest. Say so and stop: the
        // update would put an older one in its place.
        if (current.Length > 0 && string.CompareOrdinal(build, current) < 0)
        {
            log("this copy (" + current + ") is newer than the server's latest (" + build + ") - kept");
            return false;
        }

        bool replaced = false;
        try
        {
            log("update to " + build + " (" + version + ") from " + baseUrl);
            say("Update " + version + ": getting its list...");
            List<RFile> files = Manifest(Encoding.UTF8.GetString(Get(baseUrl + manifest, 60000)));
            Directory.CreateDirectory(upDir);

            string before  = VersionNumber(InstalledVersion(root));
            string through = VersionNumber(version);
            var found = new List<Release>();
            try { found = NotesOf(files, baseUrl, before, through); log(found.Count + " releases' notes"); }
            catch (Exception e) { log("no notes: " + e.Message); }
            Found(before, through, found);

            // Slot 1: looking at what is here already, counted in the
            // sizes of the release's files.
            Step(1, 0, 1);
            Dictionary<string, string[]> seen = LoadSeen(Path.Combine(upDir, "files.txt"));
            var need = new List<RFile>();
            // The minimum of 1 keeps progress from dividing by zero on an empty release.
            var checkTotal = Math.Max(1L, files.Sum(f => f.Size));
            long was = 0;
            foreach (RFile f in files)
            {
                string path = Local(root, f.Path);
                FileInfo fi = new FileInfo(path);
                if (fi.Exists && fi.Length == f.Size)
                {
                    string okHash = null;
                    string[] s;
                    // The cached hash is reused only when both size and last-write time still
                    // match. Any touch to the file forces a full rehash.
                    if (seen.TryGetValue(f.Path, out s) && s[0] == fi.Length.ToString() && s[1] == fi.LastWriteTimeUtc.Ticks.ToString()) okHash = s[2];
                    else
                    {
                        okHash = Chunker.FileHash(path, delegate(long d) { Progress(say, "Update " + version + ": checking your files", was + d, checkTotal); Step(1, was + d, checkTotal); });
                        seen[f.Path] = new string[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), okHash };
                    }
                    if (okHash == f.Hash) { was += f.Size; Step(1, was, checkTotal); continue; }
                }
                was += f.Size;
                need.Add(f);
                Step(1, was, checkTotal);
            }
            SaveSeen(Path.Combine(upDir, "files.txt"), seen);
            log(need.Count + " of " + files.Count + " files to update");

            if (need.Count > 0)
            {
                // What this computer has already, by piece, out of
                // the files here that are to be updated.
                // Slot 2: its amount is what has been read of them.
                var held = new Dictionary<string, Held>();
                // This total counts only the files to update that exist here, since only they are
                // read for pieces.
                long holdTotal = Math.Max(1L, need.Where(f => File.Exists(Local(root, f.Path))).Sum(f => new FileInfo(Local(root, f.Path)).Length));
                long holdDone = 0;
                Step(2, 0, holdTotal);
                foreach (RFile f in need)
                {
                    string curPath = Local(root, f.Path);
                    if (!File.Exists(curPath)) continue;
                    // The callback adds file-local bytes to the running total. For example, a
                    // second file 40 bytes in after 100 bytes gives 140.
                    was = holdDone;
                    foreach (Chunker.Piece p in Chunker.Pieces(curPath, delegate(long d) { Progress(say, "Update " + version + ": what this PC has already", was + d, holdTotal); Step(2, was + d, holdTotal); }))
                    {
                        // The first file seen holding a piece wins. Later duplicates of the same
                        // hash are ignored.
                        if (!held.ContainsKey(p.Hash)) held[p.Hash] = new Held { File = curPath, At = p.At, Length = p.Length };
                    }
                    holdDone += new FileInfo(curPath).Length;
                }

                // What this computer does not have already, by
                // piece, and is brought down. If it stops in the
                // middle, the pieces that came down are still here
                // when it comes back again. Slot 3 is counted in
                // the pieces' sizes as they are sent.
                string pDir = Path.Combine(upDir, "pieces");
                Directory.CreateDirectory(pDir);
                var missing = new Dictionary<string, RPiece>();
                foreach (RFile f in need)
                    foreach (RPiece p in f.Pieces)
                        if (!held.ContainsKey(p.Hash) && !missing.ContainsKey(p.Hash)) missing[p.Hash] = p;
                // The total can be zero when every piece is held. Slot 3 then reports 0 of 0.
                long downTotal = missing.Values.Sum(p => (long)p.Sent), downDone = 0;
                string downError = null;
                log(missing.Count + " pieces to download, " + (downTotal / 1048576.0).ToString("N1") + " MB");
                Step(3, 0, downTotal);
                var queue = new ConcurrentQueue<RPiece>(missing.Values);
                var workers = new Thread[4];
                for (int i = 0; i < workers.Length; i++)
                {
                    workers[i] = new Thread(delegate()
                    {
                        RPiece p;
                        // One failed piece sets downError. Every worker then stops after its
                        // current piece instead of draining the queue.
                        while (downError == null && queue.TryDequeue(out p))
                        {
                            string done = Path.Combine(pDir, p.Hash);
                            try
                            {
                                if (!File.Exists(done) || new FileInfo(done).Length != p.Length)
                                {
                                    // Tries up to three times: a download cut off in the
                                    // middle, or a piece that does not check out.
                                    byte[] data = null; Exception last = null;
                                    for (int att = 0; att < 3 && data == null; att++)
                                    {
                                        try
                                        {
                                            byte[] got = Get(baseUrl + Chunker.PiecePath(p.Hash), 60000);
                                            // A piece may come raw or packed. It is taken as raw
                                            // only when both its length and its hash match, and is
                                            // unpacked otherwise.
                                            byte[] b = (got.Length == p.Length && Chunker.HashBytes(got, 0, got.Length) == p.Hash)
                                                ? got : Chunker.Unpack(got, p.Length);
                                            if (Chunker.HashBytes(b, 0, b.Length) != p.Hash) throw new Exception("a piece came damaged");
                                            data = b;
                                        }
                                        catch (Exception e) { last = e; Thread.Sleep(800 * (att + 1)); }
                                    }
                                    if (data == null) throw last;
                                    // Pieces are written to .part and then moved. A file under the
                                    // final name is therefore whole, and the length check above
                                    // lets a resumed run skip it.
                                    File.WriteAllBytes(done + ".part", data);
                                    if (File.Exists(done)) File.Delete(done);
                                    File.Move(done + ".part", done);
                                }
                                // Four threads add to downDone, so the sum has to be atomic. Step
                                // and say are called from worker threads here.
                                long now = Interlocked.Add(ref downDone, p.Sent);
                                Step(3, now, downTotal);
                                say("Downloading the update " + version + "... " + (now / 1048576.0).ToString("N0") + " of " + (downTotal / 1048576.0).ToString("N0") + " MB");
                            }
                            catch (Exception e) { downError = e.Message; }
                        }
                    }) { IsBackground = true };
                    workers[i].Start();
                }
                foreach (Thread w in workers) w.Join();
                if (downError != null) throw new Exception("the download stopped: " + downError);

                // Put it together, and the old files away.
                say("Update " + version + ": putting it together...");
                // Slot 4: putting it together, counted in the sizes
                // of the files made.
                long makeTotal = Math.Max(1L, need.Sum(f => f.Size));
                long madeDone = 0;
                Step(4, 0, makeTotal);
                foreach (RFile f in need)
                {
                    string path = Local(root, f.Path);
                    string tmp  = path + ".mmu-new";
                    // Progress moves forward before the file is made, so the bar leads the work by
                    // one file.
                    madeDone += f.Size;
                    Step(4, madeDone, makeTotal);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream outs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                    using (SHA256 sha = new SHA256CryptoServiceProvider())
                    {
                        foreach (RPiece p in f.Pieces)
                        {
                            byte[] data;
                            Held h;
                            // Held pieces are read out of the current files in place. That is why
                            // every file is made before any file is moved, since moving first
                            // would overwrite the source of later pieces.
                            if (held.TryGetValue(p.Hash, out h))
                            {
                                data = new byte[h.Length];
                                using (FileStream read = new FileStream(h.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    read.Position = h.At;
                                    int got = 0;
                                    // A short read stops the loop. A piece past the file's end
                                    // stays zero-filled, and the whole-file hash below catches it.
                                    while (got < h.Length) { int n = read.Read(data, got, h.Length - got); if (n <= 0) break; got += n; }
                                }
                            }
                            else data = File.ReadAllBytes(Path.Combine(pDir, p.Hash));
                            outs.Write(data, 0, data.Length);
                            sha.TransformBlock(data, 0, data.Length, null, 0);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // The whole file is checked before anything is moved. A mismatch throws,
                        // and the failure path removes the .mmu-new files.
                        if (Chunker.Hex(sha.Hash) != f.Hash) throw new Exception("a made file does not check out: " + f.Path);
                    }
                }

                // Stop what is running when files outside the game's folder change.
                if (need.Any(f => !f.Path.StartsWith("game/", StringComparison.OrdinalIgnoreCase))) { stopAll(); }

                // Put the made files in place; version.json comes later. The
                // running program is set aside as .old, as Windows lets a
                // running .exe be renamed but not deleted.
                say("Update " + version + ": putting it in place...");
                // Slot 5: putting them in place, counted in files.
                string curLaunch = Path.GetFullPath(Application.ExecutablePath);
                int putTotal = Math.Max(1, need.Count);
                int putDone = 0;
                Step(5, 0, putTotal);
                // version.json is left until the end. If anything fails before then, the old build
                // stays recorded and the next run tries again.
                foreach (RFile f in need.Where(f => !f.Path.Equals("version.json", StringComparison.OrdinalIgnoreCase)))
                {
                    string dest = Local(root, f.Path);
                    string tmp = dest + ".mmu-new";
                    Step(5, ++putDone, putTotal);
                    // Only the running launcher is renamed aside. Setting replaced tells the
                    // caller to restart into the new executable.
                    if (string.Equals(Path.GetFullPath(dest), curLaunch, StringComparison.OrdinalIgnoreCase))
                    {
                        string aside = dest + ".old";
                        if (File.Exists(aside)) File.Delete(aside);
                        File.Move(dest, aside);
                        File.Move(tmp, dest);
                        replaced = true;
                    }
                    else
                    {
                        if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                        File.Move(tmp, dest);
                        var fi = new FileInfo(dest);
                        // The new file's size and time go into the cache with the release hash, so
                        // the next check skips rehashing it.
                        seen[f.Path] = new string[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), f.Hash };
                    }
                }
            }

            // Every file this release owns, so the next one knows which of
            // our own old ones it can take away.
            var ownedNow = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            // Files the release no longer lists: the ones the last
            // install put down, and the game's .pak, .utoc, .ucas, .sig
            // and .pdb files in its Content\Paks and Binaries\Win64
            // folders. Nothing under data or the game's Saved folder
            // is touched.
            string instList = Path.Combine(upDir, "installed.txt");
            var ownedBefore = new List<string>();
            // Only paths the last install recorded and this release no longer lists are taken.
            if (File.Exists(instList)) ownedBefore.AddRange(File.ReadAllLines(instList).Where(p => p.Length > 0 && !ownedNow.Contains(p)));
            foreach (string sub in new string[] { "game\\MMUSteam\\Content\\Paks", "game\\MMUSteam\\Binaries\\Win64" })
            {
                string dir = Path.Combine(root, sub);
                if (!Directory.Exists(dir)) continue;
                foreach (string path in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    // The full path is turned into the manifest's form, relative with forward
                    // slashes, so it can be compared to the release's paths. This assumes root has
                    // no trailing separator.
                    string rel = path.Substring(root.Length + 1).Replace('\\', '/');
                    if ((ext == ".pak" || ext == ".utoc" || ext == ".ucas" || ext == ".sig" || ext == ".pdb") && !ownedNow.Contains(rel)) ownedBefore.Add(rel);
                }
            }
            foreach (string p in ownedBefore.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string low = p.ToLowerInvariant();
                // User data and saves are never deleted, even when listed.
                if (low.StartsWith("data/") || low.StartsWith("game/mmusteam/saved/")) continue;
                try
                {
                    string dest = Local(root, p);
                    if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); log("taken away: " + p); }
                }
                catch (Exception e) { log("could not take away " + p + ": " + e.Message); }
            }
            // This records every path of this release for the next run's removal of stale files.
            File.WriteAllLines(instList, files.Select(f => f.Path).ToArray());

            RFile vf = files.FirstOrDefault(f => f.Path.Equals("version.json", StringComparison.OrdinalIgnoreCase));
            string verPath = Path.Combine(root, "version.json");
            if (vf != null)
            {
                if (File.Exists(verPath + ".mmu-new"))
                {
                    if (File.Exists(verPath)) File.Delete(verPath);
                    File.Move(verPath + ".mmu-new", verPath);
                }
            }
            // version.json is written by hand when the release carried none or it names a
            // different build.
            if (Installed(root) != build)
                File.WriteAllText(verPath, "{\"version\":\"" + version.Replace("\"", "'") + "\",\"build\":\"" + build + "\"}");

            SaveSeen(Path.Combine(upDir, "files.txt"), seen);
            // Pieces are deleted only after a full success. On failure they stay so the next run
            // downloads only what is still missing.
            try { Directory.Delete(Path.Combine(upDir, "pieces"), true); } catch { }
            log("updated to " + build);

            Step(6, 1, 1);
            say("Updated to " + version + ".");
        }
        catch (Exception e)
        {
            failed = e.Message;
            log("UPDATE FAILED: " + e);
            // Half-made or unplaced .mmu-new files are removed so they cannot be mistaken for
            // finished ones. Pieces and files already moved stay as they are.
            foreach (string f in Directory.GetFiles(root, "*.mmu-new", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { }
        }
        return replaced;
    }

    // The address the updates are fetched from: the "base" in update.json
    // beside the install, or the default one.
    public static string Base(string root)
    {
        try
        {
            string p = Path.Combine(root, "update.json");
            if (File.Exists(p))
            {
                string b = Str(Parse(File.ReadAllText(p)), "base");
                // Only values starting with http are used, and a trailing slash is added so file
                // names can be appended.
                if (b.StartsWith("http")) return b.EndsWith("/") ? b : b + "/";
            }
        }
        catch { }
        return DefaultBase;
    }

    public static string Installed(string root)
    {
        try
        {
            string p = Path.Combine(root, "version.json");
            return File.Exists(p) ? Str(Parse(File.ReadAllText(p)), "build") : "";
        }
        catch { return ""; }
    }

    // The version name the install was last updated to.
    public static string InstalledVersion(string root)
    {
        try
        {
            string p = Path.Combine(root, "version.json");
            return File.Exists(p) ? Str(Parse(File.ReadAllText(p)), "version") : "";
        }
        catch { return ""; }
    }

    static string Local(string root, string rel) { return Path.Combine(root, rel.Replace('/', '\\')); }

    // Brings down the release's changelog.json, piece by piece like any
    // other file in the manifest, and reads the releases in it.
    static List<Release> NotesOf(List<RFile> files, string baseUrl, string after, string upTo)
    {
        RFile changes = files.FirstOrDefault(x => x.Path.Equals("changelog.json", StringComparison.OrdinalIgnoreCase));
        // The notes are skipped when the file is missing or over 1 MiB (1048576 bytes).
        if (changes == null || changes.Size > 1048576) return new List<Release>();
        using (MemoryStream all = new MemoryStream())
        {
            foreach (RPiece p in changes.Pieces)
            {
                // The short timeout keeps slow notes from holding up the update. Any error is
                // caught by the caller.
                byte[] got = Get(baseUrl + Chunker.PiecePath(p.Hash), 6000);
                byte[] b = (got.Length == p.Length && Chunker.HashBytes(got, 0, got.Length) == p.Hash)
                    ? got : Chunker.Unpack(got, p.Length);
                if (Chunker.HashBytes(b, 0, b.Length) != p.Hash) throw new Exception("its notes came damaged");
                all.Write(b, 0, b.Length);
            }
            return Notes(Encoding.UTF8.GetString(all.ToArray()), after, upTo);
        }
    }

    // The releases newer than "after" and not newer than "upTo" (only
    // "upTo" itself when "after" is not known), most recent first, up to three.
    public static List<Release> Notes(string json, string after, string upTo)
    {
        var list = new List<Release>();
        object rel;
        Dictionary<string, object> top = Parse(json.TrimStart('\uFEFF'));
        if (top == null || !top.TryGetValue("releases", out rel) || rel == null || rel is string || !(rel is IEnumerable)) return list;
        foreach (object o in (IEnumerable)rel)
        {
            var r = o as Dictionary<string, object>;
            if (r == null) continue;
            string v = VersionNumber(Str(r, "version"));
            if (v.Length == 0) continue;
            if (upTo.Length > 0 && Newer(v, upTo)) continue;
            // With no known previous version, only the release exactly equal to upTo is kept.
            if (after.Length > 0 ? !Newer(v, after) : v != upTo) continue;
            var one = new Release { Version = v, Title = Str(r, "title") };
            object notes;
            if (r.TryGetValue("notes", out notes) && notes != null && !(notes is string) && notes is IEnumerable)
            {
                foreach (object n in (IEnumerable)notes)
                    if (n != null && Convert.ToString(n).Trim().Length > 0) one.Notes.Add(Convert.ToString(n).Trim());
            }
            list.Add(one);
        }
        // This sorts newest first. Equal versions keep no guaranteed order.
        list.Sort(delegate(Release a, Release b) { return Newer(a.Version, b.Version) ? -1 : Newer(b.Version, a.Version) ? 1 : 0; });
        return list.Take(3).ToList();
    }

    // The number out of a version's name ("v1.2.3 beta" is "1.2.3").
    public static string VersionNumber(string words)
    {
        // The first run of digits and dots is taken. For example, "build 12 v1.3" gives "12".
        Match m = Regex.Match(words ?? "", "\\d+(\\.\\d+)+|\\d+");
        return m.Success ? m.Value : "";
    }

    static bool Newer(string a, string b)
    {
        string[] x = a.Split('.');
        string[] y = b.Split('.');
        // Missing parts count as 0 and unreadable parts parse as 0, so "1.2" and "1.2.0" are equal
        // and neither is newer.
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int l = 0, r = 0;
            if (i < x.Length) int.TryParse(x[i], out l);
            if (i < y.Length) int.TryParse(y[i], out r);
            if (l != r) return l > r;
        }
        return false;
    }

    static void Progress(Action<string> say, string what, long done, long total)
    {
        // The percentage is capped at 100. For example, done 150 of total 100 shows "100 %".
        say(what + "... " + Math.Min(100L, done * 100L / Math.Max(1L, total)) + " %");
    }

    static byte[] Get(string url, int timeoutMs)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "MMU-Frontier-Launcher";
        // No decompression is applied, so the byte count matches the piece's sent size and the
        // bytes can be hashed or unpacked as sent.
        req.AutomaticDecompression = DecompressionMethods.None;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    static Dictionary<string, object> Parse(string json)
    {
        // Raised above the default limit so a large manifest still parses.
        return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
    }

    static string Str(Dictionary<string, object> o, string k)
    {
        object v;
        if (o == null || !o.TryGetValue(k, out v) || v == null) return "";
        return Convert.ToString(v);
    }

    static List<RFile> Manifest(string json)
    {
        var list = new List<RFile>();
        foreach (object o in (IEnumerable)Parse(json)["files"])
        {
            var e = (Dictionary<string, object>)o;
            var f = new RFile { Path = Convert.ToString(e["p"]), Size = Convert.ToInt64(e["s"]), Hash = Convert.ToString(e["h"]) };
            foreach (object c in (IEnumerable)e["c"])
            {
                var row = (IList)c;
                f.Pieces.Add(new RPiece { Hash = Convert.ToString(row[0]), Length = Convert.ToInt32(row[1]), Sent = Convert.ToInt32(row[2]) });
            }
            // Paths with ".." or rooted paths are refused, so no file lands outside root.
            if (f.Path.Contains("..") || Path.IsPathRooted(f.Path)) throw new Exception("a bad path in the release: " + f.Path);
            list.Add(f);
        }
        return list;
    }

    // What was last found of each file: its size, its time, its hash.
    static Dictionary<string, string[]> LoadSeen(string file)
    {
        var seen = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] s = line.Split('\t');
                    // Only lines with exactly path, size, time and hash are loaded. Others are
                    // dropped.
                    if (s.Length == 4) seen[s[0]] = new string[] { s[1], s[2], s[3] };
                }
            }
        }
        catch { }
        return seen;
    }

    static void SaveSeen(string file, Dictionary<string, string[]> d)
    {
        try
        {
            // A failed save is ignored, and the next run rehashes instead.
            File.WriteAllLines(file, d.Select(kv => kv.Key + "\t" + kv.Value[0] + "\t" + kv.Value[1] + "\t" + kv.Value[2]).ToArray());
        }
        catch { }
    }
}
