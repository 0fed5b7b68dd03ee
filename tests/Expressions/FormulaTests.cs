/*
 * Runs formula texts through Evaluator.Evaluate against a small in-memory context and checks the
 * value that comes back. Row implements IEvaluationContext over a shared list of dictionaries.
 * Fields are read from the entry at Index, the aggregate scope is one Row per list entry, and the
 * group scope is the entries whose field equals the current row's. Culture and clock are fixed, so
 * formatted text and date results do not depend on the machine. The cases cover precedence, text
 * and date functions, both statement syntaxes (Dim with formula =, and := with semicolons),
 * aggregates, number words, formatting and error positions.
 */
using System.Globalization;
using Dravonix.Reports.Expressions;

namespace Dravonix.Reports.Tests.Expressions;

/// <summary>One detail row of a table T, seen the way the engine's row context shows it.</summary>
internal sealed record Row(IReadOnlyList<Dictionary<string, object?>> All, int Index) : IEvaluationContext
{
    /// <summary>
    /// Builds a context over the given pairs, with the first pair as the current row; each pair
    /// becomes a dictionary keyed Region and Amount.
    /// </summary>
    public static Row Of(params (string Region, decimal Amount)[] rows) =>
        new(rows.Select(r => new Dictionary<string, object?> { ["Region"] = r.Region, ["Amount"] = r.Amount }).ToList(), 0);

    /// <summary>
    /// Only the source T answers; any other source, and a field the row lacks, give null.
    /// </summary>
    public object? GetField(string source, string field) => source == "T" ? All[Index].GetValueOrDefault(field) : null;
    public object? GetParameter(string name) => null;
    public object? GetFormula(string name) => null;
    /// <summary>
    /// Each scope entry is a Row over the same list, so an aggregate sees every row while GetField
    /// still reads one row at a time.
    /// </summary>
    public IEnumerable<IEvaluationContext> AggregateScope => All.Select((_, i) => new Row(All, i));
    public CultureInfo Culture => CultureInfo.GetCultureInfo("es-SV");
    public DateTime Now => new(2024, 3, 15, 10, 30, 0);

    /// <summary>The rows sharing this row's value of the group field.</summary>
    public IEnumerable<IEvaluationContext>? GroupScope(string source, string field) =>
        AggregateScope.Where(r => Equals(r.GetField(source, field), GetField(source, field)));
}

public class FormulaTests
{
    /// <summary>
    /// Four rows totalling 100; the current row is the first, region N with 10.
    /// </summary>
    private static readonly Row Ctx = Row.Of(("N", 10m), ("S", 20m), ("N", 30m), ("S", 40m));

    private static object? Eval(string formula) => Evaluator.Evaluate(formula, Ctx);

    [Fact]
    public void ArithmeticFollowsPrecedence()
    {
        // 4 ^ 2 = 16, 3 * 16 / 8 = 6 and 2 + 6 = 8; unary minus applies after ^, so -2 ^ 2 is -4
        // and 8 - -4 gives 12.
        Assert.Equal(12m, Eval("2 + 3 * 4 ^ 2 / 8 - -2 ^ 2"));
        // The backslash is integer division, so 7 divided that way by 2 is 3; adding 7 Mod 4 = 3
        // gives 6.
        Assert.Equal(6m, Eval("7 \\ 2 + 7 Mod 4"));
    }

    [Fact]
    public void TextAndDates()
    {
        Assert.Equal("Ana López 01/03/2024", Eval("ProperCase('ana LÓPEZ') & ' ' & ToText(Date(2024, 2, 29) + 1)"));
        Assert.Equal(60m, Eval("DateDiff('d', Date(2024, 1, 1), Date(2024, 3, 1))"));
        Assert.Equal(true, Eval("IsDate('2024-02-29') And Not IsDateTime('2023-02-29')"));
    }

