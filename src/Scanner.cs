/*
 * Finds recoverable files on a source and reports each one through the found callback. Run splits
 * the source into volumes: either the whole source, or the partitions from Partitions.List plus,
 * in deep mode, the unpartitioned gaps between and after them. Each volume with a readable file
 * system is scanned, and CheckContent checks every reported file against the bytes actually on
 * disk. In deep mode, Carve then searches the volume's free space, or the whole gap, for
 * signatures. Start offsets already confirmed by the file system are passed to Carve so it does
 * not report them again.
 */
namespace FileRecovery.Core;

/// <summary>Üç katmanlı tarama.</summary>
public static class Scanner
{
    public static string Run(IByteSource src, bool deep, Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct)
    {
        // A null Vol marks a slice with no readable file system; it can only be carved.
        var vols = new List<(string Label, IByteSource Src, Volume? Vol)>();
        var root = Volume.Open(src);
        if (root is not null)
        {
            // The source itself holds a file system with no partition table, so the empty label
            // adds no folder prefix.
            vols.Add(("", src, root));
        }
        else
        {
            long lastEnd = 0;
            foreach (var e in Partitions.List(src))
            {
                var part = new SliceSource(src, e.Offset, e.Length);
                // A gap before this partition becomes its own volume-less slice. lastEnd is a
                // running maximum, so overlapping entries never give a negative length.
                if (deep && e.Offset > lastEnd)
                    vols.Add(("Bölüm dışı", new SliceSource(src, lastEnd, e.Offset - lastEnd), null));
                // The number counts only the "Bölüm N" entries, so gap slices do not shift it: the
                // second partition is "Bölüm 2" even after a gap.
                vols.Add(($"Bölüm {vols.Count(p => p.Label != "Bölüm dışı") + 1}", part, Volume.Open(part)));
                lastEnd = Math.Max(lastEnd, e.Offset + e.Length);
            }
            // Space after the last partition is also carved. If no partition was listed, lastEnd
            // is 0 and the whole source gets the empty label.
            if (deep && lastEnd < src.Length)
                vols.Add((lastEnd == 0 ? "" : "Bölüm dışı", new SliceSource(src, lastEnd, src.Length - lastEnd), null));
        }
        // With exactly one partition holding a file system, the labels of readable volumes are
        // cleared so their files are not nested under "Bölüm 1". Gap slices keep their label
        // because their Vol is null.
        if (vols.Count(p => p.Label.StartsWith("Bölüm ") && p.Vol is not null) == 1)
            vols = vols.Select(p => p.Vol is null ? p : ("", p.Src, p.Vol)).ToList();
        string fsNames = string.Join(", ", vols.Where(p => p.Vol is not null).Select(p => p.Vol!.FsName).Distinct());
        if (!deep && fsNames.Length == 0)
            throw new InvalidDataException("Bu sürücüde okunabilir bir NTFS, FAT ya da exFAT dosya sistemi bulunamadı. Derin taramayı deneyin.");

        foreach (var (label, raw, vol) in vols)
        {
            var foundExtents = new HashSet<long>();

            if (vol is not null)
            {
                var fileList = new List<FoundFile>();
                // Files are collected first so CheckContent can read them in disk order before any
                // is reported.
                vol.Scan(fileList.Add, progress, ct);
                CheckContent(fileList, progress, ct);
                foreach (var file in fileList)
                {
                    if (label != "")
                        file.Folder = file.Folder.Length > 0 ? label + "\\" + file.Folder : label;
                    // Only verified files with data outside the metadata are recorded, keyed by
                    // their first extent's offset, which Carve compares with each carved file's
                    // first extent.
                    if (file.State == FileState.Good && file.Resident is null)
                        foundExtents.Add(file.Extents[0].Offset);
                    found(file);
                }
            }

            if (deep)
            {
                // A slice with no volume is treated as entirely free.
                var free = vol?.FreeExtents() ?? [new Extent(0, raw.Length)];
                Carve(raw, free, foundExtents, label, found, progress, ct);
            }
        }
        return fsNames.Length > 0 ? fsNames : "dosya sistemi yok";
    }

