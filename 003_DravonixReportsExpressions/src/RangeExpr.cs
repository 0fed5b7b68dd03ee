namespace Dravonix.Reports.Expressions;

/// <summary>
/// A range expression `from .. to` producing a sequence of integers.
/// </summary>
public sealed record class RangeExpr(
	Expr From,
	Expr To,
	int Line,
	int Column) : Expr(Line, Column);
