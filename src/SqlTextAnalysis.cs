/*
 * Classifies text built from a template containing placeholder characters. LooksLikeSql checks the
 * fixed text against strong statement shapes and, unless strict, against weaker clause keywords.
 * PositionAt reads only the text before one placeholder and tries, in order, quote parity, IN
 * list, sort clause, identifier slot and column list, falling back to a plain value.
 * DescribePosition turns the result into the German finding text.
 */
using System.Text.RegularExpressions;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Textanalyse an SQL-Anweisungen: Erkennung, ob ein Text überhaupt SQL ist, sowie die Stelle
/// eines Wertes im Satz.
/// </summary>
internal static class SqlTextAnalysis
{
    private static readonly Regex StrongSql = new(
        @"\bSELECT\b[\s\S]*\bFROM\b|\bINSERT\s+INTO\b|\bUPDATE\b[\s\S]+\bSET\b|\bDELETE\s+FROM\b|\bDELETE\s+\w+\s+FROM\b" +
        @"|\bMERGE\s+(INTO\s+)?[\w\[\]\.]+\s+(AS\s+)?\w*\s*USING\b|\bTRUNCATE\s+TABLE\b" +
        @"|\b(DROP|ALTER|CREATE)\s+(TABLE|VIEW|PROCEDURE|PROC|FUNCTION|INDEX|SCHEMA|DATABASE|LOGIN|USER)\b" +
        @"|\bEXEC(UTE)?\s+(sp_|\[?dbo\]?\.)|\bWHERE\b[\s\S]*(=|\bLIKE\b|\bIN\s*\()",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex WeakSql = new(
        @"\b(WHERE|ORDER\s+BY|GROUP\s+BY|INNER\s+JOIN|LEFT\s+JOIN|HAVING)\b|\bVALUES\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches only while no semicolon, parenthesis or apostrophe follows the BY, so "ORDER BY a, "
    /// is a sort slot but "ORDER BY a) AND b = " is not.
    /// </summary>
    private static readonly Regex SortBefore = new(@"\b(ORDER|GROUP|PARTITION)\s+BY\b[^;()']*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex IdentifierBefore = new(
        @"(\b(FROM|JOIN|INTO|UPDATE|TABLE|VIEW|EXEC|EXECUTE|PROCEDURE|PROC|USE|DATABASE|SCHEMA|INDEX|ON)\s*\[?" +
        @"|\.\s*\[?" +
        @"|\[)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ColumnListBefore = new(
        @"\bSELECT\s+(TOP\s*\(?\s*\w+\s*\)?\s+)?(DISTINCT\s+)?[^;']*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex InListBefore = new(@"\bIN\s*\(\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HasFromAfterSelect = new(@"\bFROM\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Gibt an, ob die Verkettung nach ihren festen Textteilen eine SQL-Anweisung ergibt.
    /// </summary>
    public static bool LooksLikeSql(string template, bool strict = false)
    {
        // Swapping the placeholder for 'x' lets \w and \b treat a dynamic value like a word.
        var text = template.Replace(SqlString.Placeholder, 'x');
        return StrongSql.IsMatch(text) || (!strict && WeakSql.IsMatch(text));
    }

    /// <summary>
    /// Ermittelt die Stelle eines Wertes im fertigen Satz anhand der festen Textteile davor.
    /// </summary>
    public static PartPosition PositionAt(string template, int index)
    {
        var before = template[..index].Replace(SqlString.Placeholder, 'x');

        // An odd apostrophe count means a literal is still open: "name = '" has one. Doubled
        // quotes add two and keep the parity.
        if (before.Count(c => c == '\'') % 2 == 1) return PartPosition.QuotedValue;
        if (InListBefore.IsMatch(before)) return PartPosition.InList;

        // LastIndexOf gives -1 without a semicolon, so the whole text is used; otherwise earlier
        // statements cannot affect the clause tests.
        var clause = before[(before.LastIndexOf(';') + 1)..];

        // Sortierung und Sammelspalten nehmen keinen Wert und werden nicht mit Platzhaltern geschützt
        if (SortBefore.IsMatch(clause)) return PartPosition.Sort;
        if (IdentifierBefore.IsMatch(clause)) return PartPosition.Identifier;

        // Spaltenliste: solange kein FROM folgt
        var columns = ColumnListBefore.Match(clause);
        // "SELECT TOP 10 " has no FROM after SELECT, so the value is a column. "SELECT a FROM t
        // WHERE x = " does, so it falls through to Value.
        if (columns.Success && !HasFromAfterSelect.IsMatch(clause[columns.Index..]))
            return PartPosition.Identifier;

        return PartPosition.Value;
    }

    public static string DescribePosition(PartPosition position) => position switch
    {
        PartPosition.QuotedValue => "als Wert zwischen Hochkommas eingesetzt (klassische SQL-Injection)",
        PartPosition.Sort => "als Sortier- bzw. Gruppierspalte eingesetzt",
        PartPosition.Identifier => "als Tabellen- oder Spaltenname eingesetzt",
        PartPosition.InList => "als IN-Liste eingesetzt",
        _ => "direkt in den SQL-Text eingesetzt",
    };
}
