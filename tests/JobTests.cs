/*
 * Runs the scanner end to end. Each test writes files into a temporary ScanFolder and runs
 * Scanner.Scan or ScanAsync over it. It then compares ScanFolder.Hits (active findings as rule,
 * severity and path:line, sorted by path and line) with an expected list. Further asserts read
 * reasons, suppression texts, error notes, progress reports and the three report formats. Expected
 * lines count from the first content line of each raw string literal.
 */
using System.Text.Json;
using Xunit;

namespace DALSARIO.CodeScanner.Core.Tests;

/// <summary>Ein kurzer Test je Aufgabe aus JOBS.md, über die öffentlichen Aufrufe.</summary>
public class JobTests
{
    /// <summary>
    /// Expected: the command executed at once is SQLI001 at 5, the ORDER BY column appended to
    /// CommandText is SQLI002 at 7, SQL text only stored in a local is SQLI003 at 8, a parameter
    /// used as the whole command is SQLI004 at 10, and the += onto CommandText is SQLI001 at 12.
    /// The non-SQL label at 9, the int concatenation at 11 and FromSqlInterpolated at 13 give
    /// nothing.
    /// </summary>
    [Fact]
    public void CSharp_ReportsExecutedIdentifierBuiltAndWholeStatement()
    {
        using var folder = new ScanFolder(("OrdersController.cs", """
            public class OrdersController : Controller
            {
                public void Search(string name, string sort, string city, string query, int id)
                {
                    new SqlCommand("SELECT * FROM Orders WHERE Customer = '" + name + "'").ExecuteReader();
                    var cmd = new SqlCommand();
                    cmd.CommandText = "SELECT * FROM Orders ORDER BY " + sort;
                    var text = "SELECT * FROM Customers WHERE City = '" + city + "'";
                    var label = "Sortiert per ORDER BY " + sort;
                    new SqlCommand(query).ExecuteScalar();
                    new SqlCommand("SELECT * FROM Orders WHERE Id = " + id).ExecuteScalar();
                    cmd.CommandText += " AND City = '" + city + "'";
                    db.Users.FromSqlInterpolated($"SELECT * FROM Users WHERE Name = {name}");
                }
            }
            """));

        Assert.Equal(
            ["SQLI001 Hoch OrdersController.cs:5", "SQLI002 Hoch OrdersController.cs:7",
             "SQLI003 Hoch OrdersController.cs:8", "SQLI004 Hoch OrdersController.cs:10",
             "SQLI001 Hoch OrdersController.cs:12"],
            ScanFolder.Hits(folder.Scan()));
    }

    /// <summary>
    /// These are the same cases in VB, where &amp; and &amp;= concatenate. The class is named
    /// Reports but inherits System.Web.Mvc.Controller, and its parameters still give Hoch. The
    /// command at 5 is flagged where it is built, although it runs only at 12.
    /// </summary>
    [Fact]
    public void VisualBasic_ReportsTheSameRulesThroughAController()
    {
        using var folder = new ScanFolder(("ReportsController.vb", """
            Public Class Reports
                Inherits System.Web.Mvc.Controller

                Public Function Run(region As String, sort As String, city As String, statement As String, id As Integer) As Object
                    Dim cmd As New SqlCommand("SELECT * FROM Sales WHERE Region = '" & region & "'")
                    cmd.CommandText = "SELECT * FROM Sales ORDER BY " & sort
                    Dim text = "SELECT * FROM Customers WHERE City = '" & city & "'"
                    Dim label = "Sortiert per ORDER BY " & sort
                    Dim whole As New SqlCommand(statement)
                    Dim safe As New SqlCommand("SELECT * FROM Sales WHERE Id = " & id)
                    safe.CommandText &= " AND Region = '" & region & "'"
                    Return cmd.ExecuteScalar()
                End Function
            End Class
            """));

        Assert.Equal(
            ["SQLI001 Hoch ReportsController.vb:5", "SQLI002 Hoch ReportsController.vb:6",
             "SQLI003 Hoch ReportsController.vb:7", "SQLI004 Hoch ReportsController.vb:9",
             "SQLI001 Hoch ReportsController.vb:11"],
            ScanFolder.Hits(folder.Scan()));
    }

