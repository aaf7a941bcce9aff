/*
 * Base of the file-system readers. Open reads the boot sector and hands it to the reader whose
 * signature it carries: NTFS, exFAT, then FAT, which checks its own BPB fields. Null means no file
 * system was recognised.
 */
namespace FileRecovery.Core;

public abstract class Volume
{
    /// <summary>Klasörü bilinmeyen dosyaların konduğu klasör.</summary>
    public const string Lost = "Kayıp klasör";

    public abstract string FsName { get; }
    public abstract void Scan(Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct);
    /// <summary>Dosya sisteminin kullanmadığı alan; konumlar birimin başına göredir.</summary>
    public abstract IEnumerable<Extent> FreeExtents();

    public static Volume? Open(IByteSource src)
    {
        var b = src.Bytes(0, 512);
        if (b.AsSpan(3, 8).SequenceEqual("NTFS    "u8)) return NtfsVolume.TryOpen(src, b);
        if (b.AsSpan(3, 8).SequenceEqual("EXFAT   "u8)) return ExFatVolume.TryOpen(src, b);
        return FatVolume.TryOpen(src, b);
    }

    /// <summary>Klasör yollarını "\" ile birleştirir; kökteki ad önüne "\" almaz.</summary>
    protected static string Join(string path, string name) => path.Length == 0 ? name : path + "\\" + name;
}
