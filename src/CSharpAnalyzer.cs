/*
 * Finds the places in C# syntax trees where SQL text is executed (command constructors,
 * CommandText and adapter-command assignments, raw ORM, migration and Dapper calls, and known
 * wrapper methods) and works out what each executed text is built from. It then turns risky
 * results into findings with a rule, severity and reason. The analyzer holds shared name sets and
 * regexes plus a CSharpKnowledge object. ClassifyReturns and FindWrappers add to that knowledge,
 * and InvocationSink and the nested Classifier read it, so a wrapper or safe-returning method is
 * recognised by Analyze only once it is in the knowledge. For each sink, Analyze builds a
 * Classifier that follows the expression through parameters, locals, constants, fields,
 * StringBuilder appends and Select lambdas, bounded by MaxDepth and a self-reference guard.
 * Optionally, Analyze then scans the interpolations, concatenations and string.Format calls that
 * no sink visited.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Runtime.CompilerServices;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Sucht in C#-Quelltext die Stellen, an denen SQL-Text ausgeführt wird, und klassifiziert,
/// woraus dieser Text zusammengesetzt ist.
/// </summary>
internal sealed partial class CSharpAnalyzer
{
    /// <summary>
    /// Types whose construction with at least one argument makes that first argument a sink.
    /// FindSinks compares the rightmost identifier of the created type, so namespace-qualified
    /// creations match as well, and the comparison ignores case.
    /// </summary>
    internal static readonly HashSet<string> CommandTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SqlCommand", "SqlDataAdapter", "OleDbCommand", "OleDbDataAdapter", "OdbcCommand", "OdbcDataAdapter",
        "NpgsqlCommand", "NpgsqlDataAdapter", "SqliteCommand", "SQLiteCommand", "SQLiteDataAdapter",
        "MySqlCommand", "MySqlDataAdapter", "OracleCommand", "OracleDataAdapter", "SqlCeCommand",
        "FbCommand", "DB2Command"
    };

    /// <summary>
    /// Methods whose first argument is executed verbatim. ExecuteQuery and ExecuteCommand only
    /// count when they are called through a member access, and they produce strict sinks, which
    /// need SQL-looking text before they are reported.
    /// </summary>
    internal static readonly HashSet<string> RawMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "FromSqlRaw", "ExecuteSqlRaw", "ExecuteSqlRawAsync", "SqlQueryRaw", "ExecuteSqlCommand", "ExecuteSqlCommandAsync",
        "ExecuteStoreQuery", "ExecuteStoreCommand", "ExecuteQuery", "ExecuteCommand"
    };

    /// <summary>
    /// Verfahren, die einen FormattableString mit <c>{x}</c> parametrisieren. Ein interpolierter Text als Argument
    /// ist dort sicher, ein bereits fertiger Text nicht.
    /// </summary>
    internal static readonly HashSet<string> FormattableMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "FromSql", "SqlQuery", "ExecuteSql", "ExecuteSqlAsync", "Database.SqlQuery"
    };

    /// <summary>
    /// A call with one of these names never becomes a sink. An interpolated string passed to one of
    /// them counts as parameterized, so the unexecuted scan skips it as well.
    /// </summary>
    internal static readonly HashSet<string> AlwaysSafeMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "FromSqlInterpolated", "ExecuteSqlInterpolated", "ExecuteSqlInterpolatedAsync"
    };

    /// <summary>
    /// Dapper method names. DapperSink decides from the receiver text whether such a call is strict
    /// and whether it is marked Trusted.
    /// </summary>
    internal static readonly HashSet<string> DapperMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "Query", "QueryAsync", "QueryFirst", "QueryFirstAsync", "QueryFirstOrDefault", "QueryFirstOrDefaultAsync",
        "QuerySingle", "QuerySingleAsync", "QuerySingleOrDefault", "QuerySingleOrDefaultAsync", "QueryMultiple",
        "QueryMultipleAsync", "QueryUnbufferedAsync", "Execute", "ExecuteAsync", "ExecuteScalar", "ExecuteScalarAsync",
        "ExecuteReader", "ExecuteReaderAsync"
    };

    /// <summary>
    /// Type names compared case-sensitively. A value of one of these types is classified as Safe(),
    /// because it is rendered as a number, date, GUID, character or boolean. IsSafeType checks
    /// these after unwrapping collections and stripping "System.", and static calls or members on
    /// these receivers also yield Safe().
    /// </summary>
    internal static readonly HashSet<string> SafeTypeNames = new(StringComparer.Ordinal)
    {
        "int", "long", "short", "byte", "uint", "ulong", "ushort", "sbyte", "decimal", "double", "float", "bool",
        "Int16", "Int32", "Int64", "UInt16", "UInt32", "UInt64", "Byte", "SByte", "Decimal", "Double", "Single", "Boolean",
        "Guid", "DateTime", "DateTimeOffset", "DateOnly", "TimeOnly", "TimeSpan", "char", "Char"
    };

    /// <summary>
    /// String methods whose result keeps the classification of their receiver; for example,
    /// input.Trim() stays as risky as input. ToString with arguments on a non-risky receiver
    /// becomes Safe() instead.
    /// </summary>
    internal static readonly HashSet<string> PassThroughMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "Trim", "TrimStart", "TrimEnd", "ToUpper", "ToLower", "ToUpperInvariant", "ToLowerInvariant",
        "Substring", "PadLeft", "PadRight", "ToString", "Normalize", "Remove", "Insert"
    };

    /// <summary>
    /// Calls with these names yield Safe() whatever the receiver is, because the result is a
    /// number, boolean or GUID rather than text taken over from the receiver.
    /// </summary>
    internal static readonly HashSet<string> SafeValueMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "Parse", "TryParse", "ToInt16", "ToInt32", "ToInt64", "ToDecimal", "ToDouble", "ToSingle", "ToBoolean",
        "ToDateTime", "ToByte", "Count", "LongCount", "Sum", "GetHashCode", "NewGuid", "IndexOf", "CompareTo"
    };

    /// <summary>
    /// Applied to the Dapper receiver text, unanchored except for tx and cn. "_db" and "connection"
    /// match anywhere in the text, while "tx" matches only as the whole receiver.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex ConnectionLike = new(
        @"(?i)conn|connection|db|sql|transaction|^tx$|^cn$|session", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A whole-word match anywhere in the expression text, for example Request.Form["id"] or
    /// Session["x"], marks an element or member access as Origin.Parameter.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex UserInputText = new(
        @"\b(Request|QueryString|Form|Cookies|Session|ViewState|RouteData|Params)\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Name, der auf eine vollständige SQL-Anweisung hindeutet.</summary>
    internal static readonly System.Text.RegularExpressions.Regex StatementLikeName = new(
        @"(?i)(sql|query|statement|command)\w*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the start of the receiver or root identifier, so "_config.Table" and
    /// "AppSettings.X" match but "myConfig.Table" does not. A matching value is reported with
    /// Origin.Member, not as endpoint input.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex ConfigRoot = new(
        @"(?i)^(_?config|_?configuration|ConfigurationManager|_?settings|_?options|AppSettings|_?appSettings)\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// An invocation whose name contains any of these fragments, ignoring case (for example
    /// QuoteIdentifier or EscapeString), is classified as Origin.Escaped. Its arguments are not
    /// examined.
    /// </summary>
    internal static readonly System.Text.RegularExpressions.Regex EscapeMethod = new(
        @"(?i)quote|escape|bracket|sanitize|delimit|identifier|safe", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Classify returns a Member-origin unknown part beyond this depth instead of recursing
    /// further. Concatenation passes the same depth to both sides, so a long a + b + c + … chain
    /// does not use up the budget.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Shared with every Classifier through the Knowledge property. ClassifyReturns adds to its
    /// method sets, and the classifiers read constants, enums, fields and wrappers from it.
    /// </summary>
    private CSharpKnowledge _knowledge;

    public CSharpAnalyzer(CSharpKnowledge knowledge)
    {
        _knowledge = knowledge;
    }

    internal CSharpKnowledge Knowledge => _knowledge;

    /// <summary>Ergänzt das Wissen um Methoden, deren Rückgabewert eine sichere bzw. unsichere Zeichenkette ist.</summary>
    public void ClassifyReturns(CSharpFile file)
    {
        // Only method declarations are examined; local functions and lambdas returning strings are
        // not recorded.
        foreach (MethodDeclarationSyntax method in file.Tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>())
        {
            // TrimEnd('?') makes "string?" compare equal to "string".
            string returnType = method.ReturnType.ToString().TrimEnd('?');

            if (returnType is not ("string" or "String" or "System.String"))
            {
                continue;
            }

            List<ExpressionSyntax> returns;
            // For an expression-bodied method, the arrow expression is its only return value.
            ArrowExpressionClauseSyntax? body = method.ExpressionBody;

            if (body != null)
            {
                returns = [body.Expression];
            }

            else
            {
                // `return` statements inside nested lambdas or local functions also appear among
                // the descendants. The nearest method, local function or lambda above each one
                // keeps only those that belong to this method.
                returns = method.Body?.DescendantNodes().OfType<ReturnStatementSyntax>()
                    .Where(r => r.Ancestors().First(a => a is MethodDeclarationSyntax or LocalFunctionStatementSyntax
                        or AnonymousFunctionExpressionSyntax) == method)
                    .Select(r => r.Expression)
                    .OfType<ExpressionSyntax>()
                    .ToList() ?? [];
            }

            // A method with no return expression, for example one with no body or one that only
            // throws, is put in neither set.
            if (returns.Count == 0)
            {
                continue;
            }

            // A single risky return expression puts the method in UnsafeReturningMethods. Only the
            // simple identifier is recorded, without the declaring type or the parameter list.
            bool safe = returns.All(r =>
            {
                // The return expression serves as the classifier's origin, so local variables
                // resolve only from declarations and assignments before that return.
                SqlString result = new Classifier(this, r).Classify(r);
                return !result.IsRisky;
            });

            (safe ? _knowledge.SafeReturningMethods : _knowledge.UnsafeReturningMethods).Add(method.Identifier.Text);
        }
    }

    /// <summary>
    /// Methoden, die einen ihrer Zeichenketten-Parameter unverändert als SQL-Text ausführen. Ihre Aufrufe werden
    /// danach selbst als Ausführungsstellen behandelt.
    /// </summary>
    public List<SqlWrapper> FindWrappers(CSharpFile file)
    {
        // A wrapper is a named method or local function that executes one of its own string
        // parameters, taken as it arrives, at a trusted sink.
        List<SqlWrapper> wrappers = new();
        // Sinks from FormattableMethods and Dapper calls on non-connection receivers carry Trusted
        // = false and are not considered.
        foreach (Sink sink in FindSinks(file.Tree.GetRoot()).Where(s => s.Trusted))
        {
            // The nearest enclosing method-like node. Constructors and operators are found here
            // too, but the switch below gives them no name, so sinks inside them are skipped.
            SyntaxNode? method = sink.Node.Ancestors().FirstOrDefault(
                a => a is BaseMethodDeclarationSyntax or LocalFunctionStatementSyntax);
            var (name, parameters) = method switch
            {
                MethodDeclarationSyntax m => (m.Identifier.Text, m.ParameterList.Parameters),
                LocalFunctionStatementSyntax l => (l.Identifier.Text, l.ParameterList.Parameters),
                _ => (null, default)
            };
            if (name == null)
            {
                continue;
            }
            // Classified from the sink's own position, so a local parameter alias assigned earlier
            // in the method still traces back to the parameter.
            SqlString text = new Classifier(this, sink.SqlExpression).Classify(sink.SqlExpression);
            // Only a result that IsPurePassThrough reports as pure pass-through goes on. The
            // Single lookup below relies on such a result holding exactly one part with a
            // placeholder.
            if (!text.IsPurePassThrough)
            {
                continue;
            }
            DynPart origin = text.Parts.Single(p => p.HasPlaceholder);
            // The part must be a string-typed parameter referenced directly, not a member of one
            // such as dto.Sql.
            if (!origin.IsDirectParameter || origin.ParameterName == null || !origin.IsStringParameter)
            {
                continue;
            }
            // Parameter names within one list are unique, so at most one index matches.
            int index = -1;
            for (int i = 0; i < parameters.Count; i++)
            {
                if (parameters[i].Identifier.Text == origin.ParameterName)
                {
                    index = i;
                }
            }
            if (index < 0)
            {
                continue;
            }
            // Erweiterungsmethode: der this-Parameter zählt beim Aufruf nicht als Argument
            if (parameters[0].Modifiers.Any(SyntaxKind.ThisKeyword))
            {
                // For an extension method such as Run(this DbConnection c, string sql), the
                // receiver is not in the call's argument list, so sql's index goes from 1 to 0.
                index--;
            }
            // If the SQL parameter is the this-parameter itself, the index becomes -1; a call then
            // has no argument that could carry the text, and no wrapper is recorded.
            if (index < 0)
            {
                continue;
            }
            // Roslyn lines are zero-based. The +1 makes the location text match editor line
            // numbers.
            int line = sink.Node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            // The "path:line" location later appears in the sink note that InvocationSink writes
            // for calls to this wrapper.
            wrappers.Add(new SqlWrapper(name, index, origin.ParameterName, $"{file.RelativePath}:{line}"));
        }
        return wrappers;
    }

    /// <param name="includeUnexecuted">Neben den ausgeführten Anweisungen auch SQL-Text melden, der zusammengesetzt,
    /// aber hier nicht erkennbar ausgeführt wird.</param>
    public IEnumerable<Finding> Analyze(CSharpFile file, bool includeUnexecuted)
    {
        // covered collects every node that a sink classification touched, so the optional second
        // pass does not report the same text again.
        SyntaxNode root = file.Tree.GetRoot();
        HashSet<SyntaxNode> covered = new();
        List<Finding> findings = new();

        foreach (Sink sink in FindSinks(root))
        {
            // A new Classifier for each sink, because its position, scope and lambda bindings are
            // tied to the expression it starts from.
            Classifier classifier = new(this, sink.SqlExpression);
            SqlString sql = classifier.Classify(sink.SqlExpression);
            covered.UnionWith(classifier.Visited);

            // Results made only of constants and values classified as Safe() produce no finding.
            if (!sql.IsRisky)
            {
                continue;
            }

            // Die ganze Anweisung stammt aus der Eingabe eines Endpunkts
            if (sql.IsPurePassThrough && sql.Worst == Origin.Parameter && sink.Trusted && IsEntryPoint(sink.Node))
            {
                // Reached when the whole statement comes from one parameter of an HTTP endpoint at
                // a trusted sink. The first part with a placeholder is that parameter.
                DynPart origin = sql.Parts.First(p => p.HasPlaceholder);
                // A direct parameter must be string-typed. An indirect value must have a
                // statement-like name: "req.Query" or "model.SqlText" qualifies, "dto.Name" does
                // not and falls through to the ordinary finding.
                if (origin.IsDirectParameter ? origin.IsStringParameter : StatementLikeName.IsMatch(origin.Display))
                {
                    // The whole-statement finding takes the place of the general one for this
                    // sink.
                    findings.Add(CreateWholeStatementFinding(file, sink, origin));
                    continue;
                }
            }

            // LooksLikeSql judges the template, in which dynamic parts are placeholders and safe
            // values appear as "0".
            bool sqlLike = SqlTextAnalysis.LooksLikeSql(sql.Template.ToString());
            // Strict sinks (generic names such as Dapper's Query) need SQL-looking text.
            // Non-strict sinks only need some constant text. For example, cmd.CommandText =
            // userSql with no literal at all is not reported here.
            if (!(sink.Strict ? sqlLike : sql.HasConstantText))
            {
                continue;
            }

            // BuildFinding reads each part's Position (identifier, sort, quoted value), which this
            // call fills in from the template.
            sql.ResolvePositions();
            findings.Add(CreateFinding(file, sink.Node, sink.Name, sql, executed: true, note: sink.Note));
        }

        // Without includeUnexecuted, only texts that reach a recognised sink are reported.
        if (!includeUnexecuted)
        {
            return findings;
        }

        // Zusätzlich: SQL-Text, der zusammengesetzt, aber nie ausgeführt wird.
        foreach (SyntaxNode node in root.DescendantNodes())
        {
            // Candidates are interpolated strings, invocations and additions. Invocations are
            // narrowed further to string.Format and string.Concat below.
            if (!(node is InterpolatedStringExpressionSyntax || node is InvocationExpressionSyntax ||
                  (node is BinaryExpressionSyntax && node.IsKind(SyntaxKind.AddExpression))))
            {
                continue;
            }

            // Nodes already classified, whether as part of a sink or of an earlier candidate, are
            // skipped.
            if (covered.Contains(node))
            {
                continue;
            }

            // Nur das äußerste Stück einer Verkettung
            if (node is BinaryExpressionSyntax && node.Parent is BinaryExpressionSyntax parentBinary &&
                parentBinary.IsKind(SyntaxKind.AddExpression))
            {
                // In a + b + c, the inner a + b is the left child of the outer addition.
                // Classifying only the outer node covers all of it and avoids one finding per
                // level.
                continue;
            }

            // Other invocations are not text builders of their own, so only string.Format and
            // string.Concat qualify.
            if (node is InvocationExpressionSyntax inv && !IsStringFormat(inv))
            {
                continue;
            }

            // Text inside logging calls, assertions or exception constructors is a message.
            // Interpolations handed to parameterizing methods or bound to FormattableString are
            // parameterized.
            if (IsLoggingOrMessage(node) || IsParameterized(node))
            {
                continue;
            }

            Classifier c = new(this, node);
            // The cast cannot fail, because each candidate kind accepted above is an
            // ExpressionSyntax.
            SqlString sql = c.Classify((ExpressionSyntax)node);
            covered.UnionWith(c.Visited);

            // The stricter LooksLikeSql check applies here, because no sink confirms that the text
            // is SQL.
            if (!sql.IsRisky || !SqlTextAnalysis.LooksLikeSql(sql.Template.ToString(), strict: true))
            {
                continue;
            }

            sql.ResolvePositions();
            // executed: false selects DynamicSqlBuilt and the lower severity table in
            // BuildFinding. There is no sink name.
            findings.Add(CreateFinding(file, node, null, sql, executed: false, note: null));
        }

        return findings;
    }

    private static Finding CreateFinding(CSharpFile file, SyntaxNode node, string? sinkName, SqlString sql,
        bool executed, string? note)
    {
        // The nearest statement or member declaration marks where the suppression search starts,
        // so a marker above a multi-line statement applies to a sink on a later line.
        SyntaxNode statement = node.AncestorsAndSelf().FirstOrDefault(
            a => a is StatementSyntax or MemberDeclarationSyntax) ?? node;
        return BuildFinding(file.Path, file.RelativePath, file.Lines, node, statement, sinkName, sql, executed, note);
    }

    /// <summary>
    /// Fund aus einer Fundstelle und der sie umgebenden Anweisung.
    /// </summary>
    internal static Finding BuildFinding(string path, string relativePath, string[] lines, SyntaxNode node,
        SyntaxNode statement, string? sinkName, SqlString sql, bool executed, string? note)
    {
        // Only the risky parts count for rule, severity and description. Safe-typed and constant
        // pieces are left out.
        List<DynPart> parts = sql.RiskyParts.ToList();
        // Parts standing where a table, column or ORDER BY name goes. Any such part makes the rule
        // below DynamicIdentifier.
        List<DynPart> identifier = parts.Where(p => p.Position is PartPosition.Identifier or PartPosition.Sort).ToList();
        // Rule choice: an unexecuted text gets DynamicSqlBuilt. An executed one gets
        // DynamicIdentifier as soon as any risky part sits where a table, column or sort name
        // stands, and DynamicSqlExecuted otherwise.
        Rule rule = !executed ? Rules.DynamicSqlBuilt : identifier.Count > 0 ? Rules.DynamicIdentifier : Rules.DynamicSqlExecuted;

        // The worst origin is the greatest Origin value among the risky parts, and it alone
        // decides the severity.
        Origin worst = parts.Max(p => p.Origin);

        // For example, an executed sink with Origin.Parameter gives Hoch and an unexecuted one
        // gives Mittel. Member or Call gives Mittel or Niedrig, and any other origin, such as
        // Escaped, always gives Niedrig.
        Severity severity = worst switch
        {
            Origin.Member or Origin.Call => executed ? Severity.Mittel : Severity.Niedrig,
            Origin.Parameter => executed ? Severity.Hoch : Severity.Mittel,
            _ => Severity.Niedrig
        };

        // Nicht ausgeführt, aber ein Eingabewert steht in einem Werte-Literal des SQL-Texts
        if (!executed && worst == Origin.Parameter && parts.Any(p => p is { Position: PartPosition.QuotedValue }))
        {
            // Endpoint input inside a quoted value of unexecuted SQL is raised to Hoch, the same
            // as an executed parameter.
            severity = Severity.Hoch;
        }

        // Line and column come from the sink node itself, not from the surrounding statement.
        FileLinePositionSpan start = node.GetLocation().GetLineSpan();
        int line = start.StartLinePosition.Line + 1;

        // Dynamische Stellen in Reihenfolge des Auftretens, ohne Doppelte
        List<string> described = parts.GroupBy(p => (p.Display, p.Origin, p.Position)).Select(
            g => g.First().Describe() + " " + SqlTextAnalysis.DescribePosition(g.Key.Position)).Take(5).ToList();

        // For example: "`CommandText` führt SQL-Text aus, in den <part descriptions> wird." Up to
        // five descriptions are joined with "; ".
        string reason = (executed ? $"`{sinkName}` führt SQL-Text aus, in den " : "SQL-Text, in den ") +
                        string.Join("; ", described) + (executed ? " wird." : " wird; Ausführung hier nicht erkennbar.");
        // FirstLine is where the classifier first met constant or risky text. It is named only
        // when it is known (> 0) and differs from the sink's line, for example when the text was
        // built in a local several lines earlier.
        if (sql.FirstLine > 0 && sql.FirstLine != line)
        {
            reason += $" Text aufgebaut ab Zeile {sql.FirstLine}.";
        }
        // The sink's note, such as the raw-method hint or the wrapper location, is appended last.
        if (note != null)
        {
            reason += " " + note;
        }

        // Suppression.Find gets zero-based lines, from the start of the enclosing statement to the
        // last line of the node.
        FileLinePositionSpan stmt = statement.GetLocation().GetLineSpan();
        string? suppression = Suppression.Find(lines, stmt.StartLinePosition.Line, start.EndLinePosition.Line);

        // DynamicParts lists each display once. PartLines keeps only known lines (> 0), without
        // duplicates and in ascending order.
        return new Finding
        {
            RuleId = rule.Id,
            Severity = severity,
            FilePath = path,
            RelativePath = relativePath,
            Line = line,
            Column = start.StartLinePosition.Character + 1,
            Snippet = Snippet(lines, line),
            Title = rule.Title,
            Reason = reason,
            Recommendation = rule.Recommendation,
            Sink = sinkName,
            DynamicParts = parts.Select(p => p.Display).Distinct().ToList(),
            PartLines = parts.Select(p => p.Line).Where(l => l > 0).Distinct().Order().ToList(),
            Suppressed = suppression != null,
            SuppressionReason = suppression
        };
    }

    private static Finding CreateWholeStatementFinding(CSharpFile file, Sink sink, DynPart part)
    {
        // Unlike CreateFinding, only statements count here; a member declaration is not taken as
        // the suppression start.
        SyntaxNode statement = sink.Node.AncestorsAndSelf().FirstOrDefault(a => a is StatementSyntax) ?? sink.Node;
        return BuildWholeStatement(file.Path, file.RelativePath, file.Lines, sink.Node, statement, sink.Name, sink.Note, part);
    }

    /// <summary>
    /// Fund für eine SQL-Anweisung, die vollständig aus der Eingabe eines Endpunkts stammt.
    /// </summary>
    internal static Finding BuildWholeStatement(string path, string relativePath, string[] lines, SyntaxNode node,
        SyntaxNode statement, string? sinkName, string? sinkNote, DynPart part)
    {
        // A whole statement taken from endpoint input always gets this rule and Severity.Hoch,
        // whatever the sink kind.
        Rule rule = Rules.WholeStatementFromInput;
        FileLinePositionSpan loc = node.GetLocation().GetLineSpan();
        int line = loc.StartLinePosition.Line + 1;
        FileLinePositionSpan stmt = statement.GetLocation().GetLineSpan();
        // Same suppression range as BuildFinding: from the statement's first line to the node's
        // last line.
        string? suppression = Suppression.Find(lines, stmt.StartLinePosition.Line, loc.EndLinePosition.Line);

        return new Finding
        {
            RuleId = rule.Id,
            Severity = Severity.Hoch,
            FilePath = path,
            RelativePath = relativePath,
            Line = line,
            Column = loc.StartLinePosition.Character + 1,
            Snippet = Snippet(lines, line),
            Title = rule.Title,
            Reason = $"`{sinkName}` führt eine SQL-Anweisung aus, die vollständig aus der Eingabe `{part.Display}` eines Endpunkts stammt." +
                (sinkNote == null ? "" : " " + sinkNote),
            Recommendation = rule.Recommendation,
            Sink = sinkName,
            DynamicParts = [part.Display],
            PartLines = part.Line > 0 ? [part.Line] : Array.Empty<int>(),
            Suppressed = suppression != null,
            SuppressionReason = suppression
        };
    }

    /// <summary>Liegt der Knoten in einem HTTP-Endpunkt (Controller-Aktion, PageModel, Hub, WebMethod, Map…-Lambda)?</summary>
    private static bool IsEntryPoint(SyntaxNode node)
    {
        // Walks outward from the node. The first ancestor that decides (a Map… lambda, a method, a
        // local function or a type) gives the answer, and lambdas not passed to Map… are stepped
        // through.
        foreach (SyntaxNode ancestor in node.Ancestors())
        {
            // Lambda als Argument eines Map…-Aufrufs
            if (ancestor is LambdaExpressionSyntax lam &&
                lam.Parent is ArgumentSyntax arg &&
                arg.Parent?.Parent is InvocationExpressionSyntax invocation &&
                MethodName(invocation.Expression) is { } n && n.StartsWith("Map", StringComparison.Ordinal))
            {
                // For example, app.MapGet("/x", (string q) => …). The lambda's parent is an
                // argument, whose parent is the argument list, whose parent is the invocation
                // named Map….
                return true;
            }

            // The first enclosing method decides alone. A lambda inside a controller action
            // therefore counts through that action.
            if (ancestor is MethodDeclarationSyntax method)
            {
                // Only public methods can be endpoints here.
                if (!method.Modifiers.Any(SyntaxKind.PublicKeyword))
                {
                    return false;
                }
                // Attribute names are compared as written: HttpGet, HttpPost and the like by their
                // "Http" prefix, Route and WebMethod exactly.
                if (method.AttributeLists.SelectMany(l => l.Attributes).Any(
                        a => a.Name.ToString().StartsWith("Http", StringComparison.Ordinal) || a.Name.ToString() == "Route" || a.Name.ToString() == "WebMethod"))
                {
                    return true;
                }
                // Only the directly enclosing type declaration is checked.
                TypeDeclarationSyntax? owner = method.Parent as TypeDeclarationSyntax;
                // A class named like …Controller counts even without a listed base type.
                string typeName = owner?.Identifier.Text ?? "";
                // Base types are compared by their written text, so "Controller" matches but a
                // qualified or generic spelling does not.
                IEnumerable<string> bases = owner?.BaseList?.Types.Select(t => t.Type.ToString()) ?? [];
                // A name ending in Controller, PageModel or Hub counts as well as a listed base
                // type.
                return typeName.EndsWith("Controller", StringComparison.Ordinal)
                    || typeName.EndsWith("PageModel", StringComparison.Ordinal)
                    || typeName.EndsWith("Hub", StringComparison.Ordinal)
                    || bases.Any(b => b is "Controller" or "ControllerBase" or "PageModel" or "Page" or "Hub" or "WebService");
            }

            // A local function, or a type reached without passing a method, ends the search; code
            // in field initializers and local functions is not an entry point.
            if (ancestor is LocalFunctionStatementSyntax or BaseTypeDeclarationSyntax)
            {
                return false;
            }
        }
        return false;
    }

    internal static string Snippet(string[] lines, int line)
    {
        // line is 1-based. A line beyond the file yields an empty snippet.
        string text = line - 1 < lines.Length ? lines[line - 1].Trim() : "";
        // For example, a 300-character line becomes its first 240 characters followed by " …".
        return text.Length <= 240 ? text : text[..240] + " …";
    }

    private bool IsParameterized(SyntaxNode node)
    {
        // Only interpolated strings can be parameterized by the receiving method.
        if (node is not InterpolatedStringExpressionSyntax)
        {
            return false;
        }

        // Als Argument eines Verfahrens, das einen FormattableString parametrisiert
        if (node.Parent is ArgumentSyntax && node.Parent.Parent?.Parent is InvocationExpressionSyntax invocation)
        {
            // The interpolation's parent is the argument, then the argument list, then the
            // invocation whose name is read here.
            string? name = MethodName(invocation.Expression);
            // Besides the fixed lists, the knowledge may name further methods that take a
            // FormattableString.
            if (name != null && (AlwaysSafeMethods.Contains(name) || FormattableMethods.Contains(name) || _knowledge.FormattableStringMethods.Contains(name)))
            {
                return true;
            }
        }

        // Lokale Bindung als FormattableString
        if (node.Parent is EqualsValueClauseSyntax { Parent: VariableDeclaratorSyntax { Parent: VariableDeclarationSyntax declaration } })
        {
            // The declared type text decides: FormattableString q = $"…" is parameterized, while
            // var q = $"…" is not, because "var" does not end with FormattableString.
            return declaration.Type.ToString().EndsWith("FormattableString", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>Lokale Variable oder Parameter vom Typ FormattableString.</summary>
    private static bool IsFormattableLocal(ExpressionSyntax expression)
    {
        // Only a plain name like q can refer to a local or parameter; q.Inner and calls are
        // rejected.
        if (expression is not IdentifierNameSyntax identifier)
        {
            return false;
        }

        // The nearest method, local function or accessor is searched for the declaration.
        SyntaxNode? scope = expression.Ancestors().FirstOrDefault(
            a => a is BaseMethodDeclarationSyntax or LocalFunctionStatementSyntax or AccessorDeclarationSyntax);
        // Takes the first declarator with this name anywhere in that scope, regardless of nested
        // blocks or position.
        VariableDeclaratorSyntax? declarator = scope?.DescendantNodes().OfType<VariableDeclaratorSyntax>().FirstOrDefault(v => v.Identifier.Text == identifier.Identifier.Text);
        // A declared FormattableString type makes the argument count as parameterized, so
        // InvocationSink creates no sink.
        if (declarator?.Parent is VariableDeclarationSyntax { Type: var type } &&
            type.ToString().EndsWith("FormattableString", StringComparison.Ordinal))
        {
            return true;
        }

        // Parameter vom Typ FormattableString
        if (scope is BaseMethodDeclarationSyntax method &&
            method.ParameterList.Parameters.FirstOrDefault(p => p.Identifier.Text == identifier.Identifier.Text) is { Type: { } parameterType } &&
            parameterType.ToString().EndsWith("FormattableString", StringComparison.Ordinal))
        {
            // Parameters are checked only for method-like declarations, not for local functions or
            // accessors.
            return true;
        }

        return false;
    }

    private static bool IsStringFormat(InvocationExpressionSyntax inv)
    {
        // Matches string.Format and string.Concat written with string, String or System.String as
        // the receiver.
        return inv.Expression is MemberAccessExpressionSyntax { Name.Identifier.Text: "Format" or "Concat" } ma &&
               ma.Expression.ToString() is "string" or "String" or "System.String";
    }

    private static bool IsLoggingOrMessage(SyntaxNode node)
    {
        // Walks outward only within the current statement, so a logging call in an enclosing
        // statement (for example around a lambda body) does not count.
        foreach (SyntaxNode ancestor in node.Ancestors())
        {
            if (ancestor is InvocationExpressionSyntax invocation)
            {
                string? name = MethodName(invocation.Expression);
                // For example, _logger.LogInformation($"select …"), Console.WriteLine(…) or
                // Assert.Equal(…) make the text a message.
                if (name != null && (name.StartsWith("Log", StringComparison.Ordinal) ||
                                     name is "Write" or "Debug" or "Trace" or "Error" or "Fatal" or "Equal" or "WriteLine" or "Info" or "Warn" or "Fail" or "Information" or "Warning" or "Assert"))
                {
                    return true;
                }
            }

            // Text built for new InvalidOperationException($"…") or any type ending in Exception
            // counts as a message.
            if (ancestor is ObjectCreationExpressionSyntax creation && creation.Type.ToString().EndsWith("Exception", StringComparison.Ordinal))
            {
                return true;
            }

            if (ancestor is StatementSyntax or MemberDeclarationSyntax)
            {
                break;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the last identifier of the called expression. For conn.Query&lt;T&gt;(…), the member
    /// name is a GenericNameSyntax whose identifier is "Query". Any other callee shape gives null.
    /// </summary>
    internal static string? MethodName(ExpressionSyntax expression) => expression switch
    {
        MemberAccessExpressionSyntax ma => ma.Name.Identifier.Text,
        MemberBindingExpressionSyntax mb => mb.Name.Identifier.Text,
        IdentifierNameSyntax id => id.Identifier.Text,
        GenericNameSyntax g => g.Identifier.Text,
        _ => null
    };

    // ---------------------------------------------------------------------
    // Ausführungsstellen finden
    // ---------------------------------------------------------------------

    /// <summary>Eine Stelle, deren Ausdruck als SQL-Text ausgeführt wird.</summary>
    private sealed record Sink(SyntaxNode Node, string Name, ExpressionSyntax SqlExpression, bool Strict, string? Note, bool Trusted = true);

    /// <summary>
    /// Yields sinks lazily in document order. Each node can produce at most one sink, from an
    /// assignment, a constructor call or an invocation.
    /// </summary>
    private IEnumerable<Sink> FindSinks(SyntaxNode root)
    {
        foreach (SyntaxNode node in root.DescendantNodes())
        {
            // Assignments never fall through to the checks below; every assignment branch ends
            // with continue.
            if (node is AssignmentExpressionSyntax assignment)
            {
                // `CommandText += …` executes the appended text too, so it counts like the plain
                // assignment. Other compound assignments create no sink.
                if (!assignment.IsKind(SyntaxKind.SimpleAssignmentExpression) && !assignment.IsKind(SyntaxKind.AddAssignmentExpression))
                {
                    // Only = and += are checked; for example, ??= creates no sink.
                    continue;
                }

                // Only the final member name counts, whatever the receiver is, so any object's
                // CommandText matches.
                string? target = assignment.Left switch
                {
                    MemberAccessExpressionSyntax ma => ma.Name.Identifier.Text,
                    IdentifierNameSyntax id => id.Identifier.Text,
                    _ => null
                };

                // CommandText-Zuweisung
                if (target is "CommandText" or "SelectCommandText")
                {
                    // Non-strict and trusted: whatever is assigned to CommandText is SQL by
                    // definition.
                    yield return new Sink(assignment, "CommandText", assignment.Right, false, null, true);
                    continue;
                }

                // Befehl eines DataAdapters oder Filterausdruck
                if (target is "SelectCommand" or "InsertCommand" or "UpdateCommand" or "DeleteCommand" or "FilterExpression" &&
                    assignment.Right is not ObjectCreationExpressionSyntax)
                {
                    // Adapter commands and FilterExpression are strict. A new command object on
                    // the right is skipped, because its own construction is handled as a sink.
                    yield return new Sink(assignment, target, assignment.Right, true, null);
                }
                continue;
            }

            // Erzeugung eines Befehlsobjekts: SQL-Text im ersten Argument
            if (node is ObjectCreationExpressionSyntax creation)
            {
                // ?. with > 0 is false when there is no argument list, for example new SqlCommand
                // { … }.
                if (!(creation.ArgumentList?.Arguments.Count > 0))
                {
                    continue;
                }

                // For Npgsql.NpgsqlCommand the rightmost name is used. Generic names are
                // SimpleNameSyntax as well.
                string typeName = creation.Type switch
                {
                    QualifiedNameSyntax qualified => qualified.Right.Identifier.Text,
                    SimpleNameSyntax simple => simple.Identifier.Text,
                    _ => creation.Type.ToString()
                };
                if (CommandTypes.Contains(typeName))
                {
                    // The sink name, such as "new SqlCommand", is the text shown in the finding.
                    yield return new Sink(creation, "new " + typeName, creation.ArgumentList.Arguments[0].Expression, false, null);
                }
                continue;
            }

            // Every other node that is not an invocation is ignored.
            if (node is not InvocationExpressionSyntax invocation)
            {
                continue;
            }

            // InvocationSink returns null for calls that execute no SQL.
            Sink? sinkFromInvocation = InvocationSink(invocation);
            if (sinkFromInvocation != null)
            {
                yield return sinkFromInvocation;
            }
        }
    }

    private Sink? InvocationSink(InvocationExpressionSyntax invocation)
    {
        // Checks run in a fixed order and the first match wins: always-parameterized, raw,
        // FormattableString methods, migrations, Dapper, then known wrappers.
        string? name = MethodName(invocation.Expression);
        SeparatedSyntaxList<ArgumentSyntax> args = invocation.ArgumentList.Arguments;
        // Without arguments, no SQL text can be passed.
        if (name == null || args.Count == 0)
        {
            return null;
        }

        // These names always parameterize, so they end the check before the later lists are
        // reached.
        if (AlwaysSafeMethods.Contains(name))
        {
            return null;
        }

        if (RawMethods.Contains(name))
        {
            // Bare ExecuteQuery(…) or ExecuteCommand(…) without a receiver is not taken as a
            // database call.
            if (name is "ExecuteQuery" or "ExecuteCommand" && invocation.Expression is not MemberAccessExpressionSyntax)
            {
                return null;
            }
            // EF raw methods get a note about the interpolating alternatives. Other raw methods
            // get none.
            string? note = name.StartsWith("FromSqlRaw", StringComparison.Ordinal) || name.StartsWith("ExecuteSqlRaw", StringComparison.Ordinal) || name == "SqlQueryRaw"
                    ? name + " setzt den Text unverändert ein; FromSql/ExecuteSql/SqlQuery mit $\"…\" parametrisieren automatisch."
                    : null;
            // Only ExecuteQuery and ExecuteCommand are strict, because their names also occur
            // outside data access.
            return new Sink(invocation, name, args[0].Expression, name is "ExecuteQuery" or "ExecuteCommand", note);
        }

        if (FormattableMethods.Contains(name))
        {
            // For SqlQuery(typeof(Foo), text) or SqlQuery(elementType, text), the SQL is the
            // second argument. Otherwise it is the first.
            int sqlIndex = name == "SqlQuery" && args.Count >= 2 && (args[0].Expression is TypeOfExpressionSyntax ||
                           (args[0].Expression is IdentifierNameSyntax { Identifier.Text: var typeName } && typeName.EndsWith("Type", StringComparison.OrdinalIgnoreCase)))
                ? 1 : 0;
            ExpressionSyntax candidate = args[sqlIndex].Expression;
            // An inline $"…" or a FormattableString variable is parameterized by the library, so
            // no sink is created.
            if (candidate is InterpolatedStringExpressionSyntax || IsFormattableLocal(candidate))
            {
                return null; // parametrisiert
            }
            // A finished string passed here is executed as it stands. The sink is strict and
            // marked Trusted = false, so it is never used to discover wrappers or whole
            // statements.
            return new Sink(invocation, name, candidate, true, null, false);
        }

        // Matches both MigrationBuilder and migrationBuilder, because only "igrationBuilder" is
        // compared.
        if (name == "Sql" && invocation.Expression is MemberAccessExpressionSyntax memberAccess &&
            memberAccess.Expression.ToString().EndsWith("igrationBuilder", StringComparison.Ordinal))
        {
            return new Sink(invocation, "migrationBuilder.Sql", args[0].Expression, false, null);
        }

        // DapperSink can return null, for example when the first positional argument is missing.
        // The same name is then still checked against the known wrappers.
        if (DapperMethods.Contains(name))
        {
            Sink? dapperSink = DapperSink(invocation, name, args);
            if (dapperSink != null)
            {
                return dapperSink;
            }
        }

        // Hauseigene Methoden, die ihren Parameter als SQL-Text ausführen
        if (_knowledge.Wrappers.TryGetValue(name, out List<SqlWrapper>? wrappers))
        {
            // Several wrappers can share a name. The first one that finds its argument in this
            // call decides.
            foreach (SqlWrapper wrapper in wrappers)
            {
                // A named argument matching the wrapper's parameter name wins. Otherwise the
                // positional argument at ArgumentIndex is used, as long as it is not named. For
                // example, Run(conn, "select …") with ArgumentIndex 1 takes the second argument.
                ArgumentSyntax? argument = args.FirstOrDefault(a => a.NameColon?.Name.Identifier.Text == wrapper.ParameterName)
                    ?? (args.Count > wrapper.ArgumentIndex && args[wrapper.ArgumentIndex].NameColon == null ? args[wrapper.ArgumentIndex] : null);
                if (argument != null)
                {
                    // Wrapper sinks are strict, and the note points to the location where the
                    // wrapper executes its parameter.
                    return new Sink(invocation, name, argument.Expression, true, $"`{name}` führt den Text aus (siehe {wrapper.Location}).");
                }
            }
        }

        return null;
    }

    /// <summary>Dapper-Aufruf: SQL-Text im benannten Argument oder im ersten (bei SqlMapper statisch im zweiten) Argument.</summary>
    private static Sink? DapperSink(InvocationExpressionSyntax invocation, string name, SeparatedSyntaxList<ArgumentSyntax> args)
    {
        // A named argument sql: or commandText: overrides the position rules.
        ArgumentSyntax? parameterArgument = args.FirstOrDefault(argument =>
            argument.NameColon?.Name.Identifier.Text is "sql" or "commandText");
        if (parameterArgument == null)
        {
            // Static SqlMapper.Query(conn, sql) passes the connection first, so the SQL is at
            // index 1.
            bool isStaticCall = invocation.Expression is MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.Text: "SqlMapper" } };
            int start = isStaticCall ? 1 : 0;
            // A missing or named argument at the SQL position means no sink.
            if (args.Count <= start || args[start].NameColon != null)
            {
                return null;
            }
            // A bare Query(…) call without a receiver is not taken as Dapper.
            if (!isStaticCall && invocation.Expression is not MemberAccessExpressionSyntax)
            {
                return null;
            }
            parameterArgument = args[start];
        }

        // Receiver text such as "connection" or "_db" counts as a connection. For example,
        // _db.Query(sql) is non-strict and marked Trusted, while repo.Query(x) or cmd.Execute(x)
        // is strict and not Trusted.
        string receiver = (invocation.Expression as MemberAccessExpressionSyntax)?.Expression.ToString() ?? "";
        // "cmd" is rejected in any case, "Command" only with that exact casing, so a command
        // object is never taken as a connection even if it mentions db or sql.
        bool connectionTarget = ConnectionLike.IsMatch(receiver) && !receiver.Contains("cmd", StringComparison.OrdinalIgnoreCase) &&
                                !receiver.Contains("Command", StringComparison.Ordinal);
        return new Sink(invocation, name, parameterArgument.Expression, !connectionTarget, null, connectionTarget);
    }

    // ---------------------------------------------------------------------
    // Klassifizieren
    // ---------------------------------------------------------------------

    private bool IsSafeSql(ExpressionSyntax r)
    {
        // A fresh classification from r's own position. The result is true when no part is risky.
        SqlString s = new Classifier(this, r).Classify(r);
        return !s.IsRisky;
    }

    private sealed partial class Classifier
    {
        /// <summary>
        /// Gives access to the shared knowledge (constants, enums, fields, safe-returning methods).
        /// </summary>
        private CSharpAnalyzer _analyzer;
        /// <summary>
        /// Names of locals currently being resolved. ResolveLocal uses it to stop self-reference.
        /// </summary>
        private readonly HashSet<string> _resolving;
        /// <summary>
        /// Only declarations, assignments and appends that start before this position count toward
        /// a local's value.
        /// </summary>
        private readonly int _position;
        /// <summary>
        /// The outermost member around the origin. ResolveLocal and the StringBuilder lookups
        /// search only inside it.
        /// </summary>
        private readonly SyntaxNode? _scope;
        /// <summary>
        /// Bindings of Select lambda parameters, saved and restored around each lambda so that
        /// nested or reused names do not leak.
        /// </summary>
        private readonly Dictionary<string, SqlString> _lambdaValues;

        /// <summary>
        /// LINQ calls that keep, reorder or filter the same elements, so the result is classified
        /// like the receiver.
        /// </summary>
        private static readonly HashSet<string> LinqPassThrough = new(StringComparer.Ordinal)
        {
            "Where", "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending", "Distinct", "ToList", "ToArray",
            "AsEnumerable", "Take", "Skip", "DefaultIfEmpty", "Reverse", "ToHashSet", "Order"
        };

        /// <summary>
        /// Member names whose values are numbers or booleans. They yield Safe() regardless of the
        /// receiver, for example name.Length.
        /// </summary>
        private static readonly HashSet<string> SafeMemberNames = new(StringComparer.Ordinal)
        {
            "Length", "Count", "Year", "Month", "Day", "Hour", "Minute", "Second", "Millisecond", "Ticks",
            "DayOfYear", "Days", "Hours", "Minutes", "Seconds", "TotalDays", "TotalHours", "TotalMinutes", "TotalSeconds",
            "TotalMilliseconds", "HasValue", "Kind"
        };
        /// <summary>
        /// A cache shared by all classifiers, keyed by scope node. Being a ConditionalWeakTable, it
        /// drops an entry once its syntax node is no longer referenced.
        /// </summary>
        private static readonly ConditionalWeakTable<SyntaxNode, SyntaxNode[]> ScopeNodes = new();

        public Classifier(CSharpAnalyzer analyzer, SyntaxNode origin)
        {
            _analyzer = analyzer;
            _resolving = new HashSet<string>();
            // Using SpanStart means that an assignment inside the origin expression itself is not
            // counted as happening before it.
            _position = origin.SpanStart;
            // The scope is worked out once per classifier. Every local lookup reuses it.
            _scope = FindScope(origin);
            Visited = new HashSet<SyntaxNode>();
            // Lambda bindings compare names ordinally.
            _lambdaValues = new Dictionary<string, SqlString>(StringComparer.Ordinal);
        }

        /// <summary>Das äußerste Mitglied, das den Ausdruck enthält (ohne Typ- und Namespace-Deklarationen)</summary>
        private static SyntaxNode? FindScope(SyntaxNode node)
        {
            // LastOrDefault picks the outermost member that is not a type, namespace or delegate.
            // A local inside a lambda in a method therefore resolves within the whole method, and
            // a property accessor within its property.
            SyntaxNode? scope = node.AncestorsAndSelf()
                .LastOrDefault(a => a is MemberDeclarationSyntax m && m is not (BaseTypeDeclarationSyntax or BaseNamespaceDeclarationSyntax or DelegateDeclarationSyntax));
            // Top-level statements, or code outside any member, search the whole compilation unit.
            return scope == null || scope is GlobalStatementSyntax
                ? node.AncestorsAndSelf().OfType<CompilationUnitSyntax>().FirstOrDefault()
                : scope;
        }

        /// <summary>Knoten, die die Klassifizierung auf diesem Ausdruck berührt hat.</summary>
        public HashSet<SyntaxNode> Visited { get; }

        public SqlString Classify(ExpressionSyntax expression, int depth = 0)
        {
            // Every expression is recorded, including those beyond MaxDepth, so the unexecuted
            // scan skips them.
            Visited.Add(expression);
            int lineHere = expression.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            // Beyond MaxDepth, the value is unknown with Member origin rather than being traced.
            SqlString result = depth > MaxDepth
                ? Unknown(expression, Origin.Member)
                : ClassifyCore(expression, depth);
            // FirstLine is set from this expression only if a nested call has not already set it
            // and there is text or risk to report.
            if (result.FirstLine < 0 && (result.IsRisky || result.HasConstantText))
            {
                result.FirstLine = lineHere;
            }
            return result;
        }

        private SqlString ClassifyCore(ExpressionSyntax expression, int depth)
        {

            // One case per expression shape. Anything unmatched is a Call-origin unknown.
            switch (expression)
            {
                case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.StringLiteralExpression) || literal.IsKind(SyntaxKind.Utf8StringLiteralExpression):
                    // ValueText is the unescaped content, so a verbatim or escaped literal yields
                    // the characters that are actually executed.
                    return SqlString.Constant(literal.Token.ValueText);

                case LiteralExpressionSyntax literal:
                    // null adds no text. A numeric, boolean or char literal stands in the template
                    // as "0"; for example, "id = " + 5 gives "id = 0".
                    return SqlString.Constant(literal.IsKind(SyntaxKind.NullLiteralExpression) ? "" : "0");

                case InterpolatedStringExpressionSyntax interpolated:
                {
                    SqlString result = new();
                    foreach (InterpolatedStringContentSyntax content in interpolated.Contents)
                    {
                        switch (content)
                        {
                            case InterpolatedStringTextSyntax text:
                                // Literal segments are added with escapes already resolved.
                                result.AppendText(text.TextToken.ValueText);
                                break;

                            case InterpolationSyntax interpolation:
                                SqlString part = Classify(interpolation.Expression, depth + 1);
                                // A hole with no text and no risk, such as an int, becomes the
                                // literal "0". For example, $"… where id = {id}" with int id gives
                                // "… where id = 0".
                                if (part.IsRisky || part.HasConstantText)
                                {
                                    result.Append(part);
                                }
                                else
                                {
                                    result.AppendText("0");
                                }
                                break;
                        }
                    }
                    return result;
                }

                case BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.AddExpression):
                {
                    // The left result is extended in place by Append, and both sides keep the same
                    // depth, so long concatenations are not cut short.
                    var left = Classify(binary.Left, depth);
                    left.Append(Classify(binary.Right, depth));
                    return left;
                }

                case BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.CoalesceExpression):
                    // a ?? b is treated as alternatives. MergeTyped returns Safe() if either side
                    // is a safe-typed value.
                    return MergeTyped(binary, [Classify(binary.Left, depth + 1), Classify(binary.Right, depth + 1)]);

                case BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.AsExpression):
                    // x as string carries x's classification.
                    return Classify(binary.Left, depth + 1);

                case BinaryExpressionSyntax:
                    // Arithmetic, comparisons, logical operators and is-type checks produce
                    // numbers or booleans, never text.
                    return Safe();

                case ParenthesizedExpressionSyntax p:
                    return Classify(p.Expression, depth + 1);

                case ConditionalExpressionSyntax conditional:
                    // Both branches of c ? a : b are possible, so they are merged as alternatives.
                    return MergeTyped(conditional, [Classify(conditional.WhenTrue, depth + 1), Classify(conditional.WhenFalse, depth + 1)]);

                case SwitchExpressionSyntax switchExpression:
                    // Each switch arm is an alternative. Unlike ?? and ?:, no arm makes the whole
                    // result Safe().
                    return SqlString.Merge(Short(switchExpression), LineOf(switchExpression), switchExpression.Arms.Select(a => Classify(a.Expression, depth + 1)).ToList());

                case CastExpressionSyntax cast:
                    // (int)x is Safe(). (string)x carries x's classification.
                    return IsSafeType(cast.Type) ? Safe() : Classify(cast.Expression, depth + 1);

                case PostfixUnaryExpressionSyntax postfix when postfix.IsKind(SyntaxKind.SuppressNullableWarningExpression):
                    // x! is only a nullability annotation and changes no value.
                    return Classify(postfix.Operand, depth + 1);

                case PostfixUnaryExpressionSyntax or CheckedExpressionSyntax or PrefixUnaryExpressionSyntax:
                    // ++, --, !, unary minus and checked(…) give numeric or boolean values.
                    return Safe();

                case IdentifierNameSyntax identifier:
                    return ClassifyIdentifier(identifier, depth);

                case MemberAccessExpressionSyntax member:
                    return ClassifyMember(member, depth);

                case ConditionalAccessExpressionSyntax conditional:
                    // For a?.B, the leading identifier decides. A parameter gives an indirect
                    // parameter value, and anything else gives a Member unknown.
                    IdentifierNameSyntax? root = RootIdentifier(conditional.Expression);
                    if (root != null && ResolvesToParameter(root, out ParameterSyntax? qParam))
                    {
                        return ParameterValue(conditional, qParam!, root.Identifier.Text, direct: false);
                    }
                    return Unknown(conditional, Origin.Member);

                case ElementAccessExpressionSyntax element:
                    // Indexing into request data such as Request.QueryString["q"] is endpoint
                    // input.
                    if (UserInputText.IsMatch(element.ToString()))
                    {
                        return Unknown(element, Origin.Parameter);
                    }
                    IdentifierNameSyntax? elementRoot = RootIdentifier(element.Expression);
                    // Indexing into a parameter such as form["q"] counts as a parameter value,
                    // unless the parameter's name looks like configuration.
                    if (elementRoot != null && !ConfigRoot.IsMatch(elementRoot.Identifier.Text) && ResolvesToParameter(elementRoot, out ParameterSyntax? eParam))
                    {
                        return ParameterValue(element, eParam!, elementRoot.Identifier.Text, direct: false);
                    }
                    return Unknown(element, Origin.Member);

                case InvocationExpressionSyntax invocation:
                    return ClassifyInvocation(invocation, depth);

                // Object, array and collection creations are handed to ClassifyCollection, which
                // merges their elements.
                case ObjectCreationExpressionSyntax or ImplicitObjectCreationExpressionSyntax
                    or ArrayCreationExpressionSyntax or ImplicitArrayCreationExpressionSyntax
                    or CollectionExpressionSyntax or InitializerExpressionSyntax:
                    return ClassifyCollection(expression, depth);

                case DefaultExpressionSyntax or TypeOfExpressionSyntax or SizeOfExpressionSyntax or IsPatternExpressionSyntax:
                    // default, typeof, sizeof and is-patterns give types, sizes or booleans, never
                    // SQL text.
                    return Safe();

                case ThisExpressionSyntax or BaseExpressionSyntax:
                    // this or base used as a value is a member of the current object.
                    return Unknown(expression, Origin.Member);

                case LambdaExpressionSyntax:
                case AnonymousMethodExpressionSyntax:
                    // A lambda passed as a value contributes no text of its own. Select lambdas
                    // are handled separately.
                    return Safe();

                case AwaitExpressionSyntax awaited:
                    // await t is classified like t.
                    return Classify(awaited.Expression, depth + 1);

                default:
                    // Any other shape is an unknown call result.
                    return Unknown(expression, Origin.Call);
            }
        }

        private static SqlString MergeTyped(ExpressionSyntax node, List<SqlString> branches)
        {
            // If any branch is a safe-typed value, the whole expression is treated as that type.
            // For example, count ?? fallback with an int? count parameter yields Safe().
            return branches.Any(IsTypedSafe) ? Safe() : SqlString.Merge(Short(node), LineOf(node), branches);
        }

        /// <summary>
        /// Not risky, containing safe-type parts, and with a template that is exactly "0", which is
        /// how a single numeric-like value appears.
        /// </summary>
        private static bool IsTypedSafe(SqlString s) => !s.IsRisky && s.SafeParts > 0 && s.Template.ToString() == "0";

        /// <summary>
        /// Elemente von Arrays, Sammlungen und Initialisierern werden wie bei string.Join als Alternativen
        /// vereinigt; ein Objekt-Initialisierer oder eine Erzeugung ohne Elemente liefert keinen Text.
        /// </summary>
        private SqlString ClassifyCollection(ExpressionSyntax expression, int depth)
        {
            // Object and array creations contribute their initializer. A bare initializer is used
            // as it is.
            InitializerExpressionSyntax? initializer = expression switch
            {
                BaseObjectCreationExpressionSyntax creation => creation.Initializer,
                ArrayCreationExpressionSyntax array => array.Initializer,
                ImplicitArrayCreationExpressionSyntax array => array.Initializer,
                _ => expression as InitializerExpressionSyntax
            };
            // Collection expressions contribute their elements, including spreads. An object
            // initializer such as new X { A = y } has no elements.
            IEnumerable<ExpressionSyntax> elements = expression is CollectionExpressionSyntax collection
                ? collection.Elements.Select(e => e switch
                {
                    ExpressionElementSyntax element => element.Expression,
                    SpreadElementSyntax spread => spread.Expression,
                    _ => null
                }).OfType<ExpressionSyntax>()
                : initializer == null || initializer.IsKind(SyntaxKind.ObjectInitializerExpression) ? [] : initializer.Expressions;
            // For example, new[] { "id", col } yields the alternatives "id" and col, the way
            // string.Join sees its items.
            List<SqlString> branches = elements.Select(e => Classify(e, depth + 1)).ToList();
            // No elements yields Safe().
            return branches.Count == 0 ? Safe() : SqlString.Merge(Short(expression), LineOf(expression), branches);
        }

        private SqlString ClassifyInvocation(InvocationExpressionSyntax invocation, int depth)
        {
            // Method name, arguments and receiver are read once and shared by all the checks
            // below.
            string? name = MethodName(invocation.Expression);
            SeparatedSyntaxList<ArgumentSyntax> args = invocation.ArgumentList.Arguments;
            ExpressionSyntax? receiver = (invocation.Expression as MemberAccessExpressionSyntax)?.Expression;
            string? receiverText = receiver?.ToString();

            // nameof(…)
            if (name == "nameof")
            {
                // For nameof(User.Name), the last dotted segment "Name" is the constant text.
                return SqlString.Constant(args.Count > 0 ? args[0].Expression.ToString().Split('.').Last() : "");
            }

            // String-Verfahren
            if (receiverText is "string" or "String" or "System.String")
            {
                // Static string helpers, recognised only when the receiver is written as string,
                // String or System.String.
                switch (name)
                {
                    case "Format" when args.Count > 0:
                        return ClassifyFormat(args, depth);

                    // Every argument is appended in order, exactly as string.Concat joins them.
                    case "Concat":
                        SqlString concat = new();
                        foreach (ArgumentSyntax a in args)
                        {
                            concat.Append(Classify(a.Expression, depth + 1));
                        }
                        return concat;

                    // The separator (argument 0) is skipped. The remaining arguments are elements
                    // repeated in the output, so they are merged as alternatives; string.Join(",",
                    // columns) classifies like columns.
                    case "Join" when args.Count >= 2:
                        List<SqlString> branches = args.Skip(1).Select(a => Classify(a.Expression, depth + 1)).ToList();
                        return SqlString.Merge(Short(invocation), LineOf(invocation), branches);

                    // These return booleans or integers.
                    case "Equals" or "IsNullOrEmpty" or "IsNullOrWhiteSpace" or "Compare":
                        return Safe();
                }
            }

            // Verfahren mit sicherem Rückgabewert
            if (name != null && (SafeValueMethods.Contains(name) || _analyzer.Knowledge.ReturnsSafe(name)))
            {
                // Decided by name alone, for example int.Parse(x) or items.Count(), plus methods
                // that ClassifyReturns recorded as safe-returning.
                return Safe();
            }

            // Any call on Convert, Math or a type in SafeTypeNames, such as Guid.NewGuid() or
            // int.Parse, returns a value of that type.
            if (receiverText is "Convert" or "Math" || (receiverText != null && SafeTypeNames.Contains(receiverText)))
            {
                return Safe();
            }

            // Maskierung
            if (name != null && EscapeMethod.IsMatch(name))
            {
                // The escaped value is kept as an Origin.Escaped part. Its arguments are not
                // traced.
                return Unknown(invocation, Origin.Escaped);
            }

            // A Replace whose first argument contains a single quote, such as v.Replace("'",
            // "''"). A risky receiver becomes Escaped, otherwise the receiver's classification is
            // kept.
            if (name == "Replace" && receiver != null && args.Count >= 1 && args[0].Expression.ToString().Contains('\''))
            {
                SqlString inner = Classify(receiver, depth + 1);
                return inner.IsRisky ? Unknown(invocation, Origin.Escaped) : inner;
            }

            // LINQ-Verfahren, die die Elemente der Sammlung unverändert weitergeben
            if (receiver != null && name != null && LinqPassThrough.Contains(name))
            {
                // For example, names.Where(…).Distinct() carries the classification of names.
                return Classify(receiver, depth + 1);
            }

            // Select: Ergebnis des Lambdas über die Elemente der Quelle
            if (receiver != null && name == "Select" && args.Count == 1 && args[0].Expression is LambdaExpressionSyntax selectLambda)
            {
                // Select with a single lambda maps elements, so ClassifySelect binds the lambda
                // parameter to the source's value.
                return ClassifySelect(receiver, selectLambda, depth);
            }

            // Replace("]", "]]") — Maskierung von Bezeichnern
            if (name == "Replace" && receiver != null && args.Count >= 1 &&
                args[0].Expression.ToString() is "\"]\"" or "']'")
            {
                // Bracket doubling such as col.Replace("]", "]]"): a risky receiver becomes
                // Escaped, otherwise it passes through.
                SqlString inner = Classify(receiver, depth + 1);
                return inner.IsRisky ? Unknown(invocation, Origin.Escaped) : inner;
            }

            // StringBuilder-Kette; vor den durchreichenden Verfahren, da ToString auch dort steht
            if (name == "ToString" && receiver is InvocationExpressionSyntax chained &&
                MethodName(chained.Expression) is "Append" or "AppendLine" or "AppendFormat")
            {
                // Checked before the pass-through list, because ToString is also in that list and
                // would otherwise reduce sb.Append(a).Append(b).ToString() to sb alone.
                return ClassifyAppendChain(chained, depth);
            }

            // Zeichenketten-Verfahren, die den Inhalt des Empfängers weitergeben
            if (receiver != null && name != null && PassThroughMethods.Contains(name))
            {
                // StringBuilder.ToString()
                if (name == "ToString" && args.Count == 0 && receiver is IdentifierNameSyntax sbIdentifier &&
                    IsStringBuilder(sbIdentifier, out VariableDeclaratorSyntax? declaration))
                {
                    // sb.ToString() on a local StringBuilder is rebuilt from its constructor
                    // argument and its earlier appends.
                    return ClassifyStringBuilder(sbIdentifier.Identifier.Text, declaration!, depth);
                }

                SqlString inner = Classify(receiver, depth + 1);
                // For example, price.ToString("N2") on a non-risky receiver is formatted as a
                // number. input.ToUpper() keeps input's classification.
                return name == "ToString" && args.Count > 0 && !inner.IsRisky ? Safe() : inner;
            }

            // Any other method's result is unknown, with Call origin.
            return Unknown(invocation, Origin.Call);
        }

        private SqlString ClassifySelect(ExpressionSyntax source, LambdaExpressionSyntax lambda, int depth)
        {
            // Lambda parameter names: a single one, or the list of a parenthesized lambda.
            List<string> parameters = lambda switch
            {
                SimpleLambdaExpressionSyntax simple => [simple.Parameter.Identifier.Text],
                ParenthesizedLambdaExpressionSyntax paren => paren.ParameterList.Parameters.Select(x => x.Identifier.Text).ToList(),
                _ => []
            };
            if (parameters.Count == 0)
            {
                // A lambda without parameters cannot refer to the elements.
                return Unknown(lambda, Origin.Call);
            }

            SqlString sourceValue = Classify(source, depth + 1);
            // A risky source makes each element a part named after the lambda parameter, with the
            // source's worst origin. A purely constant source passes on its text, and anything
            // else yields Safe(). For example, cols.Select(c => "[" + c + "]") with a public
            // string parameter cols makes c an Origin.Parameter part.
            SqlString element = sourceValue.IsRisky
                ? SqlString.Single(new DynPart(parameters[0], sourceValue.Worst, LineOf(lambda),
                    sourceValue.Parts.FirstOrDefault()?.ParameterName))
                : sourceValue.HasConstantText && sourceValue.SafeParts == 0
                    ? sourceValue
                    : Safe();

            // Earlier bindings of the same names are saved, so nested Select calls or reused names
            // are restored afterwards.
            List<(string Name, SqlString? Previous)> previous = parameters.Select(p => (p, _lambdaValues.GetValueOrDefault(p))).ToList();
            _lambdaValues[parameters[0]] = element;
            if (parameters.Count > 1)
            {
                // In Select((x, i) => …) the second parameter is the int index.
                _lambdaValues[parameters[1]] = Safe();
            }

            try
            {
                // The expression body, or every return expression in a block body, counts as a
                // possible element result.
                List<ExpressionSyntax> bodies = lambda.ExpressionBody switch
                {
                    { } body => [body],
                    _ => lambda.Block?.DescendantNodes().OfType<ReturnStatementSyntax>().Select(r => r.Expression).OfType<ExpressionSyntax>().ToList() ?? new List<ExpressionSyntax>()
                };
                // The results are merged as alternatives, because each one can occur for some
                // element.
                return SqlString.Merge(Short(lambda), LineOf(lambda), bodies.Select(b => Classify(b, depth + 1)).ToList());
            }
            finally
            {
                // Runs even if classification throws. A name that had no binding before is removed
                // instead of being set to null.
                foreach ((string name, SqlString? value) in previous)
                {
                    if (value == null)
                    {
                        _lambdaValues.Remove(name);
                    }
                    else
                    {
                        _lambdaValues[name] = value;
                    }
                }
            }
        }

        private SqlString ClassifyFormat(SeparatedSyntaxList<ArgumentSyntax> args, int depth)
        {
            int index = 0;
            // For string.Format(CultureInfo.InvariantCulture, "… {0}", a), the provider comes
            // first, so the format is at index 1.
            if (args.Count > 1 && args[0].Expression is not LiteralExpressionSyntax && args[1].Expression is LiteralExpressionSyntax)
            {
                index = 1;
            }

            // Only the arguments after the format string are substituted.
            List<SqlString> arguments = args.Skip(index + 1).Select(a => Classify(a.Expression, depth + 1)).ToList();

            if (args[index].Expression is not LiteralExpressionSyntax formatLiteral)
            {
                // A format string that is not a literal cannot be parsed. Its classification is
                // taken, and all arguments are appended after it.
                SqlString dynamicFormat = Classify(args[index].Expression, depth + 1);
                foreach (SqlString a in arguments)
                {
                    dynamicFormat.Append(a);
                }
                return dynamicFormat;
            }

            string format = formatLiteral.Token.ValueText;

            SqlString result = new();
            // Matches escaped braces {{ and }}, and numbered holes with optional alignment and
            // format such as {0,5:N2}.
            System.Text.RegularExpressions.MatchCollection placeholders = System.Text.RegularExpressions.Regex.Matches(format, @"\{\{|\}\}|\{(\d+)[^}]*\}");
            int start = 0;
            foreach (System.Text.RegularExpressions.Match ph in placeholders)
            {
                // Copies the literal text between the previous match and this one.
                result.AppendText(format[start..ph.Index]);
                start = ph.Index + ph.Length;
                if (!ph.Groups[1].Success)
                {
                    // {{ or }} stands for a single brace in the output.
                    result.AppendText(ph.Value[..1]);
                    continue;
                }

                int argumentIndex = int.Parse(ph.Groups[1].Value);
                // A hole numbered beyond the argument count adds nothing. For "select {0} from
                // {1}" with a and b, the text is "select ", a, " from ", b.
                if (argumentIndex < arguments.Count)
                {
                    result.Append(arguments[argumentIndex]);
                }
            }
            // Appends the literal text after the last match.
            result.AppendText(format[start..]);

            return result;
        }

        private SqlString ClassifyIdentifier(IdentifierNameSyntax identifier, int depth)
        {
            string name = identifier.Identifier.Text;

            // Lambda-Parameter (Select)
            if (_lambdaValues.TryGetValue(name, out SqlString? lambdaValue))
            {
                // The stored binding is wrapped in a new SqlString, so Append calls on the
                // returned value change that new object and not the binding.
                SqlString result = new();
                result.Append(lambdaValue);
                return result;
            }

            // Parameter der umgebenden Methode
            if (ResolvesToParameter(identifier, out ParameterSyntax? parameter))
            {
                // A parameter such as int id or List<MyEnum> ids yields Safe().
                if (parameter!.Type != null && IsSafeType(parameter.Type))
                {
                    return Safe();
                }
                // direct: true marks the bare parameter. FindWrappers and whole-statement findings
                // depend on this flag.
                return ParameterValue(identifier, parameter, name, direct: true);
            }

            // Lokale Variable
            SqlString? local = ResolveLocal(name, depth);
            // null means the name is not a local in scope, so constants and fields are tried next.
            if (local != null)
            {
                return local;
            }

            // Bekannte Konstante
            if (_analyzer.Knowledge.Constants.TryGetValue(name, out string? constant))
            {
                // The constant's known text is used as it stands.
                return SqlString.Constant(constant);
            }

            // Bekanntes sicheres Feld
            if (_analyzer.Knowledge.SafeFields.Contains(name))
            {
                // Fields the knowledge lists as safe-typed.
                return Safe();
            }

            // A field with a string literal initializer that is never reassigned counts as that
            // literal.
            string? fixedField = FieldWithFixedValue(identifier, name);
            if (fixedField != null)
            {
                return SqlString.Constant(fixedField);
            }

            // Anything unresolved is a member of the surrounding object.
            return Unknown(identifier, Origin.Member);
        }

        /// <summary>Feld der umgebenden Klasse mit einem Zeichenketten-Literal als Initialwert, dem nirgends
        /// in der Klasse ein anderer Wert zugewiesen wird.</summary>
        private static string? FieldWithFixedValue(SyntaxNode node, string name)
        {
            // Only the innermost enclosing type declaration is searched, for both the field and
            // its assignments.
            TypeDeclarationSyntax? type = node.Ancestors().OfType<TypeDeclarationSyntax>().FirstOrDefault();
            VariableDeclaratorSyntax? field = type?.Members.OfType<FieldDeclarationSyntax>()
                .SelectMany(f => f.Declaration.Variables).FirstOrDefault(v => v.Identifier.Text == name);
            // The initializer must be a plain string literal. A constant expression or another
            // literal kind returns null.
            if (field?.Initializer?.Value is not LiteralExpressionSyntax { } literal ||
                !literal.IsKind(SyntaxKind.StringLiteralExpression))
            {
                return null;
            }
            // Any assignment in the type to the bare name or this.name disqualifies the field,
            // whether in a constructor or in any method.
            return type!.DescendantNodes().OfType<AssignmentExpressionSyntax>().Any(a =>
                (a.Left is IdentifierNameSyntax i && i.Identifier.Text == name) ||
                (a.Left is MemberAccessExpressionSyntax { Expression: ThisExpressionSyntax } m && m.Name.Identifier.Text == name))
                ? null
                : literal.Token.ValueText;
        }

        private SqlString ClassifyMember(MemberAccessExpressionSyntax member, int depth)
        {
            // The checks below run in order and the first match decides.
            string propertyName = member.Name.Identifier.Text;

            // Zahlenwertige Eigenschaften
            if (SafeMemberNames.Contains(propertyName))
            {
                // For example, name.Length or date.Year yields Safe() whatever the receiver is.
                return Safe();
            }

            // Statische Mitglieder sicherer Typen
            string receiverText = member.Expression.ToString();
            // "System.Int32.MaxValue" is reduced to receiver "Int32" before the type lookup.
            if (receiverText.StartsWith("System.", StringComparison.Ordinal))
            {
                receiverText = receiverText[7..];
            }
            // A static member of a type in SafeTypeNames, such as Guid.Empty or DateTime.Now.
            if (SafeTypeNames.Contains(receiverText))
            {
                return Safe();
            }

            // Konfigurationswerte
            if (ConfigRoot.IsMatch(receiverText))
            {
                // Configuration values such as _settings.TableName count as Member origin.
                return Unknown(member, Origin.Member);
            }

            // Bekannte Konstante
            string fullName = member.ToString();
            // Constants are looked up by their full written text. For this.X, the simple name is
            // tried as well.
            if (_analyzer.Knowledge.Constants.TryGetValue(fullName, out string? constant) ||
                (member.Expression is ThisExpressionSyntax && _analyzer.Knowledge.Constants.TryGetValue(propertyName, out constant)))
            {
                return SqlString.Constant(constant);
            }
            // For Ns.Status.Active, the last receiver segment "Status" is compared with the known
            // enums.
            if (_analyzer.Knowledge.Enums.Contains(member.Expression.ToString().Split('.').Last()))
            {
                // Enum-Wert
                return Safe();
            }

            // Feld der eigenen Klasse
            if (member.Expression is ThisExpressionSyntax)
            {
                // this.field yields Safe() only if the field is listed as safe-typed. Otherwise it
                // is a member.
                return _analyzer.Knowledge.SafeFields.Contains(propertyName) ? Safe() : Unknown(member, Origin.Member);
            }

            // Request data and UI control values (.Text, .SelectedValue, .SelectedText) count as
            // endpoint input.
            if (UserInputText.IsMatch(fullName) || propertyName is "Text" or "SelectedValue" or "SelectedText")
            {
                return Unknown(member, Origin.Parameter);
            }

            IdentifierNameSyntax? root = RootIdentifier(member.Expression);
            // A member of a Select lambda parameter, such as c.Name, takes the element's risk and
            // parameter name.
            if (root != null && _lambdaValues.TryGetValue(root.Identifier.Text, out SqlString? lambdaValue))
            {
                if (lambdaValue.IsRisky)
                {
                    return Unknown(member, lambdaValue.Worst, lambdaValue.Parts.FirstOrDefault()?.ParameterName);
                }
                // A member of a non-risky element is still unknown text, with Member origin.
                return Unknown(member, Origin.Member);
            }
            // Members of parameters: a safe-typed parameter yields Safe(), a configuration-like
            // name counts as member, and anything else is an indirect parameter value, such as
            // dto.Name in a public method.
            if (root != null && ResolvesToParameter(root, out ParameterSyntax? parameter))
            {
                if (parameter!.Type != null && IsSafeType(parameter.Type))
                {
                    return Safe();
                }

                if (ConfigRoot.IsMatch(root.Identifier.Text))
                {
                    return Unknown(member, Origin.Member);
                }

                return ParameterValue(member, parameter, root.Identifier.Text, direct: false);
            }

            // Mitglied einer lokalen Variable
            if (root != null && ResolveLocal(root.Identifier.Text, depth) is { } localText)
            {
                // A member of a local whose value is a single safe-typed value yields Safe().
                if (IsTypedSafe(localText))
                {
                    return Safe();
                }
                // A risky local keeps its worst origin. The result is raised to at least Member,
                // because a member of a local is never better known than the local.
                Origin origin = localText.IsRisky ? localText.Worst : Origin.Member;
                // The first parameter name found in the local's parts is kept, so the finding can
                // trace the member back to that parameter.
                return Unknown(member, origin >= Origin.Member ? origin : Origin.Member,
                    localText.Parts.FirstOrDefault(p => p.ParameterName != null)?.ParameterName);
            }

            // The member is unknown and reported with Member origin.
            return Unknown(member, Origin.Member);
        }

        /// <summary>
        /// Ermittelt den Wert einer lokalen Variable aus ihrer Deklaration und den Zuweisungen vor der
        /// untersuchten Stelle. <c>null</c>, wenn der Name keine lokale Variable ist.
        /// </summary>
        private SqlString? ResolveLocal(string name, int depth)
        {
            // Without a scope there is nothing to search, and the name is not treated as a local.
            if (_scope == null)
            {
                return null;
            }
            // If this name is already being resolved, the reference is to itself, for example sql
            // in sql = sql + x; it counts as empty so that it is not added twice.
            if (!_resolving.Add(name))
            {
                return SqlString.Constant(""); // Selbstbezug, z. B. `a = a + b`
            }
            try
            {
                // builder is the running value, replaced or extended by each earlier assignment in
                // document order.
                SqlString? builder = null;
                // Überschriebene unsichere Teile bleiben als Metadaten erhalten, ohne Platzhalter im Text
                var discarded = new List<DynPart>();
                // found tells a declared but unassigned local (empty text) apart from a name that
                // is not a local at all (null).
                bool found = false;
                // previousStatement is the node that last set the value. Overwrites uses it to
                // decide whether a new plain assignment replaces that value for sure.
                SyntaxNode? previousStatement = null;
                // The node list is collected once for each scope and reused by every lookup.
                foreach (SyntaxNode n in ScopeNodes.GetValue(_scope, CollectScopeNodes))
                {
                    // Nodes starting at or after the examined position have no effect. foreach
                    // statements are let through here and checked against the position in their
                    // own case.
                    if (n.SpanStart >= _position && n is not ForEachStatementSyntax)
                    {
                        continue;
                    }
                    switch (n)
                    {
                        // A declaration of this name starts a value. A later declaration of the
                        // same name in another block replaces it.
                        case VariableDeclaratorSyntax v when v.Identifier.Text == name:
                            found = true;
                            VariableDeclarationSyntax? declaredType = v.Parent as VariableDeclarationSyntax;
                            // A declared safe type, such as int n or List<int> ids, yields Safe()
                            // at once.
                            if (declaredType?.Type is { } tv && IsSafeType(tv))
                            {
                                return Safe();
                            }
                            previousStatement = v;
                            if (v.Initializer != null)
                            {
                                builder = Classify(v.Initializer.Value, depth + 1);
                            }
                            break;

                        // The foreach iteration variable takes the source's classification, in the
                        // same way as a Select lambda parameter.
                        case ForEachStatementSyntax f when f.Identifier.Text == name && f.SpanStart < _position:
                            found = true;
                            if (IsSafeType(f.Type))
                            {
                                return Safe();
                            }
                            SqlString source = Classify(f.Expression, depth + 1);
                            // A risky source gives a single part named after the variable. A
                            // constant source passes its text on, and anything else yields Safe().
                            builder = source.IsRisky
                                ? SqlString.Single(new DynPart(name, source.Worst, LineOf(f), source.Parts.FirstOrDefault()?.ParameterName))
                                : source.HasConstantText ? source : Safe();
                            break;

                        // Pattern and out variables such as out var x or is string s have a value
                        // set by the call or the pattern, so it is unknown with Call origin.
                        case SingleVariableDesignationSyntax design when design.Identifier.Text == name:
                            found = true;
                            builder = Unknown(name, Origin.Call);
                            break;

                        // Only assignments to the bare name count. Member assignments such as
                        // x.Prop = … are ignored.
                        case AssignmentExpressionSyntax a when a.Left is IdentifierNameSyntax i && i.Identifier.Text == name:
                            found = true;
                            SqlString assigned = Classify(a.Right, depth + 1);
                            // += extends the current value.
                            if (a.IsKind(SyntaxKind.AddAssignmentExpression))
                            {
                                builder = builder ?? new SqlString();
                                builder.Append(assigned);
                            }
                            else if (a.IsKind(SyntaxKind.SimpleAssignmentExpression) && StartsWithSelf(a.Right, name))
                            {
                                // `a = a + b`
                                builder = builder ?? new SqlString();
                                // In sql = sql + x, the self-reference guard makes the right
                                // side's own sql resolve to empty text, so appending only adds x.
                                builder.Append(assigned);
                            }
                            else if (a.IsKind(SyntaxKind.SimpleAssignmentExpression) || a.IsKind(SyntaxKind.CoalesceAssignmentExpression))
                            {
                                // A plain assignment that does not replace the value for sure, for
                                // example one inside an if block, keeps the old risky parts as
                                // metadata without placeholders, so the finding can still show
                                // them.
                                if (builder != null && !Overwrites(a, previousStatement))
                                {
                                    discarded.AddRange(builder.RiskyParts.Select(p => p with { HasPlaceholder = false }));
                                }
                                // The new value replaces the builder. Any old risky parts kept
                                // above do not appear in the template.
                                builder = assigned;
                            }
                            // The next plain assignment is checked against this one.
                            previousStatement = a;
                            break;
                    }
                }
                // The name was never declared or assigned before the position, so it is not a
                // local.
                if (!found)
                {
                    return null;
                }
                // Declared without an initializer and never assigned: empty text.
                builder ??= SqlString.Constant("");
                // Overwritten risky parts are added back as parts, without placeholders.
                builder.Parts.AddRange(discarded);
                return builder;
            }
            finally
            {
                // Removing the name allows it to be resolved again from another expression.
                _resolving.Remove(name);
            }
        }

        /// <summary>
        /// Beginnt der Ausdruck mit der Variable selbst (`name + …`)?
        /// </summary>
        private static bool StartsWithSelf(ExpressionSyntax expression, string name) => expression switch
        {
            IdentifierNameSyntax i => i.Identifier.Text == name,
            BinaryExpressionSyntax { } b when b.IsKind(SyntaxKind.AddExpression) => StartsWithSelf(b.Left, name),
            ParenthesizedExpressionSyntax { } p => StartsWithSelf(p.Expression, name),
            _ => false
        };

        /// <summary>
        /// Ersetzt die Zuweisung <paramref name="current"/> den vorherigen Wert (<paramref name="previous"/>) sicher —
        /// liegt die vorige Zuweisung oder die untersuchte Stelle im selben Block?
        /// </summary>
        private bool Overwrites(SyntaxNode current, SyntaxNode? previous)
        {
            // With no earlier value, an assignment always replaces it.
            if (previous == null)
            {
                return true;
            }
            // The assignment's own statement is found first; its parent, usually the block, is the
            // scope checked below.
            StatementSyntax? statement = current.Ancestors().OfType<StatementSyntax>().FirstOrDefault();
            SyntaxNode? scope = statement?.Parent;
            // Without an enclosing statement, replacement cannot be shown.
            if (scope == null)
            {
                return false;
            }
            // Replacement holds when the earlier value or the examined position lies in the same
            // block. In sql = a; sql = b; within one block it holds. In if (c) sql = b; the parent
            // is the if statement, which contains neither an earlier sql = a nor a later use, so
            // it does not hold.
            return scope.Span.Contains(previous.Span) || scope.Span.Contains(_position);
        }

        /// <summary>
        /// Only declarators, foreach statements, designations and assignments can set a local. The
        /// list is kept in document order.
        /// </summary>
        private static SyntaxNode[] CollectScopeNodes(SyntaxNode scope) => scope.DescendantNodes().Where(n =>
            n is VariableDeclaratorSyntax or ForEachStatementSyntax or SingleVariableDesignationSyntax or AssignmentExpressionSyntax).ToArray();

        /// <summary>Ist <paramref name="identifier"/> ein StringBuilder?</summary>
        private bool IsStringBuilder(IdentifierNameSyntax identifier, out VariableDeclaratorSyntax? declaration)
        {
            // Takes the first declarator with this name anywhere in the scope.
            declaration = _scope?.DescendantNodes().OfType<VariableDeclaratorSyntax>().FirstOrDefault(v => v.Identifier.Text == identifier.Identifier.Text);
            if (declaration == null)
            {
                return false;
            }
            string? type = (declaration.Parent as VariableDeclarationSyntax)?.Type.ToString();
            // The declared type is StringBuilder, or var sb = new StringBuilder(…) or new
            // System.Text.StringBuilder(…).
            return type is "StringBuilder" or "System.Text.StringBuilder" ||
                   (declaration.Initializer?.Value is ObjectCreationExpressionSyntax c && c.Type.ToString().EndsWith("StringBuilder", StringComparison.Ordinal));
        }

        /// <summary>
        /// Baut den Text eines StringBuilders aus seinem Anfangswert und den Append-Aufrufen vor der untersuchten Stelle auf.
        /// </summary>
        private SqlString ClassifyStringBuilder(string name, VariableDeclaratorSyntax declaration, int depth)
        {
            // Starts empty; a constructor argument may add initial text below.
            SqlString result = new();
            // new StringBuilder("select ") adds initial text. new StringBuilder(256) is a capacity
            // and adds none.
            if (declaration.Initializer?.Value is ObjectCreationExpressionSyntax {ArgumentList.Arguments: {Count: > 0} arguments} &&
                !arguments[0].Expression.IsKind(SyntaxKind.NumericLiteralExpression))
            {
                result.Append(Classify(arguments[0].Expression, depth + 1));
            }

            // Every Append-like call on this builder before the position, including calls in
            // chains rooted at the name. Sorting by the argument list's start keeps chained calls
            // in source order, because an outer call in a chain has the same SpanStart as the
            // inner one.
            foreach (InvocationExpressionSyntax append in _scope!.DescendantNodes().OfType<InvocationExpressionSyntax>()
                         .Where(i => i.SpanStart < _position &&
                                     MethodName(i.Expression) is "Append" or "AppendLine" or "AppendFormat" or "AppendJoin" or "Insert" &&
                                     i.Expression is MemberAccessExpressionSyntax member &&
                                     RootIdentifier(member.Expression)?.Identifier.Text == name)
                         .OrderBy(i => i.ArgumentList.SpanStart))
            {
                // Insert is added at the end regardless of its index argument.
                result.Append(ClassifyAppend(append, depth));
            }

            return result;
        }

        /// <summary>Verfolgt eine verkettete Append-Folge (sb.Append(...).Append(...))</summary>
        private SqlString ClassifyAppendChain(InvocationExpressionSyntax last, int depth)
        {
            // Walks from the last call back toward the receiver. For sb.Append("a").Append(x),
            // this first collects Append(x) and then Append("a").
            List<InvocationExpressionSyntax> chain = new();
            ExpressionSyntax? current = last;
            while (current is InvocationExpressionSyntax invocation &&
                   invocation.Expression is MemberAccessExpressionSyntax ma)
            {
                chain.Add(invocation);
                current = ma.Expression;
            }
            // Reversing restores source order.
            chain.Reverse();

            SqlString result = new();
            // If the chain starts at a local StringBuilder, its earlier content comes first.
            if (current is IdentifierNameSyntax id && IsStringBuilder(id, out VariableDeclaratorSyntax? declaration))
            {
                result.Append(ClassifyStringBuilder(id.Identifier.Text, declaration!, depth));
            }

            // The chain's own appends follow in source order.
            foreach (InvocationExpressionSyntax append in chain)
            {
                result.Append(ClassifyAppend(append, depth));
            }
            return result;
        }

        private SqlString ClassifyAppend(InvocationExpressionSyntax append, int depth)
        {
            // Recorded so that the unexecuted scan does not report this append call again.
            Visited.Add(append);
            SeparatedSyntaxList<ArgumentSyntax> args = append.ArgumentList.Arguments;
            switch (MethodName(append.Expression))
            {
                case "AppendFormat" when args.Count > 0:
                    // AppendFormat is handled like string.Format, including a leading format
                    // provider.
                    return ClassifyFormat(args, depth);

                case "Insert" when args.Count > 1:
                    // Insert(index, value) contributes its value argument.
                    return Classify(args[1].Expression, depth + 1);

                case "AppendJoin" when args.Count > 1:
                    // AppendJoin(separator, items…) merges the items as alternatives, like
                    // string.Join.
                    return SqlString.Merge(Short(append), LineOf(append), args.Skip(1).Select(a => Classify(a.Expression, depth + 1)).ToList());
            }

            // Append and AppendLine use their first argument. AppendLine() with no argument adds
            // only the line break.
            SqlString text = args.Count > 0 ? Classify(args[0].Expression, depth + 1) : new SqlString();
            if (MethodName(append.Expression) == "AppendLine")
            {
                text.AppendText("\n");
            }
            return text;
        }

        /// <summary>Ist der Bezeichner ein Parameter der umgebenden Methode, lokalen Funktion, Lambda oder des primären Konstruktors?</summary>
        private bool ResolvesToParameter(IdentifierNameSyntax identifier, out ParameterSyntax? parameter)
        {
            // Walks outward through lambdas, local functions, methods, indexers and
            // primary-constructor types. The first parameter list that contains the name wins.
            string name = identifier.Identifier.Text;
            parameter = null;
            foreach (SyntaxNode ancestor in identifier.Ancestors())
            {
                SeparatedSyntaxList<ParameterSyntax> parameters = ancestor switch
                {
                    BaseMethodDeclarationSyntax method => method.ParameterList.Parameters,
                    LocalFunctionStatementSyntax local => local.ParameterList.Parameters,
                    ParenthesizedLambdaExpressionSyntax p => p.ParameterList.Parameters,
                    SimpleLambdaExpressionSyntax s => SyntaxFactory.SeparatedList(new[] { s.Parameter }),
                    TypeDeclarationSyntax t when t.ParameterList != null => t.ParameterList.Parameters,
                    IndexerDeclarationSyntax i => i.ParameterList.Parameters,
                    _ => default
                };
                // Parameter names are compared exactly.
                foreach (ParameterSyntax p in parameters)
                {
                    if (p.Identifier.Text == name)
                    {
                        parameter = p;
                        return true;
                    }
                }

                // The search stops after the first method or local function, so a name inside a
                // local function does not resolve to a parameter of the outer method. Lambdas do
                // not stop it.
                if (ancestor is BaseMethodDeclarationSyntax or LocalFunctionStatementSyntax)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>Der ganz vorn liegende Bezeichner des Ausdrucks (request in request.Form[...])</summary>
        private static IdentifierNameSyntax? RootIdentifier(ExpressionSyntax expression)
        {
            // For request.Form["x"].ToString(), the leading request is returned. For this.x or a
            // literal receiver, there is no leading name and the result is null.
            return expression switch
            {
                IdentifierNameSyntax id => id,
                MemberAccessExpressionSyntax ma => RootIdentifier(ma.Expression),
                ElementAccessExpressionSyntax e => RootIdentifier(e.Expression),
                InvocationExpressionSyntax i => RootIdentifier(i.Expression),
                ConditionalAccessExpressionSyntax c => RootIdentifier(c.Expression),
                ParenthesizedExpressionSyntax p => RootIdentifier(p.Expression),
                PostfixUnaryExpressionSyntax postfix => RootIdentifier(postfix.Operand),
                _ => null
            };
        }

        private bool IsSafeType(TypeSyntax type)
        {
            // For example, "List<int>" becomes "int", "int?[]" becomes "int?" and then "int", and
            // "System.Guid" becomes "Guid". "List<string>" and "Dictionary<…>" are not matched.
            string typeText = type.ToString().TrimEnd('?');

            // List<enum>, int[]
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                typeText, @"^(?:(?:I?List|IEnumerable|I?Collection|IReadOnlyList|IReadOnlyCollection|I?Set|HashSet)<(.+)>|(.+)\[\])$");
            if (match.Success)
            {
                // Only one level is unwrapped. Group 1 holds the generic argument, group 2 the
                // array element type.
                typeText = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).TrimEnd('?');
            }

            if (typeText.StartsWith("System.", StringComparison.Ordinal))
            {
                typeText = typeText[7..];
            }

            // Known enum types count like built-in value types.
            return SafeTypeNames.Contains(typeText) || _analyzer.Knowledge.Enums.Contains(typeText);
        }

        private static SqlString ParameterValue(SyntaxNode node, ParameterSyntax parameter, string name, bool direct)
        {
            // Parameter privater Methoden und lokaler Funktionen stammen nicht direkt von außen
            SyntaxNode? owner = parameter.Parent?.Parent;
            // A parameter list's parent is its declaring method or local function. The method
            // counts as private when it is not an interface member, has no public, protected or
            // internal modifier and is not an override. A local function always counts as private,
            // while lambdas, indexers and primary constructors never do.
            bool privateMethod = owner switch
            {
                BaseMethodDeclarationSyntax m => m.Parent is not InterfaceDeclarationSyntax &&
                    !m.Modifiers.Any(x => x.IsKind(SyntaxKind.PublicKeyword) || x.IsKind(SyntaxKind.ProtectedKeyword) || x.IsKind(SyntaxKind.InternalKeyword)) &&
                    !m.Modifiers.Any(SyntaxKind.OverrideKeyword),
                LocalFunctionStatementSyntax => true,
                _ => false
            };

            // Parameters of private methods get Member origin. Anything else counts as
            // endpoint-facing Parameter origin.
            Origin origin = privateMethod ? Origin.Member : Origin.Parameter;

            // The display gets a private-method note only for the bare parameter. TypeName, which
            // FindWrappers and Analyze check through IsStringParameter, is set only for direct
            // parameters.
            return SqlString.Single(new DynPart(privateMethod && direct ? Short(node) + " (Parameter einer privaten Methode)" : Short(node), origin, LineOf(node), name)
            {
                IsDirectParameter = direct,
                TypeName = direct ? parameter.Type?.ToString() : null
            });
        }

        /// <summary>
        /// A part with an empty display, no line and Origin.SafeType.
        /// </summary>
        private static SqlString Safe() => SqlString.Single(new DynPart("", Origin.SafeType, 0, null));

        /// <summary>
        /// The display is the shortened node text and the line is the node's own.
        /// </summary>
        private static SqlString Unknown(SyntaxNode node, Origin origin, string? parameterName = null) =>
            SqlString.Single(new DynPart(Short(node), origin, LineOf(node), parameterName));

        /// <summary>
        /// For parts without a node, such as a pattern variable known only by name, no line is
        /// recorded.
        /// </summary>
        private static SqlString Unknown(string display, Origin origin) => SqlString.Single(new DynPart(display, origin, 0, null));

        /// <summary>
        /// One-based line of the node's start.
        /// </summary>
        private static int LineOf(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        private static string Short(SyntaxNode node)
        {
            // Line breaks and runs of whitespace collapse to single spaces.
            string text = System.Text.RegularExpressions.Regex.Replace(node.ToString(), @"\s+", " ");
            // Text over 60 characters is cut to 57 plus "…", for example a 100-character
            // expression becomes 58 characters.
            return text.Length <= 60 ? text : text[..57] + "…";
        }
    }
}
