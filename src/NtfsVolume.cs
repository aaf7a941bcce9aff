using System.Buffers.Binary;
using System.Text;

namespace FileRecovery.Core;

public sealed class NtfsVolume : Volume
{
    public override string FsName => "NTFS";

    private readonly IByteSource src;
    /// <summary>
    /// Both sizes are in bytes and are set once in TryOpen; every record offset is a multiple of
    /// recSize.
    /// </summary>
    private int clusterSize, recSize;
    /// <summary>
    /// Total cluster count; it bounds the loop in FreeExtents and every run that Runs decodes.
    /// </summary>
    private long clusters;
    private ExtentView mft = null!;
    /// <summary>
    /// One bit per cluster; any cluster past the loaded bytes counts as used, so while this is
    /// empty every cluster reads as used.
    /// </summary>
    private byte[] bitmap = Array.Empty<byte>();

    private NtfsVolume(IByteSource s) => src = s;

    /// <summary>
    /// b is the boot sector; returns null when the geometry is invalid or neither file table copy
    /// parses into nonresident data.
    /// </summary>
    public static NtfsVolume? TryOpen(IByteSource s, byte[] b)
    {
        int bps = LE16(b, 11);
        // Values above 128 encode a negative power of two, e.g. 244 gives 1 << 12 = 4096 sectors
        // per cluster.
        int spc = b[13] <= 128 ? b[13] : 1 << (256 - b[13]);
        if (bps is not (512 or 1024 or 2048 or 4096) || spc == 0) return null;
        var nv = new NtfsVolume(s) { clusterSize = bps * spc };
        int cpr = (sbyte)b[64];
        // Positive means clusters per record; negative -n means 2^n bytes, e.g. -10 gives 1024.
        nv.recSize = cpr > 0 ? cpr * nv.clusterSize : 1 << -cpr;
        if (nv.recSize is < 512 or > 65536 || nv.recSize % 512 != 0) return null;
        // Total sectors converted to clusters, e.g. 1,000,000 × 512 / 4096 = 125,000.
        nv.clusters = LE64(b, 40) * bps / nv.clusterSize;

        // Offset 48 holds the file table's start cluster and 56 its mirror's; the mirror is tried
        // only when the first fails.
        foreach (int o in new[] { 48, 56 })
        {
            var mftRec = nv.Parse(s.Bytes(LE64(b, o) * nv.clusterSize, nv.recSize), 0);
            if (mftRec?.Pieces is null) continue;

            // $MFT onun üstünde okunamalı (değilse geçerli dosya tablosu değildir).
            var runs = mftRec.Pieces.SelectMany(p => p.Runs).ToList();
            // The view is built from record 0's own runs first, because ReadRec below reads
            // through it.
            nv.mft = new ExtentView(s, runs);

            // Genişleyen MFT'nin ek parçaları (ATTRIBUTE_LIST) ardışık değildir;
            // açılmadan okunursa diskin kendi belkemiği eksik kalır.
            foreach (var (_, recNo) in (mftRec.ListedData ?? []).Where(x => x.RecNo != 0).OrderBy(x => x.Vcn))
            {
                // Each listed record is read through the view built so far. The view is rebuilt
                // after each addition so that later extension records lying in newly added runs
                // become reachable.
                var ext = nv.ReadRec(recNo)?.Pieces;
                if (ext is null) continue;
                runs.AddRange(ext.SelectMany(p => p.Runs));
                nv.mft = new ExtentView(s, runs);
            }

            // Kullanım haritası ($Bitmap): boş kümeleri okumamak için. Beş yüz
            // GB'lık disk için bile birkaç MB'dır.
            var bmr = nv.ReadRec(6);
            // Record 6 holds the cluster bitmap, loaded whole but capped at 1 << 30 bytes; a 2 TB
            // volume with 4096-byte clusters needs only 64 MiB.
            if (bmr is not null && nv.ToFile(bmr, bmr.Pieces) is { } bf)
                nv.bitmap = bf.Head((int)Math.Min(1L << 30, bf.Size));
            return nv;
        }
        return null;
    }

