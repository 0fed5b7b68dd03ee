namespace Dravonix.Reports.Expressions;

/// <summary>
/// A while loop: `while Cond do ... end while`,
/// or a do-while loop: `do ... while Cond`.
/// </summary>
public sealed record class WhileExpr(
	Expr Condition,
	Expr Body,
	bool CheckAfter,
	int Line,
	int Column) : Expr(Line, Column);
