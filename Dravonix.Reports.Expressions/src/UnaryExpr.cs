using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a unary expression.
    /// </summary>
    /// <param name="Operator">The unary operator token text.</param>
    /// <param name="Operand">The operand of the unary expression.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record UnaryExpr(string Operator, Expr Operand, int Line, int Column) : Expr(Line, Column);
}