    /// <summary>
    /// Returns null for any number whose record would extend past the end of the view.
    /// </summary>
    private Rec? ReadRec(long no)
        => no >= 0 && (no + 1) * recSize <= mft.Length
            ? Parse(mft.Bytes(no * recSize, recSize), no) : null;

    /// <summary>
    /// Cluster 19, for example, is bit 3 of byte 2.
    /// </summary>
    private bool Used(long lcn)
        => lcn / 8 >= bitmap.Length || (bitmap[lcn / 8] & (1 << (int)(lcn % 8))) != 0;

    /// <summary>
    /// The loop runs one step past the last cluster so that a free run reaching the end is still
    /// closed. For example, clusters 3–5 free and 6 used yield offset 3×size, length 3×size.
    /// </summary>
    public override IEnumerable<Extent> FreeExtents()
    {
        long run = -1;
        for (long c = 0; c <= clusters; c++)
        {
            if (c < clusters && !Used(c)) { if (run < 0) run = c; continue; }
            if (run >= 0) { yield return new Extent(run * clusterSize, (c - run) * clusterSize); run = -1; }
        }
    }

    // --- MFT kaydı ------------------------------------------------------

    private readonly record struct Piece(long StartVcn, List<Extent> Runs,
                                         long Real, long Init, int Flags, int CuShift);

    /// <summary>
    /// Seq and ParentSeq are compared in Resolve to spot directory records that were reused.
    /// </summary>
    private readonly record struct Dir(string Name, long Parent, int ParentSeq, int Seq, bool InUse);

    /// <summary>
    /// BinDepth is 1 for $Recycle.Bin itself, 2 for a folder directly under it, and 3 for a named
    /// $R folder; it is 0 outside the bin.
    /// </summary>
    private readonly record struct PathInfo(string Path, bool InBin, int BinDepth);

    /// <summary>
    /// A nonzero Base marks an extension record; ListedData is filled only for record 0.
    /// </summary>
    private sealed class Rec
    {
        public long No, Base;
        public int Seq, BaseSeq;
        public bool InUse, IsDir, Wof;
        public string? Name;
        public long Parent;
        public int ParentSeq;
        public DateTime? Modified;
        public byte[]? Resident;
        public List<Piece>? Pieces;
        public List<(long Vcn, long RecNo)>? ListedData;
    }

