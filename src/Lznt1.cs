/*
 * Expands LZNT1 data chunk by chunk, each with a 2-byte header; uncompressed chunks are copied as
 * they are, and compressed ones are decoded from tag bytes whose bits choose a literal or a
 * back-reference. A zero header or a full output ends decoding.
 */
namespace FileRecovery.Core;

/// <summary>
/// NTFS'in LZNT1 çözücüsü (LZ77). Her parça 4 KB'lık çıktıya açılıyor; çıktı dst'nin
/// boyuna kırpılıyor.
/// </summary>
internal static class Lznt1
{
    public static void Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        for (int i = 0, o = 0; i + 2 <= src.Length && o < dst.Length; )
        {
            int head = src[i] | src[i + 1] << 8;
            if (head == 0) return;
            i += 2;
            // The stored length is the low 12 bits plus one, clipped to the input; mark is where
            // this chunk's output starts.
            int chunkEnd = Math.Min(i + (head & 0xFFF) + 1, src.Length), mark = o;
            if ((head & 0x8000) == 0) src.Slice(i, Math.Min(chunkEnd - i, dst.Length - o)).CopyTo(dst[o..]);
            else
                while (i < chunkEnd)
                {
                    int tag = src[i++];
                    for (int bit = 0; bit < 8 && i < chunkEnd; bit++)
                    {
                        if (o >= dst.Length) return;
                        if ((tag & 1) == 0) dst[o++] = src[i++];
                        else
                        {
                            if (i + 2 > chunkEnd) return;
                            int token = src[i] | src[i + 1] << 8;
                            i += 2;
                            int shift = 12;
                            // After 100 output bytes the loop goes 99, 49, 24, 12, giving shift 9:
                            // 9 length bits and 7 offset bits.
                            for (int d = o - mark - 1; d >= 0x10; d >>= 1) shift--;
                            int len = (token & (1 << shift) - 1) + 3, dist = (token >> shift) + 1;
                            if (dist > o - mark) return;
                            // Copying byte by byte lets an overlapping reference repeat recent
                            // output.
                            while (len-- > 0 && o < dst.Length) { dst[o] = dst[o - dist]; o++; }
                        }
                        tag >>= 1;
                    }
                }
            i = chunkEnd;
            // Every chunk advances the output by exactly 4096 bytes, even a short one.
            o = mark + 4096;
        }
    }
}
