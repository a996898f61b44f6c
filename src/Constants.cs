namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Severity values are ordered 1 to 3, so ratings can be compared numerically; keep this order when
/// adding a level.
/// </summary>
public enum Severity
{
    Niedrig = 1,
    Mittel = 2,
    Hoch = 3,
}

/// <summary>Herkunft/Sicherheitsklasse eines analysierten Wert-Teils.</summary>
internal enum Origin
{
    /// <summary>
    /// Constant and SafeType both come from the code itself or a fixed conversion, unlike Member,
    /// Call and Parameter, whose content is unknown.
    /// </summary>
    Constant,   // Literal / Enum-Wert
    SafeType,   // feste Typkonvertierung (Convert.ToInt32 / int.Parse)
    Escaped,    // Escaping-Funktion (AntiXSS / HttpUtility)
    Member,     // Objekt-Eigenschaft (this.X / model.Prop / row["Col"] / record.Feld)
    Call,       // Methodenaufruf — extern, Inhalt unbekannt
    Parameter   // Parameter einer Funktion, Inhalt unbekannt
}

/// <summary>Kontext eines *einzelnen Werts* innerhalb des Statement-Strings.</summary>
internal enum PartPosition
{
    Value,        // Zeichenketten-Wert (autoparametrisiert: 'x')
    QuotedValue,  // Zeichenketten-Wert in Anführungszeichen im Original ("x")
    Identifier,   // Kolumnen-/Tabellenname
    Sort,         // Sortierreihenfolge ASC|DESC
    InList        // Wert in IN/NOT IN (...)
}
