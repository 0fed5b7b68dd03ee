namespace Dravonix.Reports.Expressions;

/// <summary>
/// A statement marker such as `#remove if ...`, `#highlight '...'`,
/// `#recolor '...'`, `#ignore`, or `#include query …`.
/// </summary>
public sealed record class MarkerExpr(
	string Name,
	Expr? Argument,
	int Line,
	int Column) : Expr(Line, Column);
