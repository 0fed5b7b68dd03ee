using System.Text;
using System.Text.RegularExpressions;

namespace Dravonix.Reports.Expressions;

/// <summary>
/// Fórmulas en sintaxis Basic (las que asignan «formula = …»), pasadas a la sintaxis Crystal que lee
/// <see cref="FormulaParser"/>: Dim, x = valor, If … ElseIf … Else … End If, Select Case … Case Else …
/// End Select, For … Next, Do While … Loop, Do … Loop While, While … Wend, Exit Do, ReDim [Preserve] y
/// x(i) sobre arreglos; los comentarios van con ' o Rem. Cada instrucción queda en su misma línea, así
/// que un error señala la línea que escribió el autor.
/// </summary>
internal static class BasicSyntax
{
    private static readonly Regex FormulaAssignment = new(@"(?:^|\bThen\b|\bElse\b)\s*formula\s*=(?![=>])",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>Name, optional (size) for an array, optional As type and optional = initial value.</summary>
    private static readonly Regex Declaration = new(@"^(\w+)\s+(\w+)\s*(\(([^)]*)\))?\s*(?:As\s+(\w+))?\s*(?:=(.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>A name, optionally subscripted, then '=' (not '&lt;=', '&gt;=' or '&lt;&gt;').</summary>
    private static readonly Regex Assignment = new(@"^[A-Za-z_]\w*\s*(?:[(\[].*?[)\]])?\s*=(?![=>])", RegexOptions.Singleline);

    public static bool IsBasic(string formula) => FormulaAssignment.IsMatch(formula);

    public static string ToCrystal(string formula) => new Converter(Statements(formula)).Run();

    /// <summary>One statement per line, without comments; a line ending in " _" goes on in the next.</summary>
    private static List<(string Text, int Line)> Statements(string formula)
    {
        var result = new List<(string Text, int Line)>();
        var pending = new StringBuilder();
        var start = 1;
        var lines = formula.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var quote = Mask(line).IndexOf('\'');
            line = (quote < 0 ? line : line[..quote]).Trim();
            if (Starts(line, "Rem"))
            {
                line = string.Empty;
            }

            if (pending.Length == 0)
            {
                start = i + 1;
            }

            // The break stays inside the statement, so the lines after it keep their numbers.
            if (line.EndsWith(" _", StringComparison.Ordinal))
            {
                pending.Append(line[..^1]).Append('\n');
                continue;
            }

            pending.Append(line);
            if (pending.ToString().Trim().Length > 0)
            {
                result.Add((pending.ToString().Trim(), start));
            }

            pending.Clear();
        }

        return result;
    }

    /// <summary>The text with whatever is inside "…" and {…} blanked out, same length.</summary>
    private static string Mask(string text)
    {
        var chars = text.ToCharArray();
        var close = '\0';
        for (var i = 0; i < chars.Length; i++)
        {
            if (close != '\0')
            {
                if (chars[i] == close) close = '\0'; else chars[i] = ' ';
            }
            else if (chars[i] == '"') close = '"';
            else if (chars[i] == '{') close = '}';
        }

        return new string(chars);
    }

    private static bool Starts(string text, string words) =>
        Regex.IsMatch(text, "^" + words.Replace(" ", @"\s+") + @"\b", RegexOptions.IgnoreCase);

    private sealed class Converter(List<(string Text, int Line)> statements)
    {
        private readonly StringBuilder _out = new();
        private readonly HashSet<string> _arrays = new(StringComparer.OrdinalIgnoreCase);
        private int _pos;
        private int _line = 1;

        /// <summary>
        /// The result is a local variable named formula, read back after the last statement, so
        /// «formula = …» may stand in any branch.
        /// </summary>
        public string Run()
        {
            Emit("Local AnyVar formula; ", 1);
            Block(1);
            Emit("; formula", _line);
            return _out.ToString();
        }

        /// <summary>Writes text on the given source line, adding the line breaks that lead there.</summary>
        private void Emit(string text, int line)
        {
            for (; _line < line; _line++) _out.Append('\n');
            _out.Append(text);
            _line += text.Count(c => c == '\n');
        }

        /// <summary>
        /// Statements joined with ';' up to the first that starts with a stop word, which is taken and
        /// returned. An empty block is Null.
        /// </summary>
        private (string Text, int Line) Block(int line, params string[] stops)
        {
            var first = true;
            while (_pos < statements.Count)
            {
                var (text, at) = statements[_pos++];
                if (stops.Any(stop => Starts(text, stop)))
                {
                    if (first) _out.Append("Null");
                    return (text, at);
                }

                Emit(first ? string.Empty : "; ", at);
                first = false;
                Statement(text, at);
            }

            if (stops.Length > 0)
            {
                throw new FormulaException($"Falta '{stops[^1]}'.", line, 1);
            }

            return (string.Empty, _line);
        }

        private void Statement(string text, int line)
        {
            var masked = Mask(text);
            switch (Regex.Match(text, @"^\w+").Value.ToUpperInvariant())
            {
                case "IF":
                {
                    var then = Regex.Match(masked, @"\bThen\b", RegexOptions.IgnoreCase);
                    if (!then.Success)
                    {
                        throw new FormulaException("Falta 'Then' después de la condición del If.", line, 1);
                    }

                    Emit("If " + Code(text[2..then.Index]) + " Then (", line);
                    var rest = text[(then.Index + 4)..].Trim();
                    if (rest.Length > 0)
                    {
                        // If c Then x [Else y], all on one line.
                        var otherwise = Regex.Match(Mask(rest), @"\bElse\b", RegexOptions.IgnoreCase);
                        Statement(otherwise.Success ? rest[..otherwise.Index].Trim() : rest, line);
                        Emit(")", line);
                        if (otherwise.Success)
                        {
                            Emit(" Else (", line);
                            Statement(rest[(otherwise.Index + 4)..].Trim(), line);
                            Emit(")", line);
                        }

                        return;
                    }

                    var (stop, at) = Block(line, "ElseIf", "Else", "End If");
                    Emit(")", at);
                    if (Starts(stop, "ElseIf"))
                    {
                        // "ElseIf c Then" goes on as the If of the Else branch.
                        Emit(" Else ", at);
                        Statement(stop[4..], at);
                    }
                    else if (Starts(stop, "Else"))
                    {
                        Emit(" Else (", at);
                        Emit(")", Block(at, "End If").Line);
                    }

                    return;
                }

                case "SELECT":
                {
                    Emit("Select " + Code(Regex.Replace(text, @"^Select\s+Case\b", string.Empty, RegexOptions.IgnoreCase)), line);
                    if (_pos >= statements.Count)
                    {
                        throw new FormulaException("Falta 'End Select'.", line, 1);
                    }

                    var (stop, at) = statements[_pos++];
                    while (Starts(stop, "Case"))
                    {
                        var values = stop[4..].Trim();
                        Emit(Starts(values, "Else") ? " Default : (" : " Case " + Code(values) + " : (", at);
                        (stop, at) = Block(at, "Case", "End Select");
                        Emit(")", at);
                    }

                    return;
                }

                case "FOR":
                {
                    var eq = masked.IndexOf('=');
                    if (eq < 0)
                    {
                        throw new FormulaException("Falta '=' en el For: For i = 1 To 10.", line, 1);
                    }

                    Emit("For " + Code(text[3..eq]) + " :=" + Code(text[(eq + 1)..]) + " Do (", line);
                    Emit(")", Block(line, "Next").Line);
                    return;
                }

                case "DO" when !Starts(text, "Do While"):
                {
                    // Do … Loop While c: the body runs before the test.
                    Emit("Do (", line);
                    var (loop, at) = Block(line, "Loop");
                    Emit(")" + Code(loop[4..]), at);
                    return;
                }

                case "DO" or "WHILE":
                {
                    var end = Starts(text, "Do") ? "Loop" : "Wend";
                    Emit("While " + Code(Regex.Replace(text, @"^(Do\s+)?While\b", string.Empty, RegexOptions.IgnoreCase)) + " Do (", line);
                    Emit(")", Block(line, end).Line);
                    return;
                }

                case "EXIT":
                    // Exit Do and Exit While both leave the innermost loop.
                    Emit(Starts(text, "Exit For") ? "Exit For" : "Exit While", line);
                    return;

                case "DIM" or "LOCAL" or "GLOBAL" or "SHARED" when Declaration.Match(text) is { Success: true } d:
                {
                    // Dim x As Number → Local NumberVar x; Dim x() As String → Local StringVar Array x.
                    var scope = Starts(text, "Dim") ? "Local" : d.Groups[1].Value;
                    var name = d.Groups[2].Value;
                    var array = d.Groups[3].Success;
                    if (array) _arrays.Add(name);
                    var type = d.Groups[5].Success ? d.Groups[5].Value : "Any";
                    Emit($"{scope} {type}Var{(array ? " Array" : string.Empty)} {name}" + (d.Groups[6].Success ? " :=" + Code(d.Groups[6].Value) : string.Empty), line);
                    if (d.Groups[4].Value.Trim().Length > 0)
                    {
                        Emit($"; Redim {name}[{Code(d.Groups[4].Value)}]", line);
                    }

                    return;
                }

                default:
                {
                    // x = valor is an assignment; anything else (ReDim, a call) is already an expression.
                    var assign = Assignment.Match(masked);
                    Emit(assign.Success ? Code(text[..(assign.Length - 1)]) + " :=" + Code(text[assign.Length..]) : Code(text), line);
                    return;
                }
            }
        }

        /// <summary>x(i) on a declared array becomes x[i]; the rest already reads as Crystal syntax.</summary>
        private string Code(string text)
        {
            var masked = Mask(text);
            var result = new StringBuilder(text);
            var closers = new Stack<char>();
            for (var i = 0; i < masked.Length; i++)
            {
                if (masked[i] == '(')
                {
                    var name = Regex.Match(masked[..i], @"(\w+)\s*$");
                    var array = name.Success && _arrays.Contains(name.Groups[1].Value);
                    closers.Push(array ? ']' : ')');
                    if (array) result[i] = '[';
                }
                else if (masked[i] == ')' && closers.Count > 0)
                {
                    result[i] = closers.Pop();
                }
            }

            return result.ToString();
        }
    }
}
