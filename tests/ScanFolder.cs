namespace DALSARIO.CodeScanner.Core.Tests;

/// <summary>Ein temporärer Ordner mit den Dateien eines Tests.</summary>
internal sealed class ScanFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("codescan-").FullName;

    public ScanFolder(params (string Name, string Text)[] files)
    {
        foreach (var (name, text) in files) Write(name, System.Text.Encoding.UTF8.GetBytes(text));
    }

    public void Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public ScanResult Scan() => Scanner.Scan(new ScanOptions { RootPath = Root });

    /// <summary>Regel, Datei und Zeile jedes aktiven Funds, nach Datei und Zeile geordnet.</summary>
    public static List<string> Hits(ScanResult result) => result.Active
        .OrderBy(f => f.RelativePath, StringComparer.Ordinal).ThenBy(f => f.Line)
        .Select(f => $"{f.RuleId} {f.Severity} {f.RelativePath.Replace('\\', '/')}:{f.Line}").ToList();

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>Hält jeden Fortschritt sofort fest.</summary>
internal sealed class Recorder(Action<ScanProgress> record) : IProgress<ScanProgress>
{
    public void Report(ScanProgress value) => record(value);
}
