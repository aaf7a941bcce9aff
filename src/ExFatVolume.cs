/*
 * Reads an exFAT volume's boot fields, FAT and allocation bitmap, then walks directory entry sets
 * from the root down, reporting deleted files and going into live and deleted folders alike.
 * TryOpen must run first, because it fills the cluster geometry, the FAT array and the bitmap that
 * IsFree consults. Scan keeps the callbacks and cancellation token in fields so the recursive Walk
 * can reach them. It also clears the seen set, which stops a folder cluster from being walked
 * twice. Each file entry becomes a FoundFile whose extents and state Locate sets by comparing its
 * clusters with the bitmap.
 */
using System.Buffers.Binary;

namespace FileRecovery.Core;

/// <summary>
/// exFAT. Kök dizinden başlayarak dizin girdilerini (silinmiş olanlar ve silinmiş klasörlerin
/// içindekiler dahil) geziyoruz. Silinen bir dosyanın kümelerinin hâlâ boş olup olmadığını
/// ayırma bitmap'inden okuyup dosyanın ne kadarının kurtarılabileceğine karar veriyoruz.
/// </summary>
public sealed class ExFatVolume : ClusterVolume
{
    public override string FsName => "exFAT";
    /// <summary>
    /// Stays empty if no bitmap entry passes the checks in TryOpen; IsFree then reports every
    /// cluster as in use.
    /// </summary>
    private byte[] bitmap = [];
    /// <summary>
    /// First clusters of folders already walked in the current scan, so two entries pointing at the
    /// same folder, or a loop, are followed only once.
    /// </summary>
    private readonly HashSet<uint> seen = [];
    private uint rootCluster;
    private Action<FoundFile> found = null!;
    private Action<ScanProgress> progress = null!;
    private CancellationToken ct;

    private ExFatVolume(IByteSource s) : base(s) { }

    public static ExFatVolume? TryOpen(IByteSource s, byte[] b)
    {
        uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
        // bits is the sector size shift and sec the sectors-per-cluster shift, so their sum is the
        // cluster size shift; 9 + 3 gives 4096-byte clusters.
        int bits = b[108], sec = b[109];
        if (bits is < 9 or > 12 || bits + sec > 25) return null;  // sektör 512B..4KB, küme en çok 32MB
        var v = new ExFatVolume(s) { ClusterSize = 1 << (bits + sec), ClusterCount = U32(92),
                                     Heap = (long)U32(88) << bits, rootCluster = U32(96) };
        // One 4-byte FAT entry per cluster plus the two reserved ones, capped by the FAT region
        // length; ClusterCount 1000 with a large enough FAT gives 1002 entries.
        int entries = (int)Math.Min(v.ClusterCount + 2L, ((long)U32(84) << bits) / 4);
        var fb = s.Bytes((long)U32(80) << bits, entries * 4);
        v.Fat = new uint[entries]; Buffer.BlockCopy(fb, 0, v.Fat, 0, fb.Length);

        var root = v.ReadClusters(v.Chain(v.rootCluster, long.MaxValue));
        // Walks the root's 32-byte entries up to the first zero type byte, looking for the
        // allocation bitmap entry.
        for (int o = 0; o + 32 <= root.Length && root[o] != 0; o += 32)
            if (root[o] == 0x81)
            {
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(root.AsSpan(o + 20));
                long len = BinaryPrimitives.ReadInt64LittleEndian(root.AsSpan(o + 24));
                // The bitmap holds one bit per cluster, so a length above ClusterCount / 8 + 1
                // bytes is rejected and the bitmap stays empty.
                if (!v.Valid(start) || len <= 0 || len > v.ClusterCount / 8 + 1) break;
                v.bitmap = s.Bytes(v.Pos(start), (int)len);
                break;
            }
        return v;
    }

    /// <summary>
    /// Cluster numbers start at 2, so cluster c is bit (c - 2) % 8 of byte (c - 2) / 8; cluster 13
    /// is bit 3 of byte 1. A clear bit means free, and clusters past the bitmap count as used. For
    /// c below 2, the unsigned subtraction wraps to a huge index that fails the length check.
    /// </summary>
    protected override bool IsFree(uint c) =>
        (c - 2) / 8 < bitmap.Length && (bitmap[(c - 2) / 8] >> (int)((c - 2) % 8) & 1) == 0;

    public override void Scan(Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct)
    {
        this.found = found; this.progress = progress; this.ct = ct;
        seen.Clear();
        Walk(ReadClusters(Chain(rootCluster, long.MaxValue)), "", false, 0);
    }

