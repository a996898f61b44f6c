using System.Text;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Die SQL-Anweisung auf dem Stand einer Stelle im Programm: ein leicht lesbares Muster mit
/// Platzhaltern in der Reihenfolge von <see cref="Parts"/> sowie das, was dort eingesetzt wird.
/// </summary>
internal sealed class SqlString
{
    /// <summary>
    /// Steht für einen unsicheren Wert im Muster.
    /// </summary>
    public const char Placeholder = '\u0001';

    public StringBuilder Template { get; } = new();
    public List<DynPart> Parts { get; } = new();

    /// <summary>Anzahl der dauerhaft sicheren Bestandteile (für den Hinweis zum Entwerter).</summary>
    public int SafeParts { get; private set; }

    /// <summary>Die für die Prüfung maßgebliche Zeile (die erste Risikostelle).</summary>
    public int FirstLine { get; set; } = -1;

    /// <summary>
    /// Parts only ever hold non-constant origins, so Origin.Member and above count as risky;
    /// escaped values stay recorded but do not make the statement risky.
    /// </summary>
    public bool IsRisky => Parts.Any(p => p.Origin >= Origin.Member);

    public Origin Worst => Parts.Count == 0 ? Origin.Constant : Parts.Max(p => p.Origin);

    public IEnumerable<DynPart> RiskyParts => Parts.Where(p => p.Origin >= Origin.Member);

    public static SqlString Constant(string text)
    {
        var ss = new SqlString();
        ss.Template.Append(text);
        return ss;
    }

    public static SqlString Single(DynPart part)
    {
        var ss = new SqlString();
        ss.AppendPart(part);
        return ss;
    }

    /// <summary>
    /// Hängt festen Text an das Muster an; das Platzhalterzeichen wird dabei unschädlich gemacht.
    /// </summary>
    public void AppendText(string text) =>
        Template.Append(text.Replace(Placeholder, ' '));

    /// <summary>
    /// Erfasst einen veränderlichen Teil: sicher als <c>0</c> ohne Protokolleintrag,
    /// unsicher als Platzhalter mit Protokolleintrag.
    /// </summary>
    public void AppendPart(DynPart part)
    {
        // A safe value is written as the literal 0 so the template still reads as SQL; only unsafe
        // values get a placeholder and a Parts entry, keeping placeholders and Parts in the same
        // order.
        Template.Append(part.Origin <= Origin.SafeType ? "0" : Placeholder.ToString());
        if (part.Origin > Origin.SafeType) Parts.Add(part);
        else SafeParts++;
    }

    /// <summary>Hängt eine andere Anweisung an diese an.</summary>
    public void Append(SqlString other)
    {
        Template.Append(other.Template);
        Parts.AddRange(other.Parts);
        SafeParts += other.SafeParts;
        // The first appended piece with a known line wins; a later piece never overrides an
        // already set FirstLine.
        if (FirstLine < 0) FirstLine = other.FirstLine;
    }

    /// <summary>
    /// Vereinigt mehrere Ausgänge einer Verzweigung oder Schleife.
    /// Sind keine unsicher, wird der erste behalten; hat nur einer Platzhalter, wird er übernommen.
    /// Überschneiden sich mehrere, wird das schlimmste erfasst und die übrigen in derselben Stelle
    /// zusammengezogen – die Anzahl der dynamischen Einfügungen bleibt gleich.
    /// </summary>
    public static SqlString Merge(string display, int line, IEnumerable<SqlString> branches)
    {
        var all = branches.ToList();

        // With no risky branch, the first branch stands in for all; an empty branch list yields an
        // empty constant.
        if (all.All(b => !b.IsRisky))
            return all.Count > 0 ? all[0] : Constant("");

        var risky = all.Where(b => b.IsRisky).ToList();
        if (risky.Count == 1) return risky[0];

        var merged = new SqlString();
        // The worst part gets the single placeholder; the others are kept for reporting without
        // one, so the placeholder count matches one insertion point.
        var worst = all.SelectMany(b => b.RiskyParts).MaxBy(p => p.Origin)!;
        merged.AppendPart(new DynPart(display, worst.Origin, line, worst.ParameterName));
        // Comparison is by reference, since DynPart has a settable Position that would make record
        // equality fragile; identical-valued parts from other branches are still kept.
        foreach (var p in all.SelectMany(b => b.RiskyParts).Where(p => !ReferenceEquals(p, worst)))
            merged.Parts.Add(p with { HasPlaceholder = false });
        return merged;
    }

    /// <summary>
    /// Die Anweisung ist nur ein einziger veränderlicher Wert – etwa ein als Zeichenkette
    /// übernommener Umgebungswert.
    /// </summary>
    public bool IsPurePassThrough =>
        Template.ToString().Trim() == Placeholder.ToString()
        && Parts.Count(p => p.HasPlaceholder) == 1;

    /// <summary>Die Anweisung enthält feste Wortfragmente.</summary>
    public bool HasConstantText =>
        Template.ToString().Replace(Placeholder, ' ').Trim().Length > 0;

    /// <summary>
    /// Ermittelt, wo jeder veränderliche Wert im fertigen Muster steht.
    /// </summary>
    public void ResolvePositions()
    {
        var text = Template.ToString();
        var i = 0;
        // Parts without a placeholder are skipped, so the i-th placeholder character maps to the
        // i-th placeholder part.
        var placeholders = Parts.Where(p => p.HasPlaceholder).ToList();
        for (var index = 0; index < text.Length && i < placeholders.Count; index++)
            if (text[index] == Placeholder)
            {
                // The text before index is analysed, so a part's position depends only on the
                // fixed text to its left.
                placeholders[i].Position = SqlTextAnalysis.PositionAt(text, index);
                i++;
            }
    }
}