    /// <summary>
    /// Basic-style bodies, whose value is whatever formula holds at the end. In the first, xs(2) is
    /// 20, so the ElseIf branch sums xs(1) and xs(3), 10 + 30, and the trailing _ joins the two
    /// lines. In the second, n starts at 0, Exit Do leaves the loop at 2, and Select Case falls
    /// through to Case Else.
    /// </summary>
    [Theory]
    [InlineData("""
        Dim total As Number
        Dim xs(3) As Number ' three slots
        For i = 1 To 3
            xs(i) = i * 10
        Next i
        If xs(2) > 50 Then
            formula = "grande"
        ElseIf xs(2) = 20 Then
            total = xs(1) + _
                xs(3)
            formula = "suma " & ToText(total)
        Else
            formula = "otro"
        End If
        """, "suma 40")]
    [InlineData("""
        Dim n As Number
        Do
            n = n + 1
            If n = 2 Then Exit Do
        Loop While n < 10
        Select Case n
            Case 1, 3
                formula = "impar"
            Case Else
                formula = "par"
        End Select
        """, "par")]
    public void BasicSyntaxFormula(string formula, string expected) => Assert.Equal(expected, Eval(formula));

    [Fact]
    public void AggregatesOverRows()
    {
        Assert.Equal(100m, Eval("Sum({T.Amount})"));
        // Sorted descending the amounts are 40, 30, 20, 10, so the second largest is 30.
        Assert.Equal(30m, Eval("NthLargest(2, {T.Amount})"));
        // The current row is region N (10 + 30 of 100).
        Assert.Equal(40m, Eval("PercentOfSum({T.Amount}, {T.Region})"));
    }

    /// <summary>
    /// The For loop adds 1 + 2 + 3 into s and While brings k to 3. Do ... While runs its body once
    /// before testing, which gives 13, and 6 * 100 + 13 = 613.
    /// </summary>
    [Fact]
    public void VariablesAndLoops() =>
        Assert.Equal(613m, Eval("""
            NumberVar s := 0; NumberVar Array a := [1, 2, 3];
            For i := 1 To UBound(a) Do s := s + a[i];
            NumberVar k := 0;
            While k < 3 Do k := k + 1;
            Do k := k + 10 While False;
            s * 100 + k
            """));

    [Fact]
    public void NumberToWords() =>
        Assert.Equal("MIL DIECISIETE 30/100 DÓLARES", Eval("NumeroALetras(1017.30)"));

    [Fact]
    public void ValueFormatting()
    {
        var culture = CultureInfo.GetCultureInfo("es-SV");
        Assert.Equal("1,234 | 1,234.50 | 29/02/2024 | Sí", string.Join(" | ",
            new object[] { 1234, 1234.5, new DateTime(2024, 2, 29), true }.Select(v => ValueFormatter.ToText(v, null, culture))));
        // The arguments after the number ask for one decimal place, '.' as thousands separator and
        // ',' as decimal separator.
        Assert.Equal("2.177,5", Eval("ToText(2177.5, 1, '.', ',')"));
    }

    /// <summary>
    /// Line and column are 1-based and point where the error is found: the unknown y at column 5,
    /// the unclosed brace, the / of the division, and the start of the While that never ends.
    /// </summary>
    [Theory]
    [InlineData("NumberVar x := 1;\nx + y", 2, 5, "Nombre desconocido")]
    [InlineData("1 +\n  {T.Amount", 2, 3, "llave")]
    [InlineData("NumberVar z := 0;\n10 / z", 2, 4, "cero")]
    [InlineData("NumberVar n := 0;\nWhile True Do n := n + 1", 2, 1, "vueltas")]
    public void ErrorsCarryLineAndColumn(string formula, int line, int column, string reason)
    {
        var error = Assert.Throws<FormulaException>(() => Eval(formula));
        Assert.Equal((line, column), (error.Line, error.Column));
        Assert.Contains(reason, error.Reason);
    }

    [Fact]
    public void FalseTextReadsBackFalse()
    {
        // Text written for false must parse back as false rather than count as non-empty text.
        Assert.False(ValueFormatter.ToBool(ValueFormatter.ToText(false)));
        Assert.False(ValueFormatter.ToBool("Falso"));
        // A text condition of 'No' counts as false, so the Else value 2 is returned.
        Assert.Equal(2m, Eval("If 'No' Then 1 Else 2"));
    }

    [Fact]
    public void ToWordsRoundsBeforeSplitting()
    {
        // 25.999 is rounded to two places first, giving 26 with 00/100 rather than 25 with a
        // hundredths part of 100.
        Assert.Equal("veintiséis con 00/100", Eval("ToWords(25.999)"));
        Assert.Equal("cinco con 500000/1000000", Eval("ToWords(5.5, 8)"));
    }

    [Fact]
    public void BadFormatIsAFormulaError() =>
        Assert.Throws<FormulaException>(() => Eval("ToText(5, 'Q')"));
}
