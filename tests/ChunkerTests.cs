/*
 * Checks the launcher's Chunker on seeded random bytes written to temporary files. It tests that a
 * file's pieces cover it in order, that each piece and the whole file hash as reported, that an
 * insertion changes only the piece it lands in, and that packing round-trips while unpacking to a
 * wrong length throws.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ChunkerTests
{
    /// <summary>
    /// A fixed seed gives the same bytes on every run, so piece boundaries and counts repeat. Other
    /// tests pass their own seeds to get distinct content.
    /// </summary>
    internal static byte[] Random(int size, int seed = 7)
    {
        var b = new byte[size];
        new Random(seed).NextBytes(b);
        return b;
    }

    private static string Write(byte[] b)
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, b);
        return file;
    }

    [Fact]
    public void PiecesPutTogetherGiveTheFileAndItsWholeHash()
    {
        // 9 << 20 is 9 MiB, large enough for the test to expect more than two pieces.
        byte[] b = Random(9 << 20);
        string file = Write(b);
        string whole;
        var pieces = Chunker.Pieces(file, null, out whole);
        Assert.True(pieces.Count > 2);
        Assert.Equal(Chunker.FileHash(file, null), whole);
        // Joining each piece's range, taken by At and Length, must rebuild the bytes exactly, so
        // pieces neither overlap nor leave gaps.
        var joined = pieces.SelectMany(p => b.Skip((int)p.At).Take(p.Length)).ToArray();
        Assert.Equal(b, joined);
        Assert.All(pieces, p => Assert.Equal(Chunker.HashBytes(b, (int)p.At, p.Length), p.Hash));
        File.Delete(file);
    }

    [Fact]
    public void AnInsertionNearTheStartLeavesTheLaterPiecesAsTheyWere()
    {
        byte[] b = Random(9 << 20);
        // 100 zero bytes are inserted at offset 1000, which shifts everything after them by 100.
        // The test expects only the first piece's hash to change, which holds only if cut points
        // follow the content rather than fixed offsets.
        byte[] changed = b.Take(1000).Concat(new byte[100]).Concat(b.Skip(1000)).ToArray();
        string before = Write(b), after = Write(changed);
        var had = Chunker.Pieces(before, null).Select(p => p.Hash).ToList();
        var now = Chunker.Pieces(after, null).Select(p => p.Hash).ToList();
        Assert.NotEqual(had[0], now[0]);
        Assert.Equal(had.Skip(1), now.Skip(1));
        File.Delete(before);
        File.Delete(after);
    }

    [Fact]
    public void APackedPieceUnpacksToItsBytesAndAShortOneIsRefused()
    {
        byte[] b = Random(300000);
        byte[] packed = Chunker.Pack(b, 0, b.Length);
        Assert.Equal(b, Chunker.Unpack(packed, b.Length));
        // Asking for one byte more than was packed must throw a plain Exception, since
        // Assert.Throws matches the exact type and not a subclass.
        Assert.Throws<Exception>(() => Chunker.Unpack(packed, b.Length + 1));
    }
}
