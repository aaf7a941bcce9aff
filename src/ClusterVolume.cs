/*
 * Shared base of the FAT-style volumes (exFAT and FAT12/16/32): cluster geometry, the decoded FAT,
 * chain following, free-space runs, and a guessed layout for deleted files whose chain was zeroed.
 */
namespace FileRecovery.Core;

public abstract class ClusterVolume : Volume
{
    protected IByteSource Src { get; }
    protected int ClusterSize;
    protected uint ClusterCount;
    /// <summary>Byte offset of cluster 2, the first data cluster.</summary>
    protected long Heap;
    /// <summary>Next-cluster entry of every cluster, indexed by cluster number.</summary>
    protected uint[] Fat = [];

    protected ClusterVolume(IByteSource s) => Src = s;

    protected abstract bool IsFree(uint c);

    protected bool Valid(uint c) => c >= 2 && c < ClusterCount + 2L;
    protected long Pos(uint c) => Heap + (long)(c - 2) * ClusterSize;

    protected byte[] ReadClusters(List<uint> chain)
    {
        var b = new byte[(long)chain.Count * ClusterSize];
        for (int i = 0; i < chain.Count; i++) Src.Read(Pos(chain[i]), b.AsSpan(i * ClusterSize, ClusterSize));
        return b;
    }

    /// <summary>
    /// Follows Fat from start for at most max clusters. End marks, free (0) and out-of-range
    /// entries all fail Valid and end the chain; a cluster met twice ends it too.
    /// </summary>
    protected List<uint> Chain(uint start, long max)
    {
        var r = new List<uint>();
        var seen = new HashSet<uint>();
        for (uint c = start; r.Count < max && Valid(c) && seen.Add(c); c = c < Fat.Length ? Fat[c] : 0) r.Add(c);
        return r;
    }

    public override IEnumerable<Extent> FreeExtents()
    {
        var run = new List<Extent>();
        for (uint c = 2; Valid(c); c++)
            if (IsFree(c)) Append(run, c);
        return run;
    }

    /// <summary>Adds cluster c, lengthening the last extent when c follows it on disk.</summary>
    protected void Append(List<Extent> list, uint c)
    {
        long p = Pos(c);
        if (list.Count > 0 && list[^1].Offset + list[^1].Length == p)
            list[^1] = list[^1] with { Length = list[^1].Length + ClusterSize };
        else list.Add(new Extent(p, ClusterSize));
    }

    /// <summary>
    /// Zinciri silinmiş dosyanın kümelerini tahmin eder: start'tan başlayarak boş kümeleri sırayla
    /// alır. Doğruluğuna içerik denetimi karar verir.
    /// </summary>
    protected void Guess(FoundFile f, uint start)
    {
        if (!IsFree(start))
        {
            f.State = FileState.Overwritten;
            f.Note = "Dosyanın ilk kümesi başka bir dosyaca kullanılıyor.";
            return;
        }
        long n = (f.Size + ClusterSize - 1) / ClusterSize, got = 0;
        for (uint c = start; got < n && Valid(c); c++)
            if (IsFree(c)) { Append(f.Extents, c); got++; }
        f.Note = "Küme zinciri silinmiş; yerleşim tahmin edildi.";
        if (got < n)
        {
            f.State = FileState.Partial;
            f.Note += $" Dosyanın yalnızca %{got * 100 / n} kadarı için boş küme bulundu.";
        }
    }

    /// <summary>DOS tarih/saat alanları; geçersiz tarih null verir.</summary>
    protected static DateTime? DosTime(uint date, uint time)
    {
        int y = 1980 + (int)(date >> 9), mo = (int)(date >> 5 & 15), d = (int)(date & 31);
        int h = (int)(time >> 11), mi = (int)(time >> 5 & 63), s = (int)(time & 31) * 2;
        if (mo is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo) || h > 23 || mi > 59 || s > 59) return null;
        return new DateTime(y, mo, d, h, mi, s);
    }
}
