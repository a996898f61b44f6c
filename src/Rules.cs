/*
 * A fixed catalogue of rule definitions, each holding an id, a German title and a recommendation.
 * Each rule is a static readonly instance. All collects the six rules in id order. All is declared
 * after the fields because static initializers run in textual order, so the fields are already set
 * when the array is built.
 */
namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Being a record, two Rule instances with equal Id, Title and Recommendation compare as equal.
/// </summary>
public sealed record Rule(string Id, string Title, string Recommendation);

public static class Rules
{
    public static readonly Rule DynamicSqlExecuted = new(
        "SQLI001",
        "Dynamischer SQL-Text wird ausgeführt",
        "Werte als Parameter übergeben (SqlParameter, Dapper-Parameterobjekt, FromSql/ExecuteSql mit $\"…\" statt FromSqlRaw/ExecuteSqlRaw).");

    public static readonly Rule DynamicIdentifier = new(
        "SQLI002",
        "Spalten-, Tabellen- oder Sortiername aus Variable",
        "Namen lassen sich nicht parametrisieren: nur aus einer festen Liste erlaubter Werte wählen (switch/Dictionary mit Konstanten) und mit [..] bzw. QUOTENAME absichern.");

    public static readonly Rule DynamicSqlBuilt = new(
        "SQLI003",
        "SQL-Text wird mit Variablen zusammengesetzt",
        "Prüfen, wo der Text ausgeführt wird; Werte als Parameter übergeben statt einsetzen.");

    public static readonly Rule WholeStatementFromInput = new(
        "SQLI004",
        "Komplette SQL-Anweisung aus Eingabe",
        "Nur für bewusste SQL-Konsolen vertretbar: strenge Berechtigung, Datenbank-Benutzer mit reinen Leserechten statt Schlüsselwort-Sperrlisten, Protokollierung. Sonst die Anweisung im Code festlegen und nur Werte als Parameter annehmen.");

    /// <summary>
    /// The ids from here on belong to rules whose texts address EXEC and sp_executesql in T-SQL.
    /// </summary>
    public static readonly Rule TSqlExecString = new(
        "SQLI010",
        "EXEC(@sql) mit zusammengesetztem SQL",
        "sp_executesql mit Parametern verwenden: EXEC sp_executesql @sql, N'@wert nvarchar(100)', @wert = @wert; Namen nur mit QUOTENAME einsetzen.");

    public static readonly Rule TSqlExecuteSqlConcat = new(
        "SQLI011",
        "sp_executesql mit eingesetzten Werten",
        "Werte nicht in @sql einsetzen, sondern über die Parameterliste von sp_executesql übergeben; Namen nur mit QUOTENAME.");

    /// <summary>Alle Regeln.</summary>
    public static IReadOnlyList<Rule> All { get; } = new[]
    {
        DynamicSqlExecuted,
        DynamicIdentifier,
        DynamicSqlBuilt,
        WholeStatementFromInput,
        TSqlExecString,
        TSqlExecuteSqlConcat,
    };
}