    [Fact]
    public void TSql_ReportsExecAndExecuteSqlAndFallsBackOnABrokenBatch()
    {
        using var folder = new ScanFolder(("procs.sql", """
            SELECT FROM WHERE (;
            EXEC(@broken);
            GO
            CREATE PROCEDURE dbo.Search @table nvarchar(128), @name nvarchar(100)
            AS
                DECLARE @sql nvarchar(max) = N'SELECT * FROM ' + @table;
                EXEC(@sql);
                DECLARE @q nvarchar(max) = N'SELECT * FROM Users WHERE Name = ''' + @name + N'''';
                EXEC sp_executesql @q;
                SET @q = N'SELECT * FROM ' + @table + N' WHERE Name = @n';
                EXEC sp_executesql @q, N'@n nvarchar(100)', @n = @name;
                EXEC sp_executesql N'SELECT * FROM Users WHERE Name = @n', N'@n nvarchar(100)', @n = @name;
            GO
            """));

        var result = folder.Scan();

        Assert.Equal(
            ["SQLI010 Niedrig procs.sql:2", "SQLI010 Hoch procs.sql:7",
             "SQLI011 Hoch procs.sql:9", "SQLI011 Hoch procs.sql:11"],
            ScanFolder.Hits(result));
        // The reasons tell the two SQLI011 cases apart, and the error range includes the GO line.
        Assert.Contains("Ohne Parameterliste.", result.Findings.Single(f => f.Line == 9).Reason);
        Assert.Contains("Parameterliste ist vorhanden", result.Findings.Single(f => f.Line == 11).Reason);
        Assert.Contains("procs.sql: T-SQL in Zeile 1–3 nicht lesbar", Assert.Single(result.Errors));
    }

    [Fact]
    public void Wrappers_AndReturnValues_AreKnownAcrossFilesAndLanguages()
    {
        using var folder = new ScanFolder(
            ("Db.cs", """
                public static class Db
                {
                    public static int Run(string sql) => new SqlCommand(sql).ExecuteNonQuery();
                    public static string SortColumn() => "Name";
                }
                """),
            ("Caller.cs", """
                public class Caller
                {
                    public void Delete(string name) => Db.Run("DELETE FROM Users WHERE Name = '" + name + "'");
                    public void List() => Db.Run("SELECT * FROM Users ORDER BY " + Db.SortColumn());
                }
                """),
            ("Caller.vb", """
                Public Class VbCaller
                    Public Sub Delete(name As String)
                        Db.Run("DELETE FROM Users WHERE Name = '" & name & "'")
                    End Sub
                End Class
                """));

        var result = folder.Scan();

        Assert.Equal(["SQLI001 Hoch Caller.cs:3", "SQLI001 Hoch Caller.vb:3"], ScanFolder.Hits(result));
        Assert.All(result.Findings, f => Assert.Contains("(siehe Db.cs:3)", f.Reason));
    }

    /// <summary>
    /// A codescan:ignore comment with text covers the next line and keeps that text as its reason.
    /// A trailing sqlscan:ignore covers its own line and gets "ohne Begründung". Both stay in
    /// Findings but leave Active empty.
    /// </summary>
    [Fact]
    public void Suppression_KeepsMarkedFindingsWithReasonAndSkipsMarkedFiles()
    {
        using var folder = new ScanFolder(
            ("Repo.cs", """
                public class Repo
                {
                    public void Load(string name, string city)
                    {
                        // codescan:ignore Name wird vorher geprüft
                        new SqlCommand("SELECT * FROM Users WHERE Name = '" + name + "'").ExecuteReader();
                        new SqlCommand("SELECT * FROM Users WHERE City = '" + city + "'").ExecuteReader(); // sqlscan:ignore
                    }
                }
                """),
            ("Legacy.cs", """
                // codescan:ignore-file
                public class Legacy { public void X(string n) => new SqlCommand("DELETE FROM T WHERE N = '" + n + "'"); }
                """));

        var result = folder.Scan();

        Assert.Empty(result.Active);
        Assert.Equal([(6, "Name wird vorher geprüft"), (7, "ohne Begründung")],
            result.Findings.OrderBy(f => f.Line).Select(f => (f.Line, f.SuppressionReason)));
        // Legacy.cs, marked ignore-file, leaves no entry, not even a suppressed one.
        Assert.All(result.Findings, f => Assert.Equal("Repo.cs", f.RelativePath));
    }