    private void Walk(byte[] dir, string path, bool deletedDir, int depth)
    {
        ct.ThrowIfCancellationRequested();
        progress(new ScanProgress("Klasörler okunuyor: \\" + path, -1));
        // The depth cap is checked after the progress report, so nesting beyond 64 levels is
        // reported but not read.
        if (depth > 64) return;
        // Requiring 96 bytes leaves room for the file entry, its stream entry and at least one
        // name entry.
        for (int o = 0; o + 96 <= dir.Length; o += 32)
        {
            int et = dir[o];
            if (et == 0) break;                         // küme dizini sonu
            if ((et & 0x7F) != 0x05) continue;          // Dosya girdisi (silinmiş de olabilir)
            int sec = dir[o + 1];
            if (sec is < 2 or > 18 || o + 32 * (sec + 1) > dir.Length) continue;
            var st = new Span<byte>(dir, o + 32, 32);
            // The stream extension's in-use bit must match the file entry's, so a live stream is
            // never paired with a deleted file entry or the reverse.
            if ((st[0] & 0x7F) != 0x40 || ((st[0] ^ et) & 0x80) != 0) continue;
            int nlen = st[3]; var nm = new System.Text.StringBuilder(nlen);
            // Each name entry carries up to 15 UTF-16 units; a 20-unit name takes 15 from the
            // first entry and 5 from the second, and reading stops at the first non-name entry.
            for (int q = 2; q <= sec; q++)
            {
                var n = new Span<byte>(dir, o + 32 * q, 32);
                if ((n[0] & 0x7F) != 0x41) break;
                for (int i = 0; i < 15 && nm.Length < nlen; i++)
                    nm.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(n.Slice(2 + i * 2)));
            }
            if (nlen == 0 || nm.Length < nlen) continue;
            string name = nm.ToString();
            // Counts as deleted when its in-use bit is clear or when it sits inside a deleted
            // folder.
            bool del = (et & 0x80) == 0 || deletedDir;
            bool contig = (st[1] & 2) != 0;             // NoFatChain: küme zinciri yok, dosya bitişik
            ushort attr = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(o + 4));
            uint ts = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(o + 12));
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(st.Slice(20));
            long vlen = BinaryPrimitives.ReadInt64LittleEndian(st.Slice(8));      // ValidDataLength
            long size = BinaryPrimitives.ReadInt64LittleEndian(st.Slice(24));     // real
            // Together with the loop's own += 32, this steps over the whole entry set.
            o += 32 * sec;                               // ikincil girdileri atla
            bool isDir = (attr & 0x10) != 0;
            // Live files are skipped; live folders are kept only so that deleted files inside them
            // can be reached.
            if (!del && !isDir) continue;
            if (!Valid(start) || size <= 0 || size > (long)ClusterCount * ClusterSize) continue;
            var f = new FoundFile { Source = Src, Name = name, Folder = path, Size = size,
                ValidLength = vlen, Modified = DosTime(ts >> 16, ts & 0xFFFF) };
            Locate(f, start, contig, del);
            if (isDir)
            {
                // Recursion is skipped for folders over 256 MB, for deleted folders whose clusters
                // are all reused, and for clusters already in seen. The folder's bytes are read
                // through the same Chunks path as file data.
                if (size > 256L << 20 || (del && f.State == FileState.Overwritten) || !seen.Add(start)) continue;
                var ms = new MemoryStream();
                foreach (var c in f.Chunks()) ms.Write(c.Span);
                Walk(ms.ToArray(), Join(path, name), del, depth + 1);
            }
            else found(f);
        }
    }

    private void Locate(FoundFile f, uint start, bool contiguous, bool del)
    {
        // Rounds up, so a 5000-byte file with 4096-byte clusters needs 2 clusters.
        long n = (f.Size + ClusterSize - 1) / ClusterSize;
        if (contiguous)
        {
            // FAT zinciri yok; bütün aralığı okuyup silinen dosyada kümelerin ne kadarının
            // bitmap'te artık dolu göründüğünü sayıyoruz.
            f.Extents.Add(new Extent(Pos(start), n * ClusterSize));
            // A live contiguous file keeps its default Good state.
            if (!del) return;
            long lost = 0;
            // Out-of-range clusters and clusters marked used both count as lost. With 3 of 4 lost
            // the file is Partial with a 75% note, and Math.Max turns 1 lost out of 300 into 1%
            // instead of 0%.
            for (long c = start; c < start + n; c++)
                if (!Valid((uint)c) || !IsFree((uint)c)) lost++;
            f.State = lost == 0 ? FileState.Good : lost == n ? FileState.Overwritten : FileState.Partial;
            if (f.State == FileState.Partial)
                f.Note = $"Dosyanın %{Math.Max(1, lost * 100 / n)} kadarı başka dosyalarca kullanılıyor.";
        }
        else
        {
            var chain = Chain(start, n);
            // A chained file takes these extents only if exactly n clusters come back and, for a
            // deleted file, all of them are still free; otherwise Guess handles it.
            bool complete = chain.Count == n && (!del || chain.TrueForAll(IsFree));
            if (complete) foreach (uint c in chain) Append(f.Extents, c);
            else Guess(f, start);
        }
    }
}
