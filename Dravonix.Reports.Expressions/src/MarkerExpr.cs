namespace Dravonix.Reports.Expressions;

/// <summary>
/// A statement marker: `WhilePrintingRecords`, `WhileReadingRecords`,
/// `BeforeReadingRecords` or `EvaluateAfter(...)`.
/// </summary>
public sealed record class MarkerExpr(
	string Name,
	Expr? Argument,
	int Line,
	int Column) : Expr(Line, Column);
