/*
 * Turns formula source text into a flat list of tokens, scanning left to right one character at a
 * time while the local Advance helper keeps the 1-based line and column in step. Whitespace and //
 * comments are dropped. Numbers, quoted strings, brace references, identifiers and one- or
 * two-character operators each become a token stamped with the position where it began. Words are
 * not classified here: each one comes out as an Identifier for the parser to resolve. The list
 * ends with an End token, and malformed input throws FormulaException with the start position.
 */
using System.Globalization;

namespace Dravonix.Reports.Expressions;

public enum TokenKind
{
    Number,         // 25, 3.5
    String,         // "text" or 'text'
    Field,          // {Invoices.CustomerName}
    Parameter,      // {?Month}
    RunningTotal,   // {#CommentsTotal}
    FormulaRef,     // {@Subtotal}
    Identifier,     // IF, THEN, AND, TRUE ... or a function name (resolved by the parser)
    Equal,          // =
    NotEqual,       // <>
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Plus,
    Minus,
    Star,
    Slash,
    Backslash,      // \   (integer division)
    Caret,          // ^   (power)
    Percent,
    Ampersand,      // &   (string concatenation)
    Assign,         // :=  (variable initialisation)
    Colon,          // :   (variable type)
    Semicolon,      // ;   (multiple declarations per type)
    LeftParen,
    RightParen,
    Comma,
    LeftBracket,    // [   (array element)
    RightBracket,   // ]
    End
}

/// <summary>
/// Number carries the parsed decimal only for Number tokens; every other kind leaves it at 0. Line
/// and Column point at the token's first character.
/// </summary>
public readonly record struct Token(TokenKind Kind, string Text, int Line, int Column, decimal Number = 0);

