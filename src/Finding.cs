/*
 * Data types for a scan: ScanOptions describes what to scan, each Finding records one possible
 * vulnerability, and ScanResult collects all findings together with errors, file count and timing.
 * ScanResult keeps suppressed findings in the same list and splits them by the Suppressed flag.
 * Active and Count therefore ignore suppressed entries, while SuppressedFindings returns only
 * those entries.
 */
namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Eine mögliche Schwachstelle. <c>Suppressed</c> (mit <c>SuppressionReason</c> aus der
/// Quelle) bleibt im Ergebnis, wird aber in Reports ausgewiesen.
/// </summary>
public sealed record Finding
{
    public required string RuleId            { get; init; }
    public required Severity Severity        { get; init; }
    public required string FilePath          { get; init; }
    public required string RelativePath      { get; init; }
    public required int Line                 { get; init; }
    public int Column                        { get; init; }
    public required string Snippet           { get; init; }
    public required string Title             { get; init; }
    public required string Reason            { get; init; }
    public required string Recommendation    { get; init; }
    public string? Sink                      { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so ToJson can write it without a null check.
    /// </summary>
    public IReadOnlyList<string> DynamicParts { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Also defaults to empty. None of the report methods in Reports emit this list.
    /// </summary>
    public IReadOnlyList<int> PartLines      { get; init; } = Array.Empty<int>();
    public bool Suppressed                   { get; init; }
    public string? SuppressionReason         { get; init; }

    /// <summary>
    /// Keeps RelativePath exactly as stored, for example "src\Db.cs:42". The Markdown and JSON
    /// reports convert backslashes to forward slashes themselves.
    /// </summary>
    public string Location => $"{RelativePath}:{Line}";
}

/// <summary>
/// Der Scanbereich. Standardmäßig aus: <c>bin</c>, <c>obj</c>, <c>.git</c>, <c>.vs</c>,
/// <c>.idea</c>, <c>node_modules</c>, <c>packages</c>, <c>TestResults</c>, <c>.claude</c>.
/// </summary>
public sealed class ScanOptions
{
    /// <summary>
    /// Exposed as a static list that callers can read. ExcludePatterns below starts empty and is
    /// kept separate from this list.
    /// </summary>
    public static IReadOnlyList<string> DefaultExcludedDirectories { get; } = new[]
    {
        "bin", "obj", ".git", ".vs", ".idea", "node_modules", "packages", "TestResults", ".claude",
    };

    public required string RootPath { get; init; }
    public bool ScanCSharp { get; init; } = true;
    public bool ScanVisualBasic { get; init; } = true;
    public bool ScanSql { get; init; } = true;
    public bool IncludeUnexecutedSql { get; init; } = true;
    public Severity MinimumSeverity { get; init; } = Severity.Niedrig;
    public IReadOnlyList<string> ExcludePatterns { get; init; } = Array.Empty<string>();
}

public sealed class ScanResult
{
    public required string RootPath { get; init; }
    public required IReadOnlyList<Finding> Findings { get; init; }
    /// <summary>
    /// Empty by default. ToText prints each entry as a "Hinweis" line, ToJson writes it as errors,
    /// and ToMarkdown lists it under "Hinweise".
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public required int FilesScanned { get; init; }
    public required TimeSpan Duration { get; init; }
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>Bewusst unterdrückte Funde – bleiben sichtbar, werden nicht mitgezählt.</summary>
    public IEnumerable<Finding> Active => Findings.Where(f => !f.Suppressed);
    /// <summary>
    /// Active and this property together cover every entry of Findings exactly once, split on
    /// Suppressed.
    /// </summary>
    public IEnumerable<Finding> SuppressedFindings => Findings.Where(f => f.Suppressed);

    /// <summary>
    /// Counts only active findings. For example, with two Hoch findings of which one is suppressed,
    /// Count(Severity.Hoch) returns 1.
    /// </summary>
    public int Count(Severity severity) => Active.Count(f => f.Severity == severity);
}
