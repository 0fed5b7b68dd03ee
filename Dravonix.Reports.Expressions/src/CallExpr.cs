using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Dravonix.Reports.Expressions
{
    /// <summary>
    /// Represents a named function call.
    /// </summary>
    /// <param name="Name">The function name.</param>
    /// <param name="Arguments">The call arguments.</param>
    /// <param name="Line">The one-based line number where the expression starts.</param>
    /// <param name="Column">The one-based column number where the expression starts.</param>
    public sealed record CallExpr(string Name, IReadOnlyList<Expr> Arguments, int Line, int Column)
        : Expr(Line, Column);
}
