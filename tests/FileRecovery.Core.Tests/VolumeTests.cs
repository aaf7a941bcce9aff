using System.Text;
using static FileRecovery.Core.Tests.Image;

namespace FileRecovery.Core.Tests;

public class VolumeTests
{
    // NTFS: 512-byte clusters, 1024-byte records, 512 clusters; the file table's 24 records start
    // at cluster 16 and the bitmap marks clusters 0–63 used.
    static byte[] Ntfs()
    {
        var b = new byte[512 * 512];
        "NTFS    "u8.CopyTo(b.AsSpan(3));
        U16(b, 11, 512); b[13] = 1; b[64] = 0xF6; U64(b, 40, 512); U64(b, 48, 16); U64(b, 56, 16);
        Record(b, 0, 1, (r, a) => Run(r, a, 16, 48, 48 * 512));
        var bitmap = new byte[64];
        bitmap.AsSpan(0, 8).Fill(0xFF);
        bitmap[110 / 8] |= 1 << 110 % 8;
        Record(b, 6, 1, (r, a) => Attr(r, a, 128, bitmap));
        return b;
    }

    /// <summary>Writes file record no with its update sequence; attrs writes the attributes and returns where they end.</summary>
    static void Record(byte[] img, int no, int flags, Func<byte[], int, int> attrs)
    {
        var r = new byte[1024];
        "FILE"u8.CopyTo(r);
        U16(r, 4, 48); U16(r, 6, 3); U16(r, 16, 1); U16(r, 20, 56); U16(r, 22, flags);
        U32(r, attrs(r, 56), 0xFFFFFFFF);
        U16(r, 48, 1);
        for (int i = 1; i <= 2; i++) { r[48 + i * 2] = r[i * 512 - 2]; r[49 + i * 2] = r[i * 512 - 1]; U16(r, i * 512 - 2, 1); }
        r.CopyTo(img, (16 + no * 2) * 512);
    }

    static int Attr(byte[] r, int at, int type, byte[] value)
    {
        int len = (24 + value.Length + 7) / 8 * 8;
        U32(r, at, type); U32(r, at + 4, len); U32(r, at + 16, value.Length); U16(r, at + 20, 24);
        value.CopyTo(r, at + 24);
        return at + len;
    }

    /// <summary>Nonresident unnamed $DATA: one run of count clusters at cluster.</summary>
    static int Run(byte[] r, int at, int cluster, int count, long size)
    {
        U32(r, at, 128); U32(r, at + 4, 72); r[at + 8] = 1; U64(r, at + 24, count - 1); U16(r, at + 32, 64);
        U64(r, at + 40, count * 512L); U64(r, at + 48, size); U64(r, at + 56, size);
        r[at + 64] = 0x22; U16(r, at + 65, count); U16(r, at + 67, cluster);
        return at + 72;
    }

    static int Names(byte[] r, int at, string name, long parent)
    {
        var si = new byte[48];
        U64(si, 8, new DateTime(2024, 3, 15, 10, 20, 30, DateTimeKind.Utc).ToFileTimeUtc());
        var fn = new byte[66 + name.Length * 2];
        U64(fn, 0, parent | 1L << 48); fn[64] = (byte)name.Length; fn[65] = 1;
        Encoding.Unicode.GetBytes(name).CopyTo(fn, 66);
        return Attr(r, Attr(r, at, 16, si), 48, fn);
    }

