namespace Dravonix.Reports.Expressions;

/// <summary>An expression that mutates an already-declared variable and evaluates to the assigned
/// value. An assignment to an undeclared variable must be rejected at analysis time.</summary>
/// <param name="Target">The expression that designates the variable being assigned to.</param>
/// <param name="Value">The right-hand side expression whose value is stored into the target.</param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
/// <returns>A new assignment expression with record structural equality semantics.</returns>
public sealed record AssignExpr(Expr Target, Expr Value, Int32 Line, Int32 Column)
    : Expr(Line, Column)
{
}
