/*
 * Reads a FAT12, FAT16 or FAT32 volume: the BPB geometry, the first FAT decoded into cluster
 * entries, then the directory tree from the root (the fixed root region on FAT12/16, the root
 * cluster chain on FAT32), going into live and deleted folders and reporting deleted files with
 * their long names. FAT zeroes a deleted file's chain, so its data is located by Guess.
 */
using System.Buffers.Binary;
using System.Text;

namespace FileRecovery.Core;

/// <summary>
/// FAT12/16/32. Silinen dosyanın dizin girdisi yerinde kalır (ilk baytı 0xE5 olur), ama FAT
/// zinciri sıfırlanır; verinin yerini başlangıç kümesinden tahmin ediyoruz.
/// </summary>
public sealed class FatVolume : ClusterVolume
{
    private int bits;
    public override string FsName => "FAT" + bits;
    /// <summary>Byte offset and length of the fixed FAT12/16 root; unused on FAT32.</summary>
    private long rootPos, rootLen;
    private uint rootCluster;
    private readonly HashSet<uint> seen = [];
    private Action<FoundFile> found = null!;
    private Action<ScanProgress> progress = null!;
    private CancellationToken ct;

    private FatVolume(IByteSource s) : base(s) { }

    public static FatVolume? TryOpen(IByteSource s, byte[] b)
    {
        int U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
        uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
        int bps = U16(11), spc = b[13], reserved = U16(14), fats = b[16], rootEnt = U16(17);
        long total = U16(19) != 0 ? U16(19) : U32(32), fatSize = U16(22) != 0 ? U16(22) : U32(36);
        if (bps is not (512 or 1024 or 2048 or 4096) || spc == 0 || (spc & (spc - 1)) != 0
            || reserved == 0 || fats is < 1 or > 4 || fatSize == 0) return null;
        long rootSecs = (rootEnt * 32L + bps - 1) / bps, data = reserved + fats * fatSize + rootSecs;
        if (data >= total) return null;
        uint count = (uint)((total - data) / spc);
        int type = count < 4085 ? 12 : count < 65525 ? 16 : 32;
        // FAT32 keeps its root in a cluster chain; FAT12/16 need a fixed root region.
        if ((type == 32) != (rootEnt == 0) || (type == 32) != (U16(22) == 0)) return null;
        // The FAT must hold an entry for every cluster plus the two reserved ones.
        long fatBytes = fatSize * bps;
        if (((count + 2L) * type + 7) / 8 > fatBytes) return null;
        var v = new FatVolume(s) { bits = type, ClusterSize = bps * spc, ClusterCount = count,
                                   Heap = data * bps, rootPos = (reserved + fats * fatSize) * bps,
                                   rootLen = rootEnt * 32L, rootCluster = type == 32 ? U32(44) : 0 };
        if (type == 32 && !v.Valid(v.rootCluster)) return null;

        var fb = s.Bytes((long)reserved * bps, (int)Math.Min(fatBytes, (count + 2L) * 4));
        v.Fat = new uint[count + 2];
        for (int i = 0; i < v.Fat.Length; i++)
            v.Fat[i] = type switch
            {
                // Two 12-bit entries share three bytes: even ones take the low 12 bits, odd ones
                // the high 12.
                12 => (uint)(BinaryPrimitives.ReadUInt16LittleEndian(fb.AsSpan(i + i / 2)) >> (i % 2 * 4)) & 0xFFF,
                16 => BinaryPrimitives.ReadUInt16LittleEndian(fb.AsSpan(i * 2)),
                _ => BinaryPrimitives.ReadUInt32LittleEndian(fb.AsSpan(i * 4)) & 0x0FFFFFFF,
            };
        return v;
    }

    protected override bool IsFree(uint c) => Valid(c) && Fat[c] == 0;

    public override void Scan(Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct)
    {
        this.found = found; this.progress = progress; this.ct = ct;
        seen.Clear();
        Walk(bits == 32 ? ReadClusters(Chain(rootCluster, long.MaxValue)) : Src.Bytes(rootPos, (int)rootLen), "", false, 0);
    }