    /// <summary>Bulunan her dosyanın yerinde gerçekten veri olup olmadığına (SSD TRIM'i veriyi
    /// sıfırlayabilir) ve içeriğin dosya türüyle uyuşup uyuşmadığına bakar.</summary>
    private static void CheckContent(List<FoundFile> files, Action<ScanProgress> progress, CancellationToken ct)
    {
        // Files whose data lives in metadata are skipped. So are files that are neither Good nor
        // Partial, and files with no extent at a non-negative offset. Sorting by the first such
        // offset keeps reads moving forward on the disk.
        var list = files
            .Where(f => f.Resident is null && f.State is FileState.Good or FileState.Partial && f.Extents.Exists(e => e.Offset >= 0))
            .OrderBy(f => f.Extents.Find(e => e.Offset >= 0).Offset).ToList();

        var buf = new byte[4096];
        for (int n = 0; n < list.Count; n++)
        {
            // Cancellation and progress are checked once every 64 files.
            if (n % 64 == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress.Invoke(new ScanProgress($"İçerik denetleniyor: {n:N0} / {list.Count:N0}", (double)n / list.Count));
            }
            var f = list[n];
            var head = f.Extents.FindAll(e => e.Offset >= 0);
            f.Source.Read(head[0].Offset, buf);
            if (buf.AsSpan().ContainsAnyExcept((byte)0))
            {
                bool? match = null;
                // The signature check needs the file's very first extent to be located, not just
                // some later one. Compressed files are decoded through Head; otherwise the buffer
                // is trimmed to the smallest of 4096, Size and ValidLength. For example, Size 100
                // gives 100 bytes.
                if (f.Extents[0].Offset >= 0 && f.Size >= 16)
                {
                    var hd = f.CompressionUnit > 0 ? f.Head(4096) : buf.AsSpan(0, (int)Math.Min(buf.Length, Math.Min(f.Size, f.ValidLength)));
                    match = Signatures.Matches(f.Ext, hd);
                }
                // A wrong type marks the file Suspect. An unknown type downgrades only Good files to
                // Unverified; Partial files stay Partial.
                if (match == false)
                {
                    f.State = FileState.Suspect;
                    f.Note = ("İçerik dosya türüyle uyuşmuyor; yeri büyük olasılıkla yeniden kullanılmış. " + f.Note).Trim();
                }
                else if (match is null && f.State == FileState.Good)
                {
                    f.State = FileState.Unverified;
                    f.Note = ("Yerinde veri var, ancak bu türün doğruluğu denetlenemiyor; açıp kontrol edin. " + f.Note).Trim();
                }
                continue;
            }
            bool anyData = false;
            // The head is all zeros, so two more blocks are sampled: the middle extent's midpoint
            // rounded down to 4096, and the start of the last extent. A middle extent of 1,000,000
            // bytes gives 500000, rounded to 499712.
            foreach (long at in (long[])[head[head.Count / 2].Offset + head[head.Count / 2].Length / 2 / 4096 * 4096, head[^1].Offset])
            {
                f.Source.Read(at, buf);
                anyData |= buf.AsSpan().ContainsAnyExcept((byte)0);
            }
            if (anyData)
            {
                // Data exists further in. If a zeroed header cannot pass this type's signature,
                // the start was wiped; otherwise the state is left as it was.
                if (Signatures.Matches(f.Ext, new byte[16]) == false)
                {
                    f.State = FileState.Suspect;
                    f.Note = "Dosyanın başı silinmiş.";
                }
            }
            else
            {
                f.State = FileState.Empty;
                f.Note = "Yerinde yalnızca sıfır var; SSD bu alanı temizlemiş (TRIM).";
            }
        }
    }

