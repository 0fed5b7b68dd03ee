using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a binary expression.
    /// </summary>
    /// <param name="Operator">The binary operator token text.</param>
    /// <param name="Left">The left operand.</param>
    /// <param name="Right">The right operand.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record BinaryExpr(string Operator, Expr Left, Expr Right, int Line, int Column)
        : Expr(Line, Column);
}
