/*
 * Reads a device or file through a Win32 handle, widening each request to 4096-byte boundaries and
 * reading in chunks of at most 8 MiB. A failed chunk is retried block by block, and unreadable
 * blocks come back as zeros and raise BadBlocks. ExtentView joins runs of another source into one
 * contiguous logical stream, and SliceSource exposes a window of another source. All three
 * implement IByteSource and clear any part of the buffer outside their length, so views can be
 * layered over one another.
 */
using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FileRecovery.Core;

public sealed class RawSource : IByteSource, IDisposable
{
    /// <summary>
    /// Block size for alignment; unaligned requests are widened to whole blocks, and failed chunks
    /// are retried in units of this size.
    /// </summary>
    private const int Align = 4096;
    /// <summary>
    /// Opened in the constructor and owned by this instance; released by Dispose, or at once if the
    /// constructor fails.
    /// </summary>
    private readonly SafeFileHandle h;

    public long Length { get; }
    // Okunamayan sektorlerde sifir dondurulur.
    public long BadBlocks { get; private set; }

    public unsafe RawSource(string path)
    {
        // Paths starting with \\.\ are treated as devices and sized by an IOCTL instead of
        // GetFileSizeEx.
        bool raw = path.StartsWith(@"\\.\");
        h = Native.CreateFile(path, Native.GENERIC_READ, 7, 0, 3, 0, 0);
        if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            long len = 0;
            if (raw)
            {
                if (!Native.DeviceIoControl(h, Native.DISK_GET_LENGTH_INFO, null, 0, &len, 8, out _, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The result is ignored, so a failed request does not stop the open.
                Native.DeviceIoControl(h, Native.ALLOW_EXTENDED_DASD_IO, null, 0, null, 0, out _, 0);
            }
            else if (!Native.GetFileSizeEx(h, out len))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Length = len;
        }
        catch { h.Dispose(); throw; }
    }

    /// <summary>
    /// A read wholly out of range returns zeros; a read crossing the end is trimmed and its tail
    /// zeroed.
    /// </summary>
    public void Read(long pos, Span<byte> buf)
    {
        if (buf.Length == 0) return;
        if (pos < 0 || pos >= Length) { buf.Clear(); return; }
        if (pos + buf.Length > Length) { buf[(int)(Length - pos)..].Clear(); buf = buf[..(int)(Length - pos)]; }
        // Aligned requests go straight into the caller's buffer without a pooled copy.
        if (pos % Align == 0 && buf.Length % Align == 0) { ReadAligned(pos, buf); return; }
        // For pos 5000 and 100 bytes, lo is 4096 and hi is 8192, so one whole block is read and
        // bytes 904 to 1003 are copied out; hi is capped at Length so the last partial block is
        // not read past the end.
        long lo = pos / Align * Align;
        long hi = Math.Min((pos + buf.Length + Align - 1) / Align * Align, Length);
        // Rent may return a larger array, so only the first hi - lo bytes are used.
        byte[] tmp = ArrayPool<byte>.Shared.Rent((int)(hi - lo));
        try
        {
            var span = tmp.AsSpan(0, (int)(hi - lo));
            ReadAligned(lo, span);
            span.Slice((int)(pos - lo), buf.Length).CopyTo(buf);
        }
        finally { ArrayPool<byte>.Shared.Return(tmp); }
    }

    /// <summary>
    /// Serialises ReadFile calls on the shared handle across threads.
    /// </summary>
    private readonly object gate = new();

    private unsafe void ReadAligned(long pos, Span<byte> buf)
    {
        int done = 0;
        while (done < buf.Length)
        {
            // 8 << 20 is 8 MiB per attempt.
            var span = buf.Slice(done, Math.Min(8 << 20, buf.Length - done));
            if (!TryRead(pos + done, span))
                // Tek bozuk bölgenin tüm isteği düşürmesin: parçalara ayır, okunamayanı sıfırla ve say
                for (int p = 0; p < span.Length; p += Align)
                {
                    var s2 = span.Slice(p, Math.Min(Align, span.Length - p));
                    if (!TryRead(pos + done + p, s2)) { s2.Clear(); lock (gate) BadBlocks++; }
                }
            // Advances by the whole chunk whether or not parts were zeroed, so every byte ends up
            // filled or cleared.
            done += span.Length;
        }
    }

    /// <summary>
    /// Each read carries its own offset in the overlapped structure; a short read counts as
    /// failure.
    /// </summary>
    private unsafe bool TryRead(long pos, Span<byte> buf)
    {
        fixed (byte* p = &buf.GetPinnableReference())
        {
            // Splits the 64-bit offset into low and high 32-bit halves.
            var ov = new NativeOverlapped { OffsetLow = (int)pos, OffsetHigh = (int)(pos >> 32) };
            lock (gate) return Native.ReadFile(h, p, buf.Length, out var r, &ov) && r == buf.Length;
        }
    }

    public void Dispose() => h.Dispose();
}

public readonly record struct Extent(long Offset, long Length);

// Cok extentli bir dosyanin ic mantiksal sirasi tek fiziksel dosya olarak okunamaz.
public sealed class ExtentView : IByteSource
{
    private readonly IByteSource inner;
    private readonly Extent[] ext;
    /// <summary>
    /// starts[i] is the logical position where ext[i] begins, ascending so Map can binary search
    /// it.
    /// </summary>
    private readonly long[] starts;

    public long Length { get; }

    public ExtentView(IByteSource inner, IEnumerable<Extent> extents)
    {
        this.inner = inner;
        // Runs of length zero or less are dropped, so starts rise strictly and Map never lands on
        // an empty run.
        ext = extents.Where(e => e.Length > 0).ToArray();
        starts = new long[ext.Length];
        // For runs of 100 and 50 bytes, starts become 0 and 100 and Length 150.
        for (int i = 0; i < ext.Length; i++) { starts[i] = Length; Length += ext[i].Length; }
    }

    /// <summary>
    /// With starts 0 and 100, Map(90, 20) yields 10 bytes at ext[0].Offset + 90 and 10 bytes at
    /// ext[1].Offset.
    /// </summary>
    public List<Extent> Map(long pos, long len)
    {
        var r = new List<Extent>();
        len = Math.Min(len, Length - pos);
        if (len <= 0) return r;
        int i = Array.BinarySearch(starts, pos);
        // On a miss the complement gives the insertion point, and the run before it holds pos.
        if (i < 0) i = ~i - 1;
        for (; len > 0; i++)
        {
            long o = pos - starts[i];
            long n = Math.Min(len, ext[i].Length - o);
            r.Add(new(ext[i].Offset + o, n));
            pos += n; len -= n;
        }
        return r;
    }

    public void Read(long pos, Span<byte> buf)
    {
        if (pos < 0 || pos >= Length) { buf.Clear(); return; }
        foreach (var e in Map(pos, buf.Length))
        {
            inner.Read(e.Offset, buf[..(int)e.Length]);
            buf = buf[(int)e.Length..];
        }
        // Clears whatever Map left uncovered, that is the part of buf past Length.
        buf.Clear();
    }
}

public sealed class SliceSource : IByteSource
{
    private IByteSource inner;
    private long start, len;

    public SliceSource(IByteSource inner, long start, long length)
    {
        this.inner = inner;
        this.start = start;
        this.len = length;
    }

    public long Length => len;

    /// <summary>
    /// Positions are relative to start; bytes past the slice length are zeroed instead of read from
    /// inner.
    /// </summary>
    public void Read(long pos, Span<byte> buf)
    {
        if (pos < 0 || pos >= len) { buf.Clear(); return; }
        int n = (int)Math.Min(buf.Length, len - pos);
        inner.Read(start + pos, buf[..n]);
        buf[n..].Clear();
    }
}
