namespace Dravonix.Reports.Expressions;

/// <summary>An expression that declares a new variable in the current scope and evaluates to the
/// initializer's value.</summary>
/// <param name="Scope">The scope the variable belongs to.</param>
/// <param name="Type">The static type of variable.</param>
/// <param name="IsArray">A value indicating whether the variable holds an array of values.</param>
/// <param name="Name">The variable name.</param>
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
