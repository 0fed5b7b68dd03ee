namespace Dravonix.Reports.Expressions;

/// <summary>
/// A database field <c>{Source.Field}</c>, split at the first dot; later dots stay in
/// <paramref name="Field"/>.
/// </summary>
public sealed record FieldExpr(string Source, string Field, int Line, int Column) : Expr(Line, Column);
