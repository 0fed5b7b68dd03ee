using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dravonix.Reports.Expressions;

/// <summary>Error de una fórmula, con la posición del símbolo en que ocurrió (línea y columna desde 1).</summary>
public sealed class FormulaException(string message, int line, int column) : Exception($"{message} (línea {line}, columna {column})")
{
    /// <summary>Línea en que ocurrió el error, empezando en 1.</summary>
    public int Line { get; } = line;

    /// <summary>Columna en que ocurrió el error, empezando en 1.</summary>
    public int Column { get; } = column;

    /// <summary>Descripción del error sin el sufijo de posición (lo que se le muestra al autor del reporte).</summary>
    public string Reason { get; } = message;
}

/// <summary>
/// Pasa el texto de una formula a un arbol de expresiones: respeta la jerarquia (Not mas fuerte que And,
/// mas fuerte que Or/Xor), las instrucciones pasan a su propio nodo (If, Select, For, While, Do, Exit, Redim,
/// declaraciones y asignaciones) y agrupa los argumentos de las funciones; si algo no corresponde lo senala
/// con la posicion del error. Las formulas en sintaxis Basic se convierten antes a sintaxis Crystal.
/// </summary>
public static class FormulaParser
{
    /// <summary>
    /// Nothing here removes entries, so each distinct formula text stays for as long as the process
    /// runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Expr> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Analiza la formula y la deja lista para usar: si viene en Basic se convierte antes a sintaxis Crystal.
    /// El resultado se guarda por texto, de modo que la misma formula se analiza una sola vez.
    /// </summary>
    public static Expr Parse(string formula)
    {
        ArgumentNullException.ThrowIfNull(formula);
        // The cache key is the text exactly as given, before any Basic conversion, so two
        // spellings of one formula are parsed and stored apart. If parsing throws, nothing is
        // stored, and the same text fails again on the next call. Under concurrent calls the
        // factory may run more than once, but only one tree is kept, and every caller gets that
        // same instance, so callers must not change it.
        return Cache.GetOrAdd(formula, static f => new Parser(Lexer.Tokenize(BasicSyntax.IsBasic(f) ? BasicSyntax.ToCrystal(f) : f)).ParseAll());
    }

