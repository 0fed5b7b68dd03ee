namespace Dravonix.Reports.Expressions;

/// <summary>
/// A while loop: `While Cond Do statement`,
/// or a do-while loop: `Do statement While Cond`.
/// </summary>
public sealed record class WhileExpr(
	Expr Condition,
	Expr Body,
	bool CheckAfter,
	int Line,
	int Column) : Expr(Line, Column);
