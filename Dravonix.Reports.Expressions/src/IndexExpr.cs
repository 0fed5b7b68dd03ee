namespace Dravonix.Reports.Expressions;

/// <summary>An expression that addresses an element of an array-valued variable by the value of
/// an integer index expression and evaluates to that element. Out-of-range indexing must be
/// rejected at evaluation time.</summary>
/// <param name="Target">The expression that designates the array variable being indexed.</param>
/// <param name="Index">The expression that produces the integer index into the array.</param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
public sealed record IndexExpr(Expr Target, Expr Index, Int32 Line, Int32 Column)
    : Expr(Line, Column)
{
}
