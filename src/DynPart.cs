namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Ein einzelner dynamischer Bestandteil einer SQL-Anweisung (Ausdruck oder Auswertung,
/// die der Analysator nicht sicher entwertet).
/// </summary>
internal sealed record DynPart(string Display, Origin Origin, int Line, string? ParameterName = null)
{
    /// <summary>
    /// Position im fertigen Zeichenkettenmuster; wird erst nach dem Zusammenbau berechnet.
    /// </summary>
    public PartPosition Position { get; set; } = PartPosition.Value;

    /// <summary>
    /// Gibt an, ob dieser Bestandteil der Platzhalter der SQL-Anweisung ist. Teile, die in
    /// derselben Stelle zusammengezogen wurden, behalten ihn nicht.
    /// </summary>
    public bool HasPlaceholder { get; init; } = true;

    /// <summary>
    /// Gibt an, ob der Wert unmittelbar ein Parameter der umschließenden Methode ist oder nur
    /// einen daraus ermittelten Text darstellt. Wird er daraus nur <i>ermittelt</i>, lässt er
    /// sich in einer Abwärtsliste nicht auf den Wert zurückführen, der am Aufrufort übergeben wird.
    /// </summary>
    public bool IsDirectParameter { get; init; }

    /// <summary>
    /// Anzeigename des Typs, wie er im Code steht (etwa <c>int</c> oder <c>string?</c>).
    /// </summary>
    public string? TypeName { get; init; }

    /// <summary>
    /// Gibt an, ob der Bestandteil ein Text ist. Alle anderen Parameter sind von Natur aus sicher:
    /// ein <c>int SupplementID</c> kann keinen Apostroph enthalten.
    /// </summary>
    public bool IsStringParameter => TypeName is "string" or "string?" or "String" or "System.String";

    /// <summary>Beschreibt die Herkunft des Bestandteils für den Befund.</summary>
    public string Describe() => Origin switch
    {
        Origin.Parameter => $"Eingabe `{Display}`",
        Origin.Call => $"Rückgabewert `{Display}`",
        Origin.Member => $"Wert `{Display}`",
        Origin.Escaped => $"selbst maskierter Wert `{Display}`",
        _ => $"`{Display}`",
    };
}