    /// <summary>
    /// The fixup loop writes into b, so the caller's buffer is changed; null means no signature, a
    /// bad update array or a torn sector.
    /// </summary>
    private Rec? Parse(Span<byte> b, long no)
    {
        if (!b[..4].SequenceEqual("FILE"u8)) return null;
        int usaOfs = LE16(b, 4), usaCount = LE16(b, 6);
        // One entry per 512-byte stride plus the check value, e.g. a 1024-byte record needs 3.
        if (usaCount != recSize / 512 + 1 || usaOfs + usaCount * 2 > recSize) return null;
        // Her kesimin son iki baytı güncelleme dizisinden geri yazılır.
        for (int i = 1; i < usaCount; i++)
        {
            // The last two bytes of each stride must equal the check value before the saved bytes
            // replace them.
            int p = i * 512 - 2;
            if (b[p] != b[usaOfs] || b[p + 1] != b[usaOfs + 1]) return null;
            b[p] = b[usaOfs + i * 2]; b[p + 1] = b[usaOfs + i * 2 + 1];
        }

        int flags = LE16(b, 22);
        // The low 48 bits are the base record number and the top 16 bits its sequence.
        long baseRef = LE64(b, 32);
        var r = new Rec
        {
            No = no, Seq = LE16(b, 16),
            InUse = (flags & 1) != 0, IsDir = (flags & 2) != 0,
            Base = baseRef & 0xFFFFFFFFFFFFL, BaseSeq = (int)(baseRef >> 48 & 0xFFFF),
        };
        // A DOS name ranks 0 and any other ranks 1; a name replaces the current one only at a
        // strictly higher rank, so the first non-DOS name wins.
        int bestNameNs = -1;

        for (int ofs = LE16(b, 20); ofs + 24 <= recSize;)
        {
            int type = LE32(b, ofs), alen = LE32(b, ofs + 4);
            // A type of -1 is the end marker; a length that would leave the record also stops the
            // walk.
            if (type == -1 || alen < 24 || alen > recSize - ofs) break;
            var a = b.Slice(ofs, alen);
            ofs += alen;
            int nameLen = a[9], nameOfs = LE16(a, 10);

            // Adlı veri akışları atlanır; WofCompressedData CompactOS
            // sıkıştırmasını işaret eder.
            if (type == 128 && nameLen > 0)
            {
                if (nameOfs + nameLen * 2 <= alen &&
                    Encoding.Unicode.GetString(a.Slice(nameOfs, nameLen * 2)) == "WofCompressedData")
                    r.Wof = true;
                continue;
            }

            if (a[8] != 0)   // yerleşik olmayan öznitelik
            {
                // Only the first segment (start VCN 0) carries the real and initialized sizes at
                // offsets 48 and 56; later segments store -1.
                if (type != 128 || alen < 64) continue;
                long start = LE64(a, 16);
                bool first = start == 0;
                (r.Pieces ??= []).Add(new Piece(start, Runs(a[Math.Min(LE16(a, 32), alen)..]),
                    first ? LE64(a, 48) : -1, first ? LE64(a, 56) : -1, LE16(a, 12), LE16(a, 34)));
                continue;
            }

            int len = LE32(a, 16), valOfs = LE16(a, 20);
            if (len < 0 || len > alen - valOfs) continue;
            var v = a.Slice(valOfs, len);
            switch (type)
            {
                case 16:   // $STANDARD_INFORMATION
                    if (len >= 16) r.Modified = Time(LE64(v, 8)); break;
                case 32:   // $ATTRIBUTE_LIST (yalnız MFT'nin kendisi)
                    if (no != 0) break;
                    // Each entry's length is at +4, and lengths under 26 stop the loop. Type 128
                    // entries give the start VCN and a record reference masked to its 48-bit
                    // number.
                    for (int i = 0; i + 26 <= len && LE16(v, i + 4) >= 26; i += LE16(v, i + 4))
                        if (LE32(v, i) == 128)
                            (r.ListedData ??= []).Add((LE64(v, i + 8), LE64(v, i + 16) & 0xFFFFFFFFFFFF));
                    break;
                case 48:   // $FILE_NAME
                    if (len < 66 || 66 + v[64] * 2 > len) break;
                    int ns = v[65] == 2 ? 0 : 1;   // DOS biçimi uzun ada yedektir
                    if (ns <= bestNameNs) break;
                    bestNameNs = ns;
                    r.Name = Encoding.Unicode.GetString(v.Slice(66, v[64] * 2));
                    // The parent reference's top 16 bits, read at offset 6, are the parent's
                    // sequence number.
                    r.Parent = LE64(v, 0) & 0xFFFFFFFFFFFF;
                    r.ParentSeq = LE16(v, 6);
                    break;
                case 128:  // $DATA (yerleşik)
                    r.Resident = v.ToArray(); break;
            }
        }
        return r;
    }

    /// <summary>
    /// The header's low nibble is the length size and its high nibble the offset size; offsets are
    /// signed deltas from the previous run. For example, 21 10 00 01 is 16 clusters at cluster 256;
    /// a following 11 08 F0 is 8 clusters at 256 - 16 = 240.
    /// </summary>
    private List<Extent> Runs(ReadOnlySpan<byte> b)
    {
        var list = new List<Extent>();
        long lcn = 0;
        for (int p = 0; p < b.Length && b[p] != 0; )
        {
            int lenSize = b[p] & 0xF, offSize = b[p] >> 4;
            if (lenSize is > 8 or 0 || offSize > 8 || p + 1 + lenSize + offSize > b.Length) break;
            long len = 0, off = 0;
            for (int i = 0; i < lenSize; i++) len |= (long)b[p + 1 + i] << (8 * i);
            for (int i = 0; i < offSize; i++) off |= (long)b[p + 1 + lenSize + i] << (8 * i);
            if (offSize > 0 && offSize < 8 && (b[p + lenSize + offSize] & 0x80) != 0)  // işaretle
                off -= 1L << (8 * offSize);
            p += 1 + lenSize + offSize;

            if (len <= 0 || len > clusters) break;
            // A run with no offset is sparse and is stored with offset -1.
            if (offSize == 0) { list.Add(new Extent(-1, len * clusterSize)); continue; }
            lcn += off;
            if (lcn < 0 || lcn > clusters - len) break;
            list.Add(new Extent(lcn * clusterSize, len * clusterSize));
        }
        return list;
    }

