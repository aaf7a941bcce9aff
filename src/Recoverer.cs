/*
 * Copies found files into a target folder by streaming each one's Chunks into a newly created
 * file, optionally rebuilding its Folder path from cleaned segments. Output containing only zero
 * bytes is deleted and counted as empty. Short copies are counted as recovered but also logged as
 * errors. A full target disk stops the run, and cancellation removes the half-written file before
 * rethrowing.
 */
namespace FileRecovery.Core;

public sealed record RecoverResult(int Ok, int Empty, List<string> Errors);

/// <summary>Dosyaları özgün konumlarından okuyup hedef klasöre sıralı yazar.</summary>
public static class Recoverer
{
    public static RecoverResult Run(IReadOnlyList<FoundFile> files, string target, bool keepFolders,
        Action<ScanProgress> progress, CancellationToken ct)
    {
        int ok = 0, blank = 0;
        var errors = new List<string>();
        // The floor of 1 avoids dividing by zero when the list is empty or every size is 0.
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        string root = Path.GetFullPath(target);

        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            ct.ThrowIfCancellationRequested();
            string? path = null;
            try
            {
                var dir = root;
                if (keepFolders)
                    foreach (var part in f.Folder.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                        dir = Path.Combine(dir, Safe(part));
                Directory.CreateDirectory(dir);
                // Unique avoids existing names, and CreateNew still throws an IOException if the
                // name gets taken in between.
                path = Unique(dir, Safe(f.Name));
                bool touched = false;
                long written = 0;
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    foreach (var chunk in f.Chunks(1 << 20))
                    {
                        ct.ThrowIfCancellationRequested();
                        touched |= chunk.Span.ContainsAnyExcept((byte)0);
                        fs.Write(chunk.Span);
                        written += chunk.Length;
                        progress.Invoke(new ScanProgress($"{i + 1:N0} / {files.Count:N0}: {f.Name}", (double)(done + written) / total));
                    }
                }
                if (!touched)
                {
                    // yerinde sıfırdan başka bir şey yok (TRIM): boş dosya bırakma
                    File.Delete(path);
                    ++blank;
                }
                else
                {
                    // The time is set after the stream is closed, since the writes would otherwise
                    // update it again.
                    if (f.Modified is { } mtime) File.SetLastWriteTime(path, mtime);
                    if (written < f.Size)
                        errors.Add($"{f.Name}: eksik kurtarıldı ({Fmt.Size(written)} / {Fmt.Size(f.Size)})");
                    ++ok;
                }
            }
            catch (OperationCanceledException) { if (path is not null) File.Delete(path); throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                errors.Add(f.Name + ": " + ex.Message);
                if (path is not null) try { File.Delete(path); } catch (IOException) { }
                const int ERROR_HANDLE_DISK_FULL = 39;
                const int ERROR_DISK_FULL = 112;
                // The low 16 bits of HResult carry the Win32 error code; on a full disk the loop
                // stops, because later files would fail the same way.
                if ((ex.HResult & 0xFFFF) is ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL) { errors.Add("Hedef disk doldu; kurtarma durduruldu."); break; }
            }
            // Progress advances by the declared size, not by the bytes written, so it stays in
            // step with total.
            done += f.Size;
        }
        return new(ok, blank, errors);
    }

    /// <summary>Adı Windows'ta geçerli bir dosya adına çevirir: geçersiz karakterleri değiştirir,
    /// sondaki nokta ve boşlukları atar, uzun adları kısaltır ve ayrılmış aygıt adlarının önüne '_' koyar.</summary>
    private static string Safe(string n)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        n = new string(n.Select(c => bad.Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        // Names over 150 characters are cut and keep an extension of up to 20 characters. A
        // 200-character name ending in ".jpg" becomes 146 characters plus ".jpg".
        if (n.Length > 150) { var e = Path.GetExtension(n); n = n[..(150 - Math.Min(e.Length, 20))] + (e.Length <= 20 ? e : ""); }
        // The part before the first dot is compared with device names, so "con.txt" becomes
        // "_con.txt" and an empty name becomes "_".
        var stem = n.Split('.', 2)[0].ToUpperInvariant();
        return n.Length == 0 || stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4 && stem[..3] is "COM" or "LPT" && char.IsDigit(stem[^1]))
            ? "_" + n : n;
    }

    /// <summary>Klasörde aynı adda dosya ya da klasör varsa adın sonuna " (2)", " (3)" ... ekler.</summary>
    private static string Unique(string dir, string name)
    {
        var p = Path.Combine(dir, name);
        var b = Path.GetFileNameWithoutExtension(name);
        var e = Path.GetExtension(name);
        // "a.txt" becomes "a (2).txt", then "a (3).txt", until neither a file nor a folder has
        // that path.
        for (int k = 2; File.Exists(p) || Directory.Exists(p); ++k)
            p = Path.Combine(dir, $"{b} ({k}){e}");
        return p;
    }
}

/// <summary>Bayt sayısını okunur boyuta çevirir.</summary>
public static class Fmt
{
    /// <summary>
    /// Units are powers of 1024, so 1536 shows as 1.5 KB and 3 GiB as 3 GB.
    /// </summary>
    public static string Size(long b) =>
        b < 1L << 30 ? b < 1L << 10 ? $"{b} B" : b < 1L << 20 ? $"{b / 1024.0:0.#} KB" : $"{b / (double)(1 << 20):0.#} MB"
        : b < 1L << 40 ? $"{b / (double)(1L << 30):0.##} GB" : $"{b / (double)(1L << 40):0.##} TB";
}
