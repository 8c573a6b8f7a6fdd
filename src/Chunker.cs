using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// How one install is cut into pieces, and what a downloaded piece is worth.
/// Every piece is stored under a path named by its own hash: one place a piece lives,
/// so any two installs that share a run of bytes share the one stored copy.
///
/// The cut is content defined, found by the gear hash below, because a fixed boundary
/// puts every piece after the first inserted byte somewhere else and ends the sharing
/// exactly where an update changed anything. A program's own pieces are cut at about one
/// eighth the size of every other file's, because the same release of a program carries
/// the same code in different places and a smaller piece is what finds that common run.
/// </summary>
public static class Chunker
{
    private static readonly ulong[] Gear = MakeGear();

    // Each byte value earns a number of its own, which never changes. The numbers are
    // mixed rather than read in order, so the byte values that are most common in a
    // program do not all fall in the same half of the table and cut together.
    private static ulong[] MakeGear()
    {
        ulong[] t = new ulong[256];
        ulong s = 0x9E3779B97F4A7C15UL;
        for (int i = 0; i < 256; i++)
        {
            // The seed is fixed, so the table is the same in every run. This is what lets separate
            // runs cut the same bytes in the same places.
            s ^= s << 13; s ^= s >> 7; s ^= s << 17;
            t[i] = s * 0x2545F4914F6CDD1DUL;
        }
        return t;
    }

    public struct Cut { public int Min, Max; public ulong Mask; }

    /// <summary>The cut for a file of this size and kind.</summary>
    public static Cut CutFor(string path, long size)
    {
        Cut c;
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".exe" || e == ".dll")
        {
            c.Min = 32 * 1024;
            c.Max = 512 * 1024;
            c.Mask = (1UL << 17) - 1;
        }
        else
        {
            c.Min = 256 * 1024;
            c.Max = 4 * 1024 * 1024;
            c.Mask = (1UL << 20) - 1;
        }
        // A file of one megabyte or less is one piece. Min at int.MaxValue makes NextCut return
        // everything left, and a file that small always fits the buffer.
        if (size <= 1L << 20) { c.Min = int.MaxValue; c.Max = int.MaxValue; }
        return c;
    }

    public class Piece { public string Hash; public long At; public int Length; }

    /// <summary>The cut points of a file, in order, and the SHA-256 of all of it. The hash
    /// of the whole is read while the file passes through, so no file is read a second
    /// time for it.</summary>
    public static List<Piece> Pieces(string file, Action<long> progress)
    {
        string ignored; return Pieces(file, progress, out ignored);
    }

    public static List<Piece> Pieces(string file, Action<long> progress, out string whole)
    {
        List<Piece> cut = new List<Piece>();
        using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
        using (SHA256 p = new SHA256CryptoServiceProvider())
        using (SHA256 h = new SHA256CryptoServiceProvider())
        {
            long total = s.Length;
            Cut c = CutFor(file, total);
            // Sixteen megabytes at a time, topped up whenever less than the longest piece
            // is left, so NextCut always sees a whole piece's worth of bytes.
            byte[] b = new byte[16 << 20];
            int have = 0, at = 0; long before = 0; bool end = false;
            // An empty file gives no pieces but still gets the hash of no bytes.
            while (total > 0)
            {
                if (!end && have - at < c.Max)
                {
                    // Unused bytes move to the front of the buffer. before keeps the file offset
                    // of b[0], so each piece's At stays an offset in the file.
                    if (at > 0) { Buffer.BlockCopy(b, at, b, 0, have - at); before += at; have -= at; at = 0; }
                    while (!end && have < b.Length)
                    {
                        int r = s.Read(b, have, b.Length - have);
                        // Bytes reach the whole-file hash once, in file order, as they are read,
                        // not as pieces are cut.
                        if (r <= 0) { end = true; } else { h.TransformBlock(b, have, r, null, 0); have += r; }
                    }
                    if (progress != null) progress(before + have);
                }
                int left = have - at;
                // This ends the loop once a file that was larger than the buffer has been read and
                // cut to the end.
                if (left <= 0) break;
                int n = NextCut(b, at, left, c);
                cut.Add(new Piece { Hash = Hex(p.ComputeHash(b, at, n)), At = before + at, Length = n });
                at += n;
            }
            // Finishing with zero bytes closes the hash without adding any data.
            h.TransformFinalBlock(b, 0, 0);
            whole = Hex(h.Hash);
        }
        return cut;
    }

    private static int NextCut(byte[] b, int at, int left, Cut c)
    {
        // The tail of a file may be shorter than Min. It becomes the last piece as it is.
        if (c.Min == int.MaxValue || left <= c.Min) return left;
        int stop = Math.Min(left, c.Max);
        ulong w = 0;
        // Hashing starts only at Min, so no piece ends before Min bytes. Shifting left by one each
        // byte means only the last 64 bytes still count in w.
        for (int i = c.Min; i < stop; i++)
        {
            w = (w << 1) + Gear[b[at + i]];
            // The cut falls where the low mask bits of w are zero. That is about one chance in
            // 2^17 per byte for programs and one in 2^20 otherwise. For a program, that is roughly
            // 128 KiB past the 32 KiB minimum, capped at 512 KiB.
            if ((w & c.Mask) == 0) return i + 1;
        }
        return stop;
    }

    public static string Hex(byte[] h)
    {
        StringBuilder x = new StringBuilder(h.Length * 2);
        foreach (byte y in h) x.Append(y.ToString("x2"));
        return x.ToString();
    }

    /// <summary>The SHA-256 of a whole file.</summary>
    public static string FileHash(string file, Action<long> progress)
    {
        using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
        using (SHA256 h = new SHA256CryptoServiceProvider())
        {
            byte[] b = new byte[4 << 20]; long n = 0; int r;
            while ((r = s.Read(b, 0, b.Length)) > 0)
            {
                h.TransformBlock(b, 0, r, null, 0); n += r;
                if (progress != null) progress(n);
            }
            h.TransformFinalBlock(b, 0, 0);
            return Hex(h.Hash);
        }
    }

    /// <summary>The hash a piece's bytes go under.</summary>
    public static string HashBytes(byte[] b, int at, int len)
    {
        using (SHA256 h = new SHA256CryptoServiceProvider()) return Hex(h.ComputeHash(b, at, len));
    }

    /// <summary>A piece, compressed the way it is stored.</summary>
    public static byte[] Pack(byte[] b, int at, int len)
    {
        using (MemoryStream m = new MemoryStream())
        {
            // The gzip stream must be closed before ToArray so its trailer is written. leaveOpen
            // keeps m usable after that.
            using (GZipStream z = new GZipStream(m, CompressionLevel.Optimal, true)) z.Write(b, at, len);
            return m.ToArray();
        }
    }

    /// <summary>Turns a stored piece back into its bytes. Read in a loop, because a
    /// decompression stream is not guaranteed to fill the buffer in one call.</summary>
    public static byte[] Unpack(byte[] packed, int expect)
    {
        byte[] b = new byte[expect];
        int got = 0;
        using (GZipStream z = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
            while (got < expect)
            {
                int n = z.Read(b, got, expect - got);
                if (n <= 0) break;
                got += n;
            }
        // Only a short result is refused here. A stream that ends early leaves got below expect.
        if (got != expect) throw new Exception("a downloaded piece is short");
        return b;
    }

    /// <summary>Where a piece lives, and the name it is found under.</summary>
    public static string PiecePath(string hash)
    {
        // The first two hex characters spread pieces over at most 256 folders. The hash must be at
        // least two characters long.
        return "chunks/" + hash.Substring(0, 2) + "/" + hash + ".gz";
    }
}
