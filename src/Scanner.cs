/*
 * Finds rule violations in C#, Visual Basic and SQL files under a root folder or in a single file,
 * and returns them as a sorted, filtered list with per-file error messages. Code files are parsed
 * in parallel. All parsed trees then feed one shared knowledge object: return classification runs
 * over them, and wrapper detection is repeated until it finds nothing new. The per-file analyzers
 * then run against that knowledge, so it must be complete before analysis starts. The error bag
 * and the progress counter are shared by every parallel loop, and a failure in one file is
 * recorded without stopping the others.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DALSARIO.CodeScanner.Core;

public static class Scanner
{
    /// <summary>
    /// Scans a file or folder. Work is isolated per file: a broken file is reported as
    /// failed and does not stop the rest of the run.
    /// </summary>
    public static async Task<ScanResult> ScanAsync(
        ScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The scan is synchronous and runs on the thread pool. The token passed to Task.Run only
        // stops a task that has not started yet; once running, Scan watches the token through its
        // own ParallelOptions.
        return await Task.Run(() => Scan(options, progress, cancellationToken), cancellationToken);
    }

    public static ScanResult Scan(
        ScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The wall-clock start goes into StartedAt, and the stopwatch measures Duration
        // independently of clock changes.
        var started = DateTimeOffset.Now;
        var timer = Stopwatch.StartNew();

        // The root is made absolute so that relative paths and the RootPath in the result do not
        // depend on the current directory.
        var root = Path.GetFullPath(options.RootPath);
        // A concurrent bag is needed because the parallel loops add messages from several threads
        // at once.
        var errors = new System.Collections.Concurrent.ConcurrentBag<string>();

        // --- Enumeration --------------------------------------------------
        var files = File.Exists(root)
            ? new List<string> { root }
            : EnumerateFiles(root, options).ToList();

        // For a single-file root, relative paths are computed against the file's folder, so
        // findings show just the file name.
        var baseDirectory = File.Exists(root) ? Path.GetDirectoryName(root)! : root;

        // A single-file root skips EnumerateFiles and its language checks, so a .cs or .vb root is
        // parsed even when its language is disabled. A file with any other extension lands in no
        // list.
        var csFiles = files.Where(file =>
            file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)).ToList();
        var vbFiles = files.Where(file =>
            file.EndsWith(".vb", StringComparison.OrdinalIgnoreCase)).ToList();
        var sqlFiles = files.Where(file =>
            file.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).ToList();

        // This counter is shared by the progress reports of all analysis loops and is only changed
        // through Interlocked.Increment.
        var done = 0;

        // --- Phase 1: independent syntax read ----------------------------
        var parsed = new System.Collections.Concurrent.ConcurrentBag<CSharpFile>();
        // Cancellation makes Parallel.ForEach throw OperationCanceledException. Every catch filter
        // here excludes that exception, so it leaves Scan instead of being recorded as a file
        // error.
        Parallel.ForEach(csFiles,
            new ParallelOptions { CancellationToken = cancellationToken },
            file =>
            {
                try
                {
                    var text = ReadText(file);
                    var lines = SplitLines(text);
                    // A file-level suppression marker drops the file before parsing, so it
                    // contributes neither findings nor wrapper knowledge, nor does it count in
                    // the progress total.
                    if (Suppression.IsFileSuppressed(lines))
                    {
                        return;
                    }
                    // Preview is the parse language version.
                    var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(
                        text,
                        Microsoft.CodeAnalysis.CSharp.CSharpParseOptions.Default
                            .WithLanguageVersion(Microsoft.CodeAnalysis.CSharp.LanguageVersion.Preview),
                        path: file,
                        cancellationToken: cancellationToken);
                    // The file keeps its split lines alongside the tree, presumably for line-based
                    // lookups during analysis.
                    parsed.Add(new CSharpFile(file, Relative(baseDirectory, file), tree, lines));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add($"{Relative(baseDirectory, file)}: {ex.Message}");
                }
            });

        // Visual Basic files are parsed whenever they were enumerated, independent of
        // ScanVisualBasic, because their declarations also feed the shared knowledge.
        var parsedVb = new System.Collections.Concurrent.ConcurrentBag<VisualBasicFile>();
        Parallel.ForEach(vbFiles,
            new ParallelOptions { CancellationToken = cancellationToken },
            file =>
            {
                try
                {
                    var text = ReadText(file);
                    var lines = SplitLines(text);
                    if (Suppression.IsFileSuppressed(lines))
                    {
                        return;
                    }
                    var tree = Microsoft.CodeAnalysis.VisualBasic.VisualBasicSyntaxTree.ParseText(
                        text,
                        path: file,
                        cancellationToken: cancellationToken);
                    parsedVb.Add(new VisualBasicFile(file, Relative(baseDirectory, file), tree, lines));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add($"{Relative(baseDirectory, file)}: {ex.Message}");
                }
            });

        // Progress advances once for each parsed file of an enabled language and each SQL file, so
        // the total is counted after parsing; file-suppressed and unreadable code files are left out.
        var total = (options.ScanCSharp ? parsed.Count : 0) + (options.ScanVisualBasic ? parsedVb.Count : 0)
                  + (options.ScanSql ? sqlFiles.Count : 0);

        // --- Phase 2: knowledge + return classification ------------------
        var knowledge = new CSharpKnowledge();
        // Knowledge is gathered sequentially from every parsed file of both languages before any
        // analyzer is built.
        foreach (var file in parsed)
        {
            knowledge.Collect(file);
        }
        foreach (var file in parsedVb)
        {
            VisualBasicAnalyzer.Collect(knowledge, file);
        }

        var analyzer = new CSharpAnalyzer(knowledge);
        var vbAnalyzer = new VisualBasicAnalyzer(knowledge);
        // Return classification runs over all files twice, one file at a time, so on the second
        // pass every file has already been through one complete pass.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var file in parsed)
            {
                // RunStep records an exception under the file's relative path, and the loop
                // continues with the next file.
                RunStep(errors, file.RelativePath, () => analyzer.ClassifyReturns(file));
            }
            foreach (var file in parsedVb)
            {
                RunStep(errors, file.RelativePath, () => vbAnalyzer.ClassifyReturns(file));
            }
        }

        // --- Phase 3: SQL wrapper detection (repeated until stable) -----
        for (var round = 0; round < 4; round++)
        {
            // Each round searches all files again into a fresh bag, for at most four rounds.
            // knowledge.Wrappers is only changed after both parallel loops finish, so it is not
            // written while files are being searched.
            var found = new System.Collections.Concurrent.ConcurrentBag<SqlWrapper>();
            Parallel.ForEach(parsed,
                new ParallelOptions { CancellationToken = cancellationToken },
                file =>
                {
                    try
                    {
                        foreach (var wrapper in analyzer.FindWrappers(file))
                        {
                            found.Add(wrapper);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        errors.Add($"{file.RelativePath}: {ex.Message}");
                    }
                });
            Parallel.ForEach(parsedVb,
                new ParallelOptions { CancellationToken = cancellationToken },
                file =>
                {
                    try
                    {
                        foreach (var wrapper in vbAnalyzer.FindWrappers(file))
                        {
                            found.Add(wrapper);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        errors.Add($"{file.RelativePath}: {ex.Message}");
                    }
                });

            var added = 0;
            // Wrappers are keyed by name and then by argument index. The first wrapper reaching a
            // free index is kept, and later ones with the same index are skipped; which one
            // arrives first depends on the order the bag is enumerated.
            foreach (var wrapper in found)
            {
                if (!knowledge.Wrappers.TryGetValue(wrapper.Name, out var list))
                {
                    // The first wrapper seen for a name creates that name's list.
                    knowledge.Wrappers[wrapper.Name] = list = [];
                }

                if (list.Any(existing => existing.ArgumentIndex == wrapper.ArgumentIndex))
                {
                    continue;
                }
                list.Add(wrapper);
                added++;
            }
            // A round that adds nothing ends the search early. For example, if round one adds
            // three wrappers and round two adds none, no third round runs.
            if (added == 0)
            {
                break;
            }
        }

        // --- Phase 4: analysis -------------------------------------------
        var findings = new System.Collections.Concurrent.ConcurrentBag<Finding>();

        // C# files are always parsed for knowledge, but they only produce findings when ScanCSharp
        // is set.
        if (options.ScanCSharp)
        {
            Parallel.ForEach(parsed,
                new ParallelOptions { CancellationToken = cancellationToken },
                file =>
                {
                    try
                    {
                        foreach (var finding in analyzer.Analyze(file, options.IncludeUnexecutedSql))
                        {
                            findings.Add(finding);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        errors.Add($"{file.RelativePath}: {ex.Message}");
                    }
                    // Progress is reported after the try/catch, so a file whose analysis failed
                    // still advances the count. Reports from different threads may arrive out of
                    // order.
                    progress?.Report(new ScanProgress(Interlocked.Increment(ref done), total, file.RelativePath));
                });
        }

        if (options.ScanVisualBasic)
        {
            Parallel.ForEach(parsedVb,
                new ParallelOptions { CancellationToken = cancellationToken },
                file =>
                {
                    try
                    {
                        foreach (var finding in vbAnalyzer.Analyze(file, options.IncludeUnexecutedSql))
                        {
                            findings.Add(finding);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        errors.Add($"{file.RelativePath}: {ex.Message}");
                    }
                    progress?.Report(new ScanProgress(Interlocked.Increment(ref done), total, file.RelativePath));
                });
        }

        if (options.ScanSql)
        {
            Parallel.ForEach(sqlFiles,
                new ParallelOptions { CancellationToken = cancellationToken },
                file =>
                {
                    var relative = Relative(baseDirectory, file);
                    try
                    {
                        var text = ReadText(file);
                        var lines = SplitLines(text);
                        // A suppressed SQL file still reports progress because the total counts
                        // every SQL file, not only those analysed.
                        if (Suppression.IsFileSuppressed(lines))
                        {
                            progress?.Report(new ScanProgress(Interlocked.Increment(ref done), total, relative));
                            return;
                        }
                        // The SQL analyzer writes its own messages into this list, and they are
                        // then moved into the shared bag.
                        var scriptErrors = new List<string>();
                        foreach (var finding in TSqlAnalyzer.Analyze(file, relative, text, lines, scriptErrors))
                        {
                            findings.Add(finding);
                        }
                        foreach (var scriptError in scriptErrors)
                        {
                            errors.Add(scriptError);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        errors.Add($"{relative}: {ex.Message}");
                    }
                    progress?.Report(new ScanProgress(Interlocked.Increment(ref done), total, relative));
                });
        }

        // Findings below MinimumSeverity are dropped. For each file, line and rule only the first
        // finding is kept, and which one comes first depends on the bag's enumeration order.
        var ordered = findings
            .Where(f => f.Severity >= options.MinimumSeverity)
            .DistinctBy(f => (f.FilePath, f.Line, f.RuleId))
            .ToList();
        // After merging, findings are sorted by severity, highest first, then by relative path
        // ignoring case, then by line.
        ordered = MergeRepeatedExecutions(ordered)
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Line)
            .ToList();

        // FilesScanned counts every enumerated file of an enabled language, including suppressed
        // and unreadable ones, unlike the progress total. Errors are sorted so their output order
        // does not depend on thread timing.
        return new ScanResult
        {
            RootPath = root,
            Findings = ordered,
            FilesScanned = (options.ScanCSharp ? csFiles.Count : 0)
                         + (options.ScanVisualBasic ? vbFiles.Count : 0)
                         + (options.ScanSql ? sqlFiles.Count : 0),
            Duration = timer.Elapsed,
            StartedAt = started,
            Errors = errors.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// If the same statement is sent to the database from several places, the findings are
    /// combined into one entry.
    /// </summary>
    private static IEnumerable<Finding> MergeRepeatedExecutions(IEnumerable<Finding> findings)
    {
        // Findings built from text parts are keyed by the part lines, the dynamic parts
        // and the suppression state, otherwise
        // one marker could pair with another marker's text.
        foreach (var group in findings.GroupBy(f =>
            f.PartLines.Count == 0
                ? $"{f.FilePath}|{f.Line}|{f.RuleId}"
                : $"{f.FilePath}|{f.RuleId}|{f.Suppressed}|{string.Join(",", f.PartLines)}|{string.Join("\u00a6", f.DynamicParts)}"))
        {
            var members = group.OrderBy(f => f.Line).ToList();
            // Findings without part lines are keyed on file, line and rule, which DistinctBy has
            // already made unique, so only findings built from text parts can form groups larger
            // than one.
            if (members.Count == 1)
            {
                yield return members[0];
                continue;
            }
            var lines = string.Join(", ", members.Skip(1).Select(f => f.Line));
            yield return members[0] with
            {
                Reason = $"{members[0].Reason} Derselbe Text wird auch in Zeile {lines} ausgeführt."
            };
        }
    }

    private static IEnumerable<string> EnumerateFiles(string root, ScanOptions options)
    {
        // The default folder exclusions are compared without regard to case.
        var excludedDirectories = new HashSet<string>(ScanOptions.DefaultExcludedDirectories,
            StringComparer.OrdinalIgnoreCase);
        // Patterns are normalised to forward slashes, with surrounding whitespace and slashes
        // removed, so " \obj\ " becomes "obj". Patterns that end up empty are dropped.
        var patterns = options.ExcludePatterns.Select(p => p.Trim().Replace('\\', '/').Trim('/'))
            .Where(p => p.Length > 0).ToList();

        // A simple directory name such as "bin" excludes every folder with that name.
        foreach (var pattern in patterns.Where(p => !p.Contains('/') && !p.Contains('*') && !p.Contains('.')))
        {
            // Such a name also reaches Matches as a pattern, where it excludes files with exactly
            // that name as well.
            excludedDirectories.Add(pattern);
        }

        // An explicit stack walks the tree depth-first without recursion.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();

            IEnumerable<string> entries;
            try
            {
                // ToList forces the listing inside the try. Only access denial is skipped; other
                // IO errors leave EnumerateFiles and therefore Scan.
                entries = Directory.EnumerateFileSystemEntries(directory).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                // Patterns are matched against this root-relative path with forward slashes,
                // whatever the platform separator is.
                var relative = Relative(root, entry).Replace('\\', '/');

                // Patterns apply to both files and folders, and a matching folder is never
                // descended into.
                if (patterns.Any(p => Matches(relative, name, p)))
                {
                    continue;
                }

                if (Directory.Exists(entry))
                {
                    if (excludedDirectories.Contains(name))
                    {
                        continue;
                    }
                    // Do not follow symbolic links; this prevents endless loops.
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    stack.Push(entry);
                    continue;
                }

                // .cs and .vb files are both collected when either language is enabled, so each
                // language's files add knowledge even when only the other is analysed.
                var supported = ((options.ScanCSharp || options.ScanVisualBasic) && name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                    || ((options.ScanVisualBasic || options.ScanCSharp) && name.EndsWith(".vb", StringComparison.OrdinalIgnoreCase))
                    || (options.ScanSql && name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase));

                // Generated service, client and IoC files (.g.cs,
                // .g.i.cs, .g.vb and .g.i.vb) come from the same service methods.
                // Their public wrapper bodies are intentionally thin and therefore
                // repeat one complete finding for every generated overload.
                var generated = name.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".g.i.cs", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".g.vb", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".g.i.vb", StringComparison.OrdinalIgnoreCase);

                // Only files of a supported extension that are not generated are returned.
                if (supported && !generated)
                {
                    yield return entry;
                }
            }
        }
    }

    private static bool Matches(string relative, string name, string pattern)
    {
        if (pattern.Contains('*'))
        {
            // "**/" stands for any number of folders, none included, and "**" elsewhere becomes
            // ".*"; both may cross folder boundaries, while a single "*" stays within one path
            // segment. "**" is replaced first so its escaped form is not split into two single stars.
            var regex = "^" + Regex.Escape(pattern)
                .Replace(@"\*\*/", "(.*/)?")
                .Replace(@"\*\*", ".*")
                .Replace(@"\*", "[^/]*") + "$";
            return Regex.IsMatch(relative, regex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
        }
        // "src/Gen" matches "src/Gen", "src/Gen/a.cs" and "x/src/Gen/b.cs", but not
        // "src/Generated".
        if (pattern.Contains('/'))
        {
            return relative.Equals(pattern, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase)
                || relative.Contains("/" + pattern + "/", StringComparison.OrdinalIgnoreCase);
        }
        // Without stars or slashes, the pattern must equal the entry name exactly, ignoring case,
        // for example "Foo.Designer.cs".
        return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);

        // Strict UTF-8 decoding fails on bytes that are not valid UTF-8, such as a
        // UTF-16 byte order mark; without it .NET would replace them with "?"
        // and the SQL text could be lost.
        try
        {
            // GetString keeps a UTF-8 byte order mark as U+FEFF, so it is trimmed here.
            return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(bytes).TrimStart('\uFEFF');
        }
        catch (System.Text.DecoderFallbackException)
        {
            // FF FE is the UTF-16 little-endian byte order mark; it is skipped and the remaining
            // bytes are decoded as UTF-16.
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                return System.Text.Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            }
            // Latin1 maps every byte to a character, so this fallback cannot fail to decode.
            return System.Text.Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Splitting on line feeds and trimming carriage returns makes LF and CRLF files produce the
    /// same lines.
    /// </summary>
    private static string[] SplitLines(string text)
        => text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

    private static string Relative(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        // "." means the path is the root itself, and in that case the file name is shown instead.
        return relative == "." ? Path.GetFileName(path) : relative;
    }

    /// <summary>
    /// RunStep wraps the sequential classification steps with the same error handling used inside
    /// the parallel loops: cancellation propagates, and any other exception becomes one message.
    /// </summary>
    private static void RunStep(
        System.Collections.Concurrent.ConcurrentBag<string> errors,
        string relative,
        Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            errors.Add($"{relative}: {ex.Message}");
        }
    }
}