    /// <summary>Katman 3: dosya sisteminin kullanmadığı alanda imza arar; başlangıcı
    /// <paramref name="known"/> içinde olan dosyaları yeniden bildirmez.</summary>
    private static void Carve(IByteSource src, IEnumerable<Extent> free, HashSet<long> known, string label,
        Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct)
    {
        // The view joins the free extents into one linear range; Map turns a range back into real
        // extents.
        var view = new ExtentView(src, free);
        var cur = new Cursor(view);
        const int step = 4 << 20;
        var buf = new byte[step];
        string folder = (label.Length > 0 ? label + "\\" : "") + "Derin tarama";
        long skipTo = 0;
        int n = 0;

        for (long at = 0; at < view.Length; at += step)
        {
            ct.ThrowIfCancellationRequested();
            progress.Invoke(new ScanProgress($"Boş alan taranıyor: {Fmt.Size(at)} / {Fmt.Size(view.Length)} — {n:N0} dosya", (double)at / view.Length));

            // Chunks lying entirely inside the last complete file are not read.
            if (skipTo >= at + step) continue;
            view.Read(at, buf);
            // Only 512-byte aligned offsets are tested as possible file starts.
            for (int off = (int)Math.Max(0, skipTo - at); off < step; off += 512)
            {
                if (!Signatures.MaybeStart(buf.AsSpan(off, 16))) continue;
                // Measure reads through the cursor, so a file may run past the current chunk.
                var hit = Signatures.Measure(cur, at + off);
                if (hit is null) continue;

                var (ext, sz, complete) = hit.Value;
                var exts = view.Map(at + off, sz);
                // A complete hit skips to its end rounded up to 512. For at=0, off=1024, sz=1000,
                // skipTo is 2048 and off becomes 1536, so the next test is at 2048. The Min ends
                // the loop when the file runs past the chunk.
                if (complete) { skipTo = at + off + (sz + 511) / 512 * 512; off = (int)Math.Min(step, skipTo - at) - 512; }
                // Partial hits do not move skipTo, so the next sector is still tested.
                if (!known.Contains(exts[0].Offset))
                    found(new FoundFile { Source = src, Name = $"{ext}_{++n:D5}.{ext}", Folder = folder, Size = sz, Extents = exts,
                          State = complete ? FileState.Unverified : FileState.Partial,
                          Note = complete ? "" : "Dosyanın sonu bulunamadı; yarım ya da parçalı olabilir." });
            }
        }
    }
}

/// <summary>Bölüm tablosunu okur: önce GPT, yoksa MBR (genişletilmiş bölümler dahil).</summary>
public static class Partitions
{
    public static List<Extent> List(IByteSource s)
    {
        var r = new List<Extent>();
        var c = new Cursor(s);
        // Without the 0xAA55 boot signature, no partition table is read and the list stays empty.
        if (c.LE16(510) != 0xAA55) return r;

        void add(long off, long len)
        {
            // Entries at offset 0 or past the end are dropped; others are clipped to the source
            // length.
            if (off > 0 && off < s.Length && len > 0)
                r.Add(new Extent(off, Math.Min(len, s.Length - off)));
        }
        List<Extent> done() => r.OrderBy(x => x.Offset).ToList();

        // GPT başlığını 512 ve 4096 baytlık sektör boyutları için ara
        foreach (int ss in (int[])[512, 4096])
        {
            // The GPT header sits at LBA 1, so its byte offset depends on the sector size tried.
            if (!c.Is(ss, "EFI PART"u8)) continue;
            long entsLba = (long)c.LE64(ss + 72) * ss;
            // The entry array LBA is at header offset 72, the entry count at 80 (capped at 256),
            // and the entry size at 84.
            uint n = Math.Min(c.LE32(ss + 80), 256), sz = c.LE32(ss + 84);
            for (uint i = 0; i < n; i++)
            {
                long e = entsLba + i * sz;
                long first = (long)c.LE64(e + 32), last = (long)c.LE64(e + 40);
                // A zero type GUID prefix marks an unused entry.
                if (c.LE64(e) == 0 || first <= 0 || last < first) continue;
                add(first * ss, (last - first + 1) * ss);
            }
            // The first GPT header found wins; the MBR entries are then ignored.
            return done();
        }

        // The four MBR entries start at 446, 16 bytes each: type at +4, start LBA at +8, sector
        // count at +12, with 512-byte sectors.
        for (int i = 0; i < 4; i++)
        {
            int p = 446 + i * 16;
            byte type = c.At(p + 4);
            long lba = c.LE32(p + 8), cnt = c.LE32(p + 12);
            if (type == 0 || lba == 0 || cnt == 0) continue;
            if (type != 5 && type != 15) { add(lba * 512, cnt * 512); continue; }

            // Genişletilmiş bölüm: içindeki EBR zincirini yürü
            long ebr = lba;
            // The chain is capped at 64 hops so a looping chain cannot run forever. A logical
            // partition's start is relative to its own EBR, and the next-EBR link is relative to
            // the extended partition's start.
            for (int hops = 0; hops < 64 && c.LE16(ebr * 512 + 510) == 0xAA55; hops++)
            {
                long e = ebr * 512 + 446;
                if (c.LE32(e + 12) != 0)
                    add((ebr + c.LE32(e + 8)) * 512, c.LE32(e + 12) * 512);
                if (c.LE32(e + 24) == 0) break;
                ebr = lba + c.LE32(e + 24);
            }
        }
        return done();
    }
}
