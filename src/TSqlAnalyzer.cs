/*
 * Scans T-SQL script text for dynamic SQL run through EXEC(…) or sp_executesql and returns
 * findings. SQLCMD constructs are blanked in a copy of the text without changing line or column
 * positions. The copy is parsed with ScriptDom, and after each parse error the whole batch around
 * the first error is emptied before retrying. The Visitor walks a successfully parsed tree, tracks
 * per batch how each variable's value was assembled as a SqlString of parts with an Origin, and
 * reports an executed string that holds risky parts. Emptied batches, or the whole file if parsing
 * never succeeds, are checked line by line with a regex over the original lines.
 */
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// T-SQL analysis on the parse tree (Microsoft.SqlServer.TransactSql.ScriptDom): an EXEC(@sql)
/// is judged by how @sql was assembled (constants, QUOTENAME/CAST of safe types, variables, parameters).
/// If a fragment cannot be read, that batch (up to GO) gets a simple fallback check for EXEC(...).
/// </summary>
internal static class TSqlAnalyzer
{
    // SQLCMD variables ($(Name)) are only text substitution, :setvar/:r are SQLCMD commands -
    // both are not valid T-SQL, so they are blanked with placeholders of the same length before parsing.
    private static readonly Regex SqlCmdVariable = new Regex(@"\$\((\w+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Whole-line match with Multiline; the dot also takes a trailing '\r', so the replacement with
    /// spaces of equal length keeps both line count and columns intact.
    /// </summary>
    private static readonly Regex SqlCmdCommand = new Regex(
        @"^[ \t]*:(setvar|r|on|connect|out|error)\b.*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private static readonly Regex ExecFallback = new Regex(
        @"\bEXEC(UTE)?\s*\(\s*(@\w+|N?'[^']*'\s*\+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// A line holding only GO, optionally with a repeat count and a trailing -- comment; callers
    /// strip '\r' first because '$' would not match before it.
    /// </summary>
    private static readonly Regex GoLine = new Regex(
        @"^\s*GO\s*(\d+\s*)?(--.*)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IEnumerable<Finding> Analyze(string path, string relativePath, string text, string[] lines, List<string> errors)
    {
        // Parse preprocessed text (SQLCMD variables $(Name) and :setvar/:r/:on commands are
        // only text substitution and not valid T-SQL - blank them out for parsing). Findings
        // remain in the original file with their correct line numbers.
        string preprocessed = SqlCmdVariable.Replace(text, m => "X" + new string('_', m.Length - 1));
        preprocessed = SqlCmdCommand.Replace(preprocessed, m => new string(' ', m.Length));
        // Split on '\n' only, so each element may still end in '\r'; that is why every GO check
        // trims it.
        string[] preprocessedLines = preprocessed.Split('\n');

        var unparsedBatches = new List<(int From, int To)>();
        // initialQuotedIdentifiers: true makes the parser read double-quoted text as identifiers
        // rather than strings.
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        TSqlFragment? script = null;
        // At most 20 parses; each failed attempt empties one batch, so a file with many broken
        // batches ends with script still null.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            IList<ParseError> parseErrors;
            // The text is rebuilt from the array on each attempt, so batches emptied in earlier
            // attempts are already gone.
            script = parser.Parse(new StringReader(string.Join('\n', preprocessedLines)), out parseErrors);
            if (parseErrors.Count == 0) break;

            // Blank the broken batch (up to the next GO) and try again - one broken spot
            // must not tear down the rest of the file.
            ParseError firstError = parseErrors[0];
            (int from, int to) = BatchAround(preprocessedLines, firstError.Line - 1);
            errors.Add($"{relativePath}: T-SQL in Zeile {from + 1}–{to + 1} nicht lesbar (Zeile {firstError.Line}: {firstError.Message}); dort nur einfache Suche nach EXEC(…).");
            unparsedBatches.Add((from, to));
            // The lines are emptied but kept in the array, so later lines keep their numbers and
            // parse positions still match the original file. The closing GO stays, so the next
            // broken batch does not reach back over this one.
            for (int i = from; i <= to; i++) if (!GoLine.IsMatch(preprocessedLines[i].TrimEnd('\r'))) preprocessedLines[i] = "";
            // Reset so a loop that ends on the 20th failure leaves no partial tree; on a clean
            // parse the break keeps the parsed script.
            script = null;
        }

        var findings = new List<Finding>();
        // Findings come from the tree only when some attempt parsed without error; the batches
        // emptied before that still get the fallback below.
        if (script is not null)
        {
            var visitor = new Visitor(path, relativePath, lines);
            script.Accept(visitor);
            findings.AddRange(visitor.Findings);
        }
        else if (unparsedBatches.Count == 0 || unparsedBatches.Count >= 20)
        {
            // When no attempt parsed cleanly, the per-batch ranges are replaced by the whole file,
            // so every line gets the fallback scan instead.
            unparsedBatches = [(0, lines.Length - 1)];
        }

        // The fallback reads the original lines, not the preprocessed ones, so reported snippets
        // show the real text.
        foreach (var (from, to) in unparsedBatches)
            findings.AddRange(Fallback(path, relativePath, lines, from, to));

        return findings;
    }

    private static (int From, int To) BatchAround(string[] lines, int index)
    {
        // Guards against parser line numbers beyond the array or an index of -1.
        index = Math.Clamp(index, 0, lines.Length - 1);
        int start = index;
        while (start > 0 && !GoLine.IsMatch(lines[start - 1].TrimEnd('\r'))) start--;
        int end = index;
        while (end < lines.Length - 1 && !GoLine.IsMatch(lines[end].TrimEnd('\r'))) end++;
        return (start, end);
    }

    private static IEnumerable<Finding> Fallback(string path, string relativePath, string[] lines, int from, int to)
    {
        // The upper bound is clamped because the whole-file range or a clamped batch may reach the
        // array end.
        for (int i = from; i <= Math.Min(to, lines.Length - 1); i++)
        {
            // Lines whose first non-blank text is "--" are skipped; any other line matching the
            // pattern yields exactly one finding.
            if (!ExecFallback.IsMatch(lines[i]) || lines[i].TrimStart().StartsWith("--", StringComparison.Ordinal)) continue;
            // The suppression range is the single matching line.
            string? ignoreReason = Suppression.Find(lines, i, i);
            // Fallback findings are always Niedrig with column 1, because the origin of the values
            // could not be determined.
            yield return new Finding
            {
                RuleId = Rules.TSqlExecString.Id,
                Severity = Severity.Niedrig,
                FilePath = path,
                RelativePath = relativePath,
                Line = i + 1,
                Column = 1,
                Snippet = CSharpAnalyzer.Snippet(lines, i + 1),
                Title = Rules.TSqlExecString.Title,
                Reason = "EXEC(…) mit dynamischem SQL; das Skript ließ sich nicht vollständig lesen, Herkunft der Werte bitte von Hand prüfen.",
                Recommendation = Rules.TSqlExecString.Recommendation,
                Sink = "EXEC",
                Suppressed = ignoreReason is not null,
                SuppressionReason = ignoreReason
            };
        }
    }

    /// <summary>
    /// Walks one parsed script; ExecuteStatement nodes are judged against the per-batch state held
    /// in the three dictionaries.
    /// </summary>
    private sealed class Visitor : TSqlFragmentVisitor
    {
        /// <summary>
        /// Collected reports, read by Analyze after Accept returns.
        /// </summary>
        public List<Finding> Findings { get; } = new();
        private readonly string _path;
        private readonly string _relativePath;
        private readonly string[] _lines;
        /// <summary>
        /// Variable name to the SqlString describing how its current value was built.
        /// </summary>
        private readonly Dictionary<string, SqlString> _values;
        private readonly Dictionary<string, bool> _declared;      // declared in the file: true if the type is safe
        private readonly Dictionary<string, bool> _parameters;    // procedure parameters: value from caller (outside the visible scope)

        public Visitor(string path, string relativePath, string[] lines)
        {
            _path = path;
            _relativePath = relativePath;
            _lines = lines;
            // Case-insensitive, matching how T-SQL treats variable names.
            _values = new Dictionary<string, SqlString>(StringComparer.OrdinalIgnoreCase);
            _declared = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _parameters = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        public override void ExplicitVisit(TSqlBatch node)
        {
            // T-SQL variables live only until the end of a batch, so all tracking restarts at each
            // batch.
            _values.Clear();
            _declared.Clear();
            _parameters.Clear();
            base.ExplicitVisit(node);
        }

        /// <summary>
        /// An override of Visit rather than ExplicitVisit, so the default traversal still descends
        /// into the body after the parameters are recorded.
        /// </summary>
        public override void Visit(ProcedureStatementBody node)
        {
            foreach (ProcedureParameter p in node.Parameters)
                _parameters[p.VariableName.Value] = IsSafeType(p.DataType);
        }

        public override void Visit(FunctionStatementBody node)
        {
            foreach (ProcedureParameter p in node.Parameters)
                _parameters[p.VariableName.Value] = IsSafeType(p.DataType);
        }

        public override void ExplicitVisit(DeclareVariableStatement node)
        {
            foreach (DeclareVariableElement d in node.Declarations)
            {
                // Re-declaring a name resets it: the flag is overwritten and the old value dropped
                // before an initializer, if any, is classified.
                _declared[d.VariableName.Value] = IsSafeType(d.DataType);
                _values.Remove(d.VariableName.Value);
                if (d.Value is not null)
                    _values[d.VariableName.Value] = Classify(d.Value);
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(SetVariableStatement node)
        {
            if (node.Expression is not null)
                Assign(node.Variable.Name, node.AssignmentKind, Classify(node.Expression));
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(SelectSetVariable node)
        {
            // SELECT @var = ... works like SET.
            Assign(node.Variable.Name, node.AssignmentKind, Classify(node.Expression));
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(FetchCursorStatement node)
        {
            // Variables filled by FETCH come from a query row - treated like a column reference.
            foreach (VariableReference v in node.IntoVariables ?? new List<VariableReference>())
                _values[v.Name] = SqlString.Single(new DynPart($"{v.Name} (aus Cursor)", Origin.Member, node.StartLine));
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(ExecuteStatement node)
        {
            // Only two forms are judged: EXEC(<string list>) and EXEC sp_executesql; other EXEC
            // calls just continue the traversal.
            switch (node.ExecuteSpecification?.ExecutableEntity)
            {
                case ExecutableStringList s:
                    {
                        var sql = new SqlString();
                        foreach (ValueExpression item in s.Strings) sql.Append(Classify(item));
                        // Recorded before the risk check; a list made only of literals produces no
                        // finding at all.
                        bool hasVariableSegment = s.Strings.Any(x => x is VariableReference);
                        if (sql.IsRisky)
                            Report(node, Rules.TSqlExecString, "EXEC(…)", sql);
                        else if (hasVariableSegment && sql.SafeParts > 0)
                            Report(node, Rules.TSqlExecString, "EXEC(…)", sql,
                                "Zusammengesetzt nur aus Konstanten, Zahlen oder QUOTENAME – trotzdem sp_executesql mit Parametern bevorzugen.");
                    }
                    break;
                case ExecutableProcedureReference p when p.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value is { } procName &&
                    procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && p.Parameters.Count > 0:
                    {
                        // Only the first argument, the statement text, is classified; values
                        // passed in the parameter list are not inspected.
                        SqlString sql = Classify(p.Parameters[0].ParameterValue);
                        if (sql.IsRisky)
                        {
                            string extra = p.Parameters.Count > 1
                                ? "Parameterliste ist vorhanden, aber Werte stecken trotzdem im SQL-Text."
                                : "Ohne Parameterliste.";
                            Report(node, Rules.TSqlExecuteSqlConcat, "sp_executesql", sql, extra);
                        }
                    }
                    break;
            }
            base.ExplicitVisit(node);
        }

        private void Assign(string name, AssignmentKind kind, SqlString value)
        {
            // Only += appends to a known earlier value; with no tracked earlier value, or any
            // other assignment kind, the new value replaces it.
            if (kind == AssignmentKind.AddEquals && _values.TryGetValue(name, out SqlString previous))
            {
                // A fresh SqlString keeps the stored previous value from being modified in place.
                var combined = new SqlString();
                combined.Append(previous);
                combined.Append(value);
                _values[name] = combined;
            }
            else
            {
                _values[name] = value;
            }
        }

        private SqlString Classify(ScalarExpression expression)
        {
            // NULL, or a missing branch such as an absent ELSE, contributes an empty constant.
            if (expression is null or NullLiteral)
                return SqlString.Constant("");
            int line = expression?.StartLine ?? 0;

            switch (expression)
            {
                case StringLiteral s: return SqlString.Constant(s.Value);
                case Literal: return SqlString.Constant("0"); // numeric literal, harmless as part of SQL text
                // String concatenation: the left result is extended with the right one, keeping
                // source order.
                case BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } b:
                    SqlString left = Classify(b.FirstExpression);
                    left.Append(Classify(b.SecondExpression));
                    return left;
                // Any other operator, e.g. @a - 1, yields a number and is treated as safe.
                case BinaryExpression: // e.g. arithmetic, yields a number
                    return Safe(line);
                case ParenthesisExpression p: return Classify(p.Expression);
                case VariableReference v: return ClassifyVariable(v.Name, line);
                case GlobalVariableExpression: return Safe(line);
                // Casting to a safe type neutralises the value; casting to a string type passes
                // the inner classification through unchanged.
                case CastCall c: return IsSafeType(c.DataType) ? Safe(line) : Classify(c.Parameter);
                case ConvertCall c: return IsSafeType(c.DataType) ? Safe(line) : Classify(c.Parameter);
                case TryCastCall c: return IsSafeType(c.DataType) ? Safe(line) : Classify(c.Parameter);
                case TryConvertCall c: return IsSafeType(c.DataType) ? Safe(line) : Classify(c.Parameter);
                case FunctionCall f: return ClassifyFunction(f, line);
                // LEFT/RIGHT keep the risk of all their arguments, combined by SqlString.Merge.
                case LeftFunctionCall f: return MergeAll(Short(f), line, f.Parameters);
                case RightFunctionCall f: return MergeAll(Short(f), line, f.Parameters);
                case SearchedCaseExpression c:
                    // Each THEN branch plus the ELSE is classified and merged, since any branch
                    // may become the executed text.
                    return SqlString.Merge(Short(c), line, c.WhenClauses.Select(w => Classify(w.ThenExpression))
                        .Append(Classify(c.ElseExpression)).ToList());
                case SimpleCaseExpression c:
                    return SqlString.Merge(Short(c), line, c.WhenClauses.Select(w => Classify(w.ThenExpression))
                        .Append(Classify(c.ElseExpression)).ToList());
                case CoalesceExpression c:
                    return SqlString.Merge(Short(c), line, c.Expressions.Select(Classify).ToList());
                // NULLIF yields either its first argument or NULL, so only the first argument
                // matters.
                case NullIfExpression c: return Classify(c.FirstExpression);
                case IIfCall f: return SqlString.Merge(Short(f), line, [Classify(f.ThenExpression), Classify(f.ElseExpression)]);
                case ColumnReferenceExpression column: // column of a row source
                    return SqlString.Single(new DynPart($"Spalte {Short(column)}", Origin.Member, line));
                case UnaryExpression: // e.g. sign or bitwise NOT, harmless as part of SQL text
                    return Safe(line);
                default:
                    // Anything unrecognised, such as a subquery, counts as a Call part shown with
                    // its shortened source text.
                    return SqlString.Single(new DynPart(Short(expression), Origin.Call, line));
            }
        }

        private SqlString ClassifyFunction(FunctionCall function, int line)
        {
            // Dispatch on the upper-cased name, so casing in the script does not matter.
            switch (function.FunctionName.Value.ToUpperInvariant())
            {
                case "QUOTENAME":
                    return Safe(line); // bracketed identifier, injection safe
                // The match needs the second argument to be exactly one apostrophe and the third
                // exactly two, so only the doubling of ' counts as escaping.
                case "REPLACE" when function.Parameters.Count >= 3 && function.Parameters[1] is StringLiteral { Value: "'" }
                    && function.Parameters[2] is StringLiteral { Value: "''" }:
                    // REPLACE(x, '''', '''''): the classic escape procedure for string literals
                    // converts a simple apostrophe into two - injection safe.
                    SqlString inner = Classify(function.Parameters[0]);
                    // A risky inner value becomes one Escaped part; a harmless inner value passes
                    // through unchanged.
                    return inner.IsRisky ? SqlString.Single(new DynPart(Short(function), Origin.Escaped, line)) : inner;
                case "CONCAT":
                    // Handled like a chain of '+': each argument's parts are appended in order.
                    var sql = new SqlString();
                    foreach (ScalarExpression parameter in function.Parameters) sql.Append(Classify(parameter));
                    return sql;
                case "REPLACE":
                case "CONCAT_WS":
                case "SUBSTRING":
                case "STUFF":
                case "ISNULL":
                case "FORMAT":
                case "COALESCE":
                case "STRING_AGG":
                case "LTRIM":
                case "RTRIM":
                case "TRIM":
                case "LEFT":
                case "RIGHT":
                case "LOWER":
                case "UPPER":
                case "CAST":
                case "CONVERT":
                    // These functions can pass their arguments' text into the result, so all
                    // arguments are merged.
                    return MergeAll(Short(function), line, function.Parameters);
                // Functions returning numbers, dates or IDs - harmless as part of SQL text.
                case "OBJECT_ID":
                case "SCHEMA_ID":
                case "COUNT":
                case "LEN":
                case "DATALENGTH":
                case "CHARINDEX":
                case "ISNUMERIC":
                case "DB_ID":
                case "NEWID":
                case "GETDATE":
                case "SYSDATETIME":
                case "SYSUTCDATETIME":
                    return Safe(line);
                // Unknown functions, including user-defined ones, count as Call parts.
                default:
                    return SqlString.Single(new DynPart(Short(function), Origin.Call, line));
            }
        }

        /// <summary>
        /// Classifies each argument and lets SqlString.Merge combine them under one display text.
        /// </summary>
        private SqlString MergeAll(string display, int line, IList<ScalarExpression> parameters) =>
            SqlString.Merge(display, line, parameters.Select(Classify).ToList());

        /// <summary>
        /// Lookup order: procedure parameter, then declared safe type, then tracked value; an
        /// unknown variable becomes a Member part.
        /// </summary>
        private SqlString ClassifyVariable(string name, int line)
        {
            if (_parameters.TryGetValue(name, out bool safe))
            {
                // The name is passed once more as the last DynPart argument only in the parameter
                // case.
                return safe ? Safe(line) : SqlString.Single(new DynPart(name, Origin.Parameter, line, name));
            }
            if (_declared.TryGetValue(name, out bool safeType) && safeType)
                return Safe(line);
            if (_values.TryGetValue(name, out SqlString? value))
            {
                // Returns a new SqlString because callers append to the result (see the '+' case),
                // which would otherwise alter the stored value.
                var copy = new SqlString();
                copy.Append(value);
                return copy;
            }
            // Origin of the value is not visible (e.g. SELECT @x = column).
            return SqlString.Single(new DynPart(name, Origin.Member, line));
        }

        private void Report(TSqlFragment node, Rule rule, string sink, SqlString sql, string? note = null)
        {
            // Positions are resolved before the risky parts are read for the message.
            sql.ResolvePositions();
            var dangerous = sql.RiskyParts.ToList();
            // The highest Origin among risky parts sets the severity; with none, SafeType falls to
            // Niedrig.
            Origin origin = dangerous.Count == 0 ? Origin.SafeType : dangerous.Max(p => p.Origin);
            Severity severity = origin switch
            {
                Origin.Member or Origin.Call => Severity.Mittel,
                Origin.Parameter => Severity.Hoch,
                _ => Severity.Niedrig
            };

            // Build the sentence from what was found - never name things the file does not contain.
            string examples = string.Join("; ", dangerous
                .GroupBy(p => (p.Display, p.Position))
                .Select(g => $"{g.First().Describe()} {SqlTextAnalysis.DescribePosition(g.Key.Position)}")
                .Take(5));
            string reason = examples.Length > 0
                ? $"{sink} führt SQL aus, in das {examples} wird."
                : $"{sink} führt dynamisch zusammengesetztes SQL ohne Parameter aus.";
            if (origin == Origin.Parameter)
                reason += " Der Wert kommt aus einem Prozedur-Parameter.";
            if (note is not null) reason += " " + note;

            int firstLine = node.StartLine;
            // With a token stream, the last line comes from the statement's last token, so
            // suppression comments on inner lines are found.
            int lastLine = node.StartLine + (node.ScriptTokenStream is null ? 0 : CountLines(node));
            // A suppression comment anywhere in the statement (even on inner lines) suppresses it.
            string? suppression = Suppression.Find(_lines, firstLine - 1, lastLine - 1);
            Findings.Add(new Finding
            {
                RuleId = rule.Id,
                Severity = severity,
                FilePath = _path,
                RelativePath = _relativePath,
                Line = firstLine,
                Column = node.StartColumn,
                Snippet = CSharpAnalyzer.Snippet(_lines, firstLine),
                Title = rule.Title,
                Reason = reason,
                Recommendation = rule.Recommendation,
                Sink = sink,
                DynamicParts = dangerous.Select(p => p.Display).Distinct().ToList(),
                PartLines = dangerous.Select(p => p.Line).Where(l => l > 0).Distinct().Order().ToList(),
                Suppressed = suppression is not null,
                SuppressionReason = suppression
            });
        }

        /// <summary>
        /// Line span of the statement: 0 for a single-line statement.
        /// </summary>
        private static int CountLines(TSqlFragment node) =>
            node.ScriptTokenStream[node.LastTokenIndex].Line - node.StartLine;

        /// <summary>
        /// A harmless part with empty display text; it counts as a safe part but never appears in
        /// messages.
        /// </summary>
        private static SqlString Safe(int line) => SqlString.Single(new DynPart("", Origin.SafeType, line));

        /// <summary>
        /// Numeric, date/time and uniqueidentifier types only; character, binary, XML and
        /// user-defined types are not safe.
        /// </summary>
        private static bool IsSafeType(DataTypeReference type) => type is SqlDataTypeReference sql && sql.SqlDataTypeOption switch
        {
            SqlDataTypeOption.TinyInt or SqlDataTypeOption.SmallInt or SqlDataTypeOption.Int or SqlDataTypeOption.BigInt
            or SqlDataTypeOption.Bit or SqlDataTypeOption.SmallMoney or SqlDataTypeOption.Money or SqlDataTypeOption.Decimal
            or SqlDataTypeOption.Numeric or SqlDataTypeOption.Float or SqlDataTypeOption.Real or SqlDataTypeOption.Date
            or SqlDataTypeOption.Time or SqlDataTypeOption.SmallDateTime or SqlDataTypeOption.DateTime or SqlDataTypeOption.DateTime2
            or SqlDataTypeOption.DateTimeOffset or SqlDataTypeOption.UniqueIdentifier => true,
            _ => false
        };

        /// <summary>
        /// Display text: the fragment's tokens concatenated, whitespace collapsed, cut to 57
        /// characters plus "…" when longer than 60 (a 70-character text becomes 58 characters).
        /// Without tokens the node's type name is used.
        /// </summary>
        private static string Short(TSqlFragment fragment)
        {
            if (fragment.ScriptTokenStream is null || fragment.FirstTokenIndex < 0) return fragment.GetType().Name;
            string text = string.Concat(Enumerable.Range(fragment.FirstTokenIndex, fragment.LastTokenIndex - fragment.FirstTokenIndex + 1)
                .Select(i => fragment.ScriptTokenStream[i].Text));
            text = Regex.Replace(text, @"\s+", " ");
            return text.Length > 60 ? text[..57] + "…" : text;
        }
    }
}