    /// <summary>
    /// Every unsafeCode file and a.sql would give a finding if scanned. The bin and obj folders,
    /// the .g.cs file, Legacy matched by Leg*, and the SQL file with ScanSql off are expected to be
    /// left out, so FilesScanned is 1.
    /// </summary>
    [Fact]
    public void ScanScope_HonoursExclusionsLanguagesSeverityAndMergesRepeatedText()
    {
        const string unsafeCode = "public class C { public void X(string n) => new SqlCommand(\"DELETE FROM T WHERE N = '\" + n + \"'\"); }";
        using var folder = new ScanFolder(
            ("Repo.cs", """
                public class Repo
                {
                    private string _filter;
                    public void Twice(string name)
                    {
                        var sql = "SELECT * FROM Users WHERE Name = '" + name + "'";
                        new SqlCommand(sql).ExecuteNonQuery();
                        new SqlCommand(sql).ExecuteScalar();
                        new SqlCommand("SELECT * FROM Users WHERE " + _filter).ExecuteScalar();
                    }
                }
                """),
            ("bin/Old.cs", unsafeCode), ("obj/Old.cs", unsafeCode), ("Client.g.cs", unsafeCode),
            ("Legacy/Old.cs", unsafeCode), ("a.sql", "EXEC('SELECT * FROM T WHERE N = ''' + @n + '''')"));

        var result = Scanner.Scan(new ScanOptions
        {
            RootPath = folder.Root, ScanSql = false, MinimumSeverity = Severity.Hoch, ExcludePatterns = ["Leg*"],
        });

        var merged = Assert.Single(result.Findings);
        Assert.Equal("SQLI001 Hoch Repo.cs:7", ScanFolder.Hits(result).Single());
        Assert.EndsWith("Derselbe Text wird auch in Zeile 8 ausgeführt.", merged.Reason);
        Assert.Equal(1, result.FilesScanned);
    }

    [Fact]
    public async Task ScanAsync_ReportsProgress_HonoursCancellation_AndKeepsGoingPastUnreadableFiles()
    {
        // Utf16.cs starts with the FF FE byte order mark. Latin1.cs has none, and its ä byte is
        // not valid UTF-8. Both must decode so the snippet keeps 'ä. Missing.sql links to a
        // nonexistent target, and it must become an error entry, not stop the scan.
        const string code = "public class C { public void X(string n) => new SqlCommand(\"DELETE FROM T WHERE N = 'ä\" + n + \"'\"); }";
        using var folder = new ScanFolder();
        folder.Write("Utf16.cs", [0xFF, 0xFE, .. System.Text.Encoding.Unicode.GetBytes(code)]);
        folder.Write("Latin1.cs", System.Text.Encoding.Latin1.GetBytes(code));
        File.CreateSymbolicLink(Path.Combine(folder.Root, "Missing.sql"), Path.Combine(folder.Root, "nowhere", "x.sql"));
        var reports = new System.Collections.Concurrent.ConcurrentQueue<ScanProgress>();

        var result = await Scanner.ScanAsync(new ScanOptions { RootPath = folder.Root }, new Recorder(reports.Enqueue));

        Assert.Equal(["SQLI001 Hoch Latin1.cs:1", "SQLI001 Hoch Utf16.cs:1"], ScanFolder.Hits(result));
        Assert.All(result.Findings, f => Assert.Contains("'ä", f.Snippet));
        Assert.StartsWith("Missing.sql: ", Assert.Single(result.Errors));
        // All three files count, the unreadable one included. Report order is not asserted, so
        // FilesDone is sorted first.
        Assert.Equal([1, 2, 3], reports.Select(r => r.FilesDone).Order());
        Assert.All(reports, r => Assert.Equal(3, r.FilesTotal));
        // A token already canceled must make ScanAsync throw OperationCanceledException or a
        // subclass.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Scanner.ScanAsync(new ScanOptions { RootPath = folder.Root }, null, new CancellationToken(canceled: true)));
    }

