using System.ComponentModel;
using System.Globalization;
using static FileRecovery.Core.Tests.Image;

namespace FileRecovery.Core.Tests;

public class RecoveryTests
{
    static (int Code, string Out, string Err) Start(params string[] args)
    {
        var (o, e, oldOut, oldErr) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(o); Console.SetError(e);
        try { return ((int)typeof(Scanner).Assembly.EntryPoint!.Invoke(null, [args])!, o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    [Fact]
    public void Program_ScansAnImageAndRecoversItsDeletedFile()
    {
        var target = Directory.CreateTempSubdirectory().FullName;

        var (code, output, _) = Start(Save(FatWithReadme()), target);

        Assert.Equal(0, code);
        Assert.Contains("Dosya sistemi: FAT12", output);
        Assert.Equal(Text, File.ReadAllBytes(Path.Combine(target, "readme.txt")));
    }

    [Fact]
    public void Program_FailsWithMessageOnNoFileSystemOrMissingSource()
    {
        var (code, _, err) = Start(Save(new byte[8192]));
        Assert.Equal((1, true), (code, err.Contains("dosya sistemi bulunamadı")));
        var missing = Start("/yok/imaj.img");
        Assert.Equal((1, new Win32Exception(2).Message), (missing.Code, missing.Err.Trim()));
    }

    [Fact]
    public void Recoverer_KeepsFoldersMakesSafeUniqueNamesDropsZerosReportsShortCopies()
    {
        var t = Directory.CreateTempSubdirectory().FullName;
        var time = new DateTime(2020, 1, 2, 3, 4, 5);
        FoundFile F(string name, string data, long size = -1, string folder = "") => new()
            { Source = null!, Name = name, Folder = folder, Resident = data.Select(c => (byte)c).ToArray(), Size = size < 0 ? data.Length : size, Modified = time };

        var r = Recoverer.Run([F("con.txt", "a"), F("a.txt", "b"), F("a.txt", "c"), F("bos.txt", "\0\0"), F("kisa.txt", "d", 5), F("x.txt", "e", folder: @"A\B")],
            t, keepFolders: true, _ => { }, CancellationToken.None);

        Assert.Equal((5, 1), (r.Ok, r.Empty));
        Assert.Equal(["kisa.txt: eksik kurtarıldı (1 B / 5 B)"], r.Errors);
        Assert.Equal("c", File.ReadAllText(Path.Combine(t, "a (2).txt")));
        Assert.True(File.Exists(Path.Combine(t, "_con.txt")) && File.Exists(Path.Combine(t, "A", "B", "x.txt")));
        Assert.False(File.Exists(Path.Combine(t, "bos.txt")));
        Assert.Equal(time, File.GetLastWriteTime(Path.Combine(t, "a.txt")));
    }

    [Fact]
    public void Recoverer_CancelRemovesTheHalfWrittenFile()
    {
        var t = Directory.CreateTempSubdirectory().FullName;
        using var cts = new CancellationTokenSource();
        var big = new FoundFile { Source = null!, Name = "buyuk.bin", Size = 3 << 20, Extents = [new Extent(-1, 3 << 20)] };

        Assert.Throws<OperationCanceledException>(() => Recoverer.Run([big], t, false, _ => cts.Cancel(), cts.Token));
        Assert.Empty(Directory.GetFiles(t));
    }

    [Fact]
    public void RawSource_ReadsADevicePathAndZeroesBlocksLostAfterOpen()
    {
        var name = Guid.NewGuid() + ".img";
        File.WriteAllBytes("/dev/shm/" + name, FatWithReadme());
        using (var dev = new RawSource(@"\\.\shm/" + name))
            Assert.Equal("readme.txt", Scan(dev).Files.Single().Name);
        File.Delete("/dev/shm/" + name);

        var path = Save(Enumerable.Repeat((byte)7, 16384).ToArray());
        using var src = new RawSource(path);
        using (var f = File.OpenWrite(path)) f.SetLength(6000);
        var buf = new byte[16384];
        src.Read(0, buf);

        Assert.Equal(3, src.BadBlocks);
        Assert.Equal(Enumerable.Repeat((byte)7, 4096).Concat(new byte[12288]), buf);
    }

    [Fact]
    public void FmtSize_StepsByPowersOf1024()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(["512 B", "1.5 KB", "2 MB", "3 GB", "1.25 TB"], new[] { 512L, 1536, 2L << 20, 3L << 30, 5L << 38 }.Select(Fmt.Size));
    }
}
