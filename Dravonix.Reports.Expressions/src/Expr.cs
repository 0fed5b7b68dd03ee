namespace Dravonix.Reports.Expressions;

/// <summary>
/// Base of the expression tree. Every node carries the 1-based line and column where it starts in
/// the formula text, which errors report.
/// </summary>
public abstract record Expr(int Line, int Column);
