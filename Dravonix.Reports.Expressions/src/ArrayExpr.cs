namespace Dravonix.Reports.Expressions;

/// <summary>
/// An array literal `[e1, e2, ...]`.
/// </summary>
public sealed record class ArrayExpr(
	IReadOnlyList<Expr> Items,
	int Line,
	int Column) : Expr(Line, Column);
