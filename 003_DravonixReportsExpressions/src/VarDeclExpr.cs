namespace Dravonix.Reports.Expressions;

/// <summary>An expression that declares a new variable in the current scope and evaluates to the
/// initializer's value. A variable declaration with no initializer is invalid and must be
/// rejected at analysis time.</summary>
/// <param name="Scope">The scope the variable belongs to.</param>
/// <param name="Type">The static type of variable.</param>
/// <param name="IsArray">A value indicating whether the variable holds an array of values.</param>
/// <param name="Name">The variable name. The Dax variable name must start with underscore.
/// The PowerBI prepends a leading underscore internally when transmitting the variable, so the
/// dummy parameters for all variables must always start with an underscore. It is up to the
/// <see cref="IReportModel" /> implementation to convert visible variable name to dummy parameter
/// name and vice versa in <c>GET /$expr</c> and <c>POST /$value</c> endpoints. </param>
/// <param name="Initial">The expression that supplies the variable's initial value.</param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
/// <returns>A new declaration expression with record structural equality semantics.</returns>
public sealed record VarDeclExpr(
    VariableScope Scope,
    VariableType Type,
    Boolean IsArray,
    String Name,
    Expr? Initial,
    Int32 Line,
    Int32 Column)
    : Expr(Line, Column)
{
}
