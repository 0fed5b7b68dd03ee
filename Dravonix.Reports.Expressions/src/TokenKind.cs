/*
 * Declares the token categories, from literals and references to operators and delimiters, with
 * End as its final member.
 */
namespace Dravonix.Reports.Expressions;

public enum TokenKind
{
    Number, String, Field, Parameter, FormulaRef, Identifier, Plus, Minus, Star, Slash, Percent,
    Ampersand, Equal, NotEqual, Less, LessEqual, Greater, GreaterEqual, LeftParen, RightParen,
    Comma, RunningTotal, Semicolon, Colon, Assign, LeftBracket, RightBracket, Caret, Backslash, End
}
