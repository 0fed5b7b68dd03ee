using System.Globalization;
using System.Text.RegularExpressions;

namespace Dravonix.Reports.Expressions;

/// <summary>
/// Evaluates a <see cref="Expr"/> tree against an evaluation context. Values are
/// <c>decimal</c>, <c>string</c>, <c>bool</c>, <c>DateTime</c> or <c>null</c>;
/// formulas may also produce <see cref="RangeValue"/> and <see cref="List{T}"/>
/// values.
/// </summary>
public static class Evaluator
{
    /// <summary>
    /// Cap on the iterations of a loop and on the size of an array. Formulas are
    /// a sandbox and the editor is a place for experimenting — they must not be
    /// able to hang the whole process by accident.
    /// </summary>
    public const int MaxLoopIterations = 100_000;

    /// <summary>Parses and evaluates a formula in one step.</summary>
    public static object? Evaluate(string formula, IEvaluationContext context) =>
        Evaluate(FormulaParser.Parse(formula), context);

    /// <summary>Evaluates an already parsed tree.</summary>
    public static object? Evaluate(Expr expr, IEvaluationContext context)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentNullException.ThrowIfNull(context);
        // Runtime failures deep in the tree carry no position, so they are reported at the root
        // expression's line and column. A FormulaException from an inner node passes through
        // unchanged.
        try
        {
            // Each call gets a new Env, so a Dim or loop variable never survives into the next
            // evaluation of a formula.
            return Eval(expr, context, new Env());
        }
        catch (InvalidCastException ex)
        {
            throw new FormulaException(ex.Message, expr.Line, expr.Column);
        }
        catch (OverflowException)
        {
            throw new FormulaException("El resultado es demasiado grande.", expr.Line, expr.Column);
        }
        catch (DivideByZeroException)
        {
            throw new FormulaException("División entre cero.", expr.Line, expr.Column);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new FormulaException("Valor fuera de rango (por ejemplo, una fecha que no existe).", expr.Line, expr.Column);
        }
        catch (FormatException)
        {
            // A bad format string, as in ToText(x, 'Q').
            throw new FormulaException("Formato no válido.", expr.Line, expr.Column);
        }
        catch (ExitLoop ex)
        {
            // An ExitLoop that reaches here was not caught by any EvalFor or EvalWhile. That means
            // an Exit outside a loop, reported at the Exit's own position.
            throw new FormulaException("'Exit For' o 'Exit While' fuera de un ciclo.", ex.Line, ex.Column);
        }
    }

    /// <summary>
    /// Runs a user function: its body is an expression tree, so calling it is
    /// just evaluating that tree with the arguments bound to its parameters.
    /// Parameters live in a fresh local scope.
    /// </summary>
    public static object? EvaluateFunction(Expr body, IReadOnlyList<string> parameters,
        IReadOnlyList<object?> arguments, IEvaluationContext context)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(context);

        Env env = new();
        // Missing arguments bind as null, and arguments beyond the parameter count are ignored.
        for (int i = 0; i < parameters.Count; i++)
            env.Locals[parameters[i]] = i < arguments.Count ? ValueFormatter.Normalize(arguments[i]) : null;

        // Only InvalidCastException is given a position here. Other exceptions reach the caller
        // unchanged.
        try
        {
            return Eval(body, context, env);
        }
        catch (InvalidCastException ex)
        {
            throw new FormulaException(ex.Message, body.Line, body.Column);
        }
    }

    /// <summary>
    /// Scope of the formula being evaluated: the variables declared with a
    /// visible scope sit in <see cref="IEvaluationContext.GetVariables"/>, and
    /// everything else gets a formula-local slot here — a <c>Dim</c> or a loop
    /// index must never leak out of the formula it lives in.
    /// </summary>
    private sealed class Env
    {
        /// <summary>
        /// Variable names match case-insensitively, so Total and TOTAL are the same slot.
        /// </summary>
        public Dictionary<string, object?> Locals { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Control flow for <c>Exit For</c> / <c>Exit While</c>.</summary>
    private sealed class ExitLoop(int line, int column) : Exception
    {
        /// <summary>
        /// ExitLoop unwinds through any depth of nested Eval calls and is caught by the innermost
        /// enclosing For or While only.
        /// </summary>
        public int Line { get; } = line;
        public int Column { get; } = column;
    }

    /// <summary>
    /// Arm order matters: a guarded RunningTotalExpr or SpecialExpr arm must stay above its
    /// unguarded twin, which only reports the lookup failure.
    /// </summary>
    private static object? Eval(Expr expr, IEvaluationContext ctx, Env env) => expr switch
    {
        NumberExpr n => n.Value,
        StringExpr s => s.Value,
        BoolExpr b => b.Value,
        NullExpr => null,
        FieldExpr f => ValueFormatter.Normalize(ctx.GetField(f.Source, f.Field)),
        ParameterExpr p => ValueFormatter.Normalize(ctx.GetParameter(p.Name)),
        FormulaRefExpr fr => ValueFormatter.Normalize(ctx.GetFormula(fr.Name)),
        RunningTotalExpr rt when ctx.TryGetRunningTotal(rt.Name, out object? t) => ValueFormatter.Normalize(t),
        RunningTotalExpr rt => throw new FormulaException($"No existe el total acumulado #{rt.Name}.", rt.Line, rt.Column),
        UnaryExpr u => EvalUnary(u, ctx, env),
        BinaryExpr b => EvalBinary(b, ctx, env),
        CallExpr c => EvalCall(c, ctx, env),
        SpecialExpr s when ctx.TryGetSpecial(s.Name, out object? v) => ValueFormatter.Normalize(v),
        SpecialExpr s => throw new FormulaException($"{s.Name} solo se puede usar al imprimir un reporte.", s.Line, s.Column),
        SequenceExpr seq => EvalSequence(seq, ctx, env),
        IfExpr i => ValueFormatter.ToBool(Eval(i.Condition, ctx, env)) ? Eval(i.Then, ctx, env) : i.Else == null ? null : Eval(i.Else, ctx, env),
        SelectExpr sel => EvalSelect(sel, ctx, env),
        VarDeclExpr d => EvalDeclaration(d, ctx, env),
        VarExpr v => ReadVariable(v, ctx, env),
        AssignExpr a => EvalAssign(a, ctx, env),
        IndexExpr i => EvalIndex(i, ctx, env),
        ArrayExpr a => a.Items.Select(item => Eval(item, ctx, env)).ToList(),
        RangeExpr r => new RangeValue(Eval(r.From, ctx, env), Eval(r.To, ctx, env), true, true),
        ForExpr f => EvalFor(f, ctx, env),
        WhileExpr w => EvalWhile(w, ctx, env),
        ExitExpr e => throw new ExitLoop(e.Line, e.Column),
        RedimExpr r => EvalRedim(r, ctx, env),
        MarkerExpr m => EvalMarker(m, ctx, env),
        _ => throw new FormulaException("Expresión no soportada.", expr.Line, expr.Column)
    };

    /// <summary>Evaluates every statement; the sequence's value is the last one.</summary>
    private static object? EvalSequence(SequenceExpr seq, IEvaluationContext ctx, Env env)
    {
        // An empty sequence evaluates to null.
        object? value = null;
        foreach (Expr item in seq.Items)
            value = Eval(item, ctx, env);
        return value;
    }

    /// <summary>
    /// <c>Select Case</c>: the first <c>Case</c> with a matching value or range
    /// wins; with none, <c>Case Else</c> decides. Nothing matching beats
    /// failing — a report formula should degrade, not throw.
    /// </summary>
    private static object? EvalSelect(SelectExpr sel, IEvaluationContext ctx, Env env)
    {
        object? subject = Eval(sel.Subject, ctx, env);
        foreach (SelectCase item in sel.Cases)
        {
            foreach (Expr match in item.Matches)
            {
                // Case values are evaluated in order, and only until one hits; later Case
                // expressions never run.
                object? value = Eval(match, ctx, env);
                bool hit = value is RangeValue range
                    ? range.Contains(subject, ctx.Culture)
                    : Compare(subject, value, ctx.Culture) == 0;
                // A range hits by containment. Anything else hits on Compare, so a Null subject
                // matches a Null case.
                if (hit) return Eval(item.Result, ctx, env);
            }
        }

        return sel.Default != null ? Eval(sel.Default, ctx, env) : null;
    }

    /// <summary>Evaluates a <c>@keep-*</c> marker's argument, if it has one.</summary>
    private static object? EvalMarker(MarkerExpr m, IEvaluationContext ctx, Env env)
    {
        // The argument runs only for its side effects; a marker always yields null.
        if (m.Argument != null)
            Eval(m.Argument, ctx, env);
        return null;
    }

    /// <summary>
    /// The store a scoped variable lives in. A <see cref="VariableScope.Local"/>
    /// variable — and a scoped one when the engine giving it shared storage does
    /// not provide it — goes to the formula's own scope, like any other variable.
    /// </summary>
    private static IDictionary<string, object?> Store(VariableScope scope, IEvaluationContext ctx, Env env) =>
        scope == VariableScope.Local ? env.Locals : ctx.GetVariables(scope) ?? env.Locals;

    /// <summary>
    /// The empty value a variable of this type holds when it has no explicit
    /// initializer: an empty list for arrays, zero for Number, "" for String,
    /// False for Boolean and Null otherwise.
    /// </summary>
    private static object? DefaultOf(VariableType type, bool isArray) =>
        isArray ? new List<object?>() :
        type switch
        {
            VariableType.Number => 0m,
            VariableType.String => string.Empty,
            VariableType.Boolean => false,
            _ => null
        };

    /// <summary>Fits a value to a declared type; arrays coerce element by element.</summary>
    private static object? Coerce(VariableType type, bool isArray, object? value,
        CultureInfo culture, Expr at)
    {
        value = ValueFormatter.Normalize(value);
        if (isArray)
        {
            // Null assigned to an untyped array becomes an empty array; for a typed array it fails
            // below.
            if (value == null && type == VariableType.Any)
                return new List<object?>();
            if (value is not List<object?> list)
                throw new FormulaException("A un arreglo solo se le puede asignar otro arreglo, p. ej. [1, 2, 3].",
                    at.Line, at.Column);
            // A new list is built, so assigning an array copies its elements rather than sharing
            // the source list.
            return list.Select(v => Coerce(type, isArray: false, v, culture, at)).ToList();
        }

        return type switch
        {
            VariableType.Any => value,
            VariableType.Number => ValueFormatter.ToDecimal(value, culture),
            VariableType.String => ValueFormatter.ToText(value, null, culture),
            VariableType.Boolean => ValueFormatter.ToBool(value),
            _ => value == null ? null : Functions.ToDate(value) // Date
        };
    }

    /// <summary>
    /// <c>Dim</c>: without an initializer the variable keeps what it already
    /// holds — declaring a variable per Detail pass must not wipe out what an
    /// earlier pass accumulated.
    /// </summary>
    private static object? EvalDeclaration(VarDeclExpr d, IEvaluationContext ctx, Env env)
    {
        IDictionary<string, object?> store = Store(d.Scope, ctx, env);

        // An initializer always overwrites, even a value kept from an earlier Detail pass.
        if (d.Initial != null)
        {
            object? value = Coerce(d.Type, d.IsArray, Eval(d.Initial, ctx, env), ctx.Culture, d);
            store[d.Name] = value;
            return value;
        }

        // An existing value is returned as it stands, without being coerced to the declared type
        // again.
        if (!store.TryGetValue(d.Name, out object? current))
        {
            current = DefaultOf(d.Type, d.IsArray);
            store[d.Name] = current;
        }
        return current;
    }

    /// <summary>
    /// An unset variable reads as its type's default, but the default is not stored.
    /// </summary>
    private static object? ReadVariable(VarExpr v, IEvaluationContext ctx, Env env) =>
        Store(v.Scope, ctx, env).TryGetValue(v.Name, out object? value) ? value : DefaultOf(v.Type, v.IsArray);

    /// <summary>
    /// Assigns to a variable (<c>x = ...</c>) or to an array element
    /// (<c>figuras[1] = ...</c>); the assigned value is the expression's value.
    /// </summary>
    private static object? EvalAssign(AssignExpr a, IEvaluationContext ctx, Env env)
    {
        // The right-hand side is evaluated before the target's subscript.
        object? value = Eval(a.Value, ctx, env);
        switch (a.Target)
        {
            case VarExpr v:
            {
                // A variable keeps the type it was declared with: `x = ...` can
                // never turn a Number into a String.
                object? assigned = Coerce(v.Type, v.IsArray, value, ctx.Culture, a);
                Store(v.Scope, ctx, env)[v.Name] = assigned;
                return assigned;
            }

            case IndexExpr { Target: VarExpr v } i:
            {
                if (ReadVariable(v, ctx, env) is not List<object?> list)
                    throw new FormulaException(v.Name + " no es un arreglo.", i.Line, i.Column);
                int index = ArrayIndex(Eval(i.Index, ctx, env), list.Count, ctx.Culture, i);
                // Each element keeps the scalar type of the array that holds it.
                object? assigned = Coerce(v.Type, isArray: false, value, ctx.Culture, a);
                // The list is changed in place. The variable's slot is not written again because
                // it already refers to this list.
                list[index] = assigned;
                return assigned;
            }

            default:
                throw new FormulaException("Solo se puede asignar a una variable.", a.Line, a.Column);
        }
    }

    /// <summary>Resolves a 1-based formula array subscript to a list offset.</summary>
    private static int ArrayIndex(object? index, int count, CultureInfo culture, Expr at)
    {
        // The decimal-to-int cast truncates toward zero, so 2.9 addresses element 2. A value
        // outside int range throws OverflowException, which Evaluate reports as too large.
        int i = (int)ValueFormatter.ToDecimal(index, culture);
        if (i < 1 || i > count)
            throw new FormulaException(
                $"Subíndice fuera de rango: {i} (el arreglo tiene {count} elementos; empiezan en 1).",
                at.Line, at.Column);
        // 1-based to 0-based: subscript 1 on a three-element array is offset 0.
        return i - 1;
    }

    private static object? EvalIndex(IndexExpr ix, IEvaluationContext ctx, Env env)
    {
        object? target = Eval(ix.Target, ctx, env);
        object? index = Eval(ix.Index, ctx, env);
        switch (target)
        {
            case List<object?> list:
                return list[ArrayIndex(index, list.Count, ctx.Culture, ix)];
            case string text when index is RangeValue range:
            {
                // A range slices the text, clamped to the text's bounds; an
                // open end runs to the start or the end of the text.
                int from = Math.Max(1, (int)ValueFormatter.ToDecimal(range.From ?? 1m, ctx.Culture));
                int to = Math.Min(text.Length, (int)ValueFormatter.ToDecimal(range.To ?? (decimal)text.Length, ctx.Culture));
                // "Reporte"[2..4] gives from = 2, to = 4 and Substring(1, 3) = "epo". A range
                // starting past the end yields "".
                return to >= from ? text.Substring(from - 1, to - from + 1) : string.Empty;
            }
            case string text:
                // A single subscript on text returns a one-character string, not a char.
                return text[ArrayIndex(index, text.Length, ctx.Culture, ix)].ToString();
            // A null target yields null; its subscript has still been evaluated.
            case null:
                return null;
            default:
                throw new FormulaException("Solo se pueden usar subíndices en arreglos y textos.", ix.Line, ix.Column);
        }
    }

    /// <summary>
    /// <c>ReDim [Preserve]</c>: resizes the array — with <c>Preserve</c> every
    /// element up to the new size keeps its value, otherwise elements come back
    /// with their type's default.
    /// </summary>
    private static object? EvalRedim(RedimExpr r, IEvaluationContext ctx, Env env)
    {
        int size = (int)ValueFormatter.ToDecimal(Eval(r.Size, ctx, env), ctx.Culture);
        // Size 0 is allowed and gives an empty array. The cap is the same one that bounds loops.
        if (size < 0 || size > MaxLoopIterations)
            throw new FormulaException($"Tamaño de arreglo no válido: {size}.", r.Line, r.Column);

        // Without Preserve the old contents are ignored. A Number array preserved from [1, 2, 3]
        // to 5 becomes [1, 2, 3, 0, 0]; shrinking to 2 gives [1, 2].
        List<object?> old = r.Preserve && ReadVariable(r.Variable, ctx, env) is List<object?> current
            ? current : [];

        var resized = new List<object?>(size);
        for (int i = 0; i < size; i++)
            resized.Add(i < old.Count ? old[i] : DefaultOf(r.Variable.Type, isArray: false));

        // A new list replaces the old one in the store, so nothing that still holds the old list
        // sees the resize.
        Store(r.Variable.Scope, ctx, env)[r.Variable.Name] = resized;
        return resized;
    }

    /// <summary>
    /// <c>For v = desde To hasta [Step s] … Next</c> — inclusive at both ends,
    /// like VB. The loop itself has no value.
    /// </summary>
    private static object? EvalFor(ForExpr f, IEvaluationContext ctx, Env env)
    {
        CultureInfo culture = ctx.Culture;
        IDictionary<string, object?> store = Store(f.Variable.Scope, ctx, env);
        // From, To and Step are evaluated once, before the first pass; changing their sources
        // inside the body does not move the bounds.
        decimal from = ValueFormatter.ToDecimal(Eval(f.From, ctx, env), culture);
        decimal to = ValueFormatter.ToDecimal(Eval(f.To, ctx, env), culture);
        decimal step = f.Step == null ? 1m : ValueFormatter.ToDecimal(Eval(f.Step, ctx, env), culture);

        if (step == 0m)
            throw new FormulaException("El Step del For no puede ser 0.", f.Line, f.Column);

        int count = 0;
        // The variable holds From even when the body never runs. After a normal finish it holds
        // the first value past the bound: For i = 1 To 3 leaves i = 4.
        store[f.Variable.Name] = from;
        try
        {
            // The direction of the test follows the sign of Step: For i = 3 To 1 Step -1 runs 3,
            // 2, 1.
            while (step > 0 ? from <= to : from >= to)
            {
                // The count is checked before the body, so the body runs at most MaxLoopIterations
                // times.
                if (++count > MaxLoopIterations)
                    throw new FormulaException($"El ciclo For pasó de {MaxLoopIterations:N0} vueltas.", f.Line, f.Column);
                Eval(f.Body, ctx, env);

                // The body may have changed the variable; the loop continues
                // from wherever it ended up, as in VB.
                from = ValueFormatter.ToDecimal(store[f.Variable.Name], culture) + step;
                store[f.Variable.Name] = from;
            }
        }
        catch (ExitLoop)
        {
            // `Exit For` leaves the loop.
        }
        return null;
    }

    /// <summary>Pre-tested (<c>While</c>) and post-tested (<c>Do … Loop While</c>) loops.</summary>
    private static object? EvalWhile(WhileExpr w, IEvaluationContext ctx, Env env)
    {
        int count = 0;
        try
        {
            // A post-tested loop runs its body once even when the condition is false from the
            // start.
            if (w.CheckAfter)
                do { Tick(ref count, w); Eval(w.Body, ctx, env); }
                while (ValueFormatter.ToBool(Eval(w.Condition, ctx, env)));
            else
                while (ValueFormatter.ToBool(Eval(w.Condition, ctx, env)))
                { Tick(ref count, w); Eval(w.Body, ctx, env); }
        }
        catch (ExitLoop)
        {
            // `Exit While` / `Exit Do` leaves the loop.
        }
        return null;
    }

    private static object? EvalUnary(UnaryExpr u, IEvaluationContext ctx, Env env)
    {
        object? value = Eval(u.Operand, ctx, env);
        if (u.Operator == "Not")
            return !ValueFormatter.ToBool(value);
        // VB's unary minus never converts Null into a number: -Null is Null.
        return value == null ? null : -ValueFormatter.ToDecimal(value, ctx.Culture);
    }

    private static object? EvalBinary(BinaryExpr b, IEvaluationContext ctx, Env env)
    {
        // `And` / `Or` short-circuit: the right operand is only evaluated when
        // it can still change the result.
        switch (b.Operator)
        {
            case "And":
                return ValueFormatter.ToBool(Eval(b.Left, ctx, env)) && ValueFormatter.ToBool(Eval(b.Right, ctx, env));
            case "Or":
                return ValueFormatter.ToBool(Eval(b.Left, ctx, env)) || ValueFormatter.ToBool(Eval(b.Right, ctx, env));
        }

        object? left = Eval(b.Left, ctx, env);
        object? right = Eval(b.Right, ctx, env);
        CultureInfo culture = ctx.Culture;

        switch (b.Operator)
        {
            case "Xor":
                return ValueFormatter.ToBool(left) ^ ValueFormatter.ToBool(right);
            case "=":
                // A range on the right tests membership, so x = 1..5 is true for any x from 1 to
                // 5. Nulls sort first in Compare, so Null = Null is true and Null < 1 is true.
                return right is RangeValue eq1 ? eq1.Contains(left, culture) : Compare(left, right, culture) == 0;
            case "<>":
                return right is RangeValue eq2 ? !eq2.Contains(left, culture) : Compare(left, right, culture) != 0;
            case "<":
                return Compare(left, right, culture) < 0;
            case "<=":
                return Compare(left, right, culture) <= 0;
            case ">":
                return Compare(left, right, culture) > 0;
            case ">=":
                return Compare(left, right, culture) >= 0;
            case "In":
                return In(left, right, culture);
            case "StartsWith":
                // With an array of patterns, the match succeeds if any one pattern matches.
                return AnyText(right, culture, p => ValueFormatter.ToText(left, null, culture)
                    .StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
            case "Like":
                return AnyText(right, culture, p => Like(ValueFormatter.ToText(left, null, culture), p));
            case "&":
                // VB's `&` *always* concatenates, nulls included: "a" & Null is "a".
                // Only `+` has the Null propagation below.
                return ValueFormatter.ToText(left, null, culture) + ValueFormatter.ToText(right, null, culture);
        }

        // Null operand: arithmetic over it is Null rather than a crash, so a
        // formula on a field that can be missing just renders empty.
        if (left == null || right == null)
        {
            // VB is lenient with nulls too: Null + "x" concatenates rather than
            // collapsing to Null, which is how a label is built over a field
            // that can be missing.
            if (b.Operator == "+" && (left is string || right is string))
                return ValueFormatter.ToText(left, null, culture) + ValueFormatter.ToText(right, null, culture);
            // Any other operator with a Null operand yields Null.
            return null;
        }

        // Date arithmetic stays in days.
        switch (b.Operator)
        {
            // Text wins over dates: a DateTime + "x" concatenates instead of adding days.
            case "+" when (left is string || right is string):
                return ValueFormatter.ToText(left, null, culture) + ValueFormatter.ToText(right, null, culture);
            case "+" when left is DateTime date:
                return date.AddDays((double)ValueFormatter.ToDecimal(right, culture));
            // The difference keeps fractions of a day; twelve hours apart gives 0.5.
            case "-" when left is DateTime d1 && right is DateTime d2:
                return (decimal)(d1 - d2).TotalDays;
            case "-" when left is DateTime date2:
                return date2.AddDays(-(double)ValueFormatter.ToDecimal(right, culture));
        }

        decimal l = ValueFormatter.ToDecimal(left, culture);
        decimal r = ValueFormatter.ToDecimal(right, culture);
        // "\" truncates toward zero, so -7 \ 2 is -3. "%" keeps the sign of the dividend, so -7 %
        // 2 is -1. A "^" result outside the decimal range throws OverflowException on the cast.
        return b.Operator switch
        {
            "+" => l + r,
            "-" => l - r,
            "*" => l * r,
            "^" => (decimal)Math.Pow((double)l, (double)r), // Math.Pow has no decimal overload
            "/" or "\\" or "%" when r == 0m => throw new FormulaException("División entre cero.", b.Line, b.Column),
            "/" => l / r,
            "\\" => decimal.Truncate(l / r),
            "%" => l % r,
            _ => throw new FormulaException("Operador no soportado: " + b.Operator, b.Line, b.Column)
        };
    }

    /// <summary>Value IN (a, b, "text", 1..5) or value IN {set}.</summary>
    private static bool In(object? value, object? set, CultureInfo culture)
    {
        // Bare text on the right tests containment case-insensitively: "ab" In "Cabal" is true,
        // and a Null value is never in text.
        if (set is RangeValue range)
            return range.Contains(value, culture);

        // A list of members, each either a value or a range.
        if (set is List<object?> list)
            return list.Any(item => item is RangeValue range ? range.Contains(value, culture) : Compare(value, item, culture) == 0);

        // Bare text: containment rather than exact equality.
        if (set is string phrase)
            return value != null && phrase.Contains(ValueFormatter.ToText(value, null, culture),
                StringComparison.CurrentCultureIgnoreCase);

        // Anything else is tested for equality; Nothing has nothing in it.
        return set != null && Compare(value, set, culture) == 0;
    }

    /// <summary>
    /// Applies a text match to a single value or to each one in an array.
    /// </summary>
    private static bool AnyText(object? patterns, CultureInfo culture, Func<string, bool> test)
    {
        // A single value is tested as text, so a number pattern is matched by its text form.
        if (patterns is not List<object?> list)
            return test(ValueFormatter.ToText(patterns, null, culture));
        return list.Any(p => test(ValueFormatter.ToText(p, null, culture)));
    }

    /// <summary>VB's <c>Like</c>: <c>*</c> matches any run, <c>?</c> one char.</summary>
    private static bool Like(string text, string pattern)
    {
        // Escaping first leaves only * and ? special; the anchors make the pattern match the whole
        // text, not a part of it.
        string regex = "^" + Regex.Escape(pattern)
            .Replace(@"\*", ".*", StringComparison.Ordinal)
            .Replace(@"\?", ".", StringComparison.Ordinal) + "$";
        // Singleline lets * run across line breaks. A match that takes longer than a second throws
        // RegexMatchTimeoutException.
        return Regex.IsMatch(text, regex,
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }

    private static object? EvalCall(CallExpr call, IEvaluationContext ctx, Env env)
    {
        // Lazy control flow — arguments are scalar expressions, not group selectors.
        if (Functions.Lazy.Contains(call.Name))
            return EvalLazy(call, ctx, env);

        // Lazy, aggregate and navigation calls are dispatched before any argument is evaluated,
        // because they decide where and whether their arguments run.
        if (Functions.Aggregates.Contains(call.Name))
            return EvalAggregate(call, ctx, env);

        // IsNull(Next.Campo) / IsNull(Previous.Campo) need the *navigation*
        // context, so handle them before ordinary scalar dispatch.
        if (Functions.Navigation.Contains(call.Name))
        {
            if (call.Arguments.Count != 1)
                throw new FormulaException(call.Name + " recibe 1 argumento, por ejemplo " + call.Name + "({Fuente.Campo}).",
                    call.Line, call.Column);

            // Direction comes from the "Next" prefix and the result kind from the "IsNull" suffix.
            bool isNext = call.Name.StartsWith("Next", StringComparison.OrdinalIgnoreCase);
            IEvaluationContext? neighbor = isNext ? ctx.Next : ctx.Previous;
            // The argument runs against the neighbouring row's context but with this formula's
            // Env. With no neighbour the value is null, so IsNull reports true.
            object? value = neighbor == null ? null : ValueFormatter.Normalize(Eval(call.Arguments[0], neighbor, env));

            bool wantsNull = call.Name.EndsWith("IsNull", StringComparison.OrdinalIgnoreCase);
            return wantsNull ? value == null : value;
        }

        // Arguments are evaluated before the function is resolved, so their side effects happen
        // even for an unknown name.
        var args = new object?[call.Arguments.Count];
        for (int i = 0; i < args.Length; i++)
            args[i] = Eval(call.Arguments[i], ctx, env);

        // A name that is not a builtin is a user-defined function, resolved by
        // the context against its own table; builtins cannot be shadowed.
        if (!Functions.IsKnown(call.Name))
        {
            return ctx.TryCallFunction(call.Name, args, out object? custom)
                ? ValueFormatter.Normalize(custom)
                : throw new FormulaException("Función desconocida: " + call.Name, call.Line, call.Column);
        }

        return Functions.CallScalar(call.Name, args, ctx, call.Line, call.Column);
    }

    /// <summary>
    /// <c>IIf</c>/<c>IIF</c>, <c>Switch</c> and <c>Choose</c> — only the taken
    /// argument is evaluated, so a guard like <c>Choose({X},"A",1/0)</c> never runs 1/0.
    /// </summary>
    private static object? EvalLazy(CallExpr call, IEvaluationContext ctx, Env env)
    {
        IReadOnlyList<Expr> a = call.Arguments;
        switch (call.Name.ToUpperInvariant())
        {
            case "IIF":
                if (a.Count != 3)
                    throw new FormulaException("IIf recibe 3 argumentos: condición, valor si es verdadero y valor si es falso.",
                        call.Line, call.Column);
                return ValueFormatter.ToBool(Eval(a[0], ctx, env))
                    ? Eval(a[1], ctx, env)
                    : Eval(a[2], ctx, env);

            case "SWITCH":
                // The first true condition wins and only its value is
                // evaluated. Nothing true is Null.
                if (a.Count == 0 || a.Count % 2 != 0)
                    throw new FormulaException("Switch recibe pares: Switch(condición1, valor1, condición2, valor2, …).",
                        call.Line, call.Column);
                // Conditions are tested in order; conditions after the first true one are never
                // evaluated.
                for (int i = 0; i < a.Count; i += 2)
                    if (ValueFormatter.ToBool(Eval(a[i], ctx, env)))
                        return Eval(a[i + 1], ctx, env);
                return null;

            default: // CHOOSE
                if (a.Count < 2)
                    throw new FormulaException("Choose recibe el índice y al menos una opción.", call.Line, call.Column);
                int index = (int)ValueFormatter.ToDecimal(Eval(a[0], ctx, env), ctx.Culture);
                // The index counts options from 1: Choose(2, "A", "B") gives "B". An index of 0 or
                // past the last option gives null.
                return index >= 1 && index < a.Count ? Eval(a[index], ctx, env) : null;
        }
    }

    private static object? EvalAggregate(CallExpr call, IEvaluationContext ctx, Env env)
    {
        string name = call.Name.ToUpperInvariant();
        CultureInfo culture = ctx.Culture;
        IReadOnlyList<Expr> args = call.Arguments;

        // N-th aggregates take N first, then the usual (field, group):
        //   NthLargest(2, {Venta.Monto}, {Vendedor.Nombre})
        //   NthMostFrequent(3, {Venta.Producto})
        int nth = 0;
        bool hasN = name is "NTHLARGEST" or "NTHSMALLEST" or "NTHMOSTFREQUENT";
        if (hasN)
        {
            if (args.Count < 2)
                throw new FormulaException(call.Name + " recibe N y el campo: " + call.Name + "(1, {Venta.Monto}).",
                    call.Line, call.Column);
            // N is evaluated once in the current context and truncated toward zero.
            nth = (int)ValueFormatter.ToDecimal(Eval(args[0], ctx, env), culture);
            args = args.Skip(1).ToList();
        }

        // Only COUNT accepts no field. It counts every row of the scope, where COUNT(field) counts
        // only non-null values.
        if (args.Count == 0)
        {
            if (name != "COUNT")
                throw new FormulaException(call.Name + " necesita un argumento.", call.Line, call.Column);
            // COUNT() counts the rows of the aggregate's scope.
            return (decimal)ctx.AggregateScope.Count();
        }
        if (args.Count > 3)
            throw new FormulaException(call.Name + " recibe de 1 a 3 argumentos.", call.Line, call.Column);

        // Values the aggregate should see. The second argument narrows the scope
        // to a group: SUM({Venta.Monto}, {Sucursal.Fecha}) sums within Sucursal's group.
        List<object?> values;

        // An array variable that was never assigned aggregates as empty.
        if (args.Count == 1 && args[0] is VarExpr { IsArray: true } array)
        {
            // An array variable: its elements are the values.
            values = (ReadVariable(array, ctx, env) as List<object?> ?? new List<object?>())
                .Where(v => v != null).ToList();
        }
        else
        {
            // A single parameter or array literal that yields a list or a range
            // is aggregated as it stands.
            object? column = null;
            // A parameter or array literal that turns out not to be a list or range falls through
            // to the per-row path below, where it is evaluated again for every row.
            bool isColumn = args.Count == 1 && args[0] is ParameterExpr or ArrayExpr;
            if (isColumn)
            {
                column = Eval(args[0], ctx, env);
                isColumn = column is List<object?> or RangeValue;
            }

            if (isColumn)
            {
                // A range contributes only its two ends. Sum(1..5) sees 1 and 5 and gives 6, not
                // 15.
                values = (column is RangeValue rv
                        ? new List<object?> { rv.From, rv.To }
                        : (List<object?>)column!)
                    .Where(v => v != null).ToList();
            }
            else
            {
                IEnumerable<IEvaluationContext> scope = ScopeOf(args.Count > 1 ? args[1] : null, ctx);

                // Each row is evaluated with that row as context but with the shared Env, so
                // locals declared by the formula stay visible inside the field argument.
                values = scope.Select(row => ValueFormatter.Normalize(Eval(args[0], row, env)))
                    .Where(v => v != null).ToList();
            }
        }

        switch (name)
        {
            case "SUM":
                // Null values are dropped before every aggregate, so an empty Sum is 0 while Avg,
                // Min, Max, Median and Mode give null.
                return values.Sum(v => ValueFormatter.ToDecimal(v, culture));

            case "COUNT":
                return (decimal)values.Count;

            case "AVG" or "AVERAGE":
                return values.Count == 0 ? null : values.Average(v => ValueFormatter.ToDecimal(v, culture));

            case "MIN" or "MINIMUM":
                // Ties keep the earlier value, and mixed types are ordered by Compare.
                return values.Count == 0 ? null : values.Aggregate((a, b) => Compare(a, b, culture) <= 0 ? a : b);

            case "MAX" or "MAXIMUM":
                return values.Count == 0 ? null : values.Aggregate((a, b) => Compare(a, b, culture) >= 0 ? a : b);

            case "DISTINCTCOUNT":
                // Values are compared by invariant text and ignore case, so "ABC" and "abc" count
                // once.
                return (decimal)values.Select(v => ValueFormatter.ToText(v, null, CultureInfo.InvariantCulture))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();

            case "STDDEV" or "POPULATIONSTDDEV" or "VARIANCE" or "POPULATIONVARIANCE":
            {
                decimal[] nums = values.Select(v => ValueFormatter.ToDecimal(v, culture)).ToArray();
                bool population = name.StartsWith("POPULATION", StringComparison.Ordinal);
                // Worked numbers for 2 and 4: mean 3, sum of squares 2, sample variance 2 / 1 = 2,
                // population variance 2 / 2 = 1.
                if (nums.Length < (population ? 1 : 2)) return null;
                // The arithmetic runs in double; the result goes back to decimal at the end.
                double mean = (double)nums.Average();
                double sumSq = nums.Sum(x => Math.Pow((double)x - mean, 2));
                // Sample statistics (StdDev, Variance) divide by N-1, and need at
                // least two values; population ones divide by N.
                double variance = sumSq / (nums.Length - (population ? 0 : 1));
                return (decimal)(name.EndsWith("STDDEV", StringComparison.Ordinal)
                    ? Math.Sqrt(variance) : variance);
            }

            case "MEDIAN":
            {
                decimal[] nums = values.Select(v => ValueFormatter.ToDecimal(v, culture)).Order().ToArray();
                if (nums.Length == 0) return null;
                // An even count averages the two middle values: [1, 3, 4, 10] gives (3 + 4) / 2 =
                // 3.5.
                return nums.Length % 2 == 1 ? nums[nums.Length / 2] : (nums[nums.Length / 2 - 1] + nums[nums.Length / 2]) / 2m;
            }

            case "MODE":
                return values.Count == 0 ? null : MostFrequent(values, 1, culture);

            case "NTHMOSTFREQUENT":
                return MostFrequent(values, nth, culture);

            case "NTHLARGEST" or "NTHSMALLEST":
            {
                // N counts each *distinct* value once: 2 is the second
                // largest value, not the second largest row.
                var ordered = values.Distinct().ToList();
                ordered.Sort((a, b) => Compare(a, b, culture));
                if (name == "NTHLARGEST")
                    ordered.Reverse();
                // Over [5, 5, 3], NthLargest(2, ...) is 3. An N below 1 or beyond the distinct
                // count gives null.
                return nth >= 1 && nth <= ordered.Count ? ordered[nth - 1] : null;
            }

            case "PERCENTOFSUM" or "PERCENTOFCOUNT":
            {
                // Total of the field over the *whole* report — or over a third
                // argument's scope — not just what the band's scope holds.
                IEnumerable<IEvaluationContext> totalScope = args.Count > 2
                    ? ScopeOf(args[2], ctx)
                    : ctx.ReportScope ?? ctx.AggregateScope;
                // The field is evaluated again over the wider scope; Null values are dropped here
                // too.
                var all = totalScope.Select(row => ValueFormatter.Normalize(Eval(args[0], row, env)))
                    .Where(v => v != null).ToList();

                // Worked numbers: a group summing 25 out of a report total of 200 gives 25 / 200 *
                // 100 = 12.5.
                decimal sum = name == "PERCENTOFSUM"
                    ? values.Sum(v => ValueFormatter.ToDecimal(v, culture))
                    : values.Count;
                decimal total = name == "PERCENTOFSUM"
                    ? all.Sum(v => ValueFormatter.ToDecimal(v, culture))
                    : all.Count;

                // An empty total yields zero, not a divide by zero.
                return total == 0m ? 0m : sum / total * 100m;
            }

            default:
                throw new FormulaException("Agregado no soportado: " + call.Name, call.Line, call.Column);
        }
    }

    /// <summary>
    /// Rows an aggregate's field should be evaluated against. A
    /// <c>{Table.Column}</c> group argument restricts to that group;
    /// anything else falls back to the aggregate-enclosing scope.
    /// </summary>
    private static IEnumerable<IEvaluationContext> ScopeOf(Expr? group, IEvaluationContext ctx) =>
        group is FieldExpr fe ? ctx.GroupScope(fe.Source, fe.Field) ?? ctx.AggregateScope : ctx.AggregateScope;

    /// <summary>
    /// The <paramref name="n"/>-th most frequent value (1-based), counting
    /// occurrences case-insensitively; ties are ordered by value.
    /// </summary>
    private static object? MostFrequent(List<object?> values, int n, CultureInfo culture)
    {
        // Grouping uses invariant text and ignores case, and the value returned is the first one
        // seen in its group. Equal counts are ordered ascending by Compare.
        var groups = values.GroupBy(v => ValueFormatter.ToText(v, null, CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.First(), Comparer<object?>.Create((a, b) => Compare(a, b, culture)))
            .ToList();
        // An N outside 1..group count, including any N over an empty input, gives null.
        return n >= 1 && n <= groups.Count ? groups[n - 1].First() : null;
    }

    /// <summary>
    /// Orders values for comparison and sorting: numbers numerically, text
    /// culturally (case-insensitive), dates chronologically; nulls first.
    /// </summary>
    public static int Compare(object? a, object? b, CultureInfo culture)
    {
        a = ValueFormatter.Normalize(a);
        b = ValueFormatter.Normalize(b);
        // Null sorts before any value, and two nulls are equal.
        if (a == null || b == null) return a == null && b == null ? 0 : a == null ? -1 : 1;

        // Text that parses as a number in the culture compares numerically with a number: "10"
        // against 9 gives 1. Other mixed pairs compare as text.
        return (a, b) switch
        {
            (decimal x, decimal y) => x.CompareTo(y),
            (DateTime x, DateTime y) => x.CompareTo(y),
            (bool x, bool y) => x.CompareTo(y),
            (string x, string y) => culture.CompareInfo.Compare(x, y, CompareOptions.IgnoreCase),
            (string x, decimal y) when decimal.TryParse(x, NumberStyles.Number, culture, out decimal d) => d.CompareTo(y),
            (decimal x, string y) when decimal.TryParse(y, NumberStyles.Number, culture, out decimal d) => x.CompareTo(d),
            _ => culture.CompareInfo.Compare(ValueFormatter.ToText(a, null, culture), ValueFormatter.ToText(b, null, culture), CompareOptions.IgnoreCase)
        };
    }

    /// <summary>
    /// One trip around a <c>While</c> loop, refusing once the cap is passed.
    /// Formulas are a sandbox and the editor is a place for experimenting — a
    /// condition that never turns false must not hang the whole process; the
    /// count lives where the loop does, so a loop re-entered later counts again.
    /// </summary>
    internal static void Tick(ref int count, Expr at)
    {
        // The count rises before the body runs, so the body runs at most MaxLoopIterations times.
        if (++count > MaxLoopIterations)
            throw new FormulaException($"El ciclo While pasó de {MaxLoopIterations:N0} vueltas.", at.Line, at.Column);
    }
}
