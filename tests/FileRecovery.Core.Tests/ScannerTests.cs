using static FileRecovery.Core.Tests.Image;

namespace FileRecovery.Core.Tests;

public class ScannerTests
{
    static void Mbr(byte[] b, int at, byte type, int lba, int count)
    {
        b[at + 4] = type; U32(b, at + 8, lba); U32(b, at + 12, count);
    }

    /// <summary>A GPT disk of sectors with one partition over sectors 64–127.</summary>
    static byte[] Gpt(int sectors, byte[] part)
    {
        var b = new byte[sectors * 512];
        b[510] = 0x55; b[511] = 0xAA;
        "EFI PART"u8.CopyTo(b.AsSpan(512));
        U64(b, 512 + 72, 2); U32(b, 512 + 80, 1); U32(b, 512 + 84, 128);
        U64(b, 1024, 1); U64(b, 1024 + 32, 64); U64(b, 1024 + 40, 127);
        part.CopyTo(b, 64 * 512);
        return b;
    }

    [Fact]
    public void QuickScan_LabelsMbrAndLogicalPartitionsButNotALoneGptPartition()
    {
        var mbr = new byte[200 * 512];
        Mbr(mbr, 446, 0x0C, 64, 64);
        Mbr(mbr, 462, 0x05, 128, 72);
        Mbr(mbr, 128 * 512 + 446, 0x0C, 8, 64);
        mbr[510] = mbr[128 * 512 + 510] = 0x55; mbr[511] = mbr[128 * 512 + 511] = 0xAA;
        FatWithReadme().CopyTo(mbr, 64 * 512);
        FatWithReadme().CopyTo(mbr, 136 * 512);
        using var disk = new RawSource(Save(mbr));
        using var gpt = new RawSource(Save(Gpt(128, FatWithReadme())));

        Assert.Equal([@"Bölüm 1\readme.txt", @"Bölüm 2\readme.txt"], Scan(disk).Files.Select(PathOf));
        Assert.Equal(["readme.txt"], Scan(gpt).Files.Select(PathOf));
    }

    [Fact]
    public void DeepScan_CarvesFreeClustersAndGapsButNotFilesTheFileSystemFound()
    {
        var fat = Fat12();
        Entry(fat, 1024, "RESIM   PNG", 10, Png.Length, "resim.png");
        Png.CopyTo(fat, Cluster(10));
        Png.CopyTo(fat, Cluster(20));
        var disk = Gpt(160, fat);
        Png.CopyTo(disk, 140 * 512);
        using var src = new RawSource(Save(disk));

        var files = Scan(src, deep: true).Files;

        Assert.Equal(["resim.png", @"Derin tarama\png_00001.png", @"Bölüm dışı\Derin tarama\png_00001.png"], files.Select(PathOf));
        Assert.All(files, f => Assert.Equal(Png, Data(f)));
    }

    [Fact]
    public void DeepScan_AddsChainedAviChunksPastFourGiB()
    {
        var path = Save([]);
        using (var f = File.OpenWrite(path))
        {
            f.SetLength(0x1_0000_0008);
            f.Write([.. "RIFF"u8, 0xF8, 0xFF, 0xFF, 0x7F, .. "AVI "u8]);
            f.Position = 0x8000_0000;
            f.Write([.. "RIFF"u8, 0, 0, 0, 0x80, .. "AVIX"u8]);
        }
        try
        {
            using var src = new RawSource(path);
            var avi = Assert.Single(Scan(src, deep: true).Files);

            Assert.Equal((0x1_0000_0008L, FileState.Unverified), (avi.Size, avi.State));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ContentCheck_MarksWrongTypeUnknownTypeZeroedAndWipedHead()
    {
        var img = Fat12();
        int p = Entry(img, 1024, "X       PNG", 4, Text.Length, "x.png");
        p = Entry(img, p, "VERI    DAT", 6, Text.Length, "veri.dat");
        p = Entry(img, p, "BOS     TXT", 8, 100, "bos.txt");
        Entry(img, p, "BUYUK   PNG", 10, 9000, "buyuk.png");
        Text.CopyTo(img, Cluster(4));
        Text.CopyTo(img, Cluster(6));
        Text.CopyTo(img, Cluster(10) + 4096);
        using var src = new RawSource(Save(img));

        var files = Scan(src).Files;

        Assert.Equal([FileState.Suspect, FileState.Unverified, FileState.Empty, FileState.Suspect], files.Select(f => f.State));
        Assert.Equal("Dosyanın başı silinmiş.", files[3].Note);
    }
}
