/*
 * Describes one found file and streams its bytes from the source. Resident data takes precedence,
 * then NTFS compression units, then plain extents. Chunks trims that raw stream to Size and zeroes
 * everything past ValidLength, and Head builds a bounded preview on top of Chunks. The kind comes
 * from the lowercase extension and is cached on first use.
 */
namespace FileRecovery.Core;

public sealed class FoundFile
{
    public string Name = "", Folder = "";
    public long Size;
    /// <summary>
    /// Text after the last dot, lowercased; "a.tar.gz" gives "gz", and a name with no dot gives "",
    /// which maps to Other.
    /// </summary>
    public string Ext => Name.LastIndexOf('.') is int i and >= 0 ? Name[(i + 1)..].ToLowerInvariant() : "";
    public DateTime? Modified;
    public FileState State = FileState.Good;
    public string Note = "";
    private FileKind? kind;
    public FileKind Kind => kind ??= KindOf(Ext);
    public bool Recoverable => State <= FileState.Partial;

    /// <summary>Dosyanın Size aralığı içinde okuyabildiğimiz bayt sayısı; geri kalanı sıfırlarla doldurulur.</summary>
    public long ValidLength = long.MaxValue;
    public List<Extent> Extents = [];
    /// <summary>Dosya ayırma tablosu girdisinin içine sığmış küçük dosyanın verisi.</summary>
    public byte[]? Resident;
    /// <summary>Dosya NTFS sıkıştırılmışsa LZNT1 sıkıştırma birimi (16 küme); Extents yalnızca depolanan parçayı gösterir.</summary>
    public int CompressionUnit;
    public required IByteSource Source;
    public bool Selected;

    private static FileKind KindOf(string e) => e switch
    {
        "jpg" or "jpeg" or "png" or "gif" or "bmp" or "webp" or "heic" or "heif" or "avif" or "tif"
            or "tiff" or "cr2" or "cr3" or "nef" or "arw" or "dng" or "orf" or "rw2" or "raf"
            or "psd" or "svg" => FileKind.Photo,
        "mp4" or "mov" or "avi" or "mkv" or "webm" or "3gp" or "m4v" or "mts" or "m2ts" or "wmv"
            or "mpg" or "insv" or "lrv" => FileKind.Video,
        "mp3" or "wav" or "m4a" or "flac" or "ogg" or "opus" or "aac" or "wma" => FileKind.Audio,
        "doc" or "docx" or "xls" or "xlsx" or "ppt" or "pptx" or "pdf" or "txt" or "rtf" or "odt"
            or "ods" or "odp" or "csv" or "md" or "epub" or "msg" or "dwg" or "dxf" or "stl"
            or "step" or "stp" => FileKind.Document,
        "zip" or "rar" or "7z" or "tar" or "gz" or "iso" => FileKind.Archive,
        _ => FileKind.Other,
    };

    /// <summary>Önizleme için sadece dosyanın baştarafını okuyup döndürüyoruz.</summary>
    public byte[] Head(int max)
    {
        var ms = new MemoryStream();
        // The chunk size is the request clamped to 4 KB–1 MB, and each chunk is cut to what is
        // still missing. With max 100, the first 4096-byte chunk is trimmed to 100 bytes and the
        // loop ends.
        foreach (var c in Chunks(Math.Clamp(max, 4096, 1 << 20)))
        {
            ms.Write(c.Span[..(int)Math.Min(c.Length, max - ms.Length)]);
            if (ms.Length >= max) break;
        }
        return ms.ToArray();
    }

    /// <summary>Sadece kurtarılacak veriyi okuyup gönderiyoruz. 1 MB'lik tek buffer'ı
    /// her seferinde yeniden kullanıyoruz, böylece dosyanın tamamı kadar bellek kullanılmıyor.</summary>
    public IEnumerable<ReadOnlyMemory<byte>> Chunks(int chunk = 1 << 20)
    {
        long left = Size, pos = 0;
        foreach (var b in RawChunks(chunk))
        {
            // left stops extents or decompressed units from yielding more than Size bytes in
            // total.
            int n = (int)Math.Min(b.Length, left);
            if (n <= 0) yield break;
            var m = b[..n];
            // Bytes past ValidLength are zeroed in place. With ValidLength 1500 and a 1024-byte
            // chunk at pos 1024, everything from index 476 on is cleared.
            if (pos + n > ValidLength) m.Span[(int)Math.Max(0L, ValidLength - pos)..].Clear();
            yield return m;
            if ((left -= n) <= 0) yield break;
            pos += n;
        }
    }

    /// <summary>
    /// Non-resident chunks are views of one reused buffer, so each must be consumed before the next
    /// is requested.
    /// </summary>
    private IEnumerable<Memory<byte>> RawChunks(int chunk)
    {
        // Returned as a copy, so the zeroing in Chunks cannot alter the stored Resident bytes.
        if (Resident is not null) { yield return Resident.ToArray(); yield break; }
        if (CompressionUnit > 0) { foreach (var c in CompressedChunks()) yield return c; yield break; }
        var buf = new byte[chunk];
        foreach (var e in Extents)
        {
            long d = 0;
            while (d < e.Length)
            {
                var m = buf.AsMemory(0, (int)Math.Min(buf.Length, e.Length - d));
                if (e.Offset < 0) m.Span.Clear();   // üstüne yazılmış / var olmayan parça, sıfırlarla
                else Source.Read(e.Offset + d, m.Span);
                yield return m;
                d += m.Length;
            }
        }
    }

    /// <summary>NTFS sıkıştırılmış dosyayı sıkıştırma birimleri halinde çözüyoruz: birimde boşluk
    /// (sparse parça) yoksa veri sıkıştırılmadan saklanmıştır ve olduğu gibi veriliyor; boşluk varsa
    /// depolanan kısım LZNT1 ile açılıyor.</summary>
    private IEnumerable<Memory<byte>> CompressedChunks()
    {
        int cu = CompressionUnit, i = 0;
        long d = 0;
        var raw = new byte[cu];
        var dst = new byte[cu];
        while (i < Extents.Count)
        {
            // Fills one compression unit: stored bytes are packed into raw while holes are only
            // counted. d keeps the position inside the current extent, so a unit can end
            // mid-extent and the next unit resumes there.
            int len = 0, holes = 0;
            while (len + holes < cu && i < Extents.Count)
            {
                var e = Extents[i];
                int n = (int)Math.Min(cu - len - holes, e.Length - d);
                if (e.Offset < 0) holes += n;                       // boşluk, birimin sıkıştırıldığını gösterir
                else { Source.Read(e.Offset + d, raw.AsSpan(len, n)); len += n; }
                if ((d += n) == e.Length) { i++; d = 0; }
            }
            // raw and dst are reused for every unit. A unit with holes but no stored bytes comes
            // out all zeros, and a final hole-free unit may be shorter than cu.
            if (holes == 0) yield return raw.AsMemory(0, len);     // boşluk yok: birim sıkıştırılmadan saklanmış
            else { Array.Clear(dst); if (len > 0) Lznt1.Decompress(raw.AsSpan(0, len), dst); yield return dst; }
        }
    }
}
