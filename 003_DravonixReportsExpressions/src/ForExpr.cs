namespace Dravonix.Reports.Expressions;

/// <summary>
/// A counted for loop: `for $i = From to To [step S] do ... end for`.
/// </summary>
public sealed record class ForExpr(
	VarExpr Variable,
	Expr From,
	Expr To,
	Expr? Step,
	Expr Body,
	int Line,
	int Column) : Expr(Line, Column);