    // --- Tarama ----------------------------------------------------------

    private FoundFile? ToFile(Rec r, List<Piece>? pieces)
    {
        // Resident data is returned as is. Otherwise pieces are ordered by start VCN, segments
        // that overlap what is already covered are dropped, and holes get placeholder extents.
        var f = new FoundFile { Source = src, Name = r.Name ?? "", Modified = r.Modified };
        if (r.Resident is { } res) { f.Resident = res; f.Size = res.Length; return f.Size > 0 ? f : null; }
        if (pieces is null) return null;

        long vcn = 0;
        bool gap = false;
        foreach (var p in pieces.OrderBy(p => p.StartVcn))
        {
            if (p.StartVcn < vcn || p.StartVcn > clusters) continue;
            // For example, a piece covering VCN 0–9 followed by one starting at 15 gets a
            // 5-cluster placeholder and marks a gap.
            if (p.StartVcn > vcn) { gap = true; f.Extents.Add(new Extent(-1, (p.StartVcn - vcn) * clusterSize)); vcn = p.StartVcn; }
            if (p.StartVcn == 0)
            {
                f.Size = p.Real;
                f.ValidLength = p.Init;
                // For example, 4096-byte clusters with CuShift 4 give a 65536-byte unit.
                if ((p.Flags & 0xFF) != 0 && p.CuShift is > 0 and <= 8) f.CompressionUnit = clusterSize << p.CuShift;
                // Şifreli içeriği çözmeden okumak bayt çöpü çıkarır.
                if ((p.Flags & 0x4000) != 0) { f.State = FileState.Unsupported; f.Note = "EFS ile şifreli; içerik çözülemez."; }
            }
            f.Extents.AddRange(p.Runs);
            vcn += p.Runs.Sum(x => x.Length) / clusterSize;
        }
        // Without a known size or at least one located extent there is nothing to read back.
        if (f.Size <= 0 || !f.Extents.Exists(e => e.Offset >= 0)) return null;
        // Only a Good state is lowered to Partial, so a state set earlier for encryption is
        // kept.
        if (gap || vcn * clusterSize < f.Size) { if (f.State == FileState.Good) f.State = FileState.Partial; f.Note = "Dosyanın yer bilgisi eksik. " + f.Note; }
        if (r.Wof) { f.State = FileState.Unsupported; f.Note = "Windows CompactOS sıkıştırması desteklenmiyor."; }
        return f;
    }

    /// <summary>
    /// Counts the located clusters the bitmap marks as used: none leaves the state unchanged, all
    /// gives Overwritten, and some gives Partial. The percentage is floored at 1, so 1 used cluster
    /// out of 300 shows as 1.
    /// </summary>
    private void Assess(FoundFile f)
    {
        // Resident data lives inside the record, so the bitmap says nothing about it.
        if (f.Resident is not null || f.State is not (FileState.Good or FileState.Partial)) return;
        long total = 0, used = 0;
        foreach (var e in f.Extents)
        {
            if (e.Offset < 0) continue;
            long c = e.Offset / clusterSize;
            for (long n = c + e.Length / clusterSize; c < n; c++) { total++; if (Used(c)) used++; }
        }
        if (used == 0) return;
        f.State = used == total ? FileState.Overwritten : FileState.Partial;
        f.Note = $"Dosyanın %{Math.Max(1, used * 100 / total)} kadarı başka dosyalarca kullanılıyor. " + f.Note;
    }

