/*
 * Caches two 256 KiB blocks of a source, switching between them, and builds byte, little- and
 * big-endian integer and ASCII reads and pattern searches on that cache. Positions outside the
 * source read as 0.
 */
namespace FileRecovery.Core;

public sealed class Cursor
{
    private const int Block = 1 << 18;
    private IByteSource src;
    private readonly byte[][] bufs = [new byte[Block], new byte[Block]];
    private readonly long[] ids = [-1, -1];
    private int last;

    public Cursor(IByteSource src) => this.src = src;

    public long Length => src.Length;

    /// <summary>
    /// Checks the latest block, then the other; on a miss it overwrites the other, so two
    /// alternating blocks stay cached.
    /// </summary>
    private byte[] Get(long id)
    {
        if (ids[last] == id) return bufs[last];
        last ^= 1;
        if (ids[last] == id) return bufs[last];
        src.Read(id * Block, bufs[last]);
        ids[last] = id;
        return bufs[last];
    }

    public byte At(long p) => p < 0 || p >= Length ? (byte)0 : Get(p / Block)[p % Block];
    /// <summary>
    /// Bytes 34 12 give LE16 0x1234 and BE16 0x3412.
    /// </summary>
    public uint LE16(long p) => At(p) | (uint)At(p + 1) << 8;
    public uint BE16(long p) => (uint)At(p) << 8 | At(p + 1);
    public uint LE32(long p) => LE16(p) | LE16(p + 2) << 16;
    public uint BE32(long p) => BE16(p) << 16 | BE16(p + 2);
    public ulong LE64(long p) => LE32(p) | (ulong)LE32(p + 4) << 32;
    public ulong BE64(long p) => (ulong)BE32(p) << 32 | BE32(p + 4);
    public string Ascii(long p, int n) => new(Enumerable.Range(0, n).Select(i => (char)At(p + i)).ToArray());
    public bool Is(long p, ReadOnlySpan<byte> pat) => p >= 0 && p + pat.Length <= Length && pat.SequenceEqual(src.Bytes(p, pat.Length));

    /// <summary>
    /// Searches from up to to block by block and returns -1 if nothing matches; a match crossing a
    /// block edge is caught by testing each start in the last pat.Length - 1 bytes with Is.
    /// </summary>
    public long Find(ReadOnlySpan<byte> pat, long from, long to)
    {
        to = Math.Min(to, Length);
        while (from + pat.Length <= to)
        {
            int o = (int)(from % Block);
            int n = (int)Math.Min(Block - o, to - from);
            int i = Get(from / Block).AsSpan(o, n).IndexOf(pat);
            if (i >= 0) return from + i;
            for (long j = Math.Max(from, from + n - pat.Length + 1); j < from + n; j++)
                if (j + pat.Length <= to && Is(j, pat)) return j;
            from += n;
        }
        return -1;
    }
}

public static class SourceExt
{
    public static byte[] Bytes(this IByteSource s, long pos, int count)
    {
        var b = new byte[count];
        s.Read(pos, b);
        return b;
    }
}
