/*
 * Komut satırı girişi: kaynağı (imaj dosyası ya da \\.\PhysicalDrive1 gibi bir aygıt) tarar,
 * bulunan dosyaları listeler; hedef klasör verilirse kurtarılabilir olanları oraya kopyalar.
 */
using System.ComponentModel;
using FileRecovery.Core;

var paths = args.Where(a => !a.StartsWith("--")).ToArray();
var opts = args.Where(a => a.StartsWith("--")).ToHashSet();
if (paths.Length is 0 or > 2 || !opts.IsSubsetOf(["--derin", "--klasorler"]))
{
    Console.WriteLine("Kullanım: FileRecovery.Core <kaynak> [hedef-klasör] [--derin] [--klasorler]");
    return 1;
}

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
void Show(ScanProgress p) => Console.Error.Write($"\r{(p.Fraction >= 0 ? $"%{p.Fraction * 100:0} " : "")}{p.Text}".PadRight(80));

try
{
    using var src = new RawSource(paths[0]);
    var files = new List<FoundFile>();
    string fs = Scanner.Run(src, opts.Contains("--derin"), files.Add, Show, cts.Token);
    Console.Error.WriteLine();
    Console.WriteLine($"Dosya sistemi: {fs}");
    foreach (var f in files)
        Console.WriteLine($"{f.State,-12} {Fmt.Size(f.Size),9}  {(f.Folder.Length > 0 ? f.Folder + "\\" : "")}{f.Name}  {f.Note}".TrimEnd());
    Console.WriteLine($"{files.Count:N0} dosya bulundu.");
    if (paths.Length == 2)
    {
        var r = Recoverer.Run(files.Where(f => f.Recoverable).ToList(), paths[1], opts.Contains("--klasorler"), Show, cts.Token);
        Console.Error.WriteLine();
        Console.WriteLine($"Kurtarılan: {r.Ok:N0}, yalnızca sıfır içerdiği için atlanan: {r.Empty:N0}");
        foreach (var e in r.Errors) Console.WriteLine(e);
    }
    if (src.BadBlocks > 0) Console.WriteLine($"Okunamayan blok: {src.BadBlocks:N0} (sıfırla dolduruldu)");
    return 0;
}
catch (OperationCanceledException)
{
    Console.Error.WriteLine();
    Console.Error.WriteLine("İşlem iptal edildi.");
    return 1;
}
catch (Exception ex) when (ex is Win32Exception or IOException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine();
    Console.Error.WriteLine(ex.Message);
    return 1;
}
