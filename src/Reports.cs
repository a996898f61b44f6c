/*
 * Renders a ScanResult in three formats: plain text, indented JSON and Markdown. All three use the
 * same severity totals from ScanResult.Count, so suppressed findings never add to the high, medium
 * or low numbers. The formats differ in how they show suppressed findings. Text shows them only on
 * request, JSON keeps them in the findings list with a flag, and Markdown puts them in a separate
 * table. Free text that goes into Markdown tables passes through Escape so it cannot break a row.
 */
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.CodeScanner.Core;

public static class Reports
{
    /// <summary>
    /// Within this class, only ToMarkdown puts this text into a report.
    /// </summary>
    public const string Disclaimer =
        "Keine Gewähr, dass alle Schwachstellen gefunden werden: Ein Ergebnis ohne Funde bedeutet nicht, dass der Code frei von SQL-Injection ist.";

    /// <summary>
    /// Version aus dem Assembly-Attribut – eine parallel dazu gepflegte Konstante läuft
    /// mit jedem Release auseinander und steht dann im JSON- und Markdown-Bericht.
    /// </summary>
    public static string ToolVersion { get; } =
        typeof(Reports).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    /// <summary>
    /// Writes active findings first. Suppressed findings follow only when includeSuppressed is
    /// true. Then comes the summary line and one line per error. The summary always reports the
    /// suppressed count, whatever the flag.
    /// </summary>
    public static string ToText(ScanResult result, bool includeSuppressed = false)
    {
        var sb = new StringBuilder();
        foreach (var f in result.Active)
        {
            AppendText(sb, f);
        }
        if (includeSuppressed)
        {
            foreach (var f in result.SuppressedFindings)
            {
                AppendText(sb, f);
            }
        }
        sb.AppendLine(Summary(result));
        foreach (var e in result.Errors)
        {
            sb.AppendLine($"Hinweis: {e}");
        }
        return sb.ToString();
    }

    private static void AppendText(StringBuilder sb, Finding f)
    {
        // A null SuppressionReason still marks the finding, giving "[unterdrückt: ]".
        var suffix = f.Suppressed ? $" [unterdrückt: {f.SuppressionReason}]" : "";
        // Produces a header such as "src\Db.cs:42: HOCH SQLI001 …", with the severity name
        // upper-cased invariantly.
        sb.AppendLine($"{f.RelativePath}:{f.Line}: {f.Severity.ToString().ToUpperInvariant()} {f.RuleId} {f.Title}{suffix}");
        sb.AppendLine($"    {f.Snippet}");
        sb.AppendLine($"    {f.Reason}");
        sb.AppendLine();
    }