    [Fact]
    public void Reports_ShowFindingsSummarySuppressedEntriesAndNotes()
    {
        // Repo.cs gives one active Hoch finding at 5 and one suppressed at 7. The one-line
        // broken.sql gives an error note for range 1–1. Text output shows the suppressed finding
        // only with includeSuppressed, and its summary counts both files.
        using var folder = new ScanFolder(
            ("Repo.cs", """
                public class Repo
                {
                    public void Load(string name, string city)
                    {
                        new SqlCommand("SELECT * FROM Users WHERE Name = '" + name + "'").ExecuteReader();
                        // codescan:ignore geprüft
                        new SqlCommand("SELECT * FROM Users WHERE City = '" + city + "'").ExecuteReader();
                    }
                }
                """),
            ("broken.sql", "SELECT FROM WHERE (;"));
        var result = folder.Scan();

        var text = Reports.ToText(result);
        Assert.Contains("Repo.cs:5: HOCH SQLI001", text);
        Assert.DoesNotContain("Repo.cs:7", text);
        Assert.Contains("1 Fund(e): 1 hoch, 0 mittel, 0 niedrig; 1 unterdrückt; 2 Dateien", text);
        Assert.Contains("Hinweis: broken.sql: T-SQL in Zeile 1–1 nicht lesbar", text);
        Assert.Contains("Repo.cs:7: HOCH SQLI001 Dynamischer SQL-Text wird ausgeführt [unterdrückt: geprüft]",
            Reports.ToText(result, includeSuppressed: true));

        // The JSON summary counts active findings by severity plus suppressed ones. The findings
        // array holds both, so they are sorted before comparing. Both are Hoch, so reading the
        // first needs no order.
        using var json = JsonDocument.Parse(Reports.ToJson(result));
        var summary = json.RootElement.GetProperty("summary");
        Assert.Equal((1, 0, 0, 1), (summary.GetProperty("high").GetInt32(), summary.GetProperty("medium").GetInt32(),
            summary.GetProperty("low").GetInt32(), summary.GetProperty("suppressed").GetInt32()));
        var findings = json.RootElement.GetProperty("findings").EnumerateArray().ToList();
        Assert.Equal(["SQLI001 5 False", "SQLI001 7 True"], findings.Select(f =>
            $"{f.GetProperty("ruleId").GetString()} {f.GetProperty("line").GetInt32()} {f.GetProperty("suppressed").GetBoolean()}").Order());
        Assert.Equal("Hoch", findings[0].GetProperty("severity").GetString());
        Assert.Single(json.RootElement.GetProperty("errors").EnumerateArray());

        // Markdown lists suppressed findings with their reason in a section of their own, and
        // error notes under Hinweise.
        var markdown = Reports.ToMarkdown(result);
        Assert.Contains("- **Ergebnis:** 1 Fund(e): 1 hoch", markdown);
        Assert.Contains("| Hoch | SQLI001 | `Repo.cs:5` |", markdown);
        Assert.Contains("## Unterdrückt", markdown);
        Assert.Contains("| `Repo.cs:7` | SQLI001 | geprüft |", markdown);
        Assert.Contains("## Hinweise", markdown);
    }
}
