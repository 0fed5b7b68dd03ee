namespace Dravonix.Reports.Expressions;

/// <summary>A use-site expression that reads the current value of a variable declared by an
/// earlier <see cref="VarDeclExpr" />. The variable's type and array-ness must agree with the
/// declaration site; the analyzer is responsible for resolving the variable name and cross-checking
/// these at analysis time.</summary>
/// <param name="Name">
/// The variable name that indexes into the current variable scope.
/// </param>
/// <param name="Scope">The scope the variable belongs to. Must match the declaration site.</param>
/// <param name="Type">The static type of variable. Must match the declaration site.</param>
/// <param name="IsArray">
/// A value indicating whether the variable holds an array of values.
/// Must match the declaration site.
/// </param>
/// <param name="Line">The 1-based line number where the expression begins in the source.</param>
/// <param name="Column">The 1-based column number where the expression begins in the source.</param>
/// <returns>A new variable reference expression with record structural equality semantics.</returns>
public sealed record VarExpr(
    String Name,
    VariableScope Scope,
    VariableType Type,
    Boolean IsArray,
    Int32 Line,
    Int32 Column)
    : Expr(Line, Column)
{
}
