using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a parenthesized comma-separated sequence.
    /// </summary>
    /// <param name="Items">The expressions that make up the sequence.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record SequenceExpr(IReadOnlyList<Expr> Items, int Line, int Column)
        : Expr(Line, Column);
}