    public override void Scan(Action<FoundFile> found, Action<ScanProgress> progress, CancellationToken ct)
    {
        var dirs = new Dictionary<long, Dir>();
        var deleted = new List<Rec>();
        var live = new List<(long No, long Parent)>();
        var ext = new Dictionary<long, List<Rec>>();
        var info = new Dictionary<(long Dir, string N), (bool Live, string Path)>();

        long total = mft.Length / recSize;
        // Batches cover about 4 MiB, e.g. 4096 records of 1024 bytes.
        int per = Math.Max(1, (4 << 20) / recSize);
        var buf = new byte[per * recSize];
        for (long no = 0; no < total; no += per)
        {
            ct.ThrowIfCancellationRequested();
            progress(new ScanProgress($"Dosya tablosu okunuyor: {no:N0} / {total:N0} kayıt", (double)no / total));
            mft.Read(no * recSize, buf);
            for (int i = 0; i < per && no + i < total; i++)
            {
                var r = Parse(buf.AsSpan(i * recSize, recSize), no + i);
                if (r is null) continue;
                if (r.Base != 0)
                {
                    // Ek kayıtlar taban kaydına göre toplanır; taban kaydı
                    // yayımlanırken parçaları ve adı bunlardan tamamlanır.
                    if (r.Pieces is not null || r.Name is not null) (ext.TryGetValue(r.Base, out var l) ? l : ext[r.Base] = []).Add(r);
                    continue;
                }
                // Nameless deleted records with data are kept, because Emit may recover a name
                // from their extension records.
                if (r.Name is null) { if (!r.InUse && !r.IsDir && (r.Pieces is not null || r.Resident is not null)) deleted.Add(r); continue; }
                // Deleted directories are kept too, so paths of deleted files can still be
                // rebuilt.
                if (r.IsDir) { dirs[r.No] = new Dir(r.Name, r.Parent, r.ParentSeq, r.Seq, r.InUse); continue; }

                // $I kayıtları (\$Recycle.Bin\<SID>\$I…) silinen dosyanın özgün
                // yolunu taşır; canlı kayıt silinmiş olanın yerine geçer.
                if (r.Name.StartsWith("$I", StringComparison.Ordinal) && r.Resident is byte[] inf &&
                    OriginalPath(inf) is { } op)
                {
                    var key = BinKey(r.Parent, r.Name);
                    if (r.InUse || !(info.TryGetValue(key, out var old) && old.Live))
                        info[key] = (r.InUse, op);
                    continue;
                }

                // Live files keep only their numbers and are read again later, and then only if
                // they lie inside the bin.
                if (r.InUse) live.Add((r.No, r.Parent));
                else deleted.Add(r);
            }
        }

        var memo = new Dictionary<long, PathInfo>();

        PathInfo Resolve(long no, int seq, int depth)
        {
            // Record 5 is the root directory, giving an empty path.
            if (no == 5) return new PathInfo("", false, 0);
            // The depth cap stops parent cycles from recursing without end.
            if (depth > 255 || !dirs.TryGetValue(no, out var d))
                return new PathInfo(Volume.Lost, false, 0);
            // Klasör bir kez silinip kayıt yeniden kullanılmışsa eski üst de
            // artık aynı değil. Sıra uyuşmazlığı gövdeyi değil, yalnız üst
            // zincirini kestirebilirdi.
            if (seq >= 0 && d.Seq != seq && (d.InUse || d.Seq != seq + 1))
                return new PathInfo(Volume.Lost, false, 0);
            // The cache is keyed by record number only, so it is consulted after the sequence
            // check.
            if (memo.TryGetValue(no, out var cached)) return cached;
            var parent = Resolve(d.Parent, d.ParentSeq, depth + 1);
            // Geri dönüşüm kutusundaki $R klasörü, eşi olan $I kaydındaki
            // özgün yolla adlandırılır.
            PathInfo full;
            if (parent.InBin && parent.BinDepth == 2 && d.Name.StartsWith("$R", StringComparison.Ordinal) &&
                info.TryGetValue(BinKey(d.Parent, d.Name), out var fi))
                full = new PathInfo(fi.Path, true, 3);
            else
            {
                // The bin is recognized only directly under the root, and in any letter case.
                bool inBin = parent.InBin || (parent.Path.Length == 0 &&
                    d.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase));
                full = new PathInfo(Join(parent.Path, d.Name), inBin, inBin ? parent.BinDepth + 1 : 0);
            }
            return memo[no] = full;
        }

