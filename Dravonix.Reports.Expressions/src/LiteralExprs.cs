namespace Dravonix.Reports.Expressions;

/// <summary>A number literal; the lexer reads it with '.' as the decimal point.</summary>
public sealed record NumberExpr(decimal Value, int Line, int Column) : Expr(Line, Column);

/// <summary>A text literal, in single or double quotes.</summary>
public sealed record StringExpr(string Value, int Line, int Column) : Expr(Line, Column);

/// <summary>True/False (also Verdadero/Falso).</summary>
public sealed record BoolExpr(bool Value, int Line, int Column) : Expr(Line, Column);

/// <summary>Null (also Nulo).</summary>
public sealed record NullExpr(int Line, int Column) : Expr(Line, Column);
