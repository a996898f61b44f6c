namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Unterdrückung einer Prüfstelle durch einen sichtbaren Eintrag im Quelltext.
/// </summary>
public static class Suppression
{
    public const string Marker = "codescan:ignore";
    public const string FileMarker = "codescan:ignore-file";

    // Bisheriger Name des Eintrags; bestehende Aufrufe laufen weiter.
    private static readonly string[] Markers = [Marker, "sqlscan:ignore"];

    /// <summary>
    /// Sucht einen Eintrag in der Anweisung oder in der davorstehenden Zeile und liest seine
    /// Begründung. Fehlt die Begründung, wird „ohne Begründung“ geliefert.
    /// </summary>
    public static string? Find(string[] lines, int firstLine, int lastLine)
    {
        // The search starts one line above the statement and is clamped to the file's bounds, so
        // firstLine 0 or a lastLine past the end is safe.
        for (var i = Math.Max(0, firstLine - 1); i <= Math.Min(lastLine, lines.Length - 1); i++)
        {
            var marker = Markers.FirstOrDefault(m =>
                lines[i].Contains(m, StringComparison.OrdinalIgnoreCase));
            if (marker == null) continue;

            var at = lines[i].IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            // A file-wide marker on a line does not count as a statement suppression; the loop
            // keeps searching later lines.
            if (IsFileMarker(lines[i], at)) continue;

            var reason = lines[i][(at + marker.Length)..].Trim()
                .TrimStart(':', '-', '–', ' ').Trim();
            if (reason.EndsWith("*/", StringComparison.Ordinal))
                reason = reason[..^2].Trim();
            return reason.Length > 0 ? reason : "ohne Begründung";
        }
        return null;
    }

    /// <summary>
    /// Gibt an, ob die Datei am Stück stillgelegt ist.
    /// </summary>
    public static bool IsFileSuppressed(string[] lines) =>
        lines.Any(l => Markers.Any(m => l.Contains(m + "-file", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Only the first word after the marker is checked, so "codescan:ignore-file" matches but
    /// "codescan:ignore reason-file" does not.
    /// </summary>
    private static bool IsFileMarker(string line, int index) =>
        line.AsSpan(index).TrimStart().ToString().Split(' ')[0]
            .EndsWith("-file", StringComparison.OrdinalIgnoreCase);
}
