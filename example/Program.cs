using DALSARIO.CodeScanner.Core;

// Aufruf: PATH [text|json|markdown]; der Fortschritt geht auf die Fehlerausgabe, der Bericht auf die Standardausgabe.
var format = args.Length > 1 ? args[1] : "text";
if (args.Length is < 1 or > 2 || format is not ("text" or "json" or "markdown"))
{
    Console.Error.WriteLine("Aufruf: Example PATH [text|json|markdown]");
    return 2;
}

var result = await Scanner.ScanAsync(new ScanOptions { RootPath = args[0] }, new ErrorProgress());
Console.Write(format switch
{
    "json" => Reports.ToJson(result) + Environment.NewLine,
    "markdown" => Reports.ToMarkdown(result),
    _ => Reports.ToText(result),
});
return 0;

/// <summary>Schreibt jeden Fortschritt sofort auf die Fehlerausgabe.</summary>
internal sealed class ErrorProgress : IProgress<ScanProgress>
{
    public void Report(ScanProgress value) =>
        Console.Error.WriteLine($"[{value.FilesDone}/{value.FilesTotal}] {value.CurrentFile}");
}