    /// <summary>
    /// Analiza el cuerpo de una funcion definida por el autor como formula: la misma gramatica de una
    /// instruccion, solo que sus parametros quedan disponibles como variables numericas locales en vez
    /// de declararse con NumberVar. El cuerpo no se convierte ni se guarda.
    /// </summary>
    public static Expr ParseFunction(string body, IReadOnlyList<string> parameters)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(parameters);
        // Each call parses again because function bodies skip the cache. Their text is taken as
        // Crystal syntax with no Basic check.
        return new Parser(Lexer.Tokenize(body), parameters).ParseAll();
    }

    /// <summary>
    /// Recorre una expresion ya analizada y devuelve las llamadas a funciones que este motor no conoce, cada una
    /// con la linea y columna de la llamada. Se recorren los argumentos de las llamadas y las subexpresiones de
    /// los demas nodos, incluidas las listas de expresiones y los Case de un Select.
    /// </summary>
    public static IReadOnlyList<(string Name, int Line, int Column)> UnknownFunctions(Expr expr)
    {
        var result = new List<(string Name, int Line, int Column)>();

        void Walk(object? node)
        {
            switch (node)
            {
                // Arguments are walked here and not through the generic branch, so each call is
                // visited once. A function called twice is listed twice, each time with its own
                // position.
                case CallExpr c:
                    if (!Functions.IsKnown(c.Name))
                    {
                        result.Add((c.Name, c.Line, c.Column));
                    }

                    foreach (var argument in c.Arguments)
                    {
                        Walk(argument);
                    }

                    break;

                case Expr e:
                    foreach (var property in e.GetType().GetProperties())
                    {
                        // IsSubclassOf does not count Expr itself, which is why the type is also
                        // compared directly. A property that holds null ends in Walk(null), which
                        // matches no case.
                        if (property.PropertyType == typeof(Expr) || property.PropertyType.IsSubclassOf(typeof(Expr)))
                        {
                            Walk(property.GetValue(e));
                        }
                        else if (property.GetValue(e) is IEnumerable<Expr> many)
                        {
                            foreach (var item in many)
                            {
                                Walk(item);
                            }
                        }
                        else if (property.GetValue(e) is IEnumerable<SelectCase> cases)
                        {
                            foreach (var switchCase in cases)
                            {
                                foreach (var value in switchCase.Matches)
                                {
                                    Walk(value);
                                }

                                Walk(switchCase.Result);
                            }
                        }
                    }

                    break;
            }
        }

        Walk(expr);
        return result;
    }

    /// <summary>Los tipos de variable que el autor declara y su equivalente en el motor.</summary>
    private static readonly Dictionary<string, VariableType> VariableTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NumberVar"] = VariableType.Number,
        ["CurrencyVar"] = VariableType.Number,
        ["StringVar"] = VariableType.String,
        ["BooleanVar"] = VariableType.Boolean,
        ["DateVar"] = VariableType.Date,
        ["DateTimeVar"] = VariableType.Date,
        ["TimeVar"] = VariableType.Date,
        ["AnyVar"] = VariableType.Any,
    };

    /// <summary>Las palabras reservadas de la gramática; no pueden usarse como nombre de variable.</summary>
    public static IReadOnlyList<string> Keywords { get; } =
    [
        "If", "Then", "Else", "Select", "Case", "Default", "For", "To", "Step", "Do", "While", "Exit", "Redim", "Preserve",
        "Local", "Global", "Shared",
        "NumberVar", "CurrencyVar", "StringVar", "BooleanVar", "DateVar", "DateTimeVar", "TimeVar", "Array",
        "And", "Or", "Xor", "Not", "In", "Like", "StartsWith", "Mod",
        "True", "False", "Null",
        "WhilePrintingRecords", "WhileReadingRecords", "BeforeReadingRecords", "EvaluateAfter",
    ];

    /// <summary>Analizador descendente sobre la lista de simbolos de una formula.</summary>
    private sealed class Parser
    {
        private readonly IReadOnlyList<Token> _tokens;
        /// <summary>
        /// One table serves the whole formula, with no block scoping. A name becomes known only
        /// once its declaration has been read, and a later declaration of the same name replaces
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, VarExpr> _variables = new(StringComparer.OrdinalIgnoreCase);
        private int _pos;
        /// <summary>
        /// While this is above zero, To is not read as a range, so the For header keeps its own To.
        /// It is a counter and not a flag, so nested resets restore the right value.
        /// </summary>
        private int _noRange;

        public Parser(IReadOnlyList<Token> tokens, IReadOnlyList<string>? parameters = null)
        {
            _tokens = tokens;
            foreach (var parameter in parameters ?? Array.Empty<string>())
            {
                // A later parameter with the same name in another case replaces the earlier one,
                // because the table ignores case. Parameters carry position 0,0 since they have no
                // place in the body text.
                _variables[parameter] = new VarExpr(parameter, VariableScope.Local, VariableType.Number, false, 0, 0);
            }
        }

        private Token Current => _tokens[_pos];

        public Expr ParseAll()
        {
            // Every read relies on the End token that the lexer puts last. The checks here never
            // step past it.
            if (Current.Kind == TokenKind.End)
            {
                throw new FormulaException("La fórmula está vacía.", Current.Line, Current.Column);
            }

            var expr = ParseSequence();
            if (Current.Kind != TokenKind.End)
            {
                // This is reached, for example, by a chained comparison such as a < b < c, because
                // only one comparison is read.
                throw new FormulaException($"Se esperaba el final de la fórmula y se encontró '{Current.Text}'. ¿Falta un ';' entre instrucciones?", Current.Line, Current.Column);
            }

            return expr;
        }

        private Token Take() => _tokens[_pos++];

        private bool IsKeyword(string word) =>
            Current.Kind == TokenKind.Identifier && string.Equals(Current.Text, word, StringComparison.OrdinalIgnoreCase);

        private void ExpectKeyword(string word, string message)
        {
            if (!IsKeyword(word))
            {
                throw new FormulaException(message, Current.Line, Current.Column);
            }

            _pos++;
        }

        private void Expect(TokenKind kind, string message)
        {
            if (Current.Kind != kind)
            {
                throw new FormulaException(message, Current.Line, Current.Column);
            }

            _pos++;
        }

        /// <summary>Instrucciones separadas por ';', evaluadas en orden; un ';' final es valido antes del final o de un ')'.</summary>
        private Expr ParseSequence()
        {
            var first = Current;
            var statements = new List<Expr> { ParseStatement() };
            while (Current.Kind == TokenKind.Semicolon)
            {
                _pos++;
                // A trailing ';' is accepted only before ')' or the end. Two in a row make the
                // next statement start at ';', which is an error.
                if (Current.Kind is TokenKind.RightParen or TokenKind.End)
                {
                    break;
                }

                statements.Add(ParseStatement());
            }

            // A single statement is returned without a wrapper. A sequence takes the position of
            // its first token.
            return statements.Count == 1 ? statements[0] : new SequenceExpr(statements, first.Line, first.Column);
        }

        /// <summary>
        /// Una instrucción completa: If, Select, For, While, Do, Exit, Redim, los marcadores WhilePrintingRecords,
        /// WhileReadingRecords, BeforeReadingRecords y EvaluateAfter, declaraciones de variable (NumberVar x := 0, con
        /// Local/Global/Shared opcional) y asignaciones a una variable (admiten encadenarse: a := b := 0).
        /// </summary>
        private Expr ParseStatement()
        {
            var token = Current;
            if (token.Kind == TokenKind.Identifier)
            {
                switch (token.Text.ToUpperInvariant())
                {
                    case "IF":
                        return ParseIf();

                    case "SELECT":
                        return ParseSelect();

                    case "FOR":
                        return ParseFor();

                    case "WHILE":
                    {
                        _pos++;
                        var condition = ParseExpression();
                        ExpectKeyword("Do", "Falta 'Do' después de la condición del While.");
                        // The body is a single statement, so several steps need parentheses: While
                        // c Do (a; b).
                        return new WhileExpr(condition, ParseStatement(), CheckAfter: false, token.Line, token.Column);
                    }

                    case "DO":
                    {
                        _pos++;
                        var body = ParseStatement();
                        ExpectKeyword("While", "Falta 'While condición' al final del Do.");
                        return new WhileExpr(ParseExpression(), body, CheckAfter: true, token.Line, token.Column);
                    }

                    case "EXIT":
                        _pos++;
                        // Only Exit For and Exit While are accepted. The node does not record
                        // which of the two was written.
                        if (IsKeyword("For") || IsKeyword("While"))
                        {
                            _pos++;
                        }
                        else
                        {
                            throw new FormulaException("Se esperaba 'Exit For' o 'Exit While'.", Current.Line, Current.Column);
                        }

                        return new ExitExpr(token.Line, token.Column);

                    case "REDIM":
                        return ParseRedim();

                    case "WHILEPRINTINGRECORDS" or "WHILEREADINGRECORDS" or "BEFOREREADINGRECORDS":
                        _pos++;
                        return new MarkerExpr(token.Text, null, token.Line, token.Column);

                    case "EVALUATEAFTER":
                        _pos++;
                        Expect(TokenKind.LeftParen, "EvaluateAfter lleva paréntesis: EvaluateAfter({@Otra}).");
                        var after = ParseExpression();
                        Expect(TokenKind.RightParen, "Falta cerrar el paréntesis de EvaluateAfter.");
                        return new MarkerExpr("EvaluateAfter", after, token.Line, token.Column);

                    case "LOCAL" or "GLOBAL" or "SHARED":
                        return ParseDeclaration();

                    default:
                        if (VariableTypes.ContainsKey(token.Text.ToUpperInvariant()))
                        {
                            return ParseDeclaration();
                        }

                        break;
                }
            }

            var expression = ParseExpression();
            if (Current.Kind == TokenKind.Assign)
            {
                var assign = Take();
                // The target has already been parsed as an ordinary expression. An undeclared name
                // therefore fails earlier with "Nombre desconocido", not with this message. A
                // double subscript such as x[1][2] is rejected here.
                if (expression is not (VarExpr or IndexExpr { Target: VarExpr }))
                {
                    throw new FormulaException("Solo se puede asignar con ':=' a una variable declarada (p. ej. NumberVar x := 0).", assign.Line, assign.Column);
                }

                // The right side is a full statement, so a := b := 0 groups as a := (b := 0), and
                // an If or Select can serve as the value.
                return new AssignExpr(expression, ParseStatement(), assign.Line, assign.Column);
            }

            return expression;
        }

        /// <summary>If condición Then resultado [Else resultado]: la condición es una expresión y cada resultado una instrucción.</summary>
        private Expr ParseIf()
        {
            var start = Take();
            var condition = ParseExpression();
            ExpectKeyword("Then", "Falta 'Then' después de la condición del If.");
            var then = ParseStatement();
            Expr? otherwise = null;
            // Else goes to the nearest open If. In "If a Then If b Then x Else y", the inner If
            // takes the Else.
            if (IsKeyword("Else"))
            {
                _pos++;
                otherwise = ParseStatement();
            }

            return new IfExpr(condition, then, otherwise, start.Line, start.Column);
        }

        /// <summary>
        /// Select a Case 1, 2, 3 : resultado Case 4 : resultado Default : resultado: cada Case lleva uno o varios valores
        /// separados por coma; el Default es opcional, pero debe haber al menos un Case o un Default.
        /// </summary>
        private Expr ParseSelect()
        {
            var start = Take();
            var expression = ParseExpression();
            var cases = new List<SelectCase>();
            Expr? otherwise = null;
            while (IsKeyword("Case"))
            {
                _pos++;
                // Case values are read at range level, so each one is a single value or a range,
                // never a comparison or an And/Or.
                var matches = new List<Expr> { ParseCaseValue() };
                while (Current.Kind == TokenKind.Comma)
                {
                    _pos++;
                    matches.Add(ParseCaseValue());
                }

                Expect(TokenKind.Colon, "Falta ':' después de los valores del Case.");
                cases.Add(new SelectCase(matches, ParseStatement()));
            }

            // Default must come after every Case. A Case written after it is left unread, and the
            // formula then fails at ParseAll.
            if (IsKeyword("Default"))
            {
                _pos++;
                Expect(TokenKind.Colon, "Falta ':' después de Default.");
                otherwise = ParseStatement();
            }

            // A Select with only a Default is accepted.
            if (cases.Count == 0 && otherwise == null)
            {
                throw new FormulaException("Select necesita al menos un 'Case valor : resultado'.", Current.Line, Current.Column);
            }

            return new SelectExpr(expression, cases, otherwise, start.Line, start.Column);
        }

        /// <summary>Un valor de un Case: una expresión o un rango 'valor To valor'.</summary>
        private Expr ParseCaseValue() => ParseRange();

        /// <summary>
        /// For variable := valor To valor [Step paso] Do instrucción. Si la variable no estaba declarada, el propio For
        /// la declara como numérica local. Dentro de la cabecera no se leen rangos, porque el To es el del For.
        /// </summary>
        private Expr ParseFor()
        {
            var start = Take();
            if (Current.Kind != TokenKind.Identifier)
            {
                throw new FormulaException("Se esperaba la variable del For: For i := 1 To 10 Do (…).", Current.Line, Current.Column);
            }

            var counter = Take();
            if (!_variables.TryGetValue(counter.Text, out var variable))
            {
                // A counter that is already declared is used with whatever type it had. Only an
                // unknown name is declared here as a local number.
                variable = new VarExpr(counter.Text, VariableScope.Local, VariableType.Number, false, counter.Line, counter.Column);
                _variables[counter.Text] = variable;
            }

            Expect(TokenKind.Assign, "Falta ':=' en el For: For i := 1 To 10 Do (…).");
            // Inside the header, "For i := 1 To 10" must read 1 and 10 as bounds, not as the range
            // 1 To 10.
            _noRange++;
            try
            {
                var from = ParseExpression();
                ExpectKeyword("To", "Falta 'To' en el For.");
                var to = ParseExpression();
                Expr? step = null;
                if (IsKeyword("Step"))
                {
                    _pos++;
                    step = ParseExpression();
                }

                ExpectKeyword("Do", "Falta 'Do' en el For.");
                // The body may use ranges again, as in a Case 1 To 3 inside the loop. The
                // increment that follows pairs with the decrement in finally, so the count returns
                // to its value on entry.
                _noRange--;
                var body = ParseStatement();
                _noRange++;
                return new ForExpr(variable, from, to, step, body, start.Line, start.Column);
            }
            finally
            {
                _noRange--;
            }
        }

        /// <summary>
        /// Redim x[n] (o Redim Preserve x[n]): reajusta el tamaño de un arreglo ya declarado; con Preserve se
        /// indica que conserve lo que tenía.
        /// </summary>
        private Expr ParseRedim()
        {
            var start = Take();
            var preserve = false;
            if (IsKeyword("Preserve"))
            {
                _pos++;
                preserve = true;
            }

            var target = Current;
            // The array must already be declared earlier in the text, with Array in its
            // declaration.
            if (target.Kind != TokenKind.Identifier || !_variables.TryGetValue(target.Text, out var variable) || !variable.IsArray)
            {
                throw new FormulaException("Redim necesita un arreglo declarado: NumberVar Array x; Redim x[10].", target.Line, target.Column);
            }

            _pos++;
            Expect(TokenKind.LeftBracket, "Falta '[' en Redim: Redim x[10].");
            var size = ParseExpression();
            Expect(TokenKind.RightBracket, "Falta ']' en Redim.");
            return new RedimExpr(variable, size, preserve, start.Line, start.Column);
        }

        /// <summary>
        /// [Local|Global|Shared] tipo [Array] nombre [:= valor]: declara una variable; sin ámbito escrito es
        /// Global. El nombre no puede ser una palabra reservada.
        /// </summary>
        private Expr ParseDeclaration()
        {
            var start = Current;
            var scope = VariableScope.Global;
            if (IsKeyword("Local") || IsKeyword("Global") || IsKeyword("Shared"))
            {
                // This relies on VariableScope having a member named after each of the three
                // words.
                scope = Enum.Parse<VariableScope>(Take().Text, ignoreCase: true);
            }

            if (Current.Kind != TokenKind.Identifier || !VariableTypes.TryGetValue(Current.Text, out var type))
            {
                throw new FormulaException("Se esperaba el tipo de la variable: NumberVar, CurrencyVar, StringVar, BooleanVar, DateVar, DateTimeVar o TimeVar.", Current.Line, Current.Column);
            }

            _pos++;
            var array = false;
            if (IsKeyword("Array"))
            {
                _pos++;
                array = true;
            }

            var name = Current;
            // Only the words in Keywords are refused. A function name is allowed and then hides
            // that function unless a '(' follows it.
            if (name.Kind != TokenKind.Identifier || Keywords.Contains(name.Text, StringComparer.OrdinalIgnoreCase))
            {
                throw new FormulaException("Se esperaba el nombre de la variable.", name.Line, name.Column);
            }

            _pos++;
            var variable = new VarExpr(name.Text, scope, type, array, name.Line, name.Column);
            // The name is registered before its initial value is parsed, so the initializer can
            // already read it (NumberVar x := x + 1).
            _variables[name.Text] = variable;
            Expr? initial = null;
            if (Current.Kind == TokenKind.Assign)
            {
                _pos++;
                // The initial value is a statement, so chained assignments and If are accepted
                // after ':='.
                initial = ParseStatement();
            }

            return new VarDeclExpr(scope, type, array, name.Text, initial, start.Line, start.Column);
        }

        private Expr ParseExpression() => ParseOr();

        /// <summary>Or: inclusive, entre dos valores uno alcanzó. Xor: exclusivo, con uno solo de los dos.</summary>
        private Expr ParseOr()
        {
            var left = ParseAnd();
            while (IsKeyword("Or") || IsKeyword("Xor"))
            {
                var word = Take();
                // Or and Xor share one level and group from the left: a Or b Xor c is (a Or b) Xor
                // c. The name is stored in fixed spelling, whatever case was written.
                left = new BinaryExpr(string.Equals(word.Text, "Xor", StringComparison.OrdinalIgnoreCase) ? "Xor" : "Or", left, ParseAnd(), word.Line, word.Column);
            }

            return left;
        }

        private Expr ParseAnd()
        {
            var left = ParseNot();
            while (IsKeyword("And"))
            {
                var op = Take();
                left = new BinaryExpr("And", left, ParseNot(), op.Line, op.Column);
            }

            return left;
        }

        private Expr ParseNot()
        {
            if (IsKeyword("Not"))
            {
                var op = Take();
                // Not binds looser than a comparison, so "Not a = b" is Not (a = b). It can
                // repeat: Not Not a.
                return new UnaryExpr("Not", ParseNot(), op.Line, op.Column);
            }

            return ParseComparison();
        }

        /// <summary>Comparación: = <> < <= > >= Like In StartsWith (sin encadenarlas).</summary>
        private Expr ParseComparison()
        {
            var left = ParseRange();
            string? name = Current.Kind switch
            {
                TokenKind.Equal => "=",
                TokenKind.NotEqual => "<>",
                TokenKind.Less => "<",
                TokenKind.LessEqual => "<=",
                TokenKind.Greater => ">",
                TokenKind.GreaterEqual => ">=",
                _ => null,
            };
            if (name == null && IsKeyword("In"))
            {
                name = "In";
            }
            else if (name == null && IsKeyword("Like"))
            {
                name = "Like";
            }
            else if (name == null && IsKeyword("StartsWith"))
            {
                name = "StartsWith";
            }

            if (name == null)
            {
                return left;
            }

            var op = Take();
            // The right side is read at range level, so "x In 1 To 5" compares x with the range 1
            // To 5.
            return new BinaryExpr(name, left, ParseRange(), op.Line, op.Column);
        }

        /// <summary>
        /// Rango: valor To valor. Dentro de la cabecera de un For no se lee, porque ahí el To es el del For.
        /// </summary>
        private Expr ParseRange()
        {
            var left = ParseConcat();
            // A single To per range, with no chaining. Its ends are read at concatenation level,
            // so "a" & "b" To "z" groups the & first.
            if (_noRange == 0 && IsKeyword("To"))
            {
                var op = Take();
                return new RangeExpr(left, ParseConcat(), op.Line, op.Column);
            }

            return left;
        }

        private Expr ParseConcat()
        {
            var left = ParseAdditive();
            while (Current.Kind == TokenKind.Ampersand)
            {
                var op = Take();
                left = new BinaryExpr("&", left, ParseAdditive(), op.Line, op.Column);
            }

            return left;
        }

        private Expr ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (Current.Kind is TokenKind.Plus or TokenKind.Minus)
            {
                var op = Take();
                left = new BinaryExpr(op.Text, left, ParseMultiplicative(), op.Line, op.Column);
            }

            return left;
        }

        /// <summary>* / \ % y Mod; Mod se trata igual que %.</summary>
        private Expr ParseMultiplicative()
        {
            var left = ParseUnary();
            while (Current.Kind is TokenKind.Star or TokenKind.Slash or TokenKind.Percent or TokenKind.Backslash || IsKeyword("Mod"))
            {
                var op = Take();
                // Only Mod reaches here as an identifier. Mod and % both become "%", while * / and
                // \ keep their own text.
                var name = op.Kind == TokenKind.Identifier || op.Kind == TokenKind.Percent ? "%" : op.Text;
                left = new BinaryExpr(name, left, ParseUnary(), op.Line, op.Column);
            }

            return left;
        }

        private Expr ParseUnary()
        {
            if (Current.Kind is TokenKind.Plus or TokenKind.Minus)
            {
                var op = Take();
                var operand = ParseUnary();
                // A unary plus leaves no node. Each minus adds its own node, so --x is two
                // negations.
                return op.Kind == TokenKind.Minus ? new UnaryExpr("-", operand, op.Line, op.Column) : operand;
            }

            return ParsePower();
        }

        /// <summary>
        /// El exponente (^) amarra más fuerte que el signo y se asocia por la derecha: 2^3^2 es 2^(3^2) y -2^2 es -(2^2).
        /// </summary>
        private Expr ParsePower()
        {
            var left = ParsePostfix();
            if (Current.Kind == TokenKind.Caret)
            {
                var op = Take();
                // The right side goes through ParseUnary, which allows 2^-3 and makes 2^3^2 group
                // as 2^(3^2). The left side is a postfix value, so the sign of -2^2 applies to the
                // whole power.
                return new BinaryExpr("^", left, ParseUnary(), op.Line, op.Column);
            }

            return left;
        }

        /// <summary>Un valor seguido de subíndices (x[1], x[i + 1]); el subíndice admite un rango (x[1 To 3]).</summary>
        private Expr ParsePostfix()
        {
            var expression = ParsePrimary();
            while (Current.Kind == TokenKind.LeftBracket)
            {
                var bracket = Take();
                var saved = _noRange;
                // The brackets mark where the subscript ends, so a range is allowed here even
                // inside a For header: For i := x[1 To 2] ... still parses.
                _noRange = 0;
                var index = ParseRange();
                _noRange = saved;
                Expect(TokenKind.RightBracket, "Falta cerrar el subíndice ']'.");
                expression = new IndexExpr(expression, index, bracket.Line, bracket.Column);
            }

            return expression;
        }

        /// <summary>Una expresión primaria: un literal, un campo, un parámetro, una referencia a otra fórmula, un total acumulado, un paréntesis, un arreglo ([1, 2, 3]) o un nombre.</summary>
        private Expr ParsePrimary()
        {
            var token = Current;
            switch (token.Kind)
            {
                case TokenKind.Number:
                    _pos++;
                    return new NumberExpr(token.Number, token.Line, token.Column);

                case TokenKind.String:
                    _pos++;
                    return new StringExpr(token.Text, token.Line, token.Column);

                case TokenKind.Field:
                {
                    _pos++;
                    var dot = token.Text.IndexOf('.');
                    // This expects the text to contain a dot. It splits at the first dot and trims
                    // both parts, so "Orders . Amount" gives "Orders" and "Amount". Any later dots
                    // stay in the field part.
                    return new FieldExpr(token.Text[..dot].Trim(), token.Text[(dot + 1)..].Trim(), token.Line, token.Column);
                }

                case TokenKind.Parameter:
                    _pos++;
                    return new ParameterExpr(token.Text, token.Line, token.Column);

                case TokenKind.FormulaRef:
                    _pos++;
                    return new FormulaRefExpr(token.Text, token.Line, token.Column);

                case TokenKind.RunningTotal:
                    _pos++;
                    return new RunningTotalExpr(token.Text, token.Line, token.Column);

                case TokenKind.LeftParen:
                {
                    _pos++;
                    // Parentheses do the same, so (1 To 3) inside a For header is a range.
                    var saved = _noRange;
                    _noRange = 0;
                    // Parentheses hold a full sequence, so (a := 1; b := 2; a + b) is one value.
                    var inner = ParseSequence();
                    _noRange = saved;
                    Expect(TokenKind.RightParen, "Falta cerrar el paréntesis ')'.");
                    return inner;
                }

                case TokenKind.LeftBracket:
                {
                    _pos++;
                    var elements = new List<Expr>();
                    // [] gives an empty array. A comma with no element after it is an error.
                    if (Current.Kind != TokenKind.RightBracket)
                    {
                        elements.Add(ParseExpression());
                        while (Current.Kind == TokenKind.Comma)
                        {
                            _pos++;
                            elements.Add(ParseExpression());
                        }
                    }

                    Expect(TokenKind.RightBracket, "Falta cerrar el arreglo ']'.");
                    return new ArrayExpr(elements, token.Line, token.Column);
                }

                case TokenKind.Identifier:
                    return ParseIdentifier();

                default:
                    throw new FormulaException(token.Kind == TokenKind.End ? "La fórmula termina de forma inesperada." : $"Símbolo inesperado: '{token.Text}'.", token.Line, token.Column);
            }
        }

        /// <summary>
        /// Un nombre puede ser: una variable declarada, una llamada a una función con sus argumentos entre paréntesis,
        /// una palabra especial, una función sin argumentos escrita sin paréntesis, o True/False/Null (también
        /// Verdadero/Falso/Nulo). Cualquier otro nombre es un error.
        /// </summary>
        private Expr ParseIdentifier()
        {
            var token = Take();

            // Si el nombre es el de una variable declarada y no lo sigue un paréntesis, gana la variable.
            if (Current.Kind != TokenKind.LeftParen && _variables.TryGetValue(token.Text, out var variable))
            {
                return variable with { Line = token.Line, Column = token.Column };
            }

            if (Current.Kind == TokenKind.LeftParen)
            {
                _pos++;
                var arguments = new List<Expr>();
                if (Current.Kind != TokenKind.RightParen)
                {
                    var saved = _noRange;
                    // Call arguments are delimited too, so ranges are allowed in them. With no
                    // arguments there is nothing to reset.
                    _noRange = 0;
                    arguments.Add(ParseExpression());
                    while (Current.Kind == TokenKind.Comma)
                    {
                        _pos++;
                        arguments.Add(ParseExpression());
                    }

                    _noRange = saved;
                }

                Expect(TokenKind.RightParen, $"Falta cerrar el paréntesis de {token.Text}().");
                return new CallExpr(token.Text, arguments, token.Line, token.Column);
            }

            // After variables and calls come specials, then functions without arguments, then the
            // literals. The first match wins.
            if (Functions.Specials.Contains(token.Text))
            {
                return new SpecialExpr(token.Text, token.Line, token.Column);
            }

            if (Functions.IsNiladic(token.Text))
            {
                return new CallExpr(token.Text, [], token.Line, token.Column);
            }

            return token.Text.ToUpperInvariant() switch
            {
                "TRUE" or "VERDADERO" => new BoolExpr(true, token.Line, token.Column),
                "FALSE" or "FALSO" => new BoolExpr(false, token.Line, token.Column),
                "NULL" or "NULO" => new NullExpr(token.Line, token.Column),
                _ => throw new FormulaException($"Nombre desconocido: {token.Text}. ¿Falta declarar la variable (NumberVar {token.Text}), los paréntesis de una función o las llaves de un campo?", token.Line, token.Column),
            };
        }
    }
}
