namespace Dravonix.Reports.Expressions;

/// <summary>
/// A `Redim [Preserve] Name[N]` statement that changes an array's
/// length, optionally keeping the existing elements.
/// </summary>
public sealed record class RedimExpr(
	VarExpr Variable,
	Expr Size,
	bool Preserve,
	int Line,
	int Column) : Expr(Line, Column);
