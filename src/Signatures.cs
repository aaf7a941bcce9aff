/*
 * Recognises file types from their leading bytes and measures how far a file found in raw data
 * extends. Matches checks a header against an expected extension and returns null when it cannot
 * decide. MaybeStart is a cheap filter on the first byte. Measure dispatches on the first byte at
 * a position to a per-format walker. Each walker reads the format's own length fields, chunk
 * chains or end markers through a Cursor and returns a Hit or null. Measure then drops any result
 * whose size is not positive or runs past the data.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace FileRecovery.Core;

/// <summary>
/// İçerikten dosya türü teşhisi ve ham veriden dosya oyma için boyut ölçümü.
/// </summary>
public static class Signatures
{
    // -- Teşhis ----------------------------------------------------------------

    /// <summary>Boş dönüş = "kararsız, olduğu gibi yaz".</summary>
    public static bool? Matches(string ext, ReadOnlySpan<byte> h)
    {
        // Fewer than 16 bytes gives "undecided" rather than false. The fixed offsets below read up
        // to index 15, and the SQLite prefix is 16 bytes long.
        if (h.Length < 16) return null;
        var isRiff = h.StartsWith("RIFF"u8);
        var isFtyp = h[4..].StartsWith("ftyp"u8);
        var isZip = h.StartsWith("PK\x03\x04"u8) || h.StartsWith("PK\x05\x06"u8);
        var isOle = h.StartsWith(Ole);
        var isTiff = h.StartsWith("II*\0"u8) || h.StartsWith("MM\0*"u8);
        switch (ext)
        {
            // The guard means a doc or xls header that is not OLE matches no case and falls to
            // default, returning null (undecided) instead of false.
            case "doc" or "xls" when isOle:
                return h.StartsWith(Ole);
            case "jpg" or "jpeg": return h[0] == 0xff && h[1] == 0xd8 && h[2] == 0xff;
            case "png": return h.StartsWith(Png);
            case "gif": return h.StartsWith("GIF8"u8);
            case "bmp": return h.StartsWith("BM"u8);
            case "webp": return isRiff && h[8..].StartsWith("WEBP"u8);
            case "avi": return isRiff && h[8..].StartsWith("AVI "u8);
            // && binds tighter than ||, so an RF64 header is accepted on its own, without the RIFF
            // and WAVE checks.
            case "wav": return isRiff && h[8..].StartsWith("WAVE"u8) || h.StartsWith("RF64"u8);
            case "heic" or "heif" or "avif" or "cr3" or "m4a" or "m4v" or "3gp":
                return isFtyp;
            case "mp4" or "mov":
                // Besides a brand box, a QuickTime-style file may begin directly with one of these
                // box types at offset 4.
                return isFtyp || h[4..].StartsWith("moov"u8) || h[4..].StartsWith("mdat"u8)
                    || h[4..].StartsWith("wide"u8) || h[4..].StartsWith("free"u8) || h[4..].StartsWith("skip"u8);
            case "mkv" or "webm": return h.StartsWith(Ebml);
            case "tif" or "tiff" or "cr2" or "nef" or "arw" or "dng": return isTiff;
            // The PDF marker may sit anywhere in the first 1024 bytes, or in the whole span if it
            // is shorter.
            case "pdf": return h[..Math.Min(h.Length, 1024)].IndexOf("%PDF-"u8) >= 0;
            case "zip" or "docx" or "xlsx" or "pptx" or "odt" or "ods" or "odp" or "epub" or "apk" or "jar" or "kmz":
                // The x-suffixed names (docx, xlsx, pptx) also accept an OLE header. The other
                // names in this case need a ZIP header.
                return isZip || ext[^1] == 'x' && isOle;
            case "ppt" or "msg" or "msi": return isOle;
            case "7z": return h.StartsWith(SevenZip);
            case "rar": return h.StartsWith("Rar!\x1a\x07"u8);
            case "gz": return h[0] == 0x1f && h[1] == 0x8b;
            case "flac": return h.StartsWith("fLaC"u8) || h.StartsWith("ID3"u8);
            // A bare MPEG frame is recognised by 0xff followed by a byte whose top three bits are
            // all set.
            case "mp3": return h.StartsWith("ID3"u8) || h[0] == 0xff && (h[1] & 0xe0) == 0xe0;
            case "exe" or "dll" or "sys": return h.StartsWith("MZ"u8);
            case "psd": return h.StartsWith("8BPS"u8);
            case "sqlite" or "sst3": return h.StartsWith("SQLite format 3\0"u8);
            case "txt" or "json" or "jsonl" or "js" or "mjs" or "ts" or "tsx" or "jsx" or "css" or "html"
                or "htm" or "xml" or "svg" or "csv" or "md" or "py" or "log" or "ini" or "cfg" or "yml"
                or "yaml" or "toml" or "cs" or "c" or "h" or "cpp" or "java" or "go" or "rs" or "sql" or "ps1"
                or "bat" or "sh" or "srt" or "kml" or "gpx" or "rtf" or "ino" or "tex": return IsText(h);
            // An unlisted extension returns null, which the caller treats as "write as is".
            default: return null;
        }
    }

    /// <summary>
    /// Accepts text when the span begins with either two-byte order mark. Otherwise it accepts only
    /// when no control byte below 0x20 appears, apart from tab, LF, CR, form feed and ESC.
    /// </summary>
    private static bool IsText(ReadOnlySpan<byte> h)
    {
        if (h.StartsWith<byte>([0xff, 0xfe]) || h.StartsWith<byte>([0xfe, 0xff])) return true;
        foreach (var b in h) if (b < 0x20 && b is not (9 or 10 or 13 or 12 or 27)) return false;
        return true;
    }

    /// <summary>
    /// Byte prefixes shared by Matches, MaybeStart and the measuring helpers.
    /// </summary>
    static ReadOnlySpan<byte> Ole => [208, 207, 17, 224, 161, 177, 26, 225];
    static ReadOnlySpan<byte> Png => [137, 80, 78, 71, 13, 10, 26, 10];
    static ReadOnlySpan<byte> Ebml => [0x1a, 0x45, 0xdf, 0xa3];
    static ReadOnlySpan<byte> SevenZip => [55, 122, 188, 175, 39, 28];

    /// <summary>Hızlı eleme: bu konumda bilinen bir dosya imzası başlıyor olabilir mi?</summary>
    public static bool MaybeStart(ReadOnlySpan<byte> h) => h[0] switch
    {
        0xff => h[1] == 0xd8 ? h[2] == 0xff : (h[1] & 0xe0) == 0xe0,
        0x89 => h.StartsWith(Png),
        (byte)'G' => h.StartsWith("GIF8"u8),
        (byte)'B' => h[1] == (byte)'M' && h[6] == 0 && h[7] == 0 && h[8] == 0 && h[9] == 0,
        (byte)'R' => h.StartsWith("RIFF"u8) || h.StartsWith("Rar!\x1a\x07"u8),
        (byte)'%' => h.StartsWith("%PDF-"u8),
        (byte)'P' => h.StartsWith("PK\x03\x04"u8),
        (byte)'I' => h.StartsWith("ID3"u8) || h.StartsWith("II*\0"u8),
        (byte)'M' => h.StartsWith("MM\0*"u8),
        (byte)'7' => h.StartsWith(SevenZip),
        (byte)'S' => h.StartsWith("SQLite format 3\0"u8),
        0xd0 => h.StartsWith(Ole),
        0x1a => h.StartsWith(Ebml),
        0x00 => h[4] == 'f' && h[5] == 't' && h[6] == 'y' && h[7] == 'p',
        _ => false,
    };

    /// <summary>
    /// Ext is the detected extension and Size is the byte count from the start position. Complete
    /// is false when only part of the file could be traced.
    /// </summary>
    public readonly record struct Hit(string Ext, long Size, bool Complete);

    /// <summary>p konumundaki imzaya göre dosyanın türünü ve boyutunu ölçer; ölçülemezse ya da
    /// boyut verinin dışına taşıyorsa null döner.</summary>
    public static Hit? Measure(Cursor c, long p)
    {
        // The branch is chosen on the same first bytes as MaybeStart. Where two formats share a
        // first byte, the second byte decides: 0xff 0xd8 is JPEG and other 0xff starts are MPEG
        // audio. "RI" is RIFF and other 'R' starts are RAR. "ID" is ID3 and other 'I' starts are
        // TIFF.
        Hit? r = c.At(p) switch
        {
            0xff => c.At(p + 1) == 0xd8 ? Jpeg(c, p) : Mp3(c, p),
            0x89 => PngSize(c, p),
            (byte)'G' => Gif(c, p),
            (byte)'B' => Bmp(c, p),
            (byte)'R' => c.At(p + 1) == (byte)'I' ? Riff(c, p) : Rar(c, p),
            (byte)'%' => Pdf(c, p),
            (byte)'P' => Zip(c, p),
            (byte)'I' => c.At(p + 1) == (byte)'D' ? Mp3(c, p) : Tiff(c, p),
            (byte)'M' => Tiff(c, p),
            (byte)'7' => new Hit("7z", 32 + (long)Math.Min(c.LE64(p + 12), 0x4_0000_0000_0000UL)
                                          + (long)Math.Min(c.LE64(p + 20), 0x100_0000_0000UL), true),
            (byte)'S' => Sqlite(c, p),
            0xd0 => OleSize(c, p),
            0x1a => Mkv(c, p),
            0x00 => Mp4(c, p),
            _ => null,
        };
        // For example, a Hit of 5000 bytes at p = 1000 is kept only if the data holds at least
        // 6000 bytes. A null, zero or negative size also gives null.
        return r?.Size is > 0 and var s && p + s <= c.Length ? r : null;
    }

    // -- Formata özel ölçümler ----------------------------------------------------

    /// <summary>Segment zincirini izler; EOI bulunursa tam, bulunmazsa taramanın bittiği yere kadar kısmi.</summary>
    private static Hit? Jpeg(Cursor c, long p)
    {
        // The walk starts right after the two start bytes and is capped at 200 MiB from p.
        var i = p + 2; var end = p + (200 << 20);
        bool hasDqt = false, hasScan = false;
        while (i < end && i < c.Length)
        {
            // Every segment must begin with 0xff. Anything else ends the chain, and the fallback
            // below reports a partial file.
            if (c.At(i) != 0xff) break;
            var m = c.At(i + 1);
            // Repeated 0xff bytes are fill before a marker and are skipped one at a time.
            if (m == 0xff) { i++; continue; }
            // An end marker counts only if a frame marker and a scan were both seen. Otherwise the
            // bytes are not taken as a JPEG at all.
            if (m == 0xd9)
                return hasDqt && hasScan ? new("jpg", i + 2 - p, true) : null;
            // Restart or start markers and values below 0xc0 have no length field, so they cannot
            // appear here in a valid chain.
            if (m is (>= 0xd0 and <= 0xd8) or < 0xc0) break;
            var len = c.BE16(i + 2);
            if (len < 2) break;
            // hasDqt is set by markers 0xc0–0xcf other than 0xc4, 0xc8 and 0xcc.
            if (m is >= 0xc0 and <= 0xcf and not (0xc4 or 0xc8 or 0xcc)) hasDqt = true;
            // The 16-bit length counts its own two bytes but not the marker. For example, length
            // 0x0011 moves i forward 2 + 17 = 19 bytes.
            i += 2 + len;
            if (m == 0xda)
            {
                if (!hasDqt) return null;
                hasScan = true;
                // After a scan header, entropy data is skipped. 0xff followed by 0 or a 0xd0–0xd7
                // marker belongs to the data, so the search resumes two bytes on. Any other
                // follower ends the scan and the outer loop reads it as a marker.
                for (; i < end; i += 2)
                {
                    i = c.Find([0xff], i, end); if (i < 0) return null;
                    var n = c.At(i + 1);
                    if (n is not (0 or >= 0xd0 and <= 0xd7)) break;
                }
            }
        }
        // If the chain breaks after a scan, the bytes walked so far are kept as a partial JPEG.
        return hasScan ? new("jpg", i - p, false) : null;
    }

    /// <summary>
    /// Walks PNG chunks from the 8-byte signature. The first chunk must be IHDR, whose type sits at
    /// p + 12.
    /// </summary>
    private static Hit? PngSize(Cursor c, long p)
    {
        var i = p + 8;
        if (!c.Is(i + 4, "IHDR"u8)) return null;
        while (i < c.Length)
        {
            var n = c.BE32(i);
            var t = c.Ascii(i + 4, 4);
            // Lengths above 0x7fffffff or a type containing non-letters mean the chunk chain has
            // left valid data.
            if (n > 0x7fff_ffff || !t.All(char.IsAsciiLetter)) break;
            // Each chunk is 4 length bytes, 4 type bytes, n data bytes and 4 check bytes. IEND
            // with n = 0 therefore adds 12, and j marks the file's end.
            if ((i += 12 + n) is var j && t == "IEND") return new("png", j - p, true);
        }
        // A broken chain counts as a partial PNG only when it got past the first 100 bytes. The
        // end is clipped to the data length.
        return i > p + 100 ? new("png", Math.Min(i, c.Length) - p, false) : null;
    }

    static Hit? Gif(Cursor c, long p)
    {
        // Byte 4 must be '7' or '9' and byte 5 must be 'a'. The 13 bytes of signature and screen
        // descriptor are then skipped.
        if (c.At(p + 4) is not (0x37 or 0x39) || c.At(p + 5) != 'a') return null;
        var i = p + 13;
        // Addition binds before the shift. A flag byte whose low bits are 7 gives a colour table
        // of 3 << 8 = 768 bytes.
        if ((c.At(p + 10) & 0x80) != 0) i += 3 << (c.At(p + 10) & 7) + 1;
        // Blocks are walked for at most 500 MiB. Running out of data or the cap without a trailer
        // returns null, not a partial file.
        while (i < c.Length && i - p < (500 << 20))
        {
            switch (c.At(i))
            {
                case 0x3b: return new("gif", i + 1 - p, true);
                // Uzantı bloğu: etiketten sonra alt blokları atla.
                case 0x21: i += 2; while (i < c.Length && c.At(i) != 0) i += c.At(i) + 1; i++; break;
                // An image block is 11 bytes, with the packed flags at offset 9, followed by an
                // optional local colour table. Its data sub-blocks follow, each prefixed by its
                // length, until a zero length.
                case 0x2c:
                    var pk = c.At(i + 9);
                    i += 11; if ((pk & 0x80) != 0) i += 3 << (pk & 7) + 1;
                    while (i < c.Length && c.At(i) != 0) i += c.At(i) + 1; i++; break;
                // Any other block byte means the stream is not a GIF, or is damaged.
                default: return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The declared file size is taken on trust once the header passes these checks: a known header
    /// length, a pixel offset past the headers but before the declared end, a plane count of 1, and
    /// a common bit depth.
    /// </summary>
    static Hit? Bmp(Cursor c, long p)
    {
        var fs = c.LE32(p + 2);
        var off = c.LE32(p + 10);
        var dib = c.LE32(p + 14);
        var bpp = c.LE16(p + 28);
        var ok = dib is 40 or 52 or 56 or 108 or 124 && off >= 14 + dib && off < fs
            && c.LE16(p + 26) == 1 && bpp is 1 or 4 or 8 or 16 or 24 or 32;
        return ok ? new("bmp", fs, true) : null;
    }

    static Hit? Riff(Cursor c, long p)
    {
        // Only WEBP, AVI and WAVE forms are measured. Other RIFF forms return null.
        var ext = c.Ascii(p + 8, 4) switch { "WEBP" => "webp", "AVI " => "avi", "WAVE" => "wav", _ => null };
        if (ext == null) return null;
        // The 32-bit size excludes the 8-byte chunk header, so 8 is added back.
        var sz = c.LE32(p + 4) + 8L;
        // AVI'de başlık satırı ilk bölümün boyunu veriyor; tam dosya boyutu RIFF…AVIX zinciridir.
        while (ext == "avi" && c.Is(p + sz, "RIFF"u8) && c.Is(p + sz + 8, "AVIX"u8))
            sz += c.LE32(p + sz + 4) + 8L;
        // The RIFF size is reported as complete without checking what lies at its end.
        return new(ext, sz, true);
    }

    static Hit? Mp4(Cursor c, long p)
    {
        // The first box must be 12 to 1024 bytes long, which rejects arbitrary data that happens
        // to start with a zero byte.
        var first = c.BE32(p); if (first is < 12 or > 1024) return null;
        var brand = c.Ascii(p + 8, 4);
        var ext = brand switch
        {
            "qt  " => "mov",
            "M4A " or "M4B " => "m4a",
            "avif" or "avis" => "avif",
            "crx " => "cr3",
            "heic" or "heix" or "hevc" or "mif1" or "msf1" or "heim" or "heis" => "heic",
            _ => brand.StartsWith("3g") ? "3gp" : "mp4",
        };
        var cur = p; bool mdat = false, moov = false, meta = false, frag = false;
        // Walks top-level boxes. An unknown type, or a second ftyp after the start, ends the file
        // at the current box.
        while (cur + 8 <= c.Length)
        {
            var t = c.Ascii(cur + 4, 4);
            if (t is not ("ftyp" or "styp" or "moov" or "moof" or "mdat" or "udta" or "idat" or "pdin"
                or "free" or "prft" or "skip" or "wide" or "sidx" or "uuid" or "meta" or "mfra" or "pnot" or "emsg" or "ssix")
                || t == "ftyp" && cur != p) break;
            ulong sz = c.BE32(cur);
            // A 32-bit size of 1 means the real size is the 64-bit value that follows the type.
            if (sz == 1) sz = c.BE64(cur + 8);
            // A size below 8, or one running past the data, stops the walk. What was walked is
            // kept as partial only if media data or a movie box was seen.
            if (sz < 8 || sz > (ulong)(c.Length - cur))
                return mdat || moov ? new(ext, cur - p, false) : null;
            moov |= t == "moov"; mdat |= t == "mdat"; meta |= t == "meta"; frag |= t == "moof";
            cur += (long)sz;
        }
        // A file needs mdat or meta to be kept. It counts as complete only with mdat plus moov,
        // meta or moof.
        return !mdat && !meta ? null : new(ext, cur - p, mdat && (moov || meta || frag));
    }

    /// <summary>PDF /Linearized sözlüğündeki /L değeri tam bayt sayısını verir; yoksa startxref'i
    /// geçerli olan ilk %%EOF dosyanın sonu sayılır.</summary>
    static Hit? Pdf(Cursor c, long p)
    {
        // The search for an end is limited to 1 GiB from p.
        var stop = Math.Min(c.Length, p + (1L << 30));
        if (c.Find("/Linearized"u8, p, p + 1024) > 0)
        {
            var l = c.Find("/L "u8, p, p + 1024);
            if (l > 0)
            {
                var n = Number(c, l + 3);
                // The /L length is accepted only if an %%EOF appears between 64 bytes before and 8
                // bytes after that length.
                if (n > 0 && p + n <= c.Length && c.Find("%%EOF"u8, Math.Max(p, p + n - 64), p + n + 8) > 0)
                    return new("pdf", n, true);
            }
        }
        // px is the position of a later "%PDF-" within 64 MiB, or a non-positive value if there is
        // none.
        long px = c.Find("%PDF-"u8, p + 5, Math.Min(stop, p + (64 << 20)));
        for (long i = p; (i = c.Find("%%EOF"u8, i, stop)) > 0;)
        {
            // Once the search passes a later header at a 512-byte multiple from p, the candidate
            // is dropped.
            if (px > 0 && i > px && (px - p) % 512 == 0) return null;
            var sx = -1L;
            // Looks back up to 63 bytes for "startxref" and reads the offset that follows it.
            for (var j = i - 1; j > i - 64 && j > p; j--)
                if (c.Is(j, "startxref"u8)) { sx = Number(c, j + 9); break; }
            i += 5;
            // The xref offset must point inside the bytes before this marker. Otherwise the search
            // moves on to the next %%EOF.
            if (sx > 0 && sx < i - p)
            {
                while (c.At(i) is 10 or 13) i++;
                // After CR and LF bytes are skipped, a digit means more PDF data follows, so the
                // loop keeps looking. Any other byte ends the file here.
                if (c.At(i) is < 48 or > 57) return new("pdf", i - p, true);
            }
        }
        return null;
    }

    /// <summary>
    /// Skips CR, LF and spaces, then reads at most 15 decimal digits. It returns 0 when no digit
    /// follows, so "startxref\n4096" yields 4096.
    /// </summary>
    static long Number(Cursor c, long p)
    {
        while (c.At(p) is 10 or 13 or 32) p++;
        long n = 0;
        for (var q = 0; q < 15; q++, p++)
            if (c.At(p) is < 48 or > 57) break;
            else n = n * 10 + c.At(p) - '0';
        return n;
    }

    /// <summary>
    /// Walks ZIP records by their "PK" type codes until the end-of-directory record. The first 40
    /// local entries may refine the extension from "zip".
    /// </summary>
    private static Hit? Zip(Cursor c, long p)
    {
        var ext = "zip"; var entries = 0;
        var next = p;
        while (next + 22 <= c.Length)
        {
            if (!c.Is(next, "PK"u8)) break;
            // The two type bytes are read as little-endian, so the bytes 03 04 compare as 0x0403.
            switch (c.LE16(next + 2))
            {
                case 0x0403: // yerel dosya başlığı
                    var flags = c.LE16(next + 6);
                    var n = c.LE16(next + 26); var m = c.LE16(next + 28);
                    var sz = (long)c.LE32(next + 18);
                    var x = next + 30 + n + m;
                    // A zero or oversized name length rejects the candidate.
                    if (n is > 4096 or 0) return null;
                    if (entries++ < 40 && ext == "zip")
                        ext = ZipKind(c, c.Ascii(next + 30, (int)Math.Min(n, 64u)), x);
                    // A 32-bit size of all ones defers to the 64-bit extra field with id 1. The
                    // compressed size is read from its second 8-byte value.
                    if (sz == 4294967295)
                        for (var e = next + 30 + n; e + 4 <= x; e += 4 + c.LE16(e + 2))
                            if (c.LE16(e) == 1) { sz = (long)Math.Min(c.LE64(e + 12), 0x4_0000_0000_0000UL); break; }
                    if ((flags & 8) != 0 && sz == 0)
                    {
                        // Boyut veri tanımlayıcısında: sıkıştırılmış boyutu tutan ilk tanımlayıcıyı ara.
                        var s = x;
                        while ((s = c.Find("PK\x07\x08"u8, s, x + (512 << 20))) > 0 && c.LE32(s + 8) != (uint)(s - x)) s += 4;
                        if (s < 0) return null;
                        // The descriptor is 16 bytes when another record follows right after it,
                        // and 24 bytes otherwise.
                        next = s + (c.Is(s + 16, "PK"u8) ? 16 : 24);
                    }
                    else next = x + sz;
                    break;
                case 0x0201: // merkezi dizin kaydı
                    // A directory record is 46 fixed bytes plus the name, extra and comment
                    // lengths.
                    next += 46 + c.LE16(next + 28) + c.LE16(next + 30) + c.LE16(next + 32);
                    break;
                case 0x0606: // ZIP64 dizin sonu kaydı
                    next += 12 + (long)Math.Min(c.LE64(next + 4), 0x4000_0000UL);
                    break;
                case 0x0706: // ZIP64 dizin sonu konumlayıcısı
                    next += 20;
                    break;
                case 0x0605: // dizin sonu kaydı
                    // The end record is 22 bytes plus its trailing comment, and it finishes the
                    // archive.
                    return new(ext, next + 22 + c.LE16(next + 20) - p, true);
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Picks a type from the first entry name that matches a known prefix. For an entry named
    /// "mimetype", the first 64 bytes of its data decide between epub and the three opendocument
    /// kinds.
    /// </summary>
    private static string ZipKind(Cursor c, string n, long data) =>
        n.StartsWith("word/") ? "docx" :
        n.StartsWith("xl/") ? "xlsx" :
        n.StartsWith("ppt/") ? "pptx" :
        n.StartsWith("AndroidManifest.xml") ? "apk" :
        n.StartsWith("META-INF/MANIFEST.MF") ? "jar" :
        n != "mimetype" ? "zip" :
        c.Ascii(data, 64) switch
        {
            var t when t.StartsWith("application/epub") => "epub",
            var t when t.Contains("opendocument.text") => "odt",
            var t when t.Contains("opendocument.spreadsheet") => "ods",
            var t when t.Contains("opendocument.presentation") => "odp",
            _ => "zip",
        };

    static Hit? Mp3(Cursor c, long p)
    {
        var i = p;
        var id3 = c.Is(p, "ID3"u8);
        if (id3)
        {
            // Each of the four ID3 size bytes carries 7 bits, so a byte above 127 rejects the tag.
            for (var k = 6; k < 10; k++) if (c.At(p + k) > 127) return null;
            // The size bytes 00 00 02 01 give (2 << 7) | 1 = 257, so frames start 267 bytes after
            // p. Zero padding up to 16 MiB from p is skipped next.
            i += 10 + (c.At(p + 6) << 21 | c.At(p + 7) << 14 | c.At(p + 8) << 7 | c.At(p + 9));
            while (c.At(i) == 0 && i < p + (16 << 20)) i++;
        }
        int scanned = 0;
        while (i + 4 < c.Length)
        {
            var h = c.BE32(i);
            var ver = h >> 19 & 3;
            var br = h >> 12 & 15;
            var hz = h >> 10 & 3;
            // A frame needs 11 set sync bits, a version field other than 1, a layer field of 1, a
            // bitrate index other than 0 or 15, and a sample-rate index other than 3.
            if (h >> 21 != 0x7ff || ver == 1 || (h >> 17 & 3) != 1 || br is 0 or 15 || hz == 3) break;
            // MPEG-2'de örnekleme hızı yarıya, MPEG-2.5'te dörtte bire iner.
            var rate = Rates[hz] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
            // Frame length is the coefficient times the table value, divided by the rate, plus the
            // padding bit. With version 3, index 9 (128) and 44100, this gives 144000 * 128 /
            // 44100 = 417 bytes, or 418 with padding.
            i += (ver == 3 ? 144000 : 72000) * (ver == 3 ? Br1 : Br2)[br] / rate + (h >> 9 & 1);
            scanned++;
        }
        // Too few valid frames in a row, 5 after an ID3 tag or 50 without one, are not treated as
        // audio.
        if (scanned < (id3 ? 5 : 50)) return null;
        // A trailing "TAG" block of 128 bytes is included.
        if (c.Is(i, "TAG"u8)) i += 128;
        return new("mp3", Math.Min(i, c.Length) - p, true);
    }

    static Hit? Sqlite(Cursor c, long p)
    {
        var ps = c.BE16(p + 16); var pages = c.BE32(p + 28);
        // A stored page size of 1 means 65536.
        if (ps == 1) ps = 65536;
        // The page size must be a power of two of at least 512. For example, 4096 * 250 pages
        // gives 1,024,000 bytes.
        return ps < 512 || (ps & ps - 1) != 0 || pages <= 0 ? null : new("sqlite", (long)ps * pages, true);
    }

    private static Hit? OleSize(Cursor c, long p)
    {
        uint shift = c.LE16(p + 30); uint nFat = c.LE32(p + 44);
        // Sector shifts of 9 or 12 give 512- or 4096-byte sectors. Zero or more than 2^20 table
        // sectors is rejected.
        if (shift is not (9 or 12) || nFat > 1 << 20 || nFat == 0) return null;
        long ss = 1L << (int)shift, per = ss >> 2, max = 0, fat = c.LE32(p + 68);
        // The header lists up to 109 table sector numbers. Further ones come from chained sectors
        // starting at the number read at offset 68.
        long at = p + 0x4C; long left = 109;
        for (uint i = 0; i < nFat; i++)
        {
            if (left == 0)  // DIFAT
            {
                if (fat >= 0xffff_fffaL || (fat + 1) * ss + p >= c.Length) break;
                // Each chained sector holds per - 1 entries, and its last slot points to the next
                // chained sector.
                at = p + (fat + 1) * ss; left = per - 1; fat = c.LE32(at + left * 4);
            }

            var s = c.LE32(at); at += 4; left--;
            // Sector n sits at p + (n + 1) * ss, because the header occupies the first
            // sector-sized slot.
            if (s >= 0xffff_fffaL || p + (s + 1) * ss + ss > c.Length) return null;
            // Scans each table sector from the end for the last entry that is not all ones. That
            // gives the highest sector index in use.
            for (var k = per - 1; k >= 0; k--)
                if (c.LE32(p + (s + 1) * ss + k * 4) != uint.MaxValue) { max = Math.Max(max, i * per + k); break; }
        }

        if (max == 0) return null;
        var ext = "ole";
        // Directory entries are 128 bytes each and only the first directory sector is inspected.
        // Removing zero characters lets names whose characters are separated by zero bytes match
        // the prefix tests.
        var dir = p + (c.LE32(p + 0x30) + 1) * ss;
        for (var k = 0; k < ss / 128 && ext == "ole"; k++)
        {
            var name = c.Ascii(dir + k * 128, 40).Replace("\0", "");
            ext = name.StartsWith("WordDocument") ? "doc"
                : name.StartsWith("Workbook") || name == "Book" ? "xls"
                : name.StartsWith("PowerPoint Docu") ? "ppt"
                : name.StartsWith("__properties_ver") || name.StartsWith("__nameid_") ? "msg" : "ole";
        }
        // The size covers the header slot plus sectors 0 through max. With ss = 512 and max = 10,
        // that is 12 * 512 = 6144 bytes.
        return new(ext, (max + 2) * ss, true);
    }

    static (ulong V, int Len) Vint(Cursor c, long p)
    {
        var b0 = c.At(p);
        // The length is one more than the leading zero bits of the byte. For example, 0x81 gives
        // length 1 and value 1, and 0x42 0x86 gives (0x02 << 8) | 0x86 = 0x286.
        var len = BitOperations.LeadingZeroCount(b0) - 24 + 1;
        // A zero first byte has no length marker and is reported as length 0.
        if (b0 == 0) return (0, 0);
        ulong v = (uint)(b0 & 0xff >> len);
        for (var i = 1; i < len; i++) v = v << 8 | c.At(p + i);
        return (v, len);
    }

    private static Hit? Mkv(Cursor c, long p)
    {
        var (h, hl) = Vint(c, p + 4);
        // The header element must be readable and at most 4096 bytes.
        if (hl == 0 || h > 4096) return null;
        var body = p + 4 + hl + (long)h;

        // The header is searched for "webm" to choose between webm and mkv.
        var webm = c.Find("webm"u8, p, body) > 0;
        if (c.BE32(body) != 0x18538067) return null;
        var (seg, sl) = Vint(c, body + 4);
        // A segment size above 2^46, such as an all-ones 8-byte size, is rejected.
        if (sl == 0 || seg > 1UL << 46) return null;
        return new(webm ? "webm" : "mkv", body + 4 + sl + (long)seg - p, true);
    }

    // -- RAR ------------------------------------------------------------

    static Hit? Rar(Cursor c, long p)
    {
        // A zero at byte 6 selects the older block layout. Otherwise the newer layout is used.
        if (c.At(p + 6) == 0)
        {
            // RAR 4: bloklar arşiv sonu bloğuna (0x7B) kadar izlenir.
            for (var i = p + 7; i + 7 <= c.Length;)
            {
                // Each block has its type at +2, 16-bit flags at +3 and header size at +5.
                var t = c.At(i + 2); var fl = c.LE16(i + 3); var sz = c.LE16(i + 5);
                if (t is < 0x72 or > 0x7b || sz < 7) return null;
                if (t == 0x7b) return new("rar", i + sz - p, true);
                // Data follows the header when flag 0x8000 is set, or always for type 0x74. For
                // type 0x74 with flag 0x100, a high 32-bit half at +32 is added.
                long add = (fl & 0x8000) != 0 || t == 0x74 ? c.LE32(i + 7) : 0;
                if (t == 0x74 && (fl & 0x100) != 0) add += (long)c.LE32(i + 32) << 32;
                i += sz + add;
            }
            return null;
        }

        // RAR 5: başlıklar değişken uzunluklu sayılarla kodlanır; arşiv sonu başlığı türü 5'tir.
        for (var i = p + 8; i + 7 <= c.Length;)
        {
            // The 4 leading bytes are skipped, then the header size is read. hz is where this
            // header ends.
            var q = i + 4;
            ulong hs = Leb(c, ref q);
            long hz = q + (long)Math.Min(hs, 2097152UL);
            ulong t = Leb(c, ref q), fl = Leb(c, ref q);
            if (hs == 0 || t > 5 || t == 0) return null;
            // Flag 1 adds an extra-area size, which is read only to step past it.
            if ((fl & 1) != 0) Leb(c, ref q);
            // Flag 2 adds a data area after the header, capped like the other sizes.
            i = hz + ((fl & 2) != 0 ? (long)Math.Min(Leb(c, ref q), 0x4_0000_0000_0000UL) : 0);
            if (t == 5) return new("rar", i - p, true);
        }
        return null;
    }

    /// <summary>
    /// Reads a little-endian base-128 number of at most 10 bytes and advances p past it. For
    /// example, 0x96 0x01 gives 0x16 + (1 &lt;&lt; 7) = 150.
    /// </summary>
    static ulong Leb(Cursor c, ref long p)
    {
        ulong v = 0;
        for (int i = 0; i < 10; i++)
        {
            var b = c.At(p++);
            v |= (ulong)(b & 0x7f) << 7 * i; if (b < 0x80) break;
        }
        return v;
    }

    // -- TIFF/RAW ----------------------------------------------------

    private static Hit? Tiff(Cursor c, long p)
    {
        // 'I' selects little-endian and anything else selects big-endian. All offsets are relative
        // to p.
        var le = c.At(p) == 'I';
        uint U16(long o) => le ? c.LE16(p + o) : c.BE16(p + o);
        uint U32(long o) => le ? c.LE32(p + o) : c.BE32(p + o);
        long end = 0; bool ok = false;
        var ext = le && c.Is(p + 8, "CR"u8) ? "cr2" : "tif";
        // The directories are visited breadth-first from the first offset. The seen set skips
        // repeats and loops, and stops the walk after 64 directories.
        var q = new Queue<long>([U32(4)]); var seen = new HashSet<long>();
        while (q.TryDequeue(out var pos) && seen.Count < 64)
        {
            if (pos < 8 || p + pos >= c.Length || !seen.Add(pos)) continue;
            var n = U16(pos);
            // A bad entry count rejects the file only in the first directory. Later ones are
            // skipped.
            if (n is > 500 or 0) { if (seen.Count == 1) return null; continue; }
            var offs = new List<long>(); var lens = new List<long>();
            for (uint i = 0; i < n; i++)
            {
                var e = pos + 2 + i * 12;
                var tag = U16(e); var type = U16(e + 2); var cnt = U32(e + 4);
                var sz = type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4,
                                       5 or 10 or 12 => 8, _ => 0 };
                if (sz == 0) { if (seen.Count == 1) return null; break; }
                // Values of 4 bytes or fewer sit inside the 12-byte entry. Larger ones are reached
                // through the offset stored there.
                var total = sz * cnt; var at = total <= 4 ? e + 8 : U32(e + 8);
                List<long> Vals()
                {
                    var l = new List<long>();
                    for (long k = 0; k < Math.Min(cnt, 200_000); k++)
                        l.Add(sz == 2 ? U16(at + k * 2) : U32(at + k * 4));
                    return l;
                }
                if (total > 4) end = Math.Max(end, at + total);
                switch (tag)
                {
                    // Offset tags and length tags are collected separately and paired by index
                    // below.
                    case 273 or 324 or 513: offs.AddRange(Vals()); break;
                    case 279 or 325 or 514: lens.AddRange(Vals()); break;
                    // These two tags hold offsets of further directories, which are queued.
                    case 330 or 34665: foreach (var v in Vals()) q.Enqueue(v); break;
                    case 50706: ext = "dng"; break;
                    case 271 when ext == "tif":
                        var mk = c.Ascii(p + at, (int)Math.Min(cnt, 8)).ToUpperInvariant();
                        ext = mk.StartsWith("NIKON") ? "nef" : mk.StartsWith("SONY") ? "arw" : ext; break;
                }
            }
            // A file counts only if at least one offset–length pair was found. Each pair extends
            // the end to offset plus length.
            for (var i = 0; i < Math.Min(offs.Count, lens.Count); i++)
            { ok = true; end = Math.Max(end, offs[i] + lens[i]); }
            // A directory spans 2 count bytes, 12 bytes per entry and a 4-byte next-directory
            // offset.
            end = Math.Max(end, pos + 6 + n * 12);
            q.Enqueue(U32(pos + 2 + n * 12));
        }
        return ok ? new(ext, end, true) : null;
    }

    /// <summary>
    /// Indexed by the 4-bit bitrate field. Br1 is used for version 3 and Br2 for the other
    /// versions.
    /// </summary>
    private static readonly int[] Br1 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Br2 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    /// <summary>
    /// Indexed by the 2-bit rate field. Index 3 is rejected before any lookup.
    /// </summary>
    private static readonly int[] Rates = [44100, 48000, 32000];
}
