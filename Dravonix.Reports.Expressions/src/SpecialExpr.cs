using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a special report variable.
    /// </summary>
    /// <param name="Name">The unqualified special value name.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record SpecialExpr(string Name, int Line, int Column) : Expr(Line, Column);
}
