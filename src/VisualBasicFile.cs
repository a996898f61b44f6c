using Microsoft.CodeAnalysis;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Represents a VisualBasic file.
/// </summary>
/// <param name="Path">Path.</param>
/// <param name="RelativePath">Relative path.</param>
/// <param name="Tree">Tree.</param>
/// <param name="Lines">Lines.</param>

internal sealed record VisualBasicFile(
    string Path,
    string RelativePath,
    SyntaxTree Tree,
    string[] Lines);
