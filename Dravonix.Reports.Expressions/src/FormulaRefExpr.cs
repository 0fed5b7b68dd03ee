using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a bare reference to a named report formula.
    /// </summary>
    /// <param name="Name">The unqualified name of the referenced formula.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record FormulaRefExpr(string Name, int Line, int Column) : Expr(Line, Column);
}
