namespace Dravonix.Reports.Expressions;

/// <summary>
/// A range expression `From To To`, evaluated to a range value holding both ends.
/// </summary>
public sealed record class RangeExpr(
	Expr From,
	Expr To,
	int Line,
	int Column) : Expr(Line, Column);
