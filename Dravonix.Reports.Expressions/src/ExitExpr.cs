namespace Dravonix.Reports.Expressions;

/// <summary>
/// An `exit for` or `exit while` statement that breaks out of the
/// innermost enclosing loop.
/// </summary>
public sealed record class ExitExpr(
	int Line,
	int Column) : Expr(Line, Column);