    private void Walk(byte[] dir, string path, bool deletedDir, int depth)
    {
        ct.ThrowIfCancellationRequested();
        progress(new ScanProgress("Klasörler okunuyor: \\" + path, -1));
        if (depth > 64) return;
        string lfn = "";
        for (int o = 0; o + 32 <= dir.Length; o += 32)
        {
            var e = dir.AsSpan(o, 32);
            if (e[0] == 0) break;                       // dizin sonu
            if (e[11] == 0x0F)
            {
                // Uzun ad parçaları kısa girdiden önce ters sırayla durur: her parçayı öne ekle.
                var part = new StringBuilder();
                foreach (var (at, n) in (ReadOnlySpan<(int, int)>)[(1, 5), (14, 6), (28, 2)])
                    for (int i = 0; i < n; i++) part.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(e[(at + i * 2)..]));
                lfn = part.ToString().Split('\0')[0] + lfn;
                continue;
            }
            string longName = lfn; lfn = "";
            if ((e[11] & 0x08) != 0 || e[0] == '.') continue;   // birim etiketi, "." ve ".."
            bool del = e[0] == 0xE5 || deletedDir;
            bool dir0 = (e[11] & 0x10) != 0;
            if (!del && !dir0) continue;
            // The long name belongs to this entry only if its checksum matches the 8.3 name; a
            // deleted entry lost its first byte to 0xE5, so the long name's first letter stands in.
            int sum = 0;
            for (int i = 0; i < 11; i++)
                sum = ((sum & 1) << 7) + (sum >> 1) + (i == 0 && e[0] == 0xE5 && longName.Length > 0 ? char.ToUpperInvariant(longName[0]) : e[i]) & 0xFF;
            string name = longName.Length > 0 && o >= 32 && dir[o - 32 + 13] == sum ? longName : ShortName(e);
            uint start = BinaryPrimitives.ReadUInt16LittleEndian(e[26..])
                         | (bits == 32 ? (uint)BinaryPrimitives.ReadUInt16LittleEndian(e[20..]) << 16 : 0);
            if (!Valid(start)) continue;
            if (dir0)
            {
                // A deleted folder's chain is gone, so only its first cluster is read.
                if (!seen.Add(start) || (del && !IsFree(start))) continue;
                Walk(ReadClusters(del ? [start] : Chain(start, long.MaxValue)), Join(path, name), del, depth + 1);
                continue;
            }
            long size = BinaryPrimitives.ReadUInt32LittleEndian(e[28..]);
            if (size <= 0 || size > (long)ClusterCount * ClusterSize) continue;
            var f = new FoundFile { Source = Src, Name = name, Folder = path, Size = size,
                Modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]), BinaryPrimitives.ReadUInt16LittleEndian(e[22..])) };
            long need = (size + ClusterSize - 1) / ClusterSize;
            var chain = Chain(start, need);
            if (chain.Count == need && chain.TrueForAll(IsFree)) foreach (uint c in chain) Append(f.Extents, c);
            else Guess(f, start);
            found(f);
        }
    }

    /// <summary>
    /// 8.3 name; a deleted entry lost its first character to 0xE5, shown as "_". Flags at byte 12
    /// mark a lower-case base (0x08) or extension (0x10).
    /// </summary>
    private static string ShortName(ReadOnlySpan<byte> e)
    {
        string b = Encoding.Latin1.GetString(e[..8]).TrimEnd(), x = Encoding.Latin1.GetString(e[8..11]).TrimEnd();
        if ((e[12] & 0x08) != 0) b = b.ToLowerInvariant();
        if ((e[12] & 0x10) != 0) x = x.ToLowerInvariant();
        b = e[0] == 0xE5 ? "_" + b[1..] : e[0] == 0x05 ? "\u00E5" + b[1..] : b;
        return x.Length > 0 ? b + "." + x : b;
    }
}
