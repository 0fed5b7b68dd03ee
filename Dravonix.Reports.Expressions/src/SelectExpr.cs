using static System.Math;

namespace Dravonix.Reports.Expressions;

/// <summary>A SELECT expression that compares a subject against ordered case arms and the first
/// matching arm's value becomes the result. Subject and each match comparison must share the same
/// primitive type so evaluation can be performed statically.</summary>
/// <param name="Subject">The value to compare against the case matches.</param>
/// <param name="Cases">The case arms evaluated in source order.</param>
/// <param name="Default">The value produced when no case arm matches the subject.</param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
public sealed record SelectExpr(
    Expr Subject,
    IReadOnlyList<SelectCase> Cases,
    Expr? Default,
    Int32 Line,
    Int32 Column)
    : Expr(Line, Column)
{
}
