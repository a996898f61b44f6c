/*
 * Finds the places in Visual Basic syntax trees where assembled text reaches a database API and
 * works out where each piece of that text comes from. Collect, ClassifyReturns and FindWrappers
 * write project-wide tables into the shared CSharpKnowledge, and Analyze and the nested Classifier
 * read them back, so lookups only see what was added before the call. Analyze first locates sinks
 * (command text assignments, command constructors, raw SQL, Dapper and wrapper calls), classifies
 * each sink expression and reports the risky ones. It can then sweep the remaining concatenations
 * that no sink claimed. Classifier walks an expression recursively, resolving locals by scanning
 * earlier assignments in the same procedure, and returns a SqlString of constant text and tagged
 * dynamic parts.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using static DALSARIO.CodeScanner.Core.CSharpAnalyzer;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Analysiert VB.NET-Dateien unter denselben Maßgaben wie der C#-Analysator:
/// String-Fabriken, Dapper, EF-Core, ADO.NET, Enterprise Library und
/// projekteigene Wrapper. Die Befunde werden mit den Bausteinen des
/// C#-Analysators erstellt.
/// </summary>
internal sealed partial class VisualBasicAnalyzer
{
    /// <summary>
    /// Project-wide tables shared by every file: enums, constants, safe fields, wrapper methods and
    /// return classifications are read here while files are analyzed.
    /// </summary>
    private readonly CSharpKnowledge knowledge;

    /// <summary>Maximale Schachtelungstiefe bei der Ausdrucksauswertung.</summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// The nested Classifier holds only a reference to the analyzer, so it reaches the tables
    /// through this property.
    /// </summary>
    internal CSharpKnowledge Knowledge => knowledge;

    /// <summary>Stelle, an der zusammengesetzter Text zur Datenbank gelangt.</summary>
    private sealed record Sink(SyntaxNode Node, string Name,
        ExpressionSyntax SqlExpression, bool Strict, string? Note, bool Trusted = true);

    /// <summary>Werttypen, die kein SQL-Fragment transportieren können.</summary>
    private static readonly HashSet<string> SafeTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Integer", "Long", "Short", "Byte", "UInteger", "ULong", "UShort", "SByte",
        "Decimal", "Double", "Single", "Boolean", "Date", "Char", "Int16", "Int32",
        "Int64", "UInt16", "UInt32", "UInt64", "DateTime", "DateTimeOffset",
        "TimeSpan", "Guid", "DateOnly", "TimeOnly"
    };

    /// <summary>Eigenschaften und Felder ungebundener Typen, die immer sicher sind.</summary>
    private static readonly HashSet<string> SafeMemberNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Length", "Count", "Year", "Month", "Day", "Hour", "Minute", "Second",
        "Millisecond", "Ticks", "DayOfYear", "Days", "Hours", "Minutes", "Seconds",
        "TotalDays", "TotalHours", "TotalMinutes", "TotalSeconds", "TotalMilliseconds",
        "HasValue", "Kind", "RecordCount"
    };

    /// <summary>Eingebaute Funktionen (Microsoft.VisualBasic) mit sicherem Ergebnistyp.</summary>
    private static readonly HashSet<string> SafeFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Val", "Len", "Year", "Month", "Day", "Hour", "Minute", "Second",
        "Now", "Today", "IsNumeric", "IsDate", "IsNothing", "IsDBNull",
        "Asc", "AscW", "InStr", "InStrRev", "DateDiff", "DatePart", "DateSerial",
        "Fix", "Int", "Abs", "Round", "UBound", "LBound", "NewGuid", "Weekday"
    };

    /// <summary>Eingebaute Funktionen, die ihr erstes Argument durchreichen.</summary>
    private static readonly HashSet<string> PassThroughFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Replace", "Trim", "LTrim", "RTrim", "UCase", "LCase", "Left", "Right", "Mid",
        "CStr", "StrConv", "Nz", "NzDb", "Format"
    };

    /// <summary>LINQ-Methoden, die SqlString/Origin der Quelle unverändert durchreichen.</summary>
    private static readonly HashSet<string> LinqPassThrough = new(StringComparer.OrdinalIgnoreCase)
    {
        "Where", "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending",
        "Distinct", "ToList", "ToArray", "AsEnumerable", "Take", "Skip", "DefaultIfEmpty",
        "Reverse", "ToHashSet"
    };

    /// <summary>
    /// Visual Basic identifiers ignore case, so every name comparison in this class goes through
    /// this comparer (for example "commandtext" matches CommandText).
    /// </summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The analyzer keeps no per-file state; each Analyze call builds its own sinks, classifiers
    /// and finding list.
    /// </summary>
    public VisualBasicAnalyzer(CSharpKnowledge knowledge)
    {
        this.knowledge = knowledge;
    }

    /// <summary>Aufzählungen, FormattableString-Methoden, sichere Felder und Konstanten erfassen.</summary>
    public static void Collect(CSharpKnowledge knowledge, VisualBasicFile file)
    {
        // Static, so it can run over every file before any instance analysis starts and fill the
        // tables the later passes rely on.
        var root = file.Tree.GetRoot();
        // Enums are stored by their bare identifier without namespace or containing type, so two
        // enums with the same name share one entry.
        foreach (var enumeration in root.DescendantNodes().OfType<EnumStatementSyntax>())
            knowledge.VbEnums.Add(enumeration.Identifier.ValueText);

        // The parameter type is matched as text by its suffix, so both FormattableString and
        // System.FormattableString count; the method is then recorded by name only, for all its
        // overloads alike.
        foreach (var method in root.DescendantNodes().OfType<MethodStatementSyntax>())
        {
            // Methoden mit FormattableString-Parameter parametrisieren $"…" selbst
            if (method.ParameterList?.Parameters.Any(p =>
                p.AsClause?.Type.ToString().EndsWith("FormattableString", StringComparison.OrdinalIgnoreCase) == true) == true)
                knowledge.FormattableStringMethods.Add(method.Identifier.ValueText);
        }

        // Felder mit Werttyp sind sicher; Konstanten und Shared ReadOnly-Felder
        // mit Literalwert werden projektweit erfasst.
        foreach (var field in root.DescendantNodes().OfType<FieldDeclarationSyntax>())
        {
            // A declaration such as Dim a, b As Integer has several names under one As clause, and
            // each name is registered. Only a simple As clause counts, so As New or an inferred
            // type adds nothing here.
            foreach (var declarator in field.Declarators)
            {
                // Value-type fields are recorded whether or not they are constant or read-only,
                // since a numeric or date field cannot carry SQL text.
                if (declarator.AsClause is SimpleAsClauseSyntax simple
                    && SafeTypeNames.Contains(StripSystem(simple.Type.ToString())))
                    foreach (var name in declarator.Names)
                        knowledge.VbSafeFields.Add(name.Identifier.ValueText);
            }
            // Const fields always qualify for the constant table.
            var isConstant = field.Modifiers.Any(m => m.IsKind(SyntaxKind.ConstKeyword));
            // A ReadOnly field must also be Shared to qualify; an instance ReadOnly field can get
            // different values per object and is skipped.
            var isReadOnly = field.Modifiers.Any(m => m.IsKind(SyntaxKind.ReadOnlyKeyword))
                && field.Modifiers.Any(m => m.IsKind(SyntaxKind.SharedKeyword));
            // All other fields stop here after the value-type check above.
            if (!isConstant && !isReadOnly)
                continue;
            // The innermost enclosing type supplies the qualifier; for a nested type only its own
            // name is used, not the full path.
            var type = field.Ancestors().OfType<TypeBlockSyntax>().FirstOrDefault();
            foreach (var declarator in field.Declarators)
            {
                // Only a single literal initializer gives a stored value; an expression like "a" &
                // "b" or a call is not evaluated here.
                if (declarator.Initializer?.Value is not LiteralExpressionSyntax { } constant)
                    continue;
                // Each name of a multi-name declarator gets the same literal value.
                foreach (var name in declarator.Names)
                {
                    // Stored once under the bare name and once as Type.Name, so both Table and
                    // Queries.Table resolve. For Const Table As String = "Orders" the value stored
                    // is the token's ValueText. A later field with the same name overwrites the
                    // earlier entry.
                    knowledge.VbConstants[name.Identifier.ValueText] = constant.Token.ValueText;
                    // Fields outside any type block only get the bare-name entry.
                    if (type is not null)
                        knowledge.VbConstants[type.BlockStatement.Identifier.ValueText + "." + name.Identifier.ValueText] = constant.Token.ValueText;
                }
            }
        }
    }

    /// <summary>
    /// Removes one leading "System." (seven characters), so "System.Int32" becomes "Int32" and can
    /// be looked up in SafeTypeNames.
    /// </summary>
    private static string StripSystem(string type) =>
        type.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ? type[7..] : type;

    /// <summary>Kennzeichnet Funktionen, deren Rückgabe harmlos bzw. riskant ist.</summary>
    public void ClassifyReturns(VisualBasicFile file)
    {
        // Runs per file after Collect, so constants and enums from the whole project are already
        // known when return expressions are classified.
        foreach (var method in file.Tree.GetRoot().DescendantNodes().OfType<MethodBlockSyntax>())
        {
            // SubOrFunctionStatement is the header line, which carries the kind, the As clause and
            // the name.
            var declaration = method.SubOrFunctionStatement;
            // A Sub has no return value and is skipped.
            if (!declaration.IsKind(SyntaxKind.FunctionStatement))
                continue;
            // A Function without an As clause gives null here and is classified like a String
            // function.
            var type = declaration.AsClause?.Type.ToString();
            // Functions declared with any type other than String are left out of both sets.
            if (type is not null && !Names.Equals(StripSystem(type), "String"))
                continue; // Typen wie Integer werden schon bei der Verwendung geprüft
            // The function name is needed to find assignments such as GetSql = "…", which set the
            // return value in Visual Basic.
            var name = declaration.Identifier.ValueText;
            // Return values include both Return statements and assignments to the function's own
            // name, the Visual Basic form of a return value. A Return inside a lambda belongs to
            // the lambda, not to the function.
            var returns = method.DescendantNodes().OfType<ReturnStatementSyntax>()
                .Where(r => r.Ancestors().First(a => a is MethodBlockBaseSyntax or LambdaExpressionSyntax) == method)
                .Select(r => r.Expression)
                .Concat(method.DescendantNodes().OfType<AssignmentStatementSyntax>()
                    .Where(a => a.Left is IdentifierNameSyntax l && Names.Equals(l.Identifier.ValueText, name))
                    .Select(a => a.Right))
                .OfType<ExpressionSyntax>().ToList();
            // A function with neither Return nor self-assignment is recorded in neither set. Each
            // return expression gets its own Classifier positioned at that expression, so locals
            // resolve to the assignments before that Return; a single risky expression makes the
            // whole function unsafe-returning.
            if (returns.Count == 0) continue;
            (returns.All(r => !new Classifier(this, r).Classify(r).IsRisky)
                ? knowledge.SafeReturningMethods : knowledge.UnsafeReturningMethods).Add(name);
        }
    }

    /// <summary>Stellen, an denen eine Methode einen unveränderten Parameter an das Betriebsmittel übergibt.</summary>
    public List<SqlWrapper> FindWrappers(VisualBasicFile file)
    {
        // Each entry says that a method hands one of its string parameters unchanged to a database
        // API, so calls to that method become sinks elsewhere.
        var wrappers = new List<SqlWrapper>();
        // Untrusted sinks (formattable EF methods, Dapper calls on a non-connection receiver)
        // never establish a wrapper.
        foreach (var sink in FindSinks(file.Tree.GetRoot()).Where(s => s.Trusted))
        {
            // Only sinks inside a Sub or Function block can be wrappers; sinks in property
            // accessors or lambdas outside a method are skipped.
            if (sink.Node.Ancestors().OfType<MethodBlockSyntax>().FirstOrDefault() is not { } method)
                continue;
            // The header provides the parameter list, the name and the attributes used below.
            var declaration = method.SubOrFunctionStatement;
            // A missing parameter list gives an empty default list, so the search loop below finds
            // nothing and the sink is skipped.
            var parameters = declaration.ParameterList?.Parameters ?? default;
            // The whole sink expression is classified from its own position, exactly as Analyze
            // would.
            var result = new Classifier(this, sink.SqlExpression).Classify(sink.SqlExpression);
            // Only expressions that reduce to a single passed-through placeholder qualify; any
            // added constant text or second dynamic part rules the method out.
            if (!result.IsPurePassThrough)
                continue;
            // ein einziger Platzhalter, und zwar ein durchgereichter Parameter
            var wrapped = result.Parts.Single(p => p.HasPlaceholder);
            // The placeholder must be the parameter itself, not a member of it, must carry a
            // parameter name and must be a string parameter.
            if (!wrapped.IsDirectParameter || wrapped.ParameterName is null || !wrapped.IsStringParameter)
                continue;
            // Holds the position of the matching parameter in the declaration; -1 means none was
            // found.
            var index = -1;
            // Names are compared without case; if two parameters matched, the last one would win.
            for (var i = 0; i < parameters.Count; i++)
                if (Names.Equals(parameters[i].Identifier.Identifier.ValueText, wrapped.ParameterName))
                    index = i;
            // The passed-through name may belong to an enclosing lambda rather than this method,
            // in which case no declaration index exists.
            if (index < 0) continue;
            // In Erweiterungsmethoden steht der Empfänger als scheinbarer
            // Parameter am Anfang.
            if (declaration.AttributeLists.SelectMany(l => l.Attributes).Any(a => a.Name.ToString().EndsWith("Extension", StringComparison.OrdinalIgnoreCase)))
                index--;
            // If the receiver itself was the passed-through parameter, the index becomes -1 and no
            // wrapper is recorded. For <Extension> Sub Run(conn As X, sql As String), sql sits at
            // 1 and becomes 0, its position in conn.Run(sql).
            if (index < 0) continue;
            // Roslyn line numbers are zero-based; one is added for display.
            var line = sink.Node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            // The location string has the form relativePath:line and is later quoted in the note
            // of every sink that uses this wrapper.
            wrappers.Add(new SqlWrapper(declaration.Identifier.ValueText, index, wrapped.ParameterName, $"{file.RelativePath}:{line}"));
        }
        // The list is returned to the caller; this method does not add it to the shared knowledge
        // itself.
        return wrappers;
    }

    /// <summary>Prüft eine Datei.</summary>
    public IEnumerable<Finding> Analyze(VisualBasicFile file, bool includeUnexecuted)
    {
        // All sinks and the optional sweep below work on the same root.
        var root = file.Tree.GetRoot();
        // Collects every node any classifier visited, so the optional second pass never reports
        // text that already belongs to a sink.
        var claimed = new HashSet<SyntaxNode>(); // Knoten, die an ein Betriebsmittel gegeben werden
        // Findings accumulate in source order of the sinks, then of the swept nodes.
        var findings = new List<Finding>();

        // FindSinks yields lazily while the tree is walked.
        foreach (var sink in FindSinks(root))
        {
            // A fresh Classifier per sink, because its position and scope come from the sink
            // expression and its lambda state must not leak between sinks.
            var classifier = new Classifier(this, sink.SqlExpression);
            // The result holds the template text and the dynamic parts with their worst origin.
            var sql = classifier.Classify(sink.SqlExpression);
            // Visited nodes are claimed before the risk check, so even harmless sink text is
            // excluded from the sweep.
            claimed.UnionWith(classifier.Visited);
            // Expressions made only of constants and safe values produce no finding.
            if (!sql.IsRisky)
                continue;

            // eine einfache Weiterreichung von vom Nutzer kommendem Text an die
            // Datenbank wird als ganze Anweisung gemeldet
            if (sql.IsPurePassThrough && sql.Worst == Origin.Parameter && sink.Trusted && IsEntryPoint(sink.Node)
                && sql.Parts.First(p => p.HasPlaceholder) is { } wrapped
                && (wrapped.IsDirectParameter ? wrapped.IsStringParameter : StatementLikeName.IsMatch(wrapped.Display)))
            {
                // Reached only when the sink text is a single value passed straight through from
                // an HTTP entry point on a trusted sink, and it is either a direct string
                // parameter or a name that StatementLikeName matches. Such code is reported as one
                // whole-statement finding instead of a fragment finding.
                findings.Add(BuildWholeStatement(file.Path, file.RelativePath, file.Lines, sink.Node,
                    StatementOf(sink.Node), sink.Name, sink.Note, wrapped));
                // Skips the fragment checks below, which would report the same sink again.
                continue;
            }
            // The lenient check is used here; the strict check is reserved for text found outside
            // any sink.
            var looksLikeSql = SqlTextAnalysis.LooksLikeSql(sql.Template.ToString(), strict: false);
            // A strict sink needs SQL-like template text; a lenient sink such as CommandText only
            // needs some constant text. For cmd.CommandText = userInput neither holds unless the
            // pass-through rule above applied.
            if (sink.Strict ? !looksLikeSql : !sql.HasConstantText)
                continue; // nichts am Text spricht für SQL
            // Positions are resolved only for results that will actually become findings.
            sql.ResolvePositions();
            // Sink findings are marked as executed and carry the sink name and any note.
            findings.Add(BuildFinding(file.Path, file.RelativePath, file.Lines, sink.Node, StatementOf(sink.Node), sink.Name, sql, executed: true, note: sink.Note));
        }

        // Without the flag, only text that reaches a known sink is reported.
        if (!includeUnexecuted)
            return findings;

        // zusammengesetzter Text, der an keiner bekannten Stelle ausgeführt wird
        foreach (var node in root.DescendantNodes())
        {
            // Only the outermost node of a text expression is analyzed. For a & b & c the inner a
            // & b has a concatenating parent and is skipped, so one chain gives one candidate.
            var maximal = node switch
            {
                InterpolatedStringExpressionSyntax => true,
                BinaryExpressionSyntax b when IsConcat(b) => b.Parent is not BinaryExpressionSyntax p || !IsConcat(p),
                InvocationExpressionSyntax i => IsStringFormat(i),
                _ => false
            };
            // Text inside log, message or exception code, and $"…" passed to a parameterizing
            // method, is not treated as SQL.
            if (!maximal || claimed.Contains(node) || IsLoggingOrMessage(node) || IsParameterized(node))
                continue;
            // Each candidate gets its own Classifier positioned at the candidate node.
            var query = new Classifier(this, node);
            // The cast holds for all three node kinds selected above, since each is an expression.
            var sql = query.Classify((ExpressionSyntax)node);
            // Claiming the visited nodes keeps later candidates inside this expression, such as a
            // String.Format nested in an interpolation, from being reported a second time.
            claimed.UnionWith(query.Visited);
            // Text that is never executed must look like SQL under the strict check before it is
            // reported.
            if (!sql.IsRisky || !SqlTextAnalysis.LooksLikeSql(sql.Template.ToString(), strict: true))
                continue;
            // Positions are resolved only for reported candidates.
            sql.ResolvePositions();
            // These findings have no sink name and are flagged as not executed.
            findings.Add(BuildFinding(file.Path, file.RelativePath, file.Lines, node, StatementOf(node), null, sql, executed: false, note: null));
        }
        return findings;
    }

    /// <summary>Liegt der Knoten in einem HTTP-Endpunkt (Controller-Aktion, PageModel, Hub, WebMethod, Map…-Lambda)?</summary>
    private static bool IsEntryPoint(SyntaxNode node)
    {
        // Ancestors are walked from the node outwards, so the innermost lambda, method or type
        // decides.
        foreach (var ancestor in node.Ancestors())
        {
            // Lambda als Argument eines Map…-Aufrufs
            if (ancestor is LambdaExpressionSyntax { Parent: SimpleArgumentSyntax { Parent.Parent: InvocationExpressionSyntax invocation } }
                && MethodName(invocation) is { } map && map.StartsWith("Map", StringComparison.OrdinalIgnoreCase))
                return true;
            // A node inside a nested lambda that is not a Map argument falls through to its
            // enclosing method here.
            if (ancestor is MethodBlockSyntax method)
            {
                // The first method block above the node decides. Without an access modifier a VB
                // method is public; any other modifier makes it no endpoint.
                if (method.SubOrFunctionStatement.Modifiers.Any(m => m.IsKind(SyntaxKind.PrivateKeyword)
                        || m.IsKind(SyntaxKind.ProtectedKeyword) || m.IsKind(SyntaxKind.FriendKeyword)))
                    return false;
                // Any attribute whose name starts with Http (HttpGet, HttpPost …) or is Route or
                // WebMethod marks the method as an endpoint, whatever its containing type.
                if (method.SubOrFunctionStatement.AttributeLists.SelectMany(l => l.Attributes).Select(a => a.Name.ToString())
                        .Any(a => a.StartsWith("Http", StringComparison.OrdinalIgnoreCase) || Names.Equals(a, "Route") || Names.Equals(a, "WebMethod")))
                    return true;
                // Methods inside modules, classes and structures all have a TypeBlockSyntax
                // parent; otherwise owner stays null and only the empty type name is checked.
                var owner = method.Parent as TypeBlockSyntax;
                // An empty name matches none of the suffixes below.
                var typeName = owner?.BlockStatement.Identifier.ValueText ?? "";
                // A qualified base such as System.Web.Mvc.Controller counts by its last part.
                var bases = owner?.Inherits.SelectMany(i => i.Types).Select(t => t.ToString().Split('.').Last()) ?? [];
                // A public method counts when its type name ends in Controller, PageModel or Hub,
                // or when it inherits directly from one of the listed bases; inheritance through
                // an intermediate class is not followed.
                return typeName.EndsWith("Controller", StringComparison.OrdinalIgnoreCase)
                    || typeName.EndsWith("PageModel", StringComparison.OrdinalIgnoreCase)
                    || typeName.EndsWith("Hub", StringComparison.OrdinalIgnoreCase)
                    || bases.Any(b => new[] { "Controller", "ControllerBase", "PageModel", "Page", "Hub", "WebService" }.Contains(b, Names));
            }
            // Reaching a type boundary first means the node is not inside an endpoint method.
            if (ancestor is TypeBlockSyntax)
                return false;
        }
        // No method block or type boundary above the node, for example a node at file level.
        return false;
    }

    /// <summary>
    /// The containing statement is what findings display; expressions outside any statement fall
    /// back to the node itself.
    /// </summary>
    private static SyntaxNode StatementOf(SyntaxNode node) => node.AncestorsAndSelf().FirstOrDefault(a => a is StatementSyntax) ?? node;

    /// <summary>
    /// Visual Basic concatenates strings with both &amp; and +, so both count; a numeric + is also
    /// treated as concatenation and its operands are classified individually.
    /// </summary>
    private static bool IsConcat(BinaryExpressionSyntax b) =>
        b.IsKind(SyntaxKind.AddExpression) || b.IsKind(SyntaxKind.ConcatenateExpression);

    /// <summary>
    /// Matches only String.Format and String.Concat with the receiver written as String or
    /// System.String; String.Join is not a sweep candidate.
    /// </summary>
    private static bool IsStringFormat(InvocationExpressionSyntax inv) =>
        inv.Expression is MemberAccessExpressionSyntax { Name: { } name, Expression: { } receiver }
        && (Names.Equals(name.Identifier.ValueText, "Format") || Names.Equals(name.Identifier.ValueText, "Concat"))
        && (Names.Equals(receiver.ToString(), "String") || Names.Equals(receiver.ToString(), "System.String"));

    /// <summary>Meldungs- und Protokollbausteine (Log…, WriteLine, Exception …).</summary>
    private static bool IsLoggingOrMessage(SyntaxNode node)
    {
        // The walk stops at the first enclosing statement, so text stored in a variable and logged
        // in a later statement is not recognized here.
        foreach (var ancestor in node.Ancestors())
        {
            // Only the Log prefix is compared without case; the other names are matched exactly as
            // listed.
            if (ancestor is InvocationExpressionSyntax inv && MethodName(inv) is { } name
                && (name.StartsWith("Log", StringComparison.OrdinalIgnoreCase)
                    || name is "Write" or "Print" or "Debug" or "Trace" or "Error" or "Fatal" or "WriteLine"
                        or "MsgBox" or "Assert" or "Show" or "Info" or "Warn" or "Fail" or "Information"
                        or "Warning" or "AreEqual"))
                return true;
            // Text passed to New SomethingException(…) is a message, not SQL.
            if (ancestor is ObjectCreationExpressionSyntax creation && creation.Type.ToString().EndsWith("Exception", StringComparison.OrdinalIgnoreCase))
                return true;
            // This check must precede the general statement check below, because a Throw statement
            // is itself a StatementSyntax.
            if (ancestor is ThrowStatementSyntax)
                return true;
            // Reaching the enclosing statement without a logging ancestor ends the search.
            if (ancestor is StatementSyntax)
                return false;
        }
        // The node has no statement ancestor at all.
        return false;
    }

    /// <summary>Wird der interpolierte Text von der Zielmethode parametrisiert?</summary>
    private bool IsParameterized(SyntaxNode node)
    {
        // Only interpolated strings can be parameterized by their target; concatenations always
        // stay candidates.
        if (node is not InterpolatedStringExpressionSyntax)
            return false;
        // The interpolation is a direct argument of a method that turns $"…" into parameters, from
        // the shared sets or from methods Collect found with a FormattableString parameter.
        if (node.Parent is SimpleArgumentSyntax { Parent.Parent: InvocationExpressionSyntax { } invocation } && MethodName(invocation) is { } method
            && (AlwaysSafeMethods.Contains(method) || FormattableMethods.Contains(method) || knowledge.FormattableStringMethods.Contains(method)))
            return true;
        // Dim q As FormattableString = $"…" keeps the values apart from the text as well.
        if (node.Parent is EqualsValueSyntax { Parent: VariableDeclaratorSyntax { AsClause: SimpleAsClauseSyntax { Type: { } type } } })
            return type.ToString().EndsWith("FormattableString", StringComparison.OrdinalIgnoreCase);
        // Any other use of the interpolated string is analyzed as text.
        return false;
    }

    /// <summary>
    /// Returns the last identifier of the called expression, so db.Database.ExecuteSqlRaw(…) gives
    /// "ExecuteSqlRaw"; other forms of called expression give null.
    /// </summary>
    internal static string? MethodName(InvocationExpressionSyntax invocation) => invocation.Expression switch
    {
        MemberAccessExpressionSyntax { Name.Identifier.ValueText: var name } => name,
        IdentifierNameSyntax { Identifier.ValueText: var name } => name,
        GenericNameSyntax { Identifier.ValueText: var name } => name,
        _ => null
    };

    /// <summary>
    /// Omitted and non-simple arguments stay in the list as null, so indexes match argument
    /// positions: F(a, , c) gives [a, null, c].
    /// </summary>
    private static IReadOnlyList<ExpressionSyntax?> Arguments(ArgumentListSyntax? list) =>
        list?.Arguments.Select(a => (a as SimpleArgumentSyntax)?.Expression).ToList() ?? [];

    /// <summary>
    /// Finds an argument written as name:=value, comparing the name without case against each given
    /// name, and returns its expression or null.
    /// </summary>
    private static ExpressionSyntax? NamedArgument(ArgumentListSyntax? list, params string[] names) =>
        list?.Arguments.OfType<SimpleArgumentSyntax>().FirstOrDefault(a =>
            a.NameColonEquals is { } n && names.Any(x => Names.Equals(x, n.Name.Identifier.ValueText)))?.Expression;

    /// <summary>Alle Verwendungsstellen, an denen zusammengesetzter Text zur Datenbank gelangt.</summary>
    private IEnumerable<Sink> FindSinks(SyntaxNode root)
    {
        // Every descendant is visited, so sinks nested inside lambdas or other sinks are found
        // too.
        foreach (var node in root.DescendantNodes())
        {
            // Only assignments, object creations and invocations can be sinks.
            switch (node)
            {
                // Plain =, &= and += assignments are considered; for &= and += only the right-hand
                // side is classified, not the text already in the property.
                case AssignmentStatementSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentStatement or (int)SyntaxKind.ConcatenateAssignmentStatement or (int)SyntaxKind.AddAssignmentStatement } assignment:
                    {
                        // The target name is taken from either obj.Member or a bare identifier
                        // (for example inside a With block).
                        var member = assignment.Left switch
                        {
                            MemberAccessExpressionSyntax m => m.Name.Identifier.ValueText,
                            IdentifierNameSyntax i => i.Identifier.ValueText,
                            _ => null
                        };
                        // Any other target, such as an indexer, is not a sink; continue moves on
                        // to the next node.
                        if (member is null) continue;

                        // CommandText and SelectCommandText are lenient sinks, since command text
                        // needs no SQL keyword check once it reaches a command.
                        if (Names.Equals(member, "CommandText") || Names.Equals(member, "SelectCommandText"))
                            yield return new Sink(assignment, "CommandText", assignment.Right, Strict: false, Note: null);
                        else if ((member.Equals("SelectCommand", StringComparison.OrdinalIgnoreCase)
                                || member.Equals("InsertCommand", StringComparison.OrdinalIgnoreCase)
                                || member.Equals("UpdateCommand", StringComparison.OrdinalIgnoreCase)
                                || member.Equals("DeleteCommand", StringComparison.OrdinalIgnoreCase)
                                || member.Equals("FilterExpression", StringComparison.OrdinalIgnoreCase))
                            && assignment.Right is not ObjectCreationExpressionSyntax)
                            yield return new Sink(assignment, member, assignment.Right, Strict: true, Note: null);
                        // Data adapter command properties and FilterExpression are strict and
                        // require SQL-like text. Assigning New SqlCommand(…) is skipped here,
                        // because the object creation is visited as its own node.
                        break;
                    }
                // Constructing a command type with text as its first argument is a sink.
                case ObjectCreationExpressionSyntax objectCreation:
                    {
                        // Only the last part of a qualified type name is used, so New
                        // System.Data.SqlClient.SqlCommand(…) gives "SqlCommand".
                        var typeName = objectCreation.Type switch
                        {
                            QualifiedNameSyntax { Right.Identifier.ValueText: var name } => name,
                            SimpleNameSyntax { Identifier.ValueText: var name } => name,
                            _ => objectCreation.Type.ToString()
                        };
                        // Positional arguments keep nulls for omitted ones, so an omitted first
                        // argument fails the check below.
                        var arguments = Arguments(objectCreation.ArgumentList);
                        // The first argument is taken as the command text.
                        if (CommandTypes.Contains(typeName) && arguments.Count > 0 && arguments[0] is { } sql)
                            yield return new Sink(objectCreation, $"New {typeName}", sql, Strict: false, Note: null);
                        // Leaves the switch for other object creations.
                        break;
                    }
                // Invocation sinks have several families and are decided in InvocationSink.
                case InvocationExpressionSyntax invocation:
                    // A null result means the call is not a sink.
                    if (InvocationSink(invocation) is { } sink)
                        yield return sink;
                    // Leaves the switch and continues with the next node.
                    break;
            }
        }
    }

    /// <summary>
    /// The checks run in a fixed order; the first matching family decides, and a method name in
    /// several sets is handled by the earliest one.
    /// </summary>
    private Sink? InvocationSink(InvocationExpressionSyntax invocation)
    {
        // Unqualified, qualified and generic calls all give their last identifier.
        var method = MethodName(invocation);
        // Positional list with nulls for omitted or non-simple arguments.
        var args = Arguments(invocation.ArgumentList);
        // A call without a usable first positional argument is never a sink, even if a named sql
        // argument exists.
        if (method is null || args.Count == 0 || args[0] is not { } first)
            return null;

        // The receiver text is empty for unqualified calls; it is only used by the Dapper check.
        var receiver = (invocation.Expression as MemberAccessExpressionSyntax)?.Expression?.ToString() ?? "";
        // Methods with {0} placeholders are ruled out first, so a name also listed as raw is still
        // safe.
        if (AlwaysSafeMethods.Contains(method))
            return null; // {0}-Platzhalter: Werte werden parametrisiert

        // Raw methods take the text as their first argument.
        if (RawMethods.Contains(method))
        {
            // ExecuteQuery and ExecuteCommand are strict and only count when called on an object.
            var raw = method.Equals("ExecuteQuery", StringComparison.OrdinalIgnoreCase)
                || method.Equals("ExecuteCommand", StringComparison.OrdinalIgnoreCase);
            // An unqualified ExecuteQuery(…) is left alone.
            if (raw && invocation.Expression is not MemberAccessExpressionSyntax)
                return null; // nur als Methode eines Objekts (DataContext.ExecuteQuery)
            // The note is attached only to the EF Core raw methods, to point to their
            // parameterizing counterparts.
            var note = method.StartsWith("FromSqlRaw", StringComparison.OrdinalIgnoreCase)
                    || method.StartsWith("ExecuteSqlRaw", StringComparison.OrdinalIgnoreCase)
                    || method.Equals("SqlQueryRaw", StringComparison.OrdinalIgnoreCase)
                ? $"{method} setzt den Text unverändert ein; FromSql/ExecuteSql/SqlQuery mit $\"…\" parametrisieren automatisch."
                : null;
            // Other raw methods become lenient sinks that only need constant text.
            return new Sink(invocation, method, first, Strict: raw, note);
        }

        // These methods parameterize $"…" themselves, so only non-interpolated text is a concern.
        if (FormattableMethods.Contains(method))
        {
            // For SqlQuery(type, sql) the text is the second argument. The first argument counts
            // as a type when it is GetType(…) or an identifier ending in Type, as in
            // SqlQuery(GetType(Order), sql) or SqlQuery(orderType, sql).
            var index = method.Equals("SqlQuery", StringComparison.OrdinalIgnoreCase) && args.Count >= 2
                && (args[0] is GetTypeExpressionSyntax
                    || args[0] is IdentifierNameSyntax { Identifier.ValueText: var n } && n.EndsWith("Type", StringComparison.OrdinalIgnoreCase))
                    ? 1 : 0;
            // Index 1 is only chosen when at least two arguments exist, so the lookup stays in
            // range.
            if (args[index] is not { } sql || sql is InterpolatedStringExpressionSyntax)
                return null; // $"…" wird von der Methode parametrisiert
            // Untrusted, so this sink never creates wrappers or whole-statement findings.
            return new Sink(invocation, method, sql, Strict: true, Note: null, Trusted: false);
        }

        // Dapper methods count only when called on an object.
        if (DapperMethods.Contains(method) && invocation.Expression is MemberAccessExpressionSyntax)
        {
            // A named sql or commandText argument wins over the first position; the non-null first
            // argument is guaranteed by the check at the top.
            var sql = NamedArgument(invocation.ArgumentList, "sql", "commandText") ?? args[0]!;
            // The receiver text must look like a connection and contain neither cmd nor Command.
            // conn.Query(sql) gives a lenient, trusted sink; cmd.Execute(sql) a strict, untrusted
            // one.
            var connectionTarget = ConnectionLike.IsMatch(receiver) && !receiver.Contains("cmd", StringComparison.OrdinalIgnoreCase)
                && !receiver.Contains("Command", StringComparison.OrdinalIgnoreCase);
            // Strictness and trust are opposites here.
            return new Sink(invocation, method, sql, Strict: !connectionTarget, Note: null, Trusted: connectionTarget);
        }

        // Wrappers are looked up by method name only, so any method with a recorded wrapper name
        // is treated as one.
        if (knowledge.Wrappers.TryGetValue(method, out var wrappers))
        {
            // The first wrapper that finds its argument in this call decides.
            foreach (var wrapper in wrappers)
            {
                // A named argument matching the wrapper's parameter name wins over the recorded
                // position.
                var argument = NamedArgument(invocation.ArgumentList, wrapper.ParameterName)
                    ?? (args.Count > wrapper.ArgumentIndex ? args[wrapper.ArgumentIndex] : null);
                // Wrapper sinks are strict, so the passed text must look like SQL before it is
                // reported.
                if (argument is not null)
                    return new Sink(invocation, method, argument, Strict: true, Note: $"`{method}` führt den Text aus (siehe {wrapper.Location}).");
            }
        }

        // No sink family matched.
        return null;
    }

    // Ausdrucksklassifizierung (entspricht der C#-Variante, SyntaxNode-
    // Operationen werden für Visual Basic angepasst: $"…" ist
    // InterpolatedStringExpressionSyntax, & ist BinaryExpressionSyntax,
    // Zeichenkettenliterale tragen ihren Text im Token).
    private sealed class Classifier(VisualBasicAnalyzer analyzer, SyntaxNode origin)
    {
        /// <summary>
        /// Names whose local value is being resolved right now; a lookup of a name already in the
        /// set means a cycle such as a = b, b = a.
        /// </summary>
        private readonly HashSet<string> _resolving = new(StringComparer.OrdinalIgnoreCase);

        // Als Variablen belegte Delegaten-Parameter (LINQ): die Herkunftsklasse
        // des Lambda-Arguments wird beim Analysieren der Quelle eingetragen.
        private readonly Dictionary<string, SqlString> _lambdaValues = new(StringComparer.OrdinalIgnoreCase);

        // Position des auswertenden Ausdrucks: Zuweisungen hinter der
        // Verwendung sind wirkungslos.
        private readonly int _position = origin.SpanStart;

        // Visual-Basic-Eigenart: lokale Deklarationen wirken bis zum Prozedurende,
        // nachfolgende Zuweisungen überschreiben (auch innerhalb von Schleifen).
        private readonly SyntaxNode? _scope =
            origin.AncestorsAndSelf().OfType<MethodBlockBaseSyntax>().LastOrDefault() ??
            (SyntaxNode?)origin.AncestorsAndSelf().OfType<PropertyBlockSyntax>().FirstOrDefault();

        /// <summary>
        /// Every expression handed to Classify, plus StringBuilder calls that were folded in;
        /// Analyze uses it to claim nodes.
        /// </summary>
        public HashSet<SyntaxNode> Visited { get; } = [];

        /// <summary>
        /// Depth rises for nested constructs but not for concatenation, so a &amp; b &amp; c &amp;
        /// … of any length never hits the limit.
        /// </summary>
        public SqlString Classify(ExpressionSyntax expression, int depth = 0)
        {
            // Recorded even when the depth limit cuts the analysis short.
            Visited.Add(expression);
            // Past eight nested levels the expression is reported as an unknown member value
            // instead of being analyzed further.
            var result = depth > MaxDepth
                ? Unknown(expression, Origin.Member)
                : ClassifyCore(expression, depth);
            // The first line is set once, from the outermost expression that produced risky or
            // constant text; safe values leave it unset.
            if (result.FirstLine < 0 && (result.IsRisky || result.HasConstantText))
                result.FirstLine = LineOf(expression);
            // Callers may append to the returned object, so each call returns its own SqlString.
            return result;
        }

        /// <summary>
        /// The case order matters: the concatenation case must come before the general binary case,
        /// and the string literal case before other literals.
        /// </summary>
        private SqlString ClassifyCore(ExpressionSyntax expression, int depth)
        {
            switch (expression)
            {
                // String and character literals contribute their unquoted text.
                case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.StringLiteralExpression) || literal.IsKind(SyntaxKind.CharacterLiteralExpression):
                    return SqlString.Constant(literal.Token.ValueText);
                // Nothing becomes empty text; numbers, dates and Booleans become "0", which keeps
                // the template SQL-shaped without quote context.
                case LiteralExpressionSyntax literal:
                    // Nothing ergibt leeren Text; Zahlen, Datums- und Wahrheitswerte
                    // enthalten keinen Anführungszeichenkontext
                    return SqlString.Constant(literal.IsKind(SyntaxKind.NothingLiteralExpression) ? "" : "0");
                // Holes are classified one level deeper; plain text parts are copied as they are.
                case InterpolatedStringExpressionSyntax interpolated:
                    {
                        // An empty result that text and holes are appended to.
                        var result = new SqlString();
                        // Contents appear in source order, so the template rebuilds the string
                        // left to right.
                        foreach (var content in interpolated.Contents)
                        {
                            switch (content)
                            {
                                // The literal text between holes.
                                case InterpolatedStringTextSyntax text:
                                    result.AppendText(text.TextToken.ValueText);
                                    break;
                                case InterpolationSyntax interpolation:
                                    var part = Classify(interpolation.Expression, depth + 1);
                                    // A hole that is neither risky nor constant is a checked
                                    // value; "0" replaces it, so $"WHERE Id = {id}" with id As
                                    // Integer gives "WHERE Id = 0".
                                    if (part.IsRisky || part.HasConstantText)
                                        result.Append(part);
                                    else
                                        result.AppendText("0"); // geprüfter Wert
                                    break;
                            }
                        }
                        // The combined template with any risky parts of the holes.
                        return result;
                    }
                // Concatenation keeps the same depth, so long chains are analyzed fully.
                case BinaryExpressionSyntax binary when IsConcat(binary):
                    {
                        // The left result is fresh, so it can be extended in place.
                        var left = Classify(binary.Left, depth);
                        // Right-hand text and parts follow the left ones in order.
                        left.Append(Classify(binary.Right, depth));
                        return left;
                    }
                // Listed after the concatenation case, so only non-text operators reach it.
                case BinaryExpressionSyntax or UnaryExpressionSyntax:
                    return Safe(); // Vergleiche, Arithmetik, Not und Vorzeichen: immer boolesch/numerisch
                // Parentheses add a level but change nothing.
                case ParenthesizedExpressionSyntax parenthesized:
                    return Classify(parenthesized.Expression, depth + 1);
                // If(cond, a, b): both branches are analyzed and merged unless one is typed safe.
                case TernaryConditionalExpressionSyntax conditional:
                    return MergeTyped(conditional, [Classify(conditional.WhenTrue, depth + 1), Classify(conditional.WhenFalse, depth + 1)]);
                // If(a, b) with two operands: the value or its fallback, merged the same way.
                case BinaryConditionalExpressionSyntax coalesce:
                    return MergeTyped(coalesce, [Classify(coalesce.FirstExpression, depth + 1), Classify(coalesce.SecondExpression, depth + 1)]);
                // CStr and CObj keep the text; CInt, CDate and the like give value types.
                case PredefinedCastExpressionSyntax cast:
                    // CStr und CObj reichen den Text durch, die übrigen Umwandlungen ergeben Werttypen
                    return cast.Keyword.IsKind(SyntaxKind.CStrKeyword) || cast.Keyword.IsKind(SyntaxKind.CObjKeyword)
                        ? Classify(cast.Expression, depth + 1) : Safe();
                // CType, DirectCast and TryCast to a safe type are safe; any other target keeps
                // the inner value.
                case CastExpressionSyntax cast:
                    return IsSafeType(cast.Type) ? Safe() : Classify(cast.Expression, depth + 1);
                // Names are resolved through lambda values, parameters, locals, constants and
                // fields.
                case IdentifierNameSyntax identifier:
                    return ClassifyIdentifier(identifier, depth);
                case MemberAccessExpressionSyntax member:
                    return ClassifyMember(member, depth);
                case InvocationExpressionSyntax invocation:
                    return ClassifyInvocation(invocation, depth);
                // NameOf yields a fixed identifier, so only its last segment is kept as constant
                // text.
                case NameOfExpressionSyntax nameOf:
                    return SqlString.Constant(nameOf.Argument.ToString().Split('.').Last());
                case GetTypeExpressionSyntax or TypeOfExpressionSyntax
                    or ObjectCreationExpressionSyntax or LambdaExpressionSyntax
                    or ArrayCreationExpressionSyntax or TupleExpressionSyntax:
                    return Safe(); // GetType, TypeOf, New, Lambda, Arrays und Tupel liefern keinen Text
                // {a, b, c} merges the classification of every element.
                case CollectionInitializerSyntax collection:
                    return SqlString.Merge(Short(collection), LineOf(collection),
                        collection.Initializers.Select(i => Classify(i, depth + 1)).ToList());
                // Await yields the awaited expression's value.
                case AwaitExpressionSyntax awaited:
                    return Classify(awaited.Expression, depth + 1);
                // Me, MyBase and MyClass are object state whose content is not known.
                case MeExpressionSyntax or MyBaseExpressionSyntax or MyClassExpressionSyntax:
                    return Unknown(expression, Origin.Member);
                // Any other expression is treated as the result of an unknown call.
                default:
                    return Unknown(expression, Origin.Call);
            }
        }

        /// <summary>Ableitung einer Variablen oder eines Feldes über die zugewiesenen Werte.</summary>
        private SqlString ClassifyIdentifier(IdentifierNameSyntax identifier, int depth)
        {
            // Lambda parameters take precedence, because a Select lambda's parameter may share its
            // name with an outer local.
            var name = identifier.Identifier.ValueText;
            // The stored value is copied because callers append into results (as the concatenation
            // case does), which would otherwise alter the stored value.
            if (_lambdaValues.TryGetValue(name, out var value))
                return Copy(value);

            // The search stops at the nearest procedure, so parameters of outer methods are never
            // found.
            var parameter = ResolveParameter(identifier, name);
            if (parameter is not null)
            {
                // A parameter without As clause has no type and is not treated as safe.
                var type = parameter.AsClause?.Type;
                if (type is not null && IsSafeType(type))
                    return Safe();
                // Direct, so the finding can name the parameter itself.
                return ParameterValue(identifier, parameter, name, direct: true);
            }

            // Locals are checked before constants, so a local shadowing a constant of the same
            // name wins.
            if (ResolveLocal(name, depth) is { } resolved)
                return resolved;

            // A bare name matching a project constant becomes its literal value.
            if (analyzer.Knowledge.VbConstants.TryGetValue(name, out var fixedValue))
                return SqlString.Constant(fixedValue);

            // Bare calls to VB functions without parentheses, such as Now or Today, land here, as
            // do names of value-type fields anywhere in the project.
            if (SafeFunctions.Contains(name) || analyzer.Knowledge.VbSafeFields.Contains(name))
                return Safe();

            // A string field of the enclosing type that is never reassigned contributes its
            // literal.
            if (FieldWithFixedValue(identifier, name) is { } constant)
                return SqlString.Constant(constant);

            // Anything unresolved is an unknown member value.
            return Unknown(identifier, Origin.Member);
        }

        private SqlString ClassifyMember(MemberAccessExpressionSyntax member, int depth)
        {
            // Only the accessed name decides the first checks, whatever the receiver is.
            var accessed = member.Name.Identifier.ValueText;
            // x.Length, d.Year or rs.RecordCount are numeric or Boolean on any receiver.
            if (SafeMemberNames.Contains(accessed))
                return Safe();

            // Inside a With block the receiver is implicit and the expression is null; .Text and
            // the selected values of controls count as user input.
            if (member.Expression is null)
            {
                // Zugriff im With-Block, z. B. .Text
                return (accessed is "Text" or "SelectedValue" or "SelectedText")
                    ? Unknown(member, Origin.Parameter)
                    : Unknown(member, Origin.Member);
            }

            // The receiver written as text is treated as a possible type name.
            var expressionText = member.Expression.ToString();
            var typeName = expressionText.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
                ? expressionText[7..] : expressionText;
            // Shared members of value types, DateAndTime and Math are safe: Int32.MaxValue,
            // DateTime.Now, Math.PI.
            if (SafeTypeNames.Contains(typeName) || Names.Equals(typeName, "DateAndTime") || Names.Equals(typeName, "Math"))
                return Safe();
            // Enum members are safe when the last part of the receiver is a known enum:
            // Status.Active or Models.Status.Active.
            if (analyzer.Knowledge.VbEnums.Contains(typeName.Split('.').Last()))
                return Safe();

            // Tries the qualified form Type.Name first, then Me.Name with the bare name.
            if (analyzer.Knowledge.VbConstants.TryGetValue(member.ToString(), out var qualified)
                || member.Expression is MeExpressionSyntax
                   && analyzer.Knowledge.VbConstants.TryGetValue(accessed, out qualified))
                return SqlString.Constant(qualified);

            // Pass-through methods accessed without parentheses, such as sb.ToString, keep the
            // receiver's value.
            if (PassThroughMethods.Contains(accessed))
            {
                // A StringBuilder's ToString is replaced by the text built through its Append
                // calls.
                if (Names.Equals(accessed, "ToString")
                    && member.Expression is IdentifierNameSyntax builder
                    && IsStringBuilder(builder, out var declarator))
                    return ClassifyStringBuilder(builder.Identifier.ValueText, declarator!, depth);
                // Other pass-through members reduce to their receiver.
                return Classify(member.Expression, depth + 1);
            }

            // Me.field: safe if value-typed, its literal if never reassigned, otherwise an unknown
            // member.
            if (member.Expression is MeExpressionSyntax)
            {
                if (!analyzer.Knowledge.VbSafeFields.Contains(accessed))
                    return FieldWithFixedValue(member, accessed) is { } value
                        ? SqlString.Constant(value) : Unknown(member, Origin.Member);
                return Safe(); // Feld mit Werttyp
            }

            // obj.Field counts as safe when a value-type field of that name exists anywhere in the
            // project and the receiver is a plain identifier.
            if (analyzer.Knowledge.VbSafeFields.Contains(accessed) && member.Expression is IdentifierNameSyntax)
                return Safe(); // Feld mit Werttyp
            // Member paths matching the shared user-input pattern, and control properties such as
            // Text, count as user input.
            var input = CSharpAnalyzer.UserInputText.IsMatch(member.ToString())
                || (accessed is "Text" or "SelectedValue" or "SelectedText");

            // Parameter origin marks the value as coming from outside.
            if (input)
                return Unknown(member, Origin.Parameter);
            // Configuration reads are treated as internal values.
            if (ConfigRoot.IsMatch(typeName))
                return Unknown(member, Origin.Member);

            // The leftmost identifier of the chain decides the origin: for a.b(c).d it is a.
            var root = RootIdentifier(member.Expression);
            if (root is not null)
            {
                var rootName = root.Identifier.ValueText;
                // Inside a Select lambda, item.Name inherits the worst origin of the collection
                // being projected.
                if (_lambdaValues.TryGetValue(rootName, out var lambdaValue))
                    return lambdaValue.IsRisky
                        ? Unknown(member, lambdaValue.Worst, lambdaValue.Parts.FirstOrDefault()?.ParameterName)
                        : Unknown(member, Origin.Member);
                // A member of a parameter takes the parameter's origin, unless the parameter is of
                // a safe type or its name matches the configuration pattern.
                if (ResolveParameter(root, rootName) is { } rootParameter)
                {
                    var type = rootParameter.AsClause?.Type;
                    if (type is not null && IsSafeType(type))
                        return Safe();
                    return ConfigRoot.IsMatch(rootName) ? Unknown(member, Origin.Member)
                        : ParameterValue(member, rootParameter, rootName, direct: false);
                }
                // A member of a local is safe only if the local is typed safe; otherwise it gets
                // the higher of the local's worst origin and Member by the enum's numeric order,
                // plus the first parameter name found.
                if (ResolveLocal(rootName, depth) is { } local)
                    return IsTypedSafe(local)
                        ? Safe()
                        : Unknown(member, (Origin)Math.Max((int)(local.IsRisky ? local.Worst : Origin.Member), (int)Origin.Member),
                            local.Parts.FirstOrDefault(p => p.ParameterName is not null)?.ParameterName);
            }
            // No root or an unresolved root: unknown member value.
            return Unknown(member, Origin.Member);
        }

        private SqlString ClassifyInvocation(InvocationExpressionSyntax invocation, int depth)
        {
            // May be null for calls through an expression that is neither a name nor a member
            // access.
            var method = MethodName(invocation);
            // Positional arguments, with null for omitted ones.
            var args = Arguments(invocation.ArgumentList);
            // The receiver is null for unqualified calls, which is how VB functions like Trim(x)
            // are told apart from x.Trim().
            var receiver = invocation.Expression is MemberAccessExpressionSyntax access ? access.Expression : null;
            var receiverType = receiver?.ToString();
            // A call path that looks like user input, such as a request collection read, is marked
            // as outside input before any other rule.
            if (CSharpAnalyzer.UserInputText.IsMatch(invocation.Expression?.ToString() ?? ""))
                return Unknown(invocation, Origin.Parameter);

            // String.Format(provider?, format, …), String.Concat(…), String.Join(…)
            if (receiverType is not null
                && (Names.Equals(receiverType, "String") || Names.Equals(receiverType, "System.String")))
            {
                // String.Format(…) is expanded through its format string.
                if (Names.Equals(method, "Format") && args.Count > 0)
                    return ClassifyFormat(args, depth);
                // String.Concat appends every argument in order.
                if (Names.Equals(method, "Concat"))
                {
                    var result = new SqlString();
                    foreach (var arg in args.OfType<ExpressionSyntax>())
                        result.Append(Classify(arg, depth + 1));
                    return result;
                }
                // String.Join skips the separator and merges the joined values.
                if (Names.Equals(method, "Join") && args.Count >= 2)
                    return SqlString.Merge(Short(invocation), LineOf(invocation),
                        args.OfType<ExpressionSyntax>().Skip(1).Select(a => Classify(a, depth + 1)).ToList());
                // These return Boolean or Integer values.
                if (method is not null && (Names.Equals(method, "IsNullOrEmpty")
                    || Names.Equals(method, "IsNullOrWhiteSpace")
                    || Names.Equals(method, "Compare")
                    || Names.Equals(method, "Equals")))
                    return Safe(); // bool: IsNullOrEmpty/IsNullOrWhiteSpace/Compare/Equals
            }

            // Without a method name nothing more can be known.
            if (method is null)
                return Unknown(invocation, Origin.Call);

            // Funktion, die bekanntermaßen ein sicheres Ergebnis liefert
            if (SafeValueMethods.Contains(method) || receiver is null && SafeFunctions.Contains(method) || analyzer.Knowledge.ReturnsSafe(method))
                return Safe();

            // Convert.ToInt32, Math.Abs, Hilfsmethoden auf bekannten Typen
            if (receiverType is not null && (Names.Equals(receiverType, "Convert")
                || Names.Equals(receiverType, "Math") || SafeTypeNames.Contains(receiverType)))
                return Safe();

            // Escape-Methoden machen den Inhalt harmlos
            if (EscapeMethod.IsMatch(method))
                return Unknown(invocation, Origin.Escaped);

            // ID.Replace("'", "''") und Replace("]","]]")
            if (Names.Equals(method, "Replace"))
            {
                // Covers both x.Replace("'", "''") and Replace(x, "'", "''"), where the VB
                // function takes the subject first.
                var subject = receiver ?? (args.Count > 0 ? args[0] : null);
                // The search argument is compared by its source text, quotes included, so only a
                // literal "'" or "]" counts.
                var search = receiver is null ? (args.Count > 1 ? args[1] : null) : (args.Count > 0 ? args[0] : null);
                if (subject is not null
                    && search?.ToString() is "\"'\"" or "\"]\"")
                {
                    // If the subject was harmless anyway, its own classification is kept.
                    var inner = Classify(subject, depth + 1);
                    if (!inner.IsRisky)
                        return inner;
                    // Risky text that has its quotes or brackets doubled counts as escaped.
                    return Unknown(invocation, Origin.Escaped);
                }
            }

            // Trim(x), Left(x, 3) and CStr-like VB functions keep their first argument's value.
            if (receiver is null && PassThroughFunctions.Contains(method) && args.Count > 0
                && args[0] is { } first)
            {
                // Only the first argument is classified; lengths and other arguments are ignored.
                var inner = Classify(first, depth + 1);
                // Format(value) setzt den Typ fest
                return Names.Equals(method, "Format") && !inner.IsRisky ? Safe() : inner;
            }
            // Filtering and ordering a collection keep the origin of the source collection.
            if (receiver is not null && LinqPassThrough.Contains(method))
                return Classify(receiver, depth + 1);
            // A Select with a single lambda maps each element through the lambda body.
            if (receiver is not null && Names.Equals(method, "Select") && args.Count == 1
                && args[0] is LambdaExpressionSyntax lambda)
                return ClassifySelect(receiver, lambda, depth);

            // Methods such as x.Trim() keep the receiver's value.
            if (receiver is not null && PassThroughMethods.Contains(method))
            {
                // A StringBuilder's ToString() is rebuilt from its Append calls.
                if (Names.Equals(method, "ToString") && args.Count == 0
                    && receiver is IdentifierNameSyntax identifier && IsStringBuilder(identifier, out var declarator))
                    return ClassifyStringBuilder(identifier.Identifier.ValueText, declarator!, depth);
                // ToString mit Formatangabe setzt den Typ fest
                var inner = Classify(receiver, depth + 1);
                // ToString with a format argument, for example x.ToString("N2"), is safe when the
                // receiver was not risky.
                return Names.Equals(method, "ToString") && args.Count > 0 && !inner.IsRisky ? Safe() : inner;
            }

            // Lokale Funktionen und Helfer
            if (receiver is null && invocation.Expression is IdentifierNameSyntax name)
            {
                // Visual Basic writes indexing and delegate calls like method calls, so items(0)
                // on a parameter or local lands here.
                var identifier = name.Identifier.ValueText;
                // An indexed or invoked parameter carries the parameter's origin, but not as a
                // direct parameter.
                var parameter = ResolveParameter(name, identifier);
                if (parameter is not null
                    && !ConfigRoot.IsMatch(identifier))
                    return ParameterValue(invocation, parameter, identifier, direct: false);
                // A local with parameter origin keeps it; any other local gives an unknown member
                // value.
                if (ResolveLocal(identifier, depth) is { } local)
                    return local.IsRisky && local.Worst == Origin.Parameter
                        ? Unknown(invocation, Origin.Parameter, local.Parts.First().ParameterName)
                        : Unknown(invocation, Origin.Member);
            }

            // Any other method is an unknown call result.
            return Unknown(invocation, Origin.Call);
        }

        /// <summary>String.Format(provider, format, args…) und String.Format(format, args…).</summary>
        private SqlString ClassifyFormat(IReadOnlyList<ExpressionSyntax?> args, int depth)
        {
            // Format(format, args) oder Format(provider, format, args)
            var formatIndex = args.Count > 1 && args[0] is not LiteralExpressionSyntax && args[1] is LiteralExpressionSyntax ? 1 : 0;
            // The provider form is assumed when the first argument is not a literal and the second
            // is: String.Format(CultureInfo.InvariantCulture, "… {0}", x) gives a format index of
            // 1. Arguments after the format are classified in order, with null ones as empty text
            // so positions stay aligned.
            var arguments = args.Skip(formatIndex + 1)
                .Select(a => a is null ? SqlString.Constant("") : Classify(a, depth + 1)).ToList();
            // A format that is not a literal cannot be expanded; its value is followed by all
            // arguments.
            if (args[formatIndex] is not LiteralExpressionSyntax format)
            {
                // Omitted format arguments contribute nothing.
                var result = args[formatIndex] is { } f ? Classify(f, depth + 1) : new SqlString();
                foreach (var part in arguments) result.Append(part);
                return result;
            }
            // The literal's value without quotes is scanned for placeholders.
            var source = format.Token.ValueText;
            var templateResult = new SqlString();
            var lastEnd = 0;
            // Matches escaped braces {{ and }} and placeholders {n} with optional alignment or
            // format such as {0,5} or {1:N2}.
            foreach (Match match in Regex.Matches(source, @"\{\{|\}\}|\{(\d+)[^}]*\}"))
            {
                // Text between placeholders is copied as is.
                templateResult.AppendText(source[lastEnd..match.Index]);
                lastEnd = match.Index + match.Length;
                // An escaped brace writes one brace: "{{x}}" yields "{x}".
                if (!match.Groups[1].Success) { // Klammerescape
                    templateResult.AppendText(match.Value[..1]); continue;
                }
                // The digits are the argument index; out-of-range indexes contribute nothing.
                var index = int.Parse(match.Groups[1].Value);
                if (index < arguments.Count)
                    templateResult.Append(arguments[index]);
            }
            // The text after the last placeholder closes the template.
            templateResult.AppendText(source[lastEnd..]);
            return templateResult;
        }

        /// <summary>LINQ-Projektion: Select(Function(x) "'" &amp; x.Replace("'", "''") &amp; "'").</summary>
        private SqlString ClassifySelect(ExpressionSyntax source, LambdaExpressionSyntax lambda, int depth)
        {
            // Lambda parameter names; the first is the element, a second one the index.
            var parameters = lambda.SubOrFunctionHeader.ParameterList?.Parameters
                .Select(p => p.Identifier.Identifier.ValueText).ToList() ?? [];
            // A parameterless lambda cannot be mapped to elements.
            if (parameters.Count == 0)
                return Unknown(lambda, Origin.Call);
            // The source collection is classified before the lambda body, so its origin can be
            // given to the element parameter.
            var sourceValue = Classify(source, depth + 1);
            // A risky source gives the element one dynamic part named after the lambda parameter;
            // a source with only constant text passes its text; otherwise the element is safe.
            var itemValue = sourceValue.IsRisky
                ? SqlString.Single(new DynPart(parameters[0], sourceValue.Worst, LineOf(lambda),
                    sourceValue.Parts.FirstOrDefault()?.ParameterName))
                : sourceValue.HasConstantText && sourceValue.SafeParts == 0 ? sourceValue : Safe();
            // Previous values are saved so nested lambdas that reuse a parameter name get them
            // back afterwards.
            var shadowed = parameters.Select(p => (p, _lambdaValues.GetValueOrDefault(p))).ToList();
            // The element parameter now resolves to the source's value inside the body.
            _lambdaValues[parameters[0]] = itemValue;
            // The index of Select(Function(x, i) …) is always numeric.
            if (parameters.Count > 1)
                _lambdaValues[parameters[1]] = Safe(); // Index
            // The finally block restores the previous state even when classification throws.
            try
            {
                // A single-line lambda has one body expression; a multi-line lambda contributes
                // every Return expression found in its statements.
                var bodies = lambda switch
                {
                    SingleLineLambdaExpressionSyntax { Body: ExpressionSyntax body } => new List<ExpressionSyntax?> { body },
                    MultiLineLambdaExpressionSyntax multi => multi.Statements
                        .SelectMany(s => s.DescendantNodesAndSelf().OfType<ReturnStatementSyntax>())
                        .Select(r => r.Expression).OfType<ExpressionSyntax?>().ToList(),
                    _ => []
                };
                // The projected values are merged into one result for the whole Select.
                return SqlString.Merge(Short(lambda), LineOf(lambda), [.. bodies.Select(b => Classify(b!, depth + 1))]);
            }
            finally
            {
                // Restores the saved values, or removes names that had none before.
                foreach (var (parameter, previous) in shadowed)
                    if (previous is null) _lambdaValues.Remove(parameter);
                    else _lambdaValues[parameter] = previous;
            }
        }

        /// <summary>Nächste lokale Deklaration mit Zuweisungen davor.</summary>
        private SqlString? ResolveLocal(string name, int depth)
        {
            // Without an enclosing procedure or property, for example in a field initializer,
            // locals cannot be resolved.
            if (_scope is null)
                return null;
            // A recursive lookup of the same name yields empty text instead of looping.
            if (!_resolving.Add(name))
                return SqlString.Constant(""); // Selbstbezug während der Auflösung
            // The finally block always removes the name, including after the early returns below.
            try
            {
                // Holds the current value of the local as the scan advances.
                SqlString? value = null;
                // Risky parts of earlier assignments that a later assignment does not clearly
                // overwrite.
                List<DynPart> unsafeAssignments = [];
                // Becomes true once any declaration, loop or assignment for the name is seen.
                var found = false;
                // The declaration or assignment that last set the value, used by Overwrites.
                SyntaxNode? at = null;
                // Nodes are collected once per scope and cached, and visited in source order, so
                // later assignments replace earlier ones.
                foreach (var node in ScopeNodes.GetValue(_scope, CollectScopeNodes))
                {
                    // Assignments at or after the position being evaluated cannot affect it.
                    if (node.SpanStart >= _position && node is not ForEachStatementSyntax) // hinter der Verwendung: wirkungslos
                        continue;
                    switch (node)
                    {
                        // The Dim of the name; a declarator may list several names.
                        case VariableDeclaratorSyntax declarator
                            when declarator.Names.Any(n => Names.Equals(n.Identifier.ValueText, name)):
                            found = true;
                            // A local declared with a safe type is safe no matter what is
                            // assigned.
                            if (declarator.AsClause is SimpleAsClauseSyntax { Type: { } clauseType } && IsSafeType(clauseType))
                                return Safe();
                            // The declaration counts as the latest setter even without
                            // initializer.
                            at = declarator;
                            // Dim x As String without initializer leaves the value unset.
                            if (declarator.Initializer?.Value is not { } initializer)
                                continue;
                            // The initializer becomes the starting value.
                            value = Classify(initializer, depth + 1);
                            break;
                        // A For Each loop before the position whose control variable is this name.
                        case ForEachStatementSyntax forEach
                            when forEach.SpanStart < _position:
                            {
                                // The control variable is either declared in the loop header or an
                                // existing local.
                                var controlName = ControlVariableName(forEach);
                                if (controlName is null || !Names.Equals(controlName, name))
                                    continue;
                                found = true;
                                // For Each id As Integer In ids is safe whatever ids holds.
                                if (forEach.ControlVariable is VariableDeclaratorSyntax { AsClause: SimpleAsClauseSyntax { Type: { } t } } && IsSafeType(t))
                                    return Safe(); // typgebundene Schleifenvariable ist harmlos
                                // The loop variable gets one dynamic part named after itself with
                                // the worst origin of the collection, or the collection's constant
                                // text, or safe.
                                var iterated = Classify(forEach.Expression, depth + 1);
                                value = iterated.IsRisky
                                    ? SqlString.Single(new DynPart(name, iterated.Worst, LineOf(forEach),
                                        iterated.Parts.FirstOrDefault()?.ParameterName))
                                    : iterated.HasConstantText ? iterated : Safe();
                            }
                            // Leaves the switch to continue scanning.
                            break;
                        case AssignmentStatementSyntax
                        {
                            // Only assignments to the plain name count; obj.name = … does not.
                            Left: IdentifierNameSyntax { } left
                        } assignment when Names.Equals(left.Identifier.ValueText, name):
                            found = true;
                            // Classified before deciding whether it replaces or extends the value.
                            var rightValue = Classify(assignment.Right, depth + 1);
                            // A plain = that does not start with the name itself replaces the
                            // value; x = x & y, &= and += extend it.
                            if (assignment.IsKind(SyntaxKind.SimpleAssignmentStatement)
                                && !StartsWithSelf(assignment.Right, name))
                            {
                                // nicht sicher überschriebene Zuweisungen behalten
                                // ihre riskanten Bestandteile
                                if (value is not null && !Overwrites(assignment, at))
                                    unsafeAssignments.AddRange(value.RiskyParts.Select(p => p with { HasPlaceholder = false }));
                                // The new value replaces the old one.
                                value = rightValue;
                            }
                            else
                                (value ??= new SqlString()).Append(rightValue);
                            // Remembered for the next Overwrites check.
                            at = assignment;
                            break;
                    }
                }
                // No declaration or assignment in this scope: the caller goes on to constants and
                // fields.
                if (!found)
                    return null;
                // Declared but never given a value means empty text.
                value ??= SqlString.Constant("");
                // Kept risky parts from earlier assignments join the final value.
                value.Parts.AddRange(unsafeAssignments);
                return value;
            }
            finally
            {
                // Removing the name lets other branches of the expression resolve it again.
                _resolving.Remove(name);
            }
        }

        /// <summary>
        /// True when the leftmost operand is the name itself: sql = sql &amp; " AND …" or sql =
        /// (sql &amp; x).
        /// </summary>
        private static bool StartsWithSelf(ExpressionSyntax expression, string name) => expression switch
        {
            IdentifierNameSyntax identifier => Names.Equals(identifier.Identifier.ValueText, name),
            BinaryExpressionSyntax binary when IsConcat(binary) => StartsWithSelf(binary.Left, name),
            ParenthesizedExpressionSyntax parenthesized => StartsWithSelf(parenthesized.Expression, name),
            _ => false
        };

        /// <summary>
        /// Decides whether a plain assignment replaces the value or keeps earlier risky parts
        /// alongside it.
        /// </summary>
        private bool Overwrites(SyntaxNode current, SyntaxNode? previous)
        {
            // With no previous setter there is nothing to keep.
            if (previous is null)
                return true;
            // überschreibt, wenn die vorherige Zuweisung oder die Verwendung
            // im selben Block wie die neue Zuweisung liegt
            var statement = current.AncestorsAndSelf().OfType<StatementSyntax>().FirstOrDefault();
            // The region is the parent of the statement that holds the new assignment, such as the
            // If block or the method body; if it holds the previous setter or the use, the earlier
            // value cannot survive.
            return statement?.Parent is { } region
                && (region.Span.Contains(previous.Span) || region.Span.Contains(_position));
        }

        /// <summary>
        /// Local declarators from Dim or Using, For Each headers and assignments; field declarators
        /// are excluded.
        /// </summary>
        private static SyntaxNode[] CollectScopeNodes(SyntaxNode scope) =>
            [.. scope.DescendantNodes().Where(static n =>
                n is VariableDeclaratorSyntax { Parent: LocalDeclarationStatementSyntax or UsingStatementSyntax }
                    or ForEachStatementSyntax or AssignmentStatementSyntax)];

        /// <summary>
        /// Reads the loop variable from For Each x As T In … or For Each x In ….
        /// </summary>
        private static string? ControlVariableName(ForEachStatementSyntax forEach) => forEach.ControlVariable switch
        {
            VariableDeclaratorSyntax { Names.Count: > 0 } v => v.Names[0].Identifier.ValueText,
            IdentifierNameSyntax { Identifier.ValueText: var name } => name,
            _ => null
        };

        /// <summary>StringBuilder-Deklaration mit "New StringBuilder"-Anlage?</summary>
        private bool IsStringBuilder(IdentifierNameSyntax identifier, out VariableDeclaratorSyntax? declarator)
        {
            // The first declarator with that name anywhere in the scope is used, regardless of
            // position.
            var name = identifier.Identifier.ValueText;
            // A null scope gives no declarator, so a true result guarantees that the scope exists.
            declarator = _scope?.DescendantNodes().OfType<VariableDeclaratorSyntax>().FirstOrDefault(v =>
                v.Names.Any(n => Names.Equals(n.Identifier.ValueText, name)));
            // A name with no local declaration is not a known StringBuilder.
            if (declarator is null)
                return false;
            // Accepts As StringBuilder, As New StringBuilder(…) and = New StringBuilder(…).
            return declarator.AsClause switch
            {
                SimpleAsClauseSyntax { Type: { } type } => type.ToString().EndsWith("StringBuilder", StringComparison.OrdinalIgnoreCase),
                AsNewClauseSyntax { NewExpression: { } created } => created.ToString().Contains("StringBuilder", StringComparison.OrdinalIgnoreCase),
                _ => declarator.Initializer?.Value is ObjectCreationExpressionSyntax creation
                    && creation.Type.ToString().EndsWith("StringBuilder", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>StringBuilder-Inhalt (Anfangswert und Append/AppendFormat/AppendLine).</summary>
        private SqlString ClassifyStringBuilder(string name, VariableDeclaratorSyntax declarator, int depth)
        {
            // The StringBuilder's content is rebuilt as one SqlString.
            var value = new SqlString();
            // The creation may come from an As New clause or from an initializer.
            var creation = (declarator?.AsClause as AsNewClauseSyntax)?.NewExpression as ObjectCreationExpressionSyntax
                ?? declarator?.Initializer?.Value as ObjectCreationExpressionSyntax;
            // The initial text argument is included; a numeric literal is a capacity and adds no
            // text.
            if (Arguments(creation?.ArgumentList) is { Count: > 0 } initialArguments && initialArguments[0] is { } initial
                && !(initial is LiteralExpressionSyntax && initial.IsKind(SyntaxKind.NumericLiteralExpression)))
                // New StringBuilder("Text"); eine Kapazitätsangabe trägt keinen Text
                value.Append(Classify(initial, depth + 1));
            // Append calls on the name before the position, including chained ones such as
            // sb.Append(a).Append(b), whose root is sb.
            foreach (var call in _scope!.DescendantNodes().OfType<InvocationExpressionSyntax>()
                .Where(i => i.SpanStart < _position
                    && MethodName(i) is var m && m is not null
                    && (Names.Equals(m, "Append") || Names.Equals(m, "AppendLine") || Names.Equals(m, "AppendFormat"))
                    && i.Expression is MemberAccessExpressionSyntax { Expression: { } receiver }
                    && RootIdentifier(receiver) is { } id && Names.Equals(id.Identifier.ValueText, name))
                .OrderBy(i => i.ArgumentList?.SpanStart ?? i.SpanStart))
            {
                // Marking the call as visited keeps the sweep from reporting its argument
                // separately.
                Visited.Add(call); // der Aufruf gilt als ausgewertet
                var arguments = Arguments(call.ArgumentList);
                // AppendFormat is expanded like String.Format.
                if (Names.Equals(MethodName(call), "AppendFormat") && arguments.Count > 0)
                    value.Append(ClassifyFormat(arguments, depth));
                else if (arguments.Count > 0 && arguments[0] is { } arg)
                    value.Append(Classify(arg, depth + 1));
                // AppendLine adds a line break after its argument, or only a line break when
                // called without arguments.
                if (Names.Equals(MethodName(call), "AppendLine"))
                    value.AppendText("\n");
            }
            // The assembled content stands in for sb.ToString().
            return value;
        }

        /// <summary>Parameter der umgebenden Methode, Eigenschaft oder Lambda.</summary>
        private static ParameterSyntax? ResolveParameter(SyntaxNode node, string name)
        {
            // Ancestors are searched outwards from the node.
            foreach (var ancestor in node.Ancestors())
            {
                // Method blocks (including accessors and constructors), lambdas and parameterized
                // properties can all declare parameters.
                var parameters = (ancestor as MethodBlockBaseSyntax)?.BlockStatement.ParameterList
                    ?? (ancestor as LambdaExpressionSyntax)?.SubOrFunctionHeader.ParameterList
                    ?? (ancestor as PropertyBlockSyntax)?.PropertyStatement.ParameterList;
                // Names are compared without case.
                if (parameters?.Parameters.FirstOrDefault(p => Names.Equals(p.Identifier.Identifier.ValueText, name)) is { } parameter)
                    return parameter;
                // The search stops at the first procedure, so a lambda's parameters are found
                // before the method's, and an outer method is never reached. An accessor goes on
                // to its property, whose parameters it reads.
                if (ancestor is MethodBlockBaseSyntax and not AccessorBlockSyntax)
                    break; // nicht über den Prozedurrand hinaus
            }
            // The name is not a parameter of any enclosing procedure.
            return null;
        }

        private static SqlString ParameterValue(SyntaxNode node, ParameterSyntax parameter, string name, bool direct)
        {
            // Parameter privater Methoden (außerhalb von Interfaces) sind nur
            // intern erreichbar, die übrigen auch von außen
            var method = parameter.Parent?.Parent as MethodBaseSyntax;
            // A Private method outside an interface can only be called from its own type.
            var looksPrivate = method is not null && method.Parent is not InterfaceBlockSyntax
                && method.Modifiers.Any(m => m.IsKind(SyntaxKind.PrivateKeyword));
            // Private methods' parameters count as internal values, all others as outside input.
            var origin = looksPrivate ? Origin.Member : Origin.Parameter;
            // Only direct uses of private parameters get the explanatory suffix.
            var display = looksPrivate && direct ? $"{Short(node)} (Parameter einer privaten Methode)" : Short(node);
            // Parameters without As clause get no type name.
            var clauseType = parameter.AsClause?.Type.ToString();
            // String and System.String are normalized to "string"; other types are kept as
            // written.
            var typeName = clauseType is null ? null
                : Names.Equals(clauseType, "String") || Names.Equals(clauseType, "System.String") ? "string" : clauseType;
            // The type name is recorded only for direct parameter uses.
            return SqlString.Single(new DynPart(display, origin, LineOf(node), name)
                { IsDirectParameter = direct, TypeName = direct ? typeName : null });
        }

        /// <summary>Feld mit Zeichenketten-Initialisierung, das nie neu zugewiesen wird.</summary>
        private static string? FieldWithFixedValue(SyntaxNode node, string name)
        {
            // Only fields of the nearest enclosing type are considered.
            var type = node.Ancestors().OfType<TypeBlockSyntax>().FirstOrDefault();
            if (type?.Members.OfType<FieldDeclarationSyntax>().SelectMany(f => f.Declarators)
                .FirstOrDefault(d => d.Names.Any(n => Names.Equals(n.Identifier.ValueText, name)))?.Initializer?.Value
                is not LiteralExpressionSyntax { } literal || !literal.IsKind(SyntaxKind.StringLiteralExpression))
                return null;
            // Any assignment to the name in the type, bare or through Me, rules out a fixed value;
            // an assignment to a same-named local counts as well.
            var assigned = type!.DescendantNodes().OfType<AssignmentStatementSyntax>().Any(a => a.Left switch
            {
                IdentifierNameSyntax identifier => Names.Equals(identifier.Identifier.ValueText, name),
                MemberAccessExpressionSyntax { Expression: MeExpressionSyntax } m => Names.Equals(m.Name.Identifier.ValueText, name),
                _ => false
            });
            // The literal's value without quotes is returned.
            return assigned ? null : literal.Token.ValueText; // nie neu zugewiesen
        }

        /// <summary>
        /// Returns the leftmost identifier through member accesses, calls, parentheses and ?.
        /// accesses.
        /// </summary>
        private static IdentifierNameSyntax? RootIdentifier(ExpressionSyntax expression) => expression switch
        {
            IdentifierNameSyntax identifier => identifier,
            MemberAccessExpressionSyntax member => RootIdentifier(member.Expression),
            InvocationExpressionSyntax invocation => RootIdentifier(invocation.Expression),
            ParenthesizedExpressionSyntax parenthesized => RootIdentifier(parenthesized.Expression),
            ConditionalAccessExpressionSyntax conditional => RootIdentifier(conditional.Expression),
            _ => null
        };

        private bool IsSafeType(TypeSyntax type)
        {
            // A trailing ? marks a nullable value type and is removed.
            var text = type.ToString().TrimEnd('?');
            // A collection of a safe type is safe: List(Of Integer) gives Integer, and Long()
            // gives Long.
            var generic = Regex.Match(text,
                @"^(?:(?:I?List|IEnumerable|I?Collection|IReadOnlyList|IReadOnlyCollection|I?Set|HashSet)\(Of\s+(.+)\)|(.+)\(\))$",
                RegexOptions.IgnoreCase);
            // Group 1 is the element type of a generic collection, group 2 that of an array.
            if (generic.Success)
                text = (generic.Groups[1].Success ? generic.Groups[1].Value : generic.Groups[2].Value).TrimEnd('?');
            // Seven characters, the length of "System.".
            if (text.StartsWith("System.", StringComparison.OrdinalIgnoreCase)) text = text[7..];
            // Twelve characters, the length of "Nullable(Of ", so Nullable(Of Integer) gives
            // Integer.
            if (text.StartsWith("Nullable(Of ", StringComparison.OrdinalIgnoreCase)) text = text[12..].TrimEnd(')');
            // Value types, VB enums and enums known to the C# analysis count as safe.
            return SafeTypeNames.Contains(text) || analyzer.Knowledge.VbEnums.Contains(text) || analyzer.Knowledge.Enums.Contains(text);
        }

        /// <summary>Ist eine Alternative typgebunden sicher, gilt der ganze Ausdruck als sicher.</summary>
        private static SqlString MergeTyped(ExpressionSyntax node, List<SqlString> branches) =>
            branches.Any(IsTypedSafe) ? Safe() : SqlString.Merge(Short(node), LineOf(node), branches);

        /// <summary>
        /// True only for a result without risk that has safe parts and whose template is exactly
        /// "0", such as the result of CInt(x).
        /// </summary>
        private static bool IsTypedSafe(SqlString s) => !s.IsRisky && s.SafeParts > 0
            && s.Template.ToString() == "0";

        /// <summary>
        /// A new SqlString with the same content, so appending to it leaves the original unchanged.
        /// </summary>
        private static SqlString Copy(SqlString value)
        {
            // An empty container that receives the copied parts.
            var copy = new SqlString();
            copy.Append(value);
            return copy;
        }

        private static SqlString Safe() => SqlString.Single(new DynPart("", Origin.SafeType, 0));

        /// <summary>
        /// The node's shortened text and line identify the dynamic part in findings.
        /// </summary>
        private static SqlString Unknown(SyntaxNode node, Origin origin, string? parameterName = null) =>
            SqlString.Single(new DynPart(Short(node), origin, LineOf(node), parameterName));

        /// <summary>
        /// Converted from Roslyn's zero-based line to a one-based line.
        /// </summary>
        private static int LineOf(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        /// <summary>
        /// Produces a one-line display text of at most 58 characters.
        /// </summary>
        private static string Short(SyntaxNode node)
        {
            // Every run of whitespace, including line breaks, collapses to one space.
            var text = Regex.Replace(node.ToString(), @"\s+", " ");
            // Longer text keeps its first 57 characters followed by an ellipsis.
            return text.Length <= 60 ? text : text[..57] + "…";
        }

        /// <summary>
        /// Static and keyed weakly by the scope node, so all classifiers share one collected node
        /// list per procedure for as long as the syntax tree exists.
        /// </summary>
        private static readonly ConditionalWeakTable<SyntaxNode, SyntaxNode[]> ScopeNodes = new();
    }
}
