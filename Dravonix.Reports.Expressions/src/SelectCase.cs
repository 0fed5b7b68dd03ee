namespace Dravonix.Reports.Expressions;

/// <summary>A single arm inside a SELECT expression. Any match in the arm is enough to select
/// this arm.</summary>
/// <param name="Matches">The match expressions evaluated against the SELECT subject.</param>
/// <param name="Result">The value produced when any match succeeds.</param>
public sealed record SelectCase(IReadOnlyList<Expr> Matches, Expr Result);
