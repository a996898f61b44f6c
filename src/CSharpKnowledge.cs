/*
 * Builds shared lookup tables from parsed C# syntax trees: enum names, the names of methods that
 * take a FormattableString parameter, fields whose declared type is in
 * CSharpAnalyzer.SafeTypeNames, and literal values of const or static readonly fields. Collect is
 * called per file and only adds or overwrites entries, so the tables build up across every file
 * passed in. Collect does not write the wrapper map, the VB tables or the two returning-method
 * sets. ReturnsSafe answers from those two sets.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALSARIO.CodeScanner.Core;

/// <summary>
/// Pairs a file's path and relative path with its parsed syntax tree and its source lines.
/// </summary>
internal sealed record CSharpFile(
    string Path,
    string RelativePath,
    Microsoft.CodeAnalysis.SyntaxTree Tree,
    string[] Lines
);

internal sealed record SqlWrapper(
    /// <summary>
    /// メソッド/関数名
    /// </summary>
    string Name,
    /// <summary>
    /// SQL が渡される引数番号（0始まり）
    /// </summary>
    int ArgumentIndex,
    /// <summary>
    /// 引数名（名前付き引数で使用可能用の拡張）
    /// </summary>
    string? ParameterName,
    /// <summary>
    /// 定義位置
    /// </summary>
    string Location
);

internal sealed class CSharpKnowledge
{
    // C# の定数定義
    public Dictionary<string, string> Constants { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// C# の列挙型
    /// </summary>
    public HashSet<string> Enums { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// ラッパーメソッドの情報一覧。
    /// キーはメソッド名、値は複数引数位置やオーバーロードを表現できるリスト。
    /// </summary>
    public Dictionary<string, List<SqlWrapper>> Wrappers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// VB.NET の定数辞書（C#キャッシュと同じ構造）。
    /// キーは大文字小文字を無視して解決する。
    /// </summary>
    public Dictionary<string, string> VbConstants { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// VB.NET の列挙型セット。大文字小文字を無視して解決する。
    /// </summary>
    public HashSet<string> VbEnums { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds bare field names without their class, so a field with the same name in any class
    /// matches.
    /// </summary>
    public HashSet<string> SafeFields { get; } = new(StringComparer.Ordinal);
    public HashSet<string> VbSafeFields { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    // General Calling
    public HashSet<string> SafeReturningMethods { get; } =
        new(StringComparer.OrdinalIgnoreCase) { };

    /// <summary>
    /// 危険な戻り値を持つメソッド群。
    /// </summary>
    public HashSet<string> UnsafeReturningMethods { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled by Collect with method names only, so every overload and every class with that name
    /// matches.
    /// </summary>
    public HashSet<string> FormattableStringMethods { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// パフォーマンスのため、収集は重いのですべてのクラスが揃った後に行う
    /// </summary>
    public void Collect(CSharpFile file)
    {
        var root = file.Tree.GetRoot();
        // --- Constants / Enums ---
        foreach (var ed in root.DescendantNodes().OfType<EnumDeclarationSyntax>())
            Enums.Add(ed.Identifier.Text);

        // メソッドの収集
        foreach (var m in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
        {
            // 引数に FormattableString がある場合、
            // ※ SQL ラッパーのような挙動を持つメソッドとみなす
            var hasFormattable = m.ParameterList.Parameters
                .Any(p => p.Type?.ToString().EndsWith("FormattableString", StringComparison.Ordinal) == true);
            // The test is on the type's text: both "FormattableString" and
            // "System.FormattableString" end with the suffix and match.
            if (hasFormattable)
                FormattableStringMethods.Add(m.Identifier.Text);
        }

        foreach (var fd in root.DescendantNodes().OfType<FieldDeclarationSyntax>())
        {
            // Example: "System.String?" has its "?" trimmed and then its "System." prefix removed,
            // leaving "String" for the lookup. Only a leading "System." is removed.
            var typeText = fd.Declaration.Type.ToString().TrimEnd('?');
            var normalized = typeText.StartsWith("System.", StringComparison.Ordinal) ? typeText[7..] : typeText;
            if (CSharpAnalyzer.SafeTypeNames.Contains(normalized))
            {
                foreach (var v in fd.Declaration.Variables)
                    SafeFields.Add(v.Identifier.Text);
            }

            // 定数の判定: const または static readonly のフィールド
            var isConst = fd.Modifiers.Any(SyntaxKind.ConstKeyword);
            // A field counts as a constant if it is const, or if it is both static and readonly.
            var isStaticReadonly = fd.Modifiers.Any(SyntaxKind.StaticKeyword)
                                   && fd.Modifiers.Any(SyntaxKind.ReadOnlyKeyword);
            if (!isConst && !isStaticReadonly) continue;
            // When the parent is a type declaration, each value is also stored under "Type.Field"
            // as well as under the bare field name.
            var owner = fd.Parent as BaseTypeDeclarationSyntax;
            foreach (var v in fd.Declaration.Variables)
            {
                // Only plain literal initializers are kept, so concatenations and method calls are
                // skipped. For example, const string T = "Users" in class Repo stores T and Repo.T
                // as Users.
                if (v.Initializer?.Value is not LiteralExpressionSyntax lit) continue;
                // ValueText is the literal's value with its quotes and escapes removed.
                var val = lit.Token.ValueText;
                // If two fields share a name, the one seen last replaces the earlier value.
                Constants[v.Identifier.Text] = val;
                if (owner is not null)
                    Constants[$"{owner.Identifier.Text}.{v.Identifier.Text}"] = val;
            }
        }
    }

    public bool ReturnsSafe(string name)
    {
        // A name that is in both sets counts as not safe.
        return SafeReturningMethods.Contains(name) && !UnsafeReturningMethods.Contains(name);
    }
}