    /// <summary>
    /// Example: with two Hoch findings, one Mittel, one suppressed, 12 files and 1.24 s, this gives
    /// "3 Fund(e): 2 hoch, 1 mittel, 0 niedrig; 1 unterdrückt; 12 Dateien in 1.2 s". The one
    /// decimal follows the current culture's separator.
    /// </summary>
    public static string Summary(ScanResult result)
        => $"{result.Active.Count()} Fund(e): {result.Count(Severity.Hoch)} hoch, {result.Count(Severity.Mittel)} mittel, "
           + $"{result.Count(Severity.Niedrig)} niedrig; {result.SuppressedFindings.Count()} unterdrückt; "
           + $"{result.FilesScanned} Dateien in {result.Duration.TotalSeconds:0.0} s.";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Unlike the summary counts, findings here include suppressed entries, each carrying its
    /// suppressed flag. The duration is rounded to two decimals, so 1.236 s becomes 1.24.
    /// </summary>
    public static string ToJson(ScanResult result)
    {
        var payload = new
        {
            tool = "DALSARIO Code-Scanner",
            version = ToolVersion,
            rootPath = result.RootPath,
            startedAt = result.StartedAt,
            durationSeconds = Math.Round(result.Duration.TotalSeconds, 2),
            filesScanned = result.FilesScanned,
            summary = new
            {
                high = result.Count(Severity.Hoch),
                medium = result.Count(Severity.Mittel),
                low = result.Count(Severity.Niedrig),
                suppressed = result.SuppressedFindings.Count(),
            },
            findings = result.Findings.Select(f => new
            {
                ruleId = f.RuleId,
                severity = f.Severity,
                file = f.RelativePath.Replace('\\', '/'),
                line = f.Line,
                column = f.Column,
                title = f.Title,
                snippet = f.Snippet,
                reason = f.Reason,
                recommendation = f.Recommendation,
                sink = f.Sink,
                dynamicParts = f.DynamicParts,
                suppressed = f.Suppressed,
                suppressionReason = f.SuppressionReason,
            }),
            errors = result.Errors,
        };
        // The findings projection is a lazy Select, so it is enumerated only here, during
        // serialization.
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Writes a header block with folder, time, version and summary. Then come a table of active
    /// findings and per-file details. A table of suppressed findings and a notes list follow only
    /// when each has entries.
    /// </summary>
    public static string ToMarkdown(ScanResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# SQL-Injection-Prüfung");
        sb.AppendLine();
        sb.AppendLine($"- **Ordner:** `{result.RootPath}`");
        // Formats StartedAt in its own offset as day.month.year hours:minutes, with no time zone
        // shown.
        sb.AppendLine($"- **Geprüft am:** {result.StartedAt:dd.MM.yyyy HH:mm}");
        sb.AppendLine($"- **Werkzeug:** DALSARIO Code-Scanner {ToolVersion}");
        sb.AppendLine($"- **Ergebnis:** {Summary(result)}");
        sb.AppendLine();
        sb.AppendLine($"Statische Analyse: Funde sind *mögliche* Stellen und müssen einzeln gesichtet werden. {Disclaimer}");
        sb.AppendLine();

        var active = result.Active.ToList();
        // With no active findings, a single sentence replaces both the table and the Details
        // section.
        if (active.Count == 0)
        {
            sb.AppendLine("Keine offenen Funde.");
        }
        else
        {
            sb.AppendLine("| Schwere | Regel | Fundstelle | Begründung |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var f in active)
            {
                // Reason is escaped because a pipe or line break in it would split or end the
                // table row.
                sb.AppendLine($"| {f.Severity} | {f.RuleId} | `{Escape(f.RelativePath.Replace('\\', '/'))}:{f.Line}` | {Escape(f.Reason)} |");
            }

            sb.AppendLine();
            sb.AppendLine("## Details");
            // Grouping ignores case, so "Src\Db.cs" and "src\db.cs" share one heading, which uses
            // the first spelling seen. Groups keep their first-seen order, and findings inside
            // each group are sorted by line.
            foreach (var group in active.GroupBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine();
                sb.AppendLine($"### {group.Key.Replace('\\', '/')}");
                foreach (var f in group.OrderBy(f => f.Line))
                {
                    sb.AppendLine();
                    sb.AppendLine($"**Zeile {f.Line} – {f.Severity}, {f.RuleId} {f.Title}**");
                    sb.AppendLine();
                    sb.AppendLine("```");
                    sb.AppendLine(f.Snippet);
                    sb.AppendLine("```");
                    sb.AppendLine();
                    sb.AppendLine(f.Reason);
                    sb.AppendLine();
                    sb.AppendLine($"*Empfehlung:* {f.Recommendation}");
                }
            }
        }

        var suppressed = result.SuppressedFindings.ToList();
        if (suppressed.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Unterdrückt");
            sb.AppendLine();
            sb.AppendLine("| Fundstelle | Regel | Begründung im Code |");
            sb.AppendLine("|---|---|---|");
            foreach (var f in suppressed)
            {
                // A null SuppressionReason becomes an empty cell.
                sb.AppendLine($"| `{Escape(f.RelativePath.Replace('\\', '/'))}:{f.Line}` | {f.RuleId} | {Escape(f.SuppressionReason ?? "")} |");
            }
        }

        if (result.Errors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Hinweise");
            sb.AppendLine();
            foreach (var e in result.Errors)
            {
                sb.AppendLine($"- {Escape(e)}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes pipes as \| and replaces CR and LF with a space each, so "a|b\r\nc" becomes "a\|b
    /// c".
    /// </summary>
    private static string Escape(string text)
        => text.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
