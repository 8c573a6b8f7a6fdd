// The release tool's stand-in: makes a release of a folder the way the update server serves it
// and Updater reads it: latest.json (build, version, manifest), the manifest
// ({"files":[{"p","s","h","c":[[hash, length, sent size], ...]}]}, paths relative with /) and each
// piece, packed, at Chunker.PiecePath(hash). It cuts with the launcher's own Chunker, so the
// pieces that a PC holds are the ones the release names. Releases made into one folder share
// their pieces; the last one made is the latest.
// Usage: mono Publish.exe FOLDER RELEASES BUILD VERSION
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public static class Publish
{
    public static int Main(string[] args)
    {
        Release(args[0], args[1], args[2], args[3]);
        return 0;
    }

    public static void Release(string folder, string releases, string build, string version)
    {
        folder = Path.GetFullPath(folder).TrimEnd('/', '\\');
        var files = new List<object>();
        foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            byte[] all = File.ReadAllBytes(path);
            string whole;
            var pieces = new List<object>();
            foreach (Chunker.Piece p in Chunker.Pieces(path, null, out whole))
            {
                byte[] packed = Chunker.Pack(all, (int)p.At, p.Length);
                string stored = Path.Combine(releases, Chunker.PiecePath(p.Hash));
                Directory.CreateDirectory(Path.GetDirectoryName(stored));
                File.WriteAllBytes(stored, packed);
                pieces.Add(new object[] { p.Hash, p.Length, packed.Length });
            }
            files.Add(new Dictionary<string, object> { { "p", path.Substring(folder.Length + 1).Replace('\\', '/') }, { "s", all.Length }, { "h", whole }, { "c", pieces } });
        }
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        string manifest = "manifest-" + build + ".json";
        File.WriteAllText(Path.Combine(releases, manifest), json.Serialize(new Dictionary<string, object> { { "files", files } }));
        File.WriteAllText(Path.Combine(releases, "latest.json"), json.Serialize(new Dictionary<string, object> { { "build", build }, { "version", version }, { "manifest", manifest } }));
    }
}
