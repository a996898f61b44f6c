/*
 * Tests single rules and edge cases of the scanner, built like the job tests. A ScanFolder holds
 * the fixture files, and Scan runs with default or specific options. ScanFolder.Hits gives the
 * sorted active findings as rule, severity and path:line. Some tests also check reasons, snippets,
 * error notes or progress reports.
 */
using Xunit;

namespace DALSARIO.CodeScanner.Core.Tests;

/// <summary>Die Regeln und Zweige, auf denen die Aufgaben ruhen.</summary>
public class RuleTests
{
    /// <summary>
    /// The elements of a collection passed to string.Join count as alternatives. One unsafe element
    /// (name) makes the join at 5 a finding, while a list of constants at 6 gives none.
    /// </summary>
    [Fact]
    public void Collections_MergeTheirElementsAsAlternatives()
    {
        using var folder = new ScanFolder(("Repo.cs", """
            public class Repo
            {
                public void Load(string name, string other, SqlCommand cmd)
                {
                    cmd.CommandText = "SELECT * FROM Users WHERE Name IN (" + string.Join(",", new[] { name, other }) + ")";
                    cmd.CommandText = "SELECT * FROM Users WHERE Name IN (" + string.Join(",", new List<string> { "a", "b" }) + ")";
                }
            }
            """));

        Assert.Equal(["SQLI001 Hoch Repo.cs:5"], ScanFolder.Hits(folder.Scan()));
    }

    [Fact]
    public void VisualBasic_EndpointsAreFoundByAttributeAndMapLambda_ButNotInNonPublicMethods()
    {
        using var folder = new ScanFolder(("Api.vb", """
            Public Class Api
                <HttpPost>
                Public Function Run(statement As String) As Object
                    Return New SqlCommand(statement).ExecuteScalar()
                End Function

                Public Sub Configure(app As Object)
                    app.MapGet("/q", Function(query As String) New SqlCommand(query).ExecuteScalar())
                End Sub
            End Class

            Public Class OrdersController
                Friend Function Inner(statement As String) As Object
                    Return New SqlCommand(statement).ExecuteScalar()
                End Function
            End Class
            """));

        Assert.Equal(["SQLI004 Hoch Api.vb:4", "SQLI004 Hoch Api.vb:8"], ScanFolder.Hits(folder.Scan()));
    }

    [Fact]
    public void MemberValues_AreReportedAsMedium()
    {
        using var folder = new ScanFolder(
            ("Repo.cs", """
                public class Repo
                {
                    private void Load(string filter) => new SqlCommand("SELECT * FROM Users WHERE " + filter).ExecuteReader();
                }
                """),
            ("Repo.vb", """
                Public Class VbRepo
                    Private Sub Load(filter As String)
                        Dim cmd As New SqlCommand("SELECT * FROM Users WHERE " & filter)
                    End Sub
                End Class
                """),
            ("cursor.sql", """
                DECLARE @t sysname, @sql nvarchar(max);
                DECLARE c CURSOR FOR SELECT name FROM sys.tables;
                FETCH NEXT FROM c INTO @t;
                SET @sql = 'DROP TABLE ' + @t;
                EXEC(@sql);
                """));

        var result = folder.Scan();

        Assert.Equal(["SQLI001 Mittel Repo.cs:3", "SQLI001 Mittel Repo.vb:3", "SQLI010 Mittel cursor.sql:5"],
            ScanFolder.Hits(result));
        Assert.All(result.Findings.Where(f => f.RuleId == "SQLI001"),
            f => Assert.Contains("`filter (Parameter einer privaten Methode)`", f.Reason));
        Assert.Contains("`@t (aus Cursor)`", result.Findings.Single(f => f.RuleId == "SQLI010").Reason);
    }

    /// <summary>
    /// An int? coalesced with a method result gives no C# finding. In T-SQL, QUOTENAME and CAST
    /// leave the EXEC at 3 only as Niedrig, with a reason saying it is built from constants,
    /// numbers or QUOTENAME.
    /// </summary>
    [Fact]
    public void SafeTypedValues_CountAsSafe()
    {
        using var folder = new ScanFolder(
            ("Repo.cs", """
                public class Repo
                {
                    public void Top(int? top)
                    {
                        var limit = top ?? DefaultTop();
                        new SqlCommand("SELECT TOP " + limit + " * FROM Users").ExecuteReader();
                    }
                }
                """),
            ("safe.sql", """
                DECLARE @id int = 5, @t sysname = N'Users', @sql nvarchar(max);
                SET @sql = N'SELECT * FROM ' + QUOTENAME(@t) + N' WHERE Id = ' + CAST(@id AS nvarchar(10));
                EXEC(@sql);
                """));

        var result = folder.Scan();

        Assert.Equal(["SQLI010 Niedrig safe.sql:3"], ScanFolder.Hits(result));
        Assert.Contains("Zusammengesetzt nur aus Konstanten, Zahlen oder QUOTENAME", result.Findings[0].Reason);
    }