    [Fact]
    public void Ntfs_ListsDeletedFilesWithFoldersResidentDataBinNamesAndBitmapState()
    {
        var img = Ntfs();
        Record(img, 16, 3, (r, a) => Names(r, a, "Belgeler", 5));
        Record(img, 17, 0, (r, a) => Run(r, Names(r, a, "rapor.txt", 16), 100, 2, Text.Length));
        Record(img, 18, 0, (r, a) => Attr(r, Names(r, a, "not.txt", 5), 128, "merhaba"u8.ToArray()));
        Record(img, 19, 0, (r, a) => Run(r, Names(r, a, "eski.txt", 5), 110, 1, 100));
        Record(img, 20, 3, (r, a) => Names(r, a, "$Recycle.Bin", 5));
        Record(img, 21, 3, (r, a) => Names(r, a, "S-1-5-21", 20));
        var info = new byte[28 + 34];
        U64(info, 0, 2);
        Encoding.Unicode.GetBytes(@"C:\Docs\plan.txt").CopyTo(info, 28);
        Record(img, 22, 1, (r, a) => Attr(r, Names(r, a, "$IAB12.txt", 21), 128, info));
        Record(img, 23, 1, (r, a) => Run(r, Names(r, a, "$RAB12.txt", 21), 120, 1, 5));
        Text.CopyTo(img, 100 * 512);
        "Plan!"u8.CopyTo(img.AsSpan(120 * 512));
        using var src = new RawSource(Save(img));

        var (fs, files) = Scan(src);

        Assert.Equal("NTFS", fs);
        var rapor = Find(files, @"Belgeler\rapor.txt");
        Assert.Equal(FileState.Good, rapor.State);
        Assert.Equal(Text, Data(rapor));
        Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 30, DateTimeKind.Utc).ToLocalTime(), rapor.Modified);
        Assert.Equal("merhaba"u8.ToArray(), Data(Find(files, "not.txt")));
        Assert.Equal(FileState.Overwritten, Find(files, "eski.txt").State);
        var plan = Find(files, @"Docs\plan.txt");
        Assert.Equal((FileState.RecycleBin, "Plan!"), (plan.State, Encoding.ASCII.GetString(Data(plan))));
    }

    [Fact]
    public void ExFat_ListsDeletedContiguousChainedAndDeletedFolderFiles()
    {
        var img = ExFat();
        int p = ExEntry(img, 1024 + 32, "Eski", 4, 512, contiguous: true, dir: true);
        ExEntry(img, p, "b.txt", 6, Text.Length, contiguous: false);
        ExEntry(img, 4 * 512, "a.txt", 5, 5, contiguous: true);
        U32(img, 512 + 6 * 4, 8); U32(img, 512 + 8 * 4, 0xFFFFFFFF);
        "hello"u8.CopyTo(img.AsSpan(5 * 512));
        Text.AsSpan(0, 512).CopyTo(img.AsSpan(6 * 512));
        Text.AsSpan(512).CopyTo(img.AsSpan(8 * 512));
        using var src = new RawSource(Save(img));

        var (fs, files) = Scan(src);

        Assert.Equal("exFAT", fs);
        Assert.Equal("hello"u8.ToArray(), Data(Find(files, @"Eski\a.txt")));
        Assert.Equal(Text, Data(Find(files, "b.txt")));
    }

    [Fact]
    public void Fat_ListsDeletedFilesInRootAndFolderWithLongAndShortNames()
    {
        var img = Fat12();
        int p = Entry(img, 1024, "README  TXT", 4, Text.Length, "readme.txt");
        Entry(img, p, "BELGELER   ", 3, 0, attr: 0x10, deleted: false);
        FatNext(img, 3, 0xFFF);
        Entry(img, (int)Cluster(3), "NOT     TXT", 8, 5);
        Text.CopyTo(img, Cluster(4));
        "hello"u8.CopyTo(img.AsSpan((int)Cluster(8)));
        using var src = new RawSource(Save(img));

        var (fs, files) = Scan(src);

        Assert.Equal("FAT12", fs);
        var readme = Find(files, "readme.txt");
        Assert.Equal(FileState.Good, readme.State);
        Assert.Equal(Text, Data(readme));
        Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 30), readme.Modified);
        Assert.Equal("hello"u8.ToArray(), Data(Find(files, @"BELGELER\_OT.TXT")));
    }

    /// <summary>A ClusterVolume of 512-byte clusters over the given FAT; clusters whose entry is 0 are free.</summary>
    sealed class Clusters : ClusterVolume
    {
        public Clusters(params uint[] fat) : base(null!) { Fat = fat; ClusterSize = 512; ClusterCount = (uint)fat.Length - 2; }
        public override string FsName => "";
        public override void Scan(Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct) { }
        protected override bool IsFree(uint c) => Fat[c] == 0;
        public List<uint> Follow(uint start, long max) => Chain(start, max);
        public FoundFile Place(uint start, long size) { var f = new FoundFile { Source = null!, Size = size }; Guess(f, start); return f; }
    }

    [Fact]
    public void Chain_EndsAtEndMarkFreeEntryLoopOrMax()
    {
        // 2→3→end, 4→5→4, 6→7 (free), 8→9→10→end.
        var v = new Clusters(0, 0, 3, 0xFFFFFFFF, 5, 4, 7, 0, 9, 10, 0xFFFFFFFF);
        Assert.Equal([2u, 3], v.Follow(2, long.MaxValue));
        Assert.Equal([4u, 5], v.Follow(4, long.MaxValue));
        Assert.Equal([6u, 7], v.Follow(6, long.MaxValue));
        Assert.Equal([8u, 9], v.Follow(8, 2));
    }

    [Fact]
    public void Guess_TakesFreeClustersFromStartElseOverwrittenOrPartial()
    {
        // Clusters 2, 3 and 5 are free; 4 and 6 are in use.
        var v = new Clusters(0, 0, 0, 0, 0xFFFFFFFF, 0, 0xFFFFFFFF);

        var whole = v.Place(2, 1500);
        Assert.Equal(FileState.Good, whole.State);
        Assert.Equal([new Extent(0, 1024), new Extent(1536, 512)], whole.Extents);
        Assert.Contains("tahmin", whole.Note);
        Assert.Equal(FileState.Overwritten, v.Place(4, 100).State);
        var part = v.Place(3, 1500);
        Assert.Equal(FileState.Partial, part.State);
        Assert.Contains("%66", part.Note);
    }
}