        // An extension record is merged only when its use flag matches and its base sequence
        // matches, or is one behind for a deleted record.
        void Emit(Rec r)
        {
            var pieces = r.Pieces;
            if (ext.TryGetValue(r.No, out var es))
                foreach (var e in es)
                {
                    if (e.InUse != r.InUse) continue;
                    if (e.BaseSeq != r.Seq && !(!r.InUse && e.BaseSeq == r.Seq - 1)) continue;
                    if (e.Pieces is { } p) pieces = (pieces ?? []).Concat(p).ToList();
                    if (r.Name is null && e.Name is not null) { r.Name = e.Name; r.Parent = e.Parent; r.ParentSeq = e.ParentSeq; }
                }
            var f = ToFile(r, pieces); if (f is null) return;
            var path = r.Name is null ? new PathInfo(Volume.Lost, false, 0) : Resolve(r.Parent, r.ParentSeq, 0);
            f.Folder = path.Path;
            // A record with no name anywhere is named after its record number and placed under
            // Volume.Lost.
            if (r.Name is null) f.Name = $"kayit_{r.No}";
            else if (path.InBin && path.BinDepth == 2 && r.Name.StartsWith("$R", StringComparison.Ordinal) &&
                     info.TryGetValue(BinKey(r.Parent, r.Name), out var bi))
            {
                // The original path is split at its last backslash, e.g. "Docs\report.txt" gives
                // folder "Docs" and name "report.txt".
                int sep = bi.Path.LastIndexOf('\\');
                f.Name = bi.Path[(sep + 1)..];
                f.Folder = sep > 0 ? bi.Path[..sep] : "";
            }
            // Only deleted files are checked against the bitmap; live files in the bin are marked
            // RecycleBin unless they are unsupported.
            if (!r.InUse) Assess(f);
            else if (f.State != FileState.Unsupported) f.State = FileState.RecycleBin;
            found(f);
        }

        // Önce silinmiş kayıtlar, ardından geri dönüşüm kutusunda duran
        // canlı kayıtlar.
        progress(new ScanProgress("Klasör yolları çözülüyor…", -1));
        foreach (var r in deleted) { ct.ThrowIfCancellationRequested(); Emit(r); }
        foreach (var (no, parent) in live)
        {
            ct.ThrowIfCancellationRequested();
            var p = Resolve(parent, -1, 0);
            // Depth 2 or more means inside a folder under the bin or deeper.
            if (!(p.InBin && p.BinDepth >= 2)) continue;   // yalnız geri dönüşüm kutusu ağacı taranır
            var r = ReadRec(no);
            // desktop.ini kutunun kendi ayar dosyasıdır; geri alınacak bir şey değildir.
            if (r is not null && r.InUse && r.Name is not null &&
                !r.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) Emit(r);
        }
    }

    /// <summary>
    /// Dropping the prefix pairs "$IAB12.txt" with "$RAB12.txt" under "AB12.TXT"; upper-casing
    /// makes the match case-insensitive.
    /// </summary>
    private static (long Dir, string N) BinKey(long dir, string name)
        => (dir, name[2..].ToUpperInvariant());

    /// <summary>$I kaydının içeriğinden geri alınacak özgün yol.</summary>
    private static string? OriginalPath(byte[] d)
    {
        // The path starts at byte 24 in version 1 and at byte 28 in version 2, and is cut at the
        // first NUL.
        if (d.Length < 32) return null;
        long version = LE64(d, 0);
        if (version is not (1 or 2)) return null;
        string s = Encoding.Unicode.GetString(d.AsSpan(version == 1 ? 24 : 28));
        int z = s.IndexOf('\0');
        if (z >= 0) s = s[..z];
        return s.Length > 3 && s[1] == ':' ? s[3..] : null;   // "C:\" ön ekini soy
    }

    /// <summary>
    /// Zero or negative ticks, and values outside DateTime's range, give null.
    /// </summary>
    private static DateTime? Time(long t)
    {
        try { return t > 0 ? DateTime.FromFileTimeUtc(t).ToLocalTime() : null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// LE16 is unsigned, 0–65535; LE32 is signed, so the 0xFFFFFFFF end marker reads as -1.
    /// </summary>
    private static int LE16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);
    private static int LE32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b[o..]);
    private static long LE64(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt64LittleEndian(b[o..]);
}