public static class Lexer
{
    public static IReadOnlyList<Token> Tokenize(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var tokens = new List<Token>();
        int i = 0, line = 1, col = 1;

        // Every move through the source goes through here so line and column stay correct: a
        // newline bumps the line and resets the column to 1. It stops at the end of the source
        // even when count asks for more.
        void Advance(int count = 1)
        {
            for (int k = 0; k < count && i < source.Length; k++)
            {
                if (source[i] == '\n') { line++; col = 1; } else col++;
                i++;
            }
        }

        while (i < source.Length)
        {
            char c = source[i];
            if (char.IsWhiteSpace(c)) { Advance(); continue; }

            // // line comment
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] != '\n') Advance();
                continue;
            }

            int startLine = line, startCol = col;

            // A number may start with a dot when a digit follows, so .5 reads as 0.5. Digits and
            // dots are taken greedily, so text with two dots, such as 1.2.3, fails the
            // invariant-culture parse and throws.
            if (char.IsDigit(c) || (c == '.' && i + 1 < source.Length && char.IsDigit(source[i + 1])))
            {
                int start = i;
                while (i < source.Length && (char.IsDigit(source[i]) || source[i] == '.'))
                    Advance();
                string text = source[start..i];
                if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n))
                    throw new FormulaException($"Número no válido: {text}", startLine, startCol);
                tokens.Add(new Token(TokenKind.Number, text, startLine, startCol, n));
                continue;
            }

            if (c is '"' or '\'')
            {
                char quote = c;
                var sb = new System.Text.StringBuilder();
                Advance(); // opening quote
                bool closed = false;
                while (i < source.Length)
                {
                    // The same quote written twice stands for one literal quote, so 'it''s' yields
                    // it's; the other quote character needs no escaping.
                    if (source[i] == quote)
                    {
                        // doubled quote = literal quote
                        if (i + 1 < source.Length && source[i + 1] == quote)
                        {
                            sb.Append(quote);
                            Advance(2);
                            continue;
                        }
                        Advance(); // closing quote
                        closed = true;
                        break;
                    }
                    sb.Append(source[i]);
                    Advance();
                }
                if (!closed)
                    throw new FormulaException("Falta cerrar las comillas del texto.", startLine, startCol);
                tokens.Add(new Token(TokenKind.String, sb.ToString(), startLine, startCol));
                continue;
            }

            if (c == '{')
            {
                // The reference ends at the first closing brace, so braces cannot nest. Advance
                // consumes through that brace, so newlines inside it still count.
                int close = source.IndexOf('}', i);
                if (close < 0)
                    throw new FormulaException("Falta cerrar la llave '}'.", startLine, startCol);
                string inner = source[(i + 1)..close].Trim();
                Advance(close - i + 1);
                // Rejects {} and single-character bodies such as {?} or {x}, which also keeps
                // inner[0] below in range; a lone dot passes here and is rejected by the field
                // check.
                if (inner.Length < 2 && !inner.Contains('.'))
                    throw new FormulaException("Referencia vacía entre llaves.", startLine, startCol);

                if (inner[0] == '?')
                    tokens.Add(new Token(TokenKind.Parameter, inner[1..].Trim(), startLine, startCol));
                else if (inner[0] == '#')
                    tokens.Add(new Token(TokenKind.RunningTotal, inner[1..].Trim(), startLine, startCol));
                else if (inner[0] == '@')
                    tokens.Add(new Token(TokenKind.FormulaRef, inner[1..].Trim(), startLine, startCol));
                else
                {
                    // Anything without a ?, # or @ prefix is a field and needs a dot with text on
                    // both sides, as in {Invoices.CustomerName}; the whole Source.Field text
                    // becomes the token text.
                    int dot = inner.IndexOf('.');
                    if (dot <= 0 || dot == inner.Length - 1)
                        throw new FormulaException($"El campo debe tener la forma {{Fuente.Campo}}: {{{inner}}}", startLine, startCol);
                    tokens.Add(new Token(TokenKind.Field, inner, startLine, startCol));
                }
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_'))
                    Advance();
                tokens.Add(new Token(TokenKind.Identifier, source[start..i], startLine, startCol));
                continue;
            }

            // Guarded two-character arms come before the one-character arm for the same first
            // character, so := becomes Assign rather than Colon and <> becomes NotEqual. A lone /
            // only gets here when it does not start a comment.
            char next = i + 1 < source.Length ? source[i + 1] : '\0';
            (TokenKind kind, int length) op = c switch
            {
                ':' when next == '=' => (TokenKind.Assign, 2),
                ':' => (TokenKind.Colon, 1),
                ';' => (TokenKind.Semicolon, 1),
                '[' => (TokenKind.LeftBracket, 1),
                ']' => (TokenKind.RightBracket, 1),
                '^' => (TokenKind.Caret, 1),
                '\\' => (TokenKind.Backslash, 1),
                '<' when next == '=' => (TokenKind.LessEqual, 2),
                '<' when next == '>' => (TokenKind.NotEqual, 2),
                '<' => (TokenKind.Less, 1),
                '>' when next == '=' => (TokenKind.GreaterEqual, 2),
                '>' => (TokenKind.Greater, 1),
                '=' => (TokenKind.Equal, 1),
                '+' => (TokenKind.Plus, 1),
                '-' => (TokenKind.Minus, 1),
                '*' => (TokenKind.Star, 1),
                '/' => (TokenKind.Slash, 1),
                '%' => (TokenKind.Percent, 1),
                '&' => (TokenKind.Ampersand, 1),
                '(' => (TokenKind.LeftParen, 1),
                ')' => (TokenKind.RightParen, 1),
                ',' => (TokenKind.Comma, 1),
                _ => throw new FormulaException($"Carácter no válido: '{c}'", startLine, startCol)
            };
            tokens.Add(new Token(op.kind, source.Substring(i, op.length), startLine, startCol));
            Advance(op.length);
        }

        // The End token takes the position just past the last character, giving the parser a fixed
        // marker to stop on.
        tokens.Add(new Token(TokenKind.End, string.Empty, line, col));
        return tokens;
    }
}
