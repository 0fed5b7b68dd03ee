/*
 * Keeps the running state of one running total. The constructor parses the field and, depending on
 * the evaluate and reset modes, the field or formula that controls each. Update is called once per
 * record: it applies any reset, decides whether to accumulate, and folds the normalized field
 * value into the sum, count, distinct set, minimum and maximum. Value reads the figure chosen by
 * the definition's summary kind. Formula errors are rethrown as ReportException naming the total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dravonix.Reports.Expressions;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine
{
    /// <summary>
    /// Estado de un total acumulado: acumula sobre el resultado del campo, con
    /// reinicio opcional cuando cambia el valor del campo o se cumple una fórmula.
    /// </summary>
    internal sealed class RunningTotalState
    {
        readonly Expr _field;
        readonly Expr? _evaluateField;
        readonly Expr? _evaluateFormula;
        readonly Expr? _resetField;
        readonly Expr? _resetFormula;

        decimal _sum;
        int _count;
        object? _min, _max;
        /// <summary>
        /// The flags are kept apart from the stored keys because a normalized key may itself be
        /// null, and without them a first null key could not be told from having no key yet.
        /// </summary>
        bool _hasEvaluateKey;
        object? _lastEvaluateKey;
        bool _hasResetKey;
        object? _lastResetKey;
        readonly HashSet<string> _distinct = new(StringComparer.OrdinalIgnoreCase);

        public RunningTotalState(RunningTotalDef def, Func<string, Expr> parseReference)
        {
            Def = def;
            _field = Parse(def.Field, "campo", parseReference);
            // Field references go through parseReference, while formulas use FormulaParser.Parse.
            // Each expression is parsed only when its mode needs it, so unused ones stay null and
            // missing text throws only for the active mode.
            _evaluateField = def.Evaluate == RunningEvaluate.WhileValueChanges ? Parse(def.EvaluateField, "campo de «Evaluar»", parseReference) : null;
            _evaluateFormula = def.Evaluate == RunningEvaluate.WhenFormulaIsTrue ? Parse(def.EvaluateFormula, "fórmula de «Evaluar»", FormulaParser.Parse) : null;
            _resetField = def.Reset == RunningReset.WhenValueChanges ? Parse(def.ResetField, "campo de «Reiniciar»", parseReference) : null;
            _resetFormula = def.Reset == RunningReset.WhenFormulaIsTrue ? Parse(def.ResetFormula, "fórmula de «Reiniciar»", FormulaParser.Parse) : null;
        }

        public RunningTotalDef Def { get; }

        Expr Parse(string? text, string what, Func<string, Expr> parse)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ReportException($"Al total acumulado #{Def.Name} le falta el {what}.", null);
            try
            {
                return parse(text);
            }
            catch (FormulaException ex)
            {
                throw new ReportException($"Error en el {what} del total acumulado #{Def.Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Also forgets the evaluate key, so the first record after a reset is always evaluated.
        /// The reset key is left alone, and Update overwrites it right after resetting.
        /// </summary>
        public void Clear()
        {
            _sum = 0;
            _count = 0;
            _min = _max = null;
            _distinct.Clear();
            _hasEvaluateKey = false;
            _lastEvaluateKey = null;
        }

        public void Update(IEvaluationContext ctx)
        {
            var culture = ctx.Culture;
            try
            {
                // 1) Reinicio.
                if (_resetField != null)
                {
                    var key = ValueFormatter.Normalize(Evaluator.Evaluate(_resetField, ctx));
                    // With reset values A, A, B, the first record stores A without clearing and
                    // the second compares equal. The third differs, so the total clears before B's
                    // record is accumulated.
                    if (_hasResetKey && Evaluator.Compare(key, _lastResetKey, culture) != 0)
                        Clear();
                    _lastResetKey = key;
                    _hasResetKey = true;
                }
                else if (_resetFormula != null && ValueFormatter.ToBool(Evaluator.Evaluate(_resetFormula, ctx)))
                {
                    Clear();
                }

                // 2) ¿Se evalúa el valor o se conserva?
                bool evaluate = true;
                if (_evaluateField != null)
                {
                    var key = ValueFormatter.Normalize(Evaluator.Evaluate(_evaluateField, ctx));
                    // The first record always evaluates. Later ones evaluate only when the key
                    // differs from the previous record's key, so consecutive duplicates are
                    // counted once.
                    evaluate = !_hasEvaluateKey || Evaluator.Compare(key, _lastEvaluateKey, culture) != 0;
                    _lastEvaluateKey = key;
                    _hasEvaluateKey = true;
                }
                else if (_evaluateFormula != null)
                {
                    evaluate = ValueFormatter.ToBool(Evaluator.Evaluate(_evaluateFormula, ctx));
                }

                if (!evaluate) return;

                var value = ValueFormatter.Normalize(Evaluator.Evaluate(_field, ctx));
                // Null values are skipped entirely and do not raise the count, so Average divides
                // only by non-null values.
                if (value == null) return;
                _count++;
                // Conversion to decimal happens only for Sum and Average, so non-numeric fields
                // can still be counted or compared for minimum and maximum.
                if (Def.Summary is RunningSummary.Sum or RunningSummary.Average)
                    _sum += ValueFormatter.ToDecimal(value, culture);
                // Distinct values are compared as invariant text ignoring case, so "abc" and "ABC"
                // count as one.
                _distinct.Add(ValueFormatter.ToText(value, null, CultureInfo.InvariantCulture));
                if (_min == null || Evaluator.Compare(value, _min, culture) < 0) _min = value;
                if (_max == null || Evaluator.Compare(value, _max, culture) > 0) _max = value;
            }
            catch (FormulaException ex)
            {
                throw new ReportException("Error al calcular el total acumulado #" + Def.Name + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Counts are returned as decimal. Average is null when nothing was accumulated instead of
        /// dividing by zero; for example, a sum of 10 over 4 values gives 2.5.
        /// </summary>
        public object? Value => Def.Summary switch
        {
            RunningSummary.Sum => _sum,
            RunningSummary.Count => (decimal)_count,
            RunningSummary.CountDistinct => (decimal)_distinct.Count,
            RunningSummary.Average => _count == 0 ? null : _sum / _count,
            RunningSummary.Maximum => _max,
            RunningSummary.Minimum => _min,
            _ => null
        };
    }
}