    /// <summary>
    /// The builder's initial text and its Append chain reach CommandText at 8, and a fluent chain
    /// ending in ToString does the same at 9. log?.Append(name) conditionally targets another
    /// builder, and it must add no error entry.
    /// </summary>
    [Fact]
    public void StringBuilder_ChainIsRead_AndConditionalAppendsDoNotLoseTheFile()
    {
        using var folder = new ScanFolder(("Repo.cs", """
            public class Repo
            {
                public void Load(string name, string city, StringBuilder log, SqlCommand cmd)
                {
                    var sb = new StringBuilder("SELECT * FROM Users WHERE Name = '");
                    log?.Append(name);
                    sb.Append(name).Append("'");
                    cmd.CommandText = sb.ToString();
                    cmd.CommandText = new StringBuilder().Append("SELECT * FROM Users WHERE City = '").Append(city).Append("'").ToString();
                }
            }
            """));

        var result = folder.Scan();

        Assert.Empty(result.Errors);
        Assert.Equal(["SQLI001 Hoch Repo.cs:8", "SQLI001 Hoch Repo.cs:9"], ScanFolder.Hits(result));
    }

    /// <summary>
    /// A return inside a lambda belongs to the lambda, so both SortColumn variants return only
    /// "Name". The ORDER BY built from them gives no finding in C# or VB.
    /// </summary>
    [Fact]
    public void ReturnsInsideLambdas_DoNotMakeAMethodUnsafe()
    {
        using var folder = new ScanFolder(
            ("Sorted.cs", """
                public class Sorted
                {
                    private string SortColumn()
                    {
                        var names = list.Select(x => { return x; });
                        return "Name";
                    }
                    public void Load() => new SqlCommand("SELECT * FROM Users ORDER BY " + SortColumn()).ExecuteReader();
                }
                """),
            ("Sorted.vb", """
                Public Class VbSorted
                    Private Function VbSortColumn() As String
                        Dim names = list.Select(Function(v)
                                                    Return v
                                                End Function)
                        Return "Name"
                    End Function
                    Public Sub Load()
                        Dim cmd As New SqlCommand("SELECT * FROM Users ORDER BY " & VbSortColumn())
                    End Sub
                End Class
                """));

        Assert.Empty(folder.Scan().Findings);
    }

    [Fact]
    public void SqlCmdLines_KeepTheLineNumbersOfTheScript()
    {
        using var folder = new ScanFolder(("deploy.sql", """
            -- Bereitstellung

            :setvar Schema dbo

            :setvar Table Users
            DECLARE @sql nvarchar(max);
            DECLARE @t sysname;
            DECLARE c CURSOR FOR SELECT name FROM $(Schema).$(Table);
            FETCH NEXT FROM c INTO @t;
            SET @sql = 'DROP TABLE ' + @t;
            EXEC(@sql);
            """));

        var finding = Assert.Single(folder.Scan().Findings);

        Assert.Equal((11, "EXEC(@sql);"), (finding.Line, finding.Snippet));
    }

    [Fact]
    public void TwoUnreadableBatches_AreReportedWithTheirOwnLines()
    {
        using var folder = new ScanFolder(("two.sql", """
            SELECT 1
            GO
            DECLARE @sql nvarchar(max) = N'x';
            EXEC(@sql);
            SELECT FROM WHERE (((
            GO
            EXEC(@sql);
            SELECT FROM (((
            GO
            SELECT 2
            """));

        var result = folder.Scan();

        Assert.Equal(["SQLI010 Niedrig two.sql:4", "SQLI010 Niedrig two.sql:7"], ScanFolder.Hits(result));
        Assert.Collection(result.Errors,
            e => Assert.Contains("T-SQL in Zeile 3–6 nicht lesbar", e),
            e => Assert.Contains("T-SQL in Zeile 7–9 nicht lesbar", e));
    }

    /// <summary>
    /// Of the five files, two are marked ignore-file. The expected total is four with C# on and
    /// three with it off, so turning C# off drops A.cs. In both runs, FilesDone must hit each value
    /// from 1 to the total once, and every report carries that total.
    /// </summary>
    [Fact]
    public void Progress_EndsAtItsTotal_WithALanguageOffAndAFileSuppressed()
    {
        using var folder = new ScanFolder(
            ("A.cs", "public class A { }"), ("B.vb", "Public Class B\nEnd Class"),
            ("Skipped.vb", "' codescan:ignore-file\nPublic Class S\nEnd Class"),
            ("a.sql", "SELECT 1;"), ("skipped.sql", "-- codescan:ignore-file\nSELECT 1;"));

        foreach (var scanCSharp in new[] { true, false })
        {
            var reports = new System.Collections.Concurrent.ConcurrentQueue<ScanProgress>();
            Scanner.Scan(new ScanOptions { RootPath = folder.Root, ScanCSharp = scanCSharp }, new Recorder(reports.Enqueue));

            var total = scanCSharp ? 4 : 3;
            Assert.Equal(Enumerable.Range(1, total), reports.Select(r => r.FilesDone).Order());
            Assert.All(reports, r => Assert.Equal(total, r.FilesTotal));
        }
    }

    [Fact]
    public void DoubleStarSlash_AlsoMatchesNoFolder()
    {
        const string exec = "EXEC('SELECT * FROM T WHERE N = ''' + @n + '''')";
        using var folder = new ScanFolder(("Generated/a.sql", exec), ("sub/Generated/b.sql", exec), ("keep.sql", exec));

        var result = Scanner.Scan(new ScanOptions { RootPath = folder.Root, ExcludePatterns = ["**/Generated/*.sql"] });

        Assert.Equal(["SQLI010 Mittel keep.sql:1"], ScanFolder.Hits(result));
    }
}
