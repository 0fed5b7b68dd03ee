namespace Dravonix.Reports.Expressions;

/// <summary>
/// A counted for loop: `For i := From To To [Step S] Do statement`.
/// </summary>
public sealed record class ForExpr(
	VarExpr Variable,
	Expr From,
	Expr To,
	Expr? Step,
	Expr Body,
	int Line,
	int Column) : Expr(Line, Column);
