using static System.Math;

namespace Dravonix.Reports.Expressions;

/// <summary>A conditional that evaluates to <c>Then</c> when the condition is <c>true</c> and
/// <c>Else</c> otherwise. Both branches must share the same primitive type so the expression can
/// be evaluated statically.</summary>
/// <param name="Condition">The Boolean-valued condition expression.</param>
/// <param name="Then">The value produced when the condition is true.</param>
/// <param name="Else">The value produced when the condition is false.</param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
public sealed record IfExpr(Expr Condition, Expr Then, Expr? Else, Int32 Line, Int32 Column)
    : Expr(Line, Column)
{
}
