/*
 * Evaluates the named functions of report formulas: text, number, date, date-range, color,
 * alignment and financial functions. Each function is a lambda in one of three case-insensitive
 * tables, together with its minimum and maximum argument count. CallScalar finds a name in
 * Scalars, then Extras, then Financial. It checks the argument count, runs the body with the
 * context's culture and Now, and rewraps ArgumentException as a FormulaException with the formula
 * position. The bodies share the converters Text, Num, ToInt, ToDate, ParseDate and AsList, which
 * are built on ValueFormatter, so null and list values behave alike across functions. Financial
 * math runs in double and returns to decimal through Money.
 */
using System.Globalization;
using System.Text;

namespace Dravonix.Reports.Expressions;

/// <summary>
/// La biblioteca de funciones del traductor, en las mismas categorías que usas en Crystal Reports.
///
/// <para>
/// Cada función lleva lo que Crystal trae por debajo: <c>ToText</c> sigue la regla de impresión
/// de <see cref="ValueFormatter.ToText(object?, string?, CultureInfo)"/>, no un
/// <c>ToString()</c>; <c>ToNumber</c> parsea la cultura del reporte; <c>Date(año, mes, día)</c>
/// construye de verdad.
/// </para>
/// <para>
/// Los nombres se buscan sin distinguir mayúsculas, y los colores y alineaciones de Crystal
/// (<c>crBlack</c>, <c>crRightAlign</c>…) responden como strings.
/// </para>
/// </summary>
public static partial class Functions
{
    /// <summary>Las funciones de resumen de Crystal.</summary>
    public static readonly IReadOnlySet<string> Aggregates = new HashSet<string>(
        ["Sum", "Count", "Avg", "Average", "Min", "Minimum", "Max", "Maximum", "DistinctCount",
         "StdDev", "PopulationStdDev", "Variance", "PopulationVariance", "Median", "Mode",
         "NthLargest", "NthSmallest", "NthMostFrequent", "PercentOfSum", "PercentOfCount"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Las que sólo evalúan el argumento elegido, para que el que no aplica no
    /// levante error.</summary>
    public static readonly IReadOnlySet<string> Lazy = new HashSet<string>(["IIf", "Switch", "Choose"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Las que miran filas vecinas (<c>Next</c>, <c>Previous</c>, <c>NextIsNull</c>,
    /// <c>PreviousIsNull</c>).</summary>
    public static readonly IReadOnlySet<string> Navigation = new HashSet<string>(
        ["Next", "Previous", "NextIsNull", "PreviousIsNull"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Los valores especiales del reporte: registro, página, grupo y campo actual.
    /// </summary>
    public static readonly IReadOnlySet<string> Specials = new HashSet<string>(
        ["OnFirstRecord", "OnLastRecord", "InRepeatedGroupHeader", "PageNumber",
         "TotalPageCount", "RecordNumber", "PageNofM",
         "GroupNumber", "GroupName", "HierarchyLevel",
         "CurrentFieldValue", "DefaultAttribute"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each body gets the already evaluated arguments, the report culture and a now value passed in
    /// by CallScalar from the context. Today, Now and every date range are therefore measured from
    /// that value, not read from the clock inside the body.
    /// </summary>
    private delegate object? Fn(IReadOnlyList<object?> args, CultureInfo culture, DateTime now);

    /// <summary>
    /// Each entry is (min, max, body). CallScalar rejects a call outside min..max before the body
    /// runs, so a body may index a[0] through a[min-1] without checks. Optional arguments must test
    /// a.Count, as Mid, Round and Truncate do. Round rounds half away from zero, so Round(2.5)
    /// gives 3 and Round(-2.5) gives -3. NumeroALetras uses "dólares" when no second argument is
    /// given.
    /// </summary>
    private static readonly Dictionary<string, (int min, int max, Fn body)> Scalars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ToText"] = (1, 4, (a, c, now) => ToTextCrystal(a, c)),
        ["ToNumber"] = (1, 1, (a, c, now) => ValueFormatter.ToDecimal(a[0], c)),
        ["Upper"] = (1, 1, (a, c, now) => Text(a[0], c).ToUpper(c)),
        ["Lower"] = (1, 1, (a, c, now) => Text(a[0], c).ToLower(c)),
        ["Trim"] = (1, 1, (a, c, now) => Text(a[0], c).Trim()),
        ["Len"] = (1, 1, (a, c, now) => (decimal)Text(a[0], c).Length),
        ["Left"] = (2, 2, (a, c, now) => Left(Text(a[0], c), ToInt(a[1], c))),
        ["Right"] = (2, 2, (a, c, now) => Right(Text(a[0], c), ToInt(a[1], c))),
        ["Mid"] = (2, 3, (a, c, now) => Mid(Text(a[0], c), ToInt(a[1], c), a.Count > 2 ? ToInt(a[2], c) : null)),
        ["Replace"] = (3, 3, (a, c, now) => Text(a[0], c).Replace(Text(a[1], c), Text(a[2], c), StringComparison.Ordinal)),
        ["IsNull"] = (1, 1, (a, c, now) => ValueFormatter.Normalize(a[0]) is null),
        ["IfNull"] = (2, 2, (a, c, now) => ValueFormatter.Normalize(a[0]) ?? ValueFormatter.Normalize(a[1])),
        ["Round"] = (1, 2, (a, c, now) => Math.Round(ValueFormatter.ToDecimal(a[0], c), a.Count > 1 ? ToInt(a[1], c) : 0, MidpointRounding.AwayFromZero)),
        ["Truncate"] = (1, 2, (a, c, now) => TruncateTo(ValueFormatter.ToDecimal(a[0], c), a.Count > 1 ? ToInt(a[1], c) : 0)),
        ["Abs"] = (1, 1, (a, c, now) => Math.Abs(ValueFormatter.ToDecimal(a[0], c))),
        ["Today"] = (0, 0, (a, c, now) => now.Date),
        ["Now"] = (0, 0, (a, c, now) => now),
        ["Date"] = (1, 3, (a, c, now) => a.Count == 1
            ? OptionalDate(a[0])?.Date
            : new DateTime(ToInt(a[0], c), ToInt(a[1], c), ToInt(a[2], c))),
        ["Year"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Year),
        ["Month"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Month),
        ["Day"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Day),
        ["NumeroALetras"] = (1, 2, (a, c, now) => NumberToWords.Amount(ValueFormatter.ToDecimal(a[0], c), a.Count > 1 ? Text(a[1], c) : "dólares")),
        ["FormatoDUI"] = (1, 1, (a, c, now) => FormatDui(Text(a[0], c))),
        ["FormatoNIT"] = (1, 1, (a, c, now) => FormatNit(Text(a[0], c))),
    };

    /// <summary>
    /// Aliases and further functions, searched only when Scalars has no entry for the name. Split
    /// and MakeArray return List&lt;object?&gt;, the shape that AsList, UBound and Join read, so
    /// Join(Split("a b"), "-") gives "a-b". Color and RGB print each channel as two hex digits:
    /// RGB(255, 128, 0) gives "#FF8000". The date-range entries return a RangeValue, and crNoColor
    /// and NoColor return null. Asc of an empty text gives 0.
    /// </summary>
    private static readonly Dictionary<string, (int min, int max, Fn body)> Extras = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UpperCase"] = (1, 1, (a, c, now) => Text(a[0], c).ToUpper(c)),
        ["LowerCase"] = (1, 1, (a, c, now) => Text(a[0], c).ToLower(c)),
        ["Length"] = (1, 1, (a, c, now) => (decimal)Text(a[0], c).Length),
        ["TrimLeft"] = (1, 1, (a, c, now) => Text(a[0], c).TrimStart()),
        ["LTrim"] = (1, 1, (a, c, now) => Text(a[0], c).TrimStart()),
        ["TrimRight"] = (1, 1, (a, c, now) => Text(a[0], c).TrimEnd()),
        ["RTrim"] = (1, 1, (a, c, now) => Text(a[0], c).TrimEnd()),
        ["ProperCase"] = (1, 1, (a, c, now) => c.TextInfo.ToTitleCase(Text(a[0], c).ToLower(c))),
        ["StrReverse"] = (1, 1, (a, c, now) => new string(Enumerable.Reverse(Text(a[0], c)).ToArray())),
        ["ReplicateString"] = (2, 2, (a, c, now) => string.Concat(Enumerable.Repeat(Text(a[0], c), Math.Max(0, ToInt(a[1], c))))),
        ["Space"] = (1, 1, (a, c, now) => new string(' ', Math.Max(0, ToInt(a[0], c)))),
        ["Chr"] = (1, 1, (a, c, now) => ((char)ToInt(a[0], c)).ToString()),
        ["ChrW"] = (1, 1, (a, c, now) => ((char)ToInt(a[0], c)).ToString()),
        ["Asc"] = (1, 1, (a, c, now) => Text(a[0], c) is { Length: > 0 } t ? (decimal)t[0] : 0m),
        ["AscW"] = (1, 1, (a, c, now) => Text(a[0], c) is { Length: > 0 } t ? (decimal)t[0] : 0m),
        ["InStr"] = (2, 4, (a, c, now) => InStr(a, c)),
        ["InStrRev"] = (2, 3, (a, c, now) => InStrRev(a, c)),
        ["Split"] = (1, 2, (a, c, now) => Text(a[0], c).Split(a.Count > 1 ? Text(a[1], c) : " ", StringSplitOptions.None)
            .Select(x => (object?)x).ToList()),
        ["Join"] = (1, 2, (a, c, now) => string.Join(a.Count > 1 ? Text(a[1], c) : " ", AsList(a[0]).Select(x => Text(x, c)))),
        ["Picture"] = (2, 2, (a, c, now) => Picture(Text(a[0], c), Text(a[1], c))),
        ["ToWords"] = (1, 2, (a, c, now) => ToWords(Num(a[0], c), a.Count > 1 ? ToInt(a[1], c) : 2)),
        ["CStr"] = (1, 4, (a, c, now) => ToTextCrystal(a, c)),
        ["Val"] = (1, 1, (a, c, now) => Val(Text(a[0], c))),
        ["NumericText"] = (1, 1, (a, c, now) => IsNumber(a[0], c)),
        ["IsNumeric"] = (1, 1, (a, c, now) => IsNumber(a[0], c)),
        ["Remainder"] = (2, 2, (a, c, now) => Num(a[0], c) % Num(a[1], c)),
        ["Int"] = (1, 1, (a, c, now) => decimal.Floor(Num(a[0], c))),
        ["Fix"] = (1, 1, (a, c, now) => decimal.Truncate(Num(a[0], c))),
        ["Ceiling"] = (1, 2, (a, c, now) => Multiple(Num(a[0], c), a.Count > 1 ? Num(a[1], c) : 1m, decimal.Ceiling)),
        ["Floor"] = (1, 2, (a, c, now) => Multiple(Num(a[0], c), a.Count > 1 ? Num(a[1], c) : 1m, decimal.Floor)),
        ["MRound"] = (2, 2, (a, c, now) => Multiple(Num(a[0], c), Num(a[1], c), x => Math.Round(x, MidpointRounding.AwayFromZero))),
        ["Sqr"] = (1, 1, (a, c, now) => (decimal)Math.Sqrt((double)Num(a[0], c))),
        ["Sqrt"] = (1, 1, (a, c, now) => (decimal)Math.Sqrt((double)Num(a[0], c))),
        ["Exp"] = (1, 1, (a, c, now) => (decimal)Math.Exp((double)Num(a[0], c))),
        ["Log"] = (1, 1, (a, c, now) => (decimal)Math.Log((double)Num(a[0], c))),
        ["Sgn"] = (1, 1, (a, c, now) => (decimal)Math.Sign(Num(a[0], c))),
        ["Pi"] = (0, 0, (a, c, now) => 3.14159265358979m),
        ["Sin"] = (1, 1, (a, c, now) => (decimal)Math.Sin((double)Num(a[0], c))),
        ["Cos"] = (1, 1, (a, c, now) => (decimal)Math.Cos((double)Num(a[0], c))),
        ["Tan"] = (1, 1, (a, c, now) => (decimal)Math.Tan((double)Num(a[0], c))),
        ["Atn"] = (1, 1, (a, c, now) => (decimal)Math.Atan((double)Num(a[0], c))),
        ["CDbl"] = (1, 1, (a, c, now) => Num(a[0], c)),
        ["CCur"] = (1, 1, (a, c, now) => Num(a[0], c)),
        ["CBool"] = (1, 1, (a, c, now) => ValueFormatter.ToBool(a[0])),
        ["CurrentDate"] = (0, 0, (a, c, now) => now.Date),
        ["CurrentDateTime"] = (0, 0, (a, c, now) => now),
        ["CurrentTime"] = (0, 0, (a, c, now) => now),
        ["PrintDate"] = (0, 0, (a, c, now) => now.Date),
        ["PrintTime"] = (0, 0, (a, c, now) => now),
        ["DataDate"] = (0, 0, (a, c, now) => now.Date),
        ["DataTime"] = (0, 0, (a, c, now) => now),
        ["DateSerial"] = (3, 3, (a, c, now) => new DateTime(ToInt(a[0], c), 1, 1)
            .AddMonths(ToInt(a[1], c) - 1)
            .AddDays(ToInt(a[2], c) - 1)),
        ["DateTime"] = (1, 6, (a, c, now) => MakeDateTime(a, c)),
        ["CDateTime"] = (1, 6, (a, c, now) => MakeDateTime(a, c)),
        ["DateTimeValue"] = (1, 6, (a, c, now) => MakeDateTime(a, c)),
        ["CDate"] = (1, 3, (a, c, now) => a.Count == 3
            ? new DateTime(ToInt(a[0], c), ToInt(a[1], c), ToInt(a[2], c))
            : ParseDate(a[0], c)?.Date),
        ["DateValue"] = (1, 3, (a, c, now) => a.Count == 3
            ? new DateTime(ToInt(a[0], c), ToInt(a[1], c), ToInt(a[2], c))
            : ParseDate(a[0], c)?.Date),
        ["Time"] = (1, 3, (a, c, now) => a.Count == 1
            ? TimeOf(ParseDate(a[0], c))
            : DateTime.MinValue.Add(new TimeSpan(ToInt(a[0], c), ToInt(a[1], c), a.Count > 2 ? ToInt(a[2], c) : 0))),
        ["TimeValue"] = (1, 1, (a, c, now) => TimeOf(ParseDate(a[0], c))),
        ["IsDate"] = (1, 1, IsDate),
        ["IsDateTime"] = (1, 1, IsDateTime),
        ["Hour"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Hour),
        ["Minute"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Minute),
        ["Second"] = (1, 1, (a, c, now) => (decimal)ToDate(a[0]).Second),
        ["DayOfWeek"] = (1, 2, (a, c, now) => (decimal)DayOfWeekNumber(ToDate(a[0]), a.Count > 1 ? ToInt(a[1], c) : 1)),
        ["WeekdayName"] = (1, 3, (a, c, now) => WeekdayName(ToInt(a[0], c), a.Count > 1 && ValueFormatter.ToBool(a[1]),
            a.Count > 2 ? ToInt(a[2], c) : 1, c)),
        ["MonthName"] = (1, 2, (a, c, now) => MonthName(ToInt(a[0], c), a.Count > 1 && ValueFormatter.ToBool(a[1]), c)),
        ["DateAdd"] = (3, 3, (a, c, now) => DateAdd(Text(a[0], c), ToInt(a[1], c), ToDate(a[2]))),
        ["DateDiff"] = (3, 4, (a, c, now) => (decimal)DateDiff(Text(a[0], c), ToDate(a[1]), ToDate(a[2]), c)),
        ["DatePart"] = (2, 3, (a, c, now) => (decimal)DatePart(Text(a[0], c), ToDate(a[1]), c)),
        ["LastFullMonth"] = (0, 0, (a, c, now) => MonthRange(now.Date.AddMonths(-1))),
        ["MonthToDate"] = (0, 0, (a, c, now) => new RangeValue(new DateTime(now.Year, now.Month, 1), EndOfDay(now), true, true)),
        ["YearToDate"] = (0, 0, (a, c, now) => new RangeValue(new DateTime(now.Year, 1, 1), EndOfDay(now), true, true)),
        ["LastFullWeek"] = (0, 0, (a, c, now) => DaysRange(StartOfWeek(now).AddDays(-7), 7)),
        ["WeekToDateFromSun"] = (0, 0, (a, c, now) => new RangeValue(StartOfWeek(now), EndOfDay(now), true, true)),
        ["Last7Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(-6), 7)),
        ["Last4WeeksToSun"] = (0, 0, (a, c, now) => DaysRange(StartOfWeek(now).AddDays(-28), 28)),
        ["LastYearMTD"] = (0, 0, (a, c, now) => new RangeValue(new DateTime(now.Year - 1, now.Month, 1), EndOfDay(now.AddYears(-1)), true, true)),
        ["LastYearYTD"] = (0, 0, (a, c, now) => new RangeValue(new DateTime(now.Year - 1, 1, 1), EndOfDay(now.AddYears(-1)), true, true)),
        ["Next30Days"] = (0, 0, (a, c, now) => DaysRange(now.Date, 30)),
        ["Next31To60Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(30), 30)),
        ["Next61To90Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(60), 30)),
        ["Next91To365Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(90), 275)),
        ["Calendar1stQtr"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 1, 3)),
        ["Calendar2ndQtr"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 4, 3)),
        ["Calendar3rdQtr"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 7, 3)),
        ["Calendar4thQtr"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 10, 3)),
        ["Calendar1stHalf"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 1, 6)),
        ["Calendar2ndHalf"] = (0, 0, (a, c, now) => MonthsRange(now.Year, 7, 6)),
        ["AllDatesToToday"] = (0, 0, (a, c, now) => new RangeValue(null, EndOfDay(now), true, true)),
        ["AllDatesToYesterday"] = (0, 0, (a, c, now) => new RangeValue(null, now.Date, true, false)),
        ["AllDatesFromToday"] = (0, 0, (a, c, now) => new RangeValue(now.Date, null, true, true)),
        ["AllDatesFromTomorrow"] = (0, 0, (a, c, now) => new RangeValue(now.Date.AddDays(1), null, true, true)),
        ["Aged0To30Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(-30), 31)),
        ["Aged31To60Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(-60), 30)),
        ["Aged61To90Days"] = (0, 0, (a, c, now) => DaysRange(now.Date.AddDays(-90), 30)),
        ["Over90Days"] = (0, 0, (a, c, now) => new RangeValue(null, now.Date.AddDays(-90), true, false)),
        ["UBound"] = (1, 1, (a, c, now) => (decimal)AsList(a[0]).Count),
        ["MakeArray"] = (1, 1000, (a, c, now) => a.Select(v => ValueFormatter.Normalize(v)).ToList()),
        ["Color"] = (3, 3, (a, c, now) => $"#{ToInt(a[0], c):X2}{ToInt(a[1], c):X2}{ToInt(a[2], c):X2}"),
        ["RGB"] = (3, 3, (a, c, now) => $"#{ToInt(a[0], c):X2}{ToInt(a[1], c):X2}{ToInt(a[2], c):X2}"),
        ["crBlack"] = (0, 0, (a, c, now) => "#000000"),
        ["crMaroon"] = (0, 0, (a, c, now) => "#800000"),
        ["crGreen"] = (0, 0, (a, c, now) => "#008000"),
        ["crOlive"] = (0, 0, (a, c, now) => "#808000"),
        ["crNavy"] = (0, 0, (a, c, now) => "#000080"),
        ["crPurple"] = (0, 0, (a, c, now) => "#800080"),
        ["crTeal"] = (0, 0, (a, c, now) => "#008080"),
        ["crGray"] = (0, 0, (a, c, now) => "#808080"),
        ["crSilver"] = (0, 0, (a, c, now) => "#C0C0C0"),
        ["crRed"] = (0, 0, (a, c, now) => "#FF0000"),
        ["crLime"] = (0, 0, (a, c, now) => "#00FF00"),
        ["crYellow"] = (0, 0, (a, c, now) => "#FFFF00"),
        ["crBlue"] = (0, 0, (a, c, now) => "#0000FF"),
        ["crFuchsia"] = (0, 0, (a, c, now) => "#FF00FF"),
        ["crAqua"] = (0, 0, (a, c, now) => "#00FFFF"),
        ["crWhite"] = (0, 0, (a, c, now) => "#FFFFFF"),
        ["crNoColor"] = (0, 0, (a, c, now) => null),
        ["Black"] = (0, 0, (a, c, now) => "#000000"),
        ["Red"] = (0, 0, (a, c, now) => "#FF0000"),
        ["Green"] = (0, 0, (a, c, now) => "#008000"),
        ["Blue"] = (0, 0, (a, c, now) => "#0000FF"),
        ["Yellow"] = (0, 0, (a, c, now) => "#FFFF00"),
        ["White"] = (0, 0, (a, c, now) => "#FFFFFF"),
        ["Gray"] = (0, 0, (a, c, now) => "#808080"),
        ["Silver"] = (0, 0, (a, c, now) => "#C0C0C0"),
        ["Navy"] = (0, 0, (a, c, now) => "#000080"),
        ["Maroon"] = (0, 0, (a, c, now) => "#800000"),
        ["NoColor"] = (0, 0, (a, c, now) => null),
        ["crLeftAlign"] = (0, 0, (a, c, now) => "Left"),
        ["crCenteredAlign"] = (0, 0, (a, c, now) => "Center"),
        ["crRightAlign"] = (0, 0, (a, c, now) => "Right"),
        ["crJustified"] = (0, 0, (a, c, now) => "Justify"),
    };

    /// <summary>
    /// Financial bodies convert each argument to double with Dbl. Omitted trailing arguments come
    /// from Opt: 0 by default, 0.1 as the starting guess for Rate, IRR and XIRR, 2 as DDB's factor
    /// and 12 as DB's month. The result goes through Money. Its ArgumentException, and those from
    /// NonZero, IPmt and the solvers, reach the user as formula errors through CallScalar.
    /// </summary>
    private static readonly Dictionary<string, (int min, int max, Fn body)> Financial = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Pmt"] = (3, 5, (a, c, now) => Money(Pmt(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Opt(a, 3, c), Opt(a, 4, c)))),
        ["IPmt"] = (4, 6, (a, c, now) => Money(IPmt(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Dbl(a[3], c), Opt(a, 4, c), Opt(a, 5, c)))),
        ["PPmt"] = (4, 6, (a, c, now) =>
        {
            var rate = Dbl(a[0], c);
            var per = Dbl(a[1], c);
            var nper = Dbl(a[2], c);
            var pv = Dbl(a[3], c);
            var fv = Opt(a, 4, c);
            var type = Opt(a, 5, c);

            // The principal part of period per is the whole payment minus that period's interest.
            // Because IPmt runs here, its check that per lies within 1..nper applies to PPmt too.
            return Money(Pmt(rate, nper, pv, fv, type) - IPmt(rate, per, nper, pv, fv, type));
        }),
        ["PV"] = (3, 5, (a, c, now) => Money(Pv(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Opt(a, 3, c), Opt(a, 4, c)))),
        ["FV"] = (3, 5, (a, c, now) => Money(Fv(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Opt(a, 3, c), Opt(a, 4, c)))),
        ["NPer"] = (3, 5, (a, c, now) => Money(NPer(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Opt(a, 3, c), Opt(a, 4, c)))),
        ["Rate"] = (3, 6, (a, c, now) => Money(Rate(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Opt(a, 3, c), Opt(a, 4, c), Opt(a, 5, c, 0.1)))),
        ["NPV"] = (2, 2, (a, c, now) => Money(Npv(Dbl(a[0], c), Values(a[1], c)))),
        ["IRR"] = (1, 2, (a, c, now) => Money(Irr(Values(a[0], c), Opt(a, 1, c, 0.1)))),
        ["MIRR"] = (3, 3, (a, c, now) => Money(Mirr(Values(a[0], c), Dbl(a[1], c), Dbl(a[2], c)))),
        ["XNPV"] = (3, 3, (a, c, now) => Money(Xnpv(Dbl(a[0], c), Values(a[1], c), AsList(a[2]).Select(v => ToDate(v)).ToList()))),
        ["XIRR"] = (2, 3, (a, c, now) => Money(Xirr(Values(a[0], c), AsList(a[1]).Select(v => ToDate(v)).ToList(), Opt(a, 2, c, 0.1)))),
        ["SLN"] = (3, 3, (a, c, now) => Money((Dbl(a[0], c) - Dbl(a[1], c)) / NonZero(Dbl(a[2], c)))),
        ["SYD"] = (4, 4, (a, c, now) =>
        {
            var cost = Dbl(a[0], c);
            var salvage = Dbl(a[1], c);
            var life = Dbl(a[2], c);
            var per = Dbl(a[3], c);

            // Sum-of-years'-digits depreciation. With cost 1000, salvage 100 and life 5, the
            // divisor is 5 * 6 = 30. Period 1 gives 900 * 5 * 2 / 30 = 300, and period 5 gives 900
            // * 1 * 2 / 30 = 60.
            return Money((cost - salvage) * (life - per + 1) * 2 / NonZero(life * (life + 1)));
        }),
        ["DDB"] = (4, 5, (a, c, now) => Money(Ddb(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Dbl(a[3], c), Opt(a, 4, c, 2d)))),
        ["DB"] = (4, 5, (a, c, now) => Money(Db(Dbl(a[0], c), Dbl(a[1], c), Dbl(a[2], c), Dbl(a[3], c), Opt(a, 4, c, 12d)))),
        ["Effect"] = (2, 2, (a, c, now) =>
        {
            // Periods per year are floored, so 12.7 counts as 12. Effect(0.12, 12) is 1.01^12 - 1,
            // about 0.1268.
            var periods = Math.Floor(Dbl(a[1], c));

            return Money(Math.Pow(1 + Dbl(a[0], c) / NonZero(periods), periods) - 1);
        }),
        ["Nominal"] = (2, 2, (a, c, now) =>
        {
            // The inverse of Effect: periods * ((1 + effective)^(1/periods) - 1).
            // Nominal(0.126825, 12) returns about 0.12.
            var periods = Math.Floor(Dbl(a[1], c));

            return Money(periods * (Math.Pow(1 + Dbl(a[0], c), 1d / NonZero(periods)) - 1));
        }),
        ["CumIPmt"] = (6, 6, (a, c, now) => Money(Cumulative(a, c, true))),
        ["CumPrinc"] = (6, 6, (a, c, now) => Money(Cumulative(a, c, false))),
        ["FVSchedule"] = (2, 2, (a, c, now) => Money(Values(a[1], c).Aggregate(Dbl(a[0], c), (acc, r) => acc * (1 + r)))),
    };

    /// <summary>Si el nombre es de una función que el traductor sabe evaluar.</summary>
    public static bool IsKnown(string name) => Scalars.ContainsKey(name) || Extras.ContainsKey(name)
        || Financial.ContainsKey(name) || Aggregates.Contains(name) || Lazy.Contains(name) || Navigation.Contains(name);

    /// <summary>Todos los nombres de la biblioteca, en orden alfabético.</summary>
    public static IEnumerable<string> AllNames => Scalars.Keys
        .Concat(Extras.Keys)
        .Concat(Financial.Keys)
        .Concat(Aggregates)
        .Concat(Lazy)
        .Concat(Navigation)
        .Concat(Specials)
        .Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>Llama a una función escalar, extra o financiera, revisando cuántos argumentos
    /// recibe.</summary>
    internal static object? CallScalar(string name, IReadOnlyList<object?> args,
        IEvaluationContext context, int line, int column)
    {
        // The same out variable is reused across the three lookups, so fn holds the entry of
        // whichever table matched first.
        var found = Scalars.TryGetValue(name, out var fn) || Extras.TryGetValue(name, out fn)
            || Financial.TryGetValue(name, out fn);
        var (min, max, body) = found ? fn : Financial[name];

        // Arity check before the body runs. Mid takes 2..3 arguments, so Mid("abc") reports "Mid
        // recibe de 2 a 3 argumento(s) y se le pasaron 1." A fixed count prints only the number.
        if (args.Count < min || args.Count > max)
        {
            var cuantos = min == max ? $"{min}" : $"de {min} a {max}";
            throw new FormulaException($"{name} recibe {cuantos} argumento(s) y se le pasaron {args.Count}.", line, column);
        }

        try
        {
            // The body runs inside the try, so an error thrown anywhere inside it can be rewrapped
            // with the position of the call.
            return body(args, context.Culture, context.Now);
        }
        catch (ArgumentException error)
        {
            // Only ArgumentException and its subclasses are rewrapped. That covers
            // ArgumentOutOfRangeException from DateTime constructors and the NonZero, Money and
            // solver errors. InvalidCastException from ToDate or a bad interval,
            // DivideByZeroException from Remainder and OverflowException from ToInt pass through
            // unchanged.
            throw new FormulaException(error.Message, line, column);
        }
    }

    /// <summary>DUI con guion, como lo leemos los salvadoreños. Si no trae nueve dígitos se deja
    /// tal cual y la celda se ve mal, que al menos queda a la vista.</summary>
    public static string FormatDui(string value)
    {
        // Every non-digit is dropped first, so "01234567-8" and "012345678" both print
        // "01234567-8". With any other digit count the original input comes back, not the stripped
        // digits.
        var digitos = new string(value.Where(char.IsDigit).ToArray());

        return digitos.Length == 9 ? $"{digitos[..8]}-{digitos[8]}" : value;
    }

    /// <summary>NIT con guiones en grupos de 4, 6, 3 y 1 (14 dígitos). Con nueve dígitos es un
    /// DUI y se formatea como tal; con otra cantidad se deja tal cual.</summary>
    public static string FormatNit(string value)
    {
        // Digits are stripped the same way. Fourteen digits "06141234567890" print
        // "0614-123456-789-0". The nine-digit case hands the stripped digits to FormatDui.
        var digitos = new string(value.Where(char.IsDigit).ToArray());

        return digitos.Length switch
        {
            9 => FormatDui(digitos),
            14 => $"{digitos[..4]}-{digitos.Substring(4, 6)}-{digitos.Substring(10, 3)}-{digitos[13]}",
            _ => value,
        };
    }

    /// <summary>
    /// The explicit decimal-to-int cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes
    /// -2. A value outside the int range throws OverflowException.
    /// </summary>
    private static int ToInt(object? value, CultureInfo culture) => (int)ValueFormatter.ToDecimal(value, culture);

    /// <summary>
    /// La conversión a fecha que usan las funciones de tiempo (<c>Year</c>, <c>Hour</c>…):
    /// una fecha, o una cadena que se lee con la cultura invariante; lo demás es un error.
    /// </summary>
    internal static DateTime ToDate(object? value)
    {
        // Unlike ParseDate, a text here is read only with the invariant culture, and a failure
        // throws instead of returning null. Numbers, booleans and null all reach the default
        // branch.
        switch (ValueFormatter.Normalize(value))
        {
            case DateTime d: return d;
            case string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var p): return p;
            default: throw new InvalidCastException($"No se puede convertir '{value}' a fecha.");
        }
    }

    /// <summary>
    /// A zero or negative n gives an empty string, and an n past the length returns the whole text:
    /// Left("abc", 5) is "abc".
    /// </summary>
    private static string Left(string s, int n) => n <= 0 ? "" : s[..Math.Min(n, s.Length)];

    /// <summary>
    /// Takes the last n characters, clamped to the start: Right("abc", 2) is "bc" and Right("abc",
    /// 9) is "abc".
    /// </summary>
    private static string Right(string s, int n) => n <= 0 ? "" : s[Math.Max(0, s.Length - n)..];

    // MID(texto, desde, cuantos): "desde" es de 1 en 1, y sin cuantos se va hasta el final.
    private static string Mid(string s, int start, int? length)
    {
        // A start below 1 is treated as 1. Mid("abcdef", 3, 2) gives index 2 and count 2, so the
        // result is "cd".
        var index = Math.Max(0, start - 1);

        // A start past the end returns an empty string rather than letting Substring throw.
        if (index >= s.Length)
        {
            return "";
        }

        // A negative length becomes 0, and one longer than the rest is cut at the end: Mid("abc",
        // 2, 10) is "bc".
        var count = length is null ? s.Length - index : Math.Min(Math.Max(0, length.Value), s.Length - index);

        return s.Substring(index, count);
    }

    // El texto de un valor con la regla de impresión de ValueFormatter.
    private static string Text(object? value, CultureInfo c) => ValueFormatter.ToText(value, null, c);

    private static decimal Num(object? value, CultureInfo c) => ValueFormatter.ToDecimal(value, c);

    // Las funciones que no reciben argumentos (CurrentDate, Pi, crBlack…).
    public static bool IsNiladic(string name) => Scalars.TryGetValue(name, out var f) && f.min == 0
        || Extras.TryGetValue(name, out var e) && e.min == 0;

    // Un valor suelto hace las veces de lista de un elemento, y un nulo, de lista vacía.
    internal static List<object?> AsList(object? value)
    {
        // Split and MakeArray produce List<object?>, which is returned as it stands. Null gives an
        // empty list, so UBound of null is 0. Any other single value, such as 5, becomes [5].
        return ValueFormatter.Normalize(value) switch
        {
            List<object?> list => list,
            null => [],
            var n => [n],
        };
    }

    /// <summary>
    /// El <c>ToText(valor [, decimales] [, millares] [, decimal])</c> de Crystal: con un
    /// solo argumento hace lo mismo que <see cref="ValueFormatter.ToText(object?, string?, CultureInfo)"/>,
    /// y con los extras los separadores de miles y el decimal salen de esos parámetros
    /// (<c>ToText(2177.5, 1, ".", ",")</c> imprime <c>2.177,5</c>), que es cómo se arma a
    /// mano un número en castellano dentro de una fórmula.
    /// </summary>
    internal static string ToTextCrystal(IReadOnlyList<object?> a, CultureInfo c)
    {
        // A single argument prints exactly as ValueFormatter would.
        if (a.Count == 1)
        {
            return ValueFormatter.ToText(a[0], null, c);
        }

        // The separator form needs both the value and the places to normalize to decimal. A
        // numeric places count with a non-numeric value also falls into the text-format branch,
        // where the count is printed and used as the format.
        if (ValueFormatter.Normalize(a[1]) is not decimal places || ValueFormatter.Normalize(a[0]) is not decimal value)
        {
            // Con un formato en texto (`ToText(123.45, "#,##0.00")`) el valor lo imprime
            // ValueFormatter con ese formato.
            return ValueFormatter.ToText(a[0], ValueFormatter.ToText(ValueFormatter.Normalize(a[1]), null, c), c);
        }

        // Places are truncated and clamped to 0..10, so 12 prints ten decimals and -1 prints none.
        var decimals = Math.Clamp((int)places, 0, 10);
        // The culture's NumberFormatInfo is cloned so that the separators can be changed for this
        // call only. A clone is writable even when the culture's own format is read-only.
        var format = (NumberFormatInfo)c.NumberFormat.Clone();

        if (a.Count > 2)
        {
            format.NumberGroupSeparator = Text(a[2], c);
        }

        if (a.Count > 3)
        {
            format.NumberDecimalSeparator = Text(a[3], c);
        }

        // The "N" format rounds to the given decimals and groups thousands with the chosen
        // separator: ToText(1234567.891, 2, " ", ",") prints "1 234 567,89".
        return value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), format);
    }

    // Truncar no va por ToString("F2"): ése redondea, y una fórmula que trunca necesita los
    // centavos de verdad.
    private static decimal TruncateTo(decimal value, int places)
    {
        // Places are clamped to 0..10. For 12.349 with 2 places the factor is 100, 1234.9
        // truncates to 1234 and dividing back gives 12.34. Negative values truncate toward zero,
        // so -12.349 gives -12.34.
        var factor = (decimal)Math.Pow(10, Math.Clamp(places, 0, 10));

        return decimal.Truncate(value * factor) / factor;
    }

    // Múltiplos de la base: se redondea el cociente y se vuelve a multiplicar. Base 0 se queda
    // en 0 en vez de reventar entre cero.
    private static decimal Multiple(decimal value, decimal multiple, Func<decimal, decimal> round)
        => multiple == 0 ? 0 : round(value / multiple) * multiple;

    // Crystal: InStr([inicio,] texto, buscado[, 1=sin mayúsculas]) y devuelve la posición o 0.
    // "Sin mayúsculas" compara con la cultura actual sin distinguir mayúsculas.
    private static decimal InStr(IReadOnlyList<object?> a, CultureInfo c)
    {
        var start = 1;
        var i = 0;

        // With four arguments, or three whose first is a number, the first argument is the 1-based
        // start and the others shift by one. A start below 1 is raised to 1. InStr(4, "abcabc",
        // "b") searches from index 3 and returns 5.
        if (a.Count == 4 || (a.Count == 3 && ValueFormatter.Normalize(a[0]) is decimal))
        {
            start = Math.Max(1, ToInt(a[0], c));
            i = 1;
        }

        var text = Text(a[i], c);
        var needle = Text(a[i + 1], c);
        // The case-insensitive flag counts only when it truncates to exactly 1. Any other value
        // compares ordinally.
        var insensitive = a.Count > i + 2 && ToInt(a[i + 2], c) == 1;

        // A start one past the end is still allowed, since IndexOf accepts a start equal to the
        // length. Anything further returns 0 instead of throwing.
        if (start > text.Length + 1)
        {
            return 0;
        }

        // IndexOf's -1 for no match becomes 0, and a match becomes its 1-based position. An empty
        // needle matches at the start position itself.
        return text.IndexOf(needle, start - 1, insensitive ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal) + 1;
    }

    private static decimal InStrRev(IReadOnlyList<object?> a, CultureInfo c)
    {
        var text = Text(a[0], c);
        var needle = Text(a[1], c);
        // Crystal: la posición desde la que se busca hacia atrás.
        var start = a.Count > 2 ? Math.Min(text.Length, ToInt(a[2], c)) : text.Length;

        // An empty needle or a start of 0 or less returns 0 before LastIndexOf runs. An empty text
        // makes start 0, so it lands here as well.
        if (needle.Length == 0 || start <= 0)
        {
            return 0;
        }

        // The match must lie wholly at or before index start-1. InStrRev("abcabc", "b") finds
        // index 4 and returns 5. With start 3 it searches up to index 2 and returns 2.
        return text.LastIndexOf(needle, start - 1, StringComparison.Ordinal) + 1;
    }

    // Modelo: "X" es una posición a rellenar con el siguiente carácter; el resto del modelo se
    // copia tal cual. Lo que sobra del valor se anexa al final.
    private static string Picture(string value, string mask)
    {
        // Picture("1234567", "XXX-XXX") fills "123-456" and then appends the leftover "7", giving
        // "123-4567". If the value runs out, the remaining X slots are dropped but literal
        // characters are still copied, so Picture("12", "X-X-X") gives "1-2-".
        var sb = new StringBuilder();
        var index = 0;

        foreach (var ch in mask)
        {
            if (ch == 'X' || ch == 'x')
            {
                if (index < value.Length)
                {
                    sb.Append(value[index++]);
                }
            }
            else
            {
                sb.Append(ch);
            }
        }

        if (index < value.Length)
        {
            sb.Append(value, index, value.Length - index);
        }

        return sb.ToString();
    }

    // Los centavos se cuentan en X/100 ("con 25/100"), no como decimales.
    private static string ToWords(decimal value, int places)
    {
        // The sign is set aside, the absolute value is put into words, and "menos " is prefixed at
        // the end.
        var negative = value < 0;

        value = Math.Abs(value);
        // Fraction digits are clamped to 1..6 and used for both the rounding and the denominator.
        var digits = Math.Clamp(places, 1, 6);

        // The value is rounded half away from zero before it is split, so 25.999 with 2 places
        // carries into "veintiséis con 00/100". With places 0 no fraction part is written.
        if (places > 0)
        {
            value = Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        // The integer part comes from NumberToWords.Words and is lowercased with the invariant
        // culture.
        var entero = (long)decimal.Truncate(value);
        var texto = NumberToWords.Words(entero).ToLowerInvariant();

        if (places > 0)
        {
            var factor = (decimal)Math.Pow(10, digits);
            // After rounding, the fraction times the factor is a whole number. For 12.35 with 2
            // places, entero is 12, factor is 100 and centavos is 35, giving "... con 35/100". The
            // zero pattern pads 5 cents to "05".
            var centavos = (long)((value - entero) * factor);

            texto += " con " + centavos.ToString(new string('0', digits), CultureInfo.InvariantCulture)
                + "/" + factor.ToString("0", CultureInfo.InvariantCulture);
        }

        return negative ? "menos " + texto : texto;
    }

    // Crystal Val: lee el número del principio de la cadena y se detiene en lo primero que
    // no entiende; sin nada que leer da 0.
    private static decimal Val(string text)
    {
        // Leading whitespace is skipped before reading.
        var numero = new StringBuilder();
        var s = text.TrimStart();

        foreach (var ch in s)
        {
            // A character is taken if it is a digit, the first '.', or a sign at the very start.
            // So Val("  -12.5kg") is -12.5, Val("1.2.3") stops at the second dot and gives 1.2,
            // and Val("1,000") gives 1.
            var sigue = char.IsDigit(ch) || ch == '.' && !numero.ToString().Contains('.')
                || ch is '+' or '-' && numero.Length == 0;

            if (!sigue)
            {
                break;
            }

            numero.Append(ch);
        }

        // Parsed with the invariant culture. Nothing read, or only a sign, fails to parse and
        // gives 0.
        return decimal.TryParse(numero.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    private static bool IsNumber(object? value, CultureInfo c)
    {
        // A text counts if it parses as a number in the report culture, or failing that in the
        // invariant culture. NumberStyles.Number allows a sign, group separators, a decimal point
        // and surrounding spaces. Dates, booleans and null give false.
        return ValueFormatter.Normalize(value) switch
        {
            decimal => true,
            string s => decimal.TryParse(s, NumberStyles.Number, c, out _)
                || decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out _),
            _ => false,
        };
    }

    /// <summary>Como <see cref="ToDate"/>, pero un nulo sigue nulo.</summary>
    internal static DateTime? OptionalDate(object? value) =>
        ValueFormatter.Normalize(value) is null ? null : ToDate(value);

    // Una fecha pasa tal cual; un texto se lee con la cultura del reporte y, si no, con la
    // invariante. Lo que no se lee da nulo.
    private static DateTime? ParseDate(object? value, CultureInfo c)
    {
        // Unlike ToDate, an unreadable value gives null instead of throwing. That is why CDate,
        // DateValue, Time and TimeValue of a bad text return null.
        switch (ValueFormatter.Normalize(value))
        {
            case DateTime d:
                return d;
            case string s when DateTime.TryParse(s, c, DateTimeStyles.None, out var local):
                return local;
            case string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv):
                return inv;
            default:
                return null;
        }
    }

    private static DateTime MakeDateTime(IReadOnlyList<object?> a, CultureInfo c)
    {
        // One argument parses text and throws InvalidCastException when that fails. Two arguments
        // join the date part of the first with the time of day of the second. Three to six
        // arguments are year, month and day plus optional hour, minute and second, which default
        // to 0.
        switch (a.Count)
        {
            case 1:
                return ParseDate(a[0], c) ?? throw new InvalidCastException($"No se puede convertir '{a[0]}' a fecha y hora.");
            case 2:
                // Both parts go through ToDate, so each must be a DateTime or an invariant-culture
                // text. Any time in the first argument and any date in the second are discarded.
                return ToDate(a[0]).Date.Add(ToDate(a[1]).TimeOfDay);
            default:
                return new DateTime(ToInt(a[0], c), ToInt(a[1], c), ToInt(a[2], c),
                    a.Count > 3 ? ToInt(a[3], c) : 0, a.Count > 4 ? ToInt(a[4], c) : 0,
                    a.Count > 5 ? ToInt(a[5], c) : 0);
        }
    }

    /// <summary>
    /// Null stays null. Otherwise only the time of day survives: a value at 13:45 becomes 13:45 on
    /// DateTime.MinValue.
    /// </summary>
    private static object? TimeOf(DateTime? value)
    {
        // La hora sola va anclada al 1/1/0001.
        return value is { } d ? new DateTime(DateTime.MinValue.Add(d.TimeOfDay).Ticks) : null;
    }

    // El último instante del día: un tick antes de la medianoche del siguiente.
    private static DateTime EndOfDay(DateTime d) => d.Date.AddDays(1).AddTicks(-1);

    // --- Las funciones de tiempo de los reportes (Crystal: Last7Days, MonthToDate…) -------
    // Cada una devuelve un RangeValue medido desde el momento en que corre el reporte.

    private static DateTime StartOfWeek(DateTime d) => d.Date.AddDays(-(int)d.DayOfWeek);

    /// <summary>
    /// An inclusive range of whole days, from `from` up to one tick before midnight `days` days
    /// later. Last7Days starts six days back with 7 days, so it ends at the last tick of today.
    /// </summary>
    private static RangeValue DaysRange(DateTime from, int days) => new(from, from.AddDays(days).AddTicks(-1), true, true);

    /// <summary>
    /// Snaps to the first of anyDay's month. LastFullMonth passes now minus one month, so the range
    /// covers the whole previous calendar month.
    /// </summary>
    private static RangeValue MonthRange(DateTime anyDay)
    {
        var start = new DateTime(anyDay.Year, anyDay.Month, 1);

        return new RangeValue(start, start.AddMonths(1).AddTicks(-1), true, true);
    }

    /// <summary>
    /// Calendar2ndQtr is MonthsRange(year, 4, 3): from the first of April to one tick before the
    /// first of July.
    /// </summary>
    private static RangeValue MonthsRange(int year, int firstMonth, int months)
    {
        var start = new DateTime(year, firstMonth, 1);

        return new RangeValue(start, start.AddMonths(months).AddTicks(-1), true, true);
    }

    // Día de la semana de 1 a 7, contando desde el primer día que diga el parámetro
    // (1 = domingo).
    private static int DayOfWeekNumber(DateTime d, int firstDay)
        => (((int)d.DayOfWeek + 1 - firstDay + 7) % 7) + 1;

    /// <summary>
    /// The culture's day-name arrays start at Sunday. With firstDay 2 (Monday), day 1 maps to index
    /// 1, Monday, and day 7 wraps to index 0, Sunday.
    /// </summary>
    private static string WeekdayName(int day, bool abbreviate, int firstDay, CultureInfo c)
    {
        // El día 1 es el primero del calendario elegido por el parámetro (1 = domingo).
        var index = (day - 1 + (firstDay - 1)) % 7;
        // C#'s % keeps the sign of the dividend, so the second step brings negative results into
        // 0..6. Day 0 with firstDay 1 gives -1, which becomes 6, Saturday.
        index = ((index % 7) + 7) % 7;

        var name = abbreviate ? c.DateTimeFormat.AbbreviatedDayNames[index] : c.DateTimeFormat.DayNames[index];
        // The first letter is uppercased with the culture, since cultures such as Spanish give
        // lowercase day names. The rest of the name is left as the culture gives it.
        return name.Length == 0 ? name : char.ToUpper(name[0], c) + name[1..];
    }

    private static string MonthName(int month, bool abbreviate, CultureInfo c)
    {
        // A month outside 1..12 returns an empty string instead of indexing the name arrays.
        if (month is < 1 or > 12)
        {
            return "";
        }

        var name = abbreviate ? c.DateTimeFormat.AbbreviatedMonthNames[month - 1] : c.DateTimeFormat.MonthNames[month - 1];
        return name.Length == 0 ? name : char.ToUpper(name[0], c) + name[1..];
    }

    // Intervalos de DateAdd/DateDiff/DatePart (Crystal): yyyy, q, m, y, d, w, ww, h, n, s.
    private static DateTime DateAdd(string interval, int n, DateTime d) => interval.ToLowerInvariant() switch
    {
        "yyyy" => d.AddYears(n),
        "q" => d.AddMonths(3 * n),
        "m" => d.AddMonths(n),
        "d" or "w" or "y" => d.AddDays(n),
        "ww" => d.AddDays(7 * n),
        "h" => d.AddHours(n),
        "n" => d.AddMinutes(n),
        "s" => d.AddSeconds(n),
        _ => throw new InvalidCastException($"Intervalo no válido: \"{interval}\". Usa yyyy, q, m, d, ww, h, n o s."),
    };

    /// <summary>
    /// Year, quarter and month count the boundaries crossed, not the time elapsed: from the last
    /// day of one year to the first of the next, yyyy, q and m all give 1. d and y count calendar
    /// days, w divides them by 7 with truncation, and ww counts week starts (Sundays) crossed. h
    /// and n drop the smaller units first, so 10:59 to 11:00 is one hour. Reversed dates give
    /// negative counts.
    /// </summary>
    private static long DateDiff(string interval, DateTime a, DateTime b, CultureInfo c) => interval.ToLowerInvariant() switch
    {
        "yyyy" => b.Year - a.Year,
        "q" => b.Year * 4 + (b.Month - 1) / 3 - (a.Year * 4 + (a.Month - 1) / 3),
        "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "d" or "y" => (long)(b.Date - a.Date).TotalDays,
        "w" => (long)(b.Date - a.Date).TotalDays / 7,
        "ww" => (long)(StartOfWeek(b) - StartOfWeek(a)).TotalDays / 7,
        "h" => (long)(new DateTime(b.Year, b.Month, b.Day, b.Hour, 0, 0) - new DateTime(a.Year, a.Month, a.Day, a.Hour, 0, 0)).TotalHours,
        "n" => (long)(new DateTime(b.Year, b.Month, b.Day, b.Hour, b.Minute, 0) - new DateTime(a.Year, a.Month, a.Day, a.Hour, a.Minute, 0)).TotalMinutes,
        "s" => (long)(b - a).TotalSeconds,
        _ => throw new InvalidCastException($"Intervalo no válido: \"{interval}\". Usa yyyy, q, m, d, w, ww, h, n o s."),
    };

    /// <summary>
    /// w is the day of the week with Sunday as 1. ww is the week number from the culture's
    /// calendar, with weeks starting on Sunday and week 1 being the one that contains January 1.
    /// </summary>
    private static int DatePart(string interval, DateTime d, CultureInfo c) => interval.ToLowerInvariant() switch
    {
        "yyyy" => d.Year,
        "q" => (d.Month - 1) / 3 + 1,
        "m" => d.Month,
        "y" => d.DayOfYear,
        "d" => d.Day,
        "w" => DayOfWeekNumber(d, 1),
        "ww" => c.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
        "h" => d.Hour,
        "n" => d.Minute,
        "s" => d.Second,
        _ => throw new InvalidCastException($"Intervalo no válido: \"{interval}\". Usa yyyy, q, m, y, d, w, ww, h, n o s."),
    };

    /// <summary>El número como <c>double</c> para las funciones financieras.</summary>
    private static double Dbl(object? value, CultureInfo c) => (double)ValueFormatter.ToDecimal(value, c);

    /// <summary>
    /// A missing argument at index i takes the fallback, so Pmt with three arguments gets fv 0 and
    /// type 0.
    /// </summary>
    private static double Opt(IReadOnlyList<object?> a, int i, CultureInfo c, double fallback = 0d)
        => a.Count > i ? Dbl(a[i], c) : fallback;

    // El resultado financiero como decimal; lo que no cabe es un error de la fórmula.
    private static decimal Money(double value)
    {
        // NaN, infinity, or a magnitude of 7.9e27 or more raises ArgumentException. CallScalar
        // reports it as a formula error, and the decimal cast is never reached with such a value.
        if (!double.IsFinite(value) || Math.Abs(value) >= 7.9e27)
        {
            throw new ArgumentException("El cálculo financiero no tiene resultado con esos valores.");
        }

        return (decimal)value;
    }

    /// <summary>
    /// Goes through AsList, so a single number becomes a one-item series and null an empty one.
    /// Each element is converted with ToDecimal.
    /// </summary>
    private static List<double> Values(object? list, CultureInfo c) => AsList(list).Select(v => Dbl(v, c)).ToList();

    /// <summary>
    /// Only an exact 0.0 is rejected. Tiny non-zero divisors pass, and their results are left for
    /// Money to check.
    /// </summary>
    private static double NonZero(double value) => value == 0 ? throw new ArgumentException("División entre cero en la función financiera.") : value;

    // ------------- TVM: anualidades -----------------------------------------------------
    // pago al final de cada período salvo type=1.

    internal static double Pmt(double rate, double nper, double pv, double fv = 0d, double type = 0d)
    {
        // With a zero rate the payment is a straight split: Pmt(0, 10, 1000) is -100.
        if (rate == 0)
        {
            return -(pv + fv) / NonZero(nper);
        }

        var pow = Math.Pow(1 + rate, nper);

        // The annuity formula. The sign is opposite to pv, since the money flows out. Pmt(0.01,
        // 12, 1000) is about -88.85. With type 1 the divisor gains a factor of 1 + rate, so
        // payments made at the start of each period are smaller.
        return -(rate * (fv + pv * pow)) / ((1 + rate * type) * (pow - 1));
    }

    /// <summary>
    /// With a zero rate, Fv(0, 12, -100) is 1200. Otherwise pv grows for nper periods and each
    /// payment grows to the end. Type 1 gives each payment one more period of growth.
    /// </summary>
    internal static double Fv(double rate, double nper, double pmt, double pv = 0d, double type = 0d)
    {
        if (rate == 0)
        {
            return -(pv + pmt * nper);
        }

        var pow = Math.Pow(1 + rate, nper);

        return -(pv * pow + pmt * (1 + rate * type) * (pow - 1) / rate);
    }

    /// <summary>
    /// The same terms as Fv, solved for the present value and discounted by (1 + rate)^nper. With a
    /// zero rate, Pv(0, 12, -100) is 1200.
    /// </summary>
    internal static double Pv(double rate, double nper, double pmt, double fv = 0d, double type = 0d)
    {
        if (rate == 0)
        {
            return -(fv + pmt * nper);
        }

        var pow = Math.Pow(1 + rate, nper);

        return -(fv + pmt * (1 + rate * type) * (pow - 1) / rate) / pow;
    }

    // CumIPmt y CumPrinc: suman el interés o el capital de los períodos de inicio a fin.

    private static double Cumulative(IReadOnlyList<object?> a, CultureInfo c, bool interest)
    {
        // Arguments are rate, nper, pv, start, end and type. The future value is fixed at 0.
        var rate = Dbl(a[0], c);
        var nper = Dbl(a[1], c);
        var pv = Dbl(a[2], c);
        var start = Dbl(a[3], c);
        var end = Dbl(a[4], c);
        var type = Dbl(a[5], c);

        double total = 0;

        // Periods advance by 1 from start while they do not exceed end. A start after end returns
        // 0, and a start below 1 or an end above nper makes IPmt throw. Over all 12 periods of a
        // 1000 loan, CumPrinc totals about -1000.
        for (var per = start; per <= end; per++)
        {
            var interes = IPmt(rate, per, nper, pv, 0, type);

            total += interest ? interes : Pmt(rate, nper, pv, 0, type) - interes;
        }

        return total;
    }

    internal static double IPmt(double rate, double per, double nper, double pv, double fv = 0d, double type = 0d)
    {
        // A period outside 1..nper throws ArgumentException, which CallScalar reports as a formula
        // error.
        if (per < 1 || per > nper)
        {
            throw new ArgumentException("El período debe estar entre 1 y el número de pagos.");
        }

        var pmt = Pmt(rate, nper, pv, fv, type);

        double principio;

        // Interest is the rate times the balance at the start of period per. For period 1 that
        // balance is -pv, so IPmt(0.01, 1, 12, 1000) is -10. With type 1 the balance is 0, since
        // nothing has accrued before the first payment.
        if (per == 1)
        {
            principio = type != 0 ? 0d : -pv;
        }
        else
        {
            // For later periods the balance comes from Fv after per-1 periods. With type 1 it is
            // taken after per-2 periods, less the payment made at the start of this period.
            principio = type != 0 ? Fv(rate, per - 2, pmt, pv, 1) - pmt : Fv(rate, per - 1, pmt, pv, 0);
        }

        return principio * rate;
    }

    internal static double NPer(double rate, double pmt, double pv, double fv = 0d, double type = 0d)
    {
        // With a zero rate the count is a plain division: NPer(0, -100, 1000) is 10.
        if (rate == 0)
        {
            return -(pv + fv) / NonZero(pmt);
        }

        var pago = pmt * (1 + rate * type) / rate;

        // Solves the annuity equation for n with logarithms. For NPer(0.01, -88.85, 1000), pago is
        // -8885 and ln(-8885 / -7885) / ln(1.01) is about 12. A log argument of zero or less gives
        // NaN or infinity, which Money then rejects.
        return Math.Log((pago - fv) / (pago + pv)) / Math.Log(1 + rate);
    }

    // ------------- Tasa ------------------------------------------------------------------

    internal static double Rate(double nper, double pmt, double pv, double fv, double type, double guess)
    {
        // The signed balance pv(1+r)^n plus the grown payments plus fv, which is zero at the rate
        // sought. At r = 0 the linear form is used, so the body never divides by r.
        double Equation(double r) => r == 0
            ? pv + pmt * nper + fv
            : pv * Math.Pow(1 + r, nper) + pmt * (1 + r * type) * (Math.Pow(1 + r, nper) - 1) / r + fv;

        var x = guess;

        // Newton's method from the guess, with a forward-difference slope of step 1e-7 and at most
        // 100 steps. The loop stops early if the slope is 0 or not finite.
        for (var i = 0; i < 100; i++)
        {
            var y = Equation(x);
            var dif = (Equation(x + 1e-7) - y) / 1e-7;

            if (dif == 0 || !double.IsFinite(dif))
            {
                break;
            }

            var next = x - y / dif;

            // A step smaller than 1e-10 counts as convergence, and the new estimate is returned.
            if (Math.Abs(next - x) < 1e-10)
            {
                return next;
            }

            x = next;
        }

        // Reached after 100 steps or a flat or non-finite slope. The ArgumentException becomes a
        // formula error.
        throw new ArgumentException("Rate no converge con esos valores.");
    }

    /// <summary>
    /// Value i is discounted by i+1 periods, so even the first value is one period out: Npv(0.1,
    /// [110]) is 100.
    /// </summary>
    internal static double Npv(double rate, IReadOnlyList<double> values)
    {
        double total = 0;

        for (var i = 0; i < values.Count; i++)
        {
            total += values[i] / Math.Pow(1 + rate, i + 1);
        }

        return total;
    }

    /// <summary>
    /// Unlike Npv, the first value sits at time 0 (exponent i). Solve finds the rate where the sum
    /// is zero: [-100, 110] gives 0.1.
    /// </summary>
    internal static double Irr(IReadOnlyList<double> values, double guess)
        => Solve(r =>
        {
            double total = 0;

            for (var i = 0; i < values.Count; i++)
            {
                total += values[i] / Math.Pow(1 + r, i);
            }

            return total;
        }, guess, "IRR");

    /// <summary>
    /// Positive flows are compounded to the last period at the reinvest rate. Zero and negative
    /// flows are discounted to time 0 at the finance rate.
    /// </summary>
    internal static double Mirr(IReadOnlyList<double> values, double financeRate, double reinvestRate)
    {
        var n = values.Count;
        double positive = 0;
        double negative = 0;

        for (var i = 0; i < n; i++)
        {
            if (values[i] > 0)
            {
                positive += values[i] * Math.Pow(1 + reinvestRate, n - 1 - i);
            }
            else
            {
                negative += values[i] / Math.Pow(1 + financeRate, i);
            }
        }

        // The (n-1)th root of -positive/negative, minus 1. For [-100, 0, 121] with both rates 0.1,
        // positive is 121 and negative is -100, so the result is sqrt(1.21) - 1 = 0.1.
        return Math.Pow(-positive / NonZero(negative), 1d / (n - 1)) - 1;
    }

    internal static double Xnpv(double rate, IReadOnlyList<double> values, IReadOnlyList<DateTime> dates)
    {
        // Values and dates are paired by index, so both lists need the same non-zero length.
        if (values.Count != dates.Count || values.Count == 0)
        {
            throw new ArgumentException("XNPV/XIRR necesitan la misma cantidad de valores y de fechas.");
        }

        var d0 = dates[0];
        double total = 0;

        for (var i = 0; i < values.Count; i++)
        {
            // Each flow is discounted by its days from the first date divided by 365, so the first
            // flow is never discounted. At rate 0.1, [-100, 110] with dates 365 days apart sums to
            // 0.
            total += values[i] / Math.Pow(1 + rate, (dates[i] - d0).TotalDays / 365d);
        }

        return total;
    }

    internal static double Xirr(IReadOnlyList<double> values, IReadOnlyList<DateTime> dates, double guess)
        => Solve(r => Xnpv(r, values, dates), guess, "XIRR");

    /// <summary>
    /// The same Newton scheme as Rate, allowing up to 200 steps. It is shared by IRR and XIRR, and
    /// the name only labels the error.
    /// </summary>
    private static double Solve(Func<double, double> f, double guess, string name)
    {
        var x = guess;

        for (var i = 0; i < 200; i++)
        {
            var y = f(x);
            var dif = (f(x + 1e-7) - y) / 1e-7;

            if (dif == 0 || !double.IsFinite(dif))
            {
                break;
            }

            var next = x - y / dif;

            // Newton puede pasar de -1, donde la tasa no tiene sentido; se acorta el paso.
            if (next <= -0.9999)
            {
                next = (x - 0.9999) / 2;
            }

            // The shortened step lands halfway between x and -0.9999: from x = 0.5, a step to -3
            // becomes (0.5 - 0.9999) / 2, about -0.25.
            if (Math.Abs(next - x) < 1e-10)
            {
                return next;
            }

            x = next;
        }

        throw new ArgumentException(name + " no converge con esos valores.");
    }

    /// <summary>
    /// Book value starts at cost, and the loop returns the amount of the last period run, so a
    /// period of 0 or less gives 0.
    /// </summary>
    internal static double Ddb(double cost, double salvage, double life, double period, double factor)
    {
        var book = cost;
        double dep = 0;

        for (var i = 1; i <= period; i++)
        {
            // Each period takes book * factor / life but never more than book minus salvage. With
            // cost 1000, salvage 100, life 5 and factor 2, period 1 is 400 and period 2 is 240 on
            // a book of 600.
            dep = Math.Min(book * factor / NonZero(life), Math.Max(0, book - salvage));
            book -= dep;
        }

        return dep;
    }

    // La tasa se redondea a 3 decimales; el primer período cuenta sólo los meses del primer
    // año y el que pasa de la vida útil, los que faltan.
    internal static double Db(double cost, double salvage, double life, double period, double month)
    {
        // With cost 1000, salvage 100 and life 5, 1 - 0.1^0.2 is about 0.369 after rounding. With
        // month 12, period 1 is then 369.
        var rate = Math.Round(1 - Math.Pow(salvage / NonZero(cost), 1d / NonZero(life)), 3);
        var dep = cost * rate * month / 12;

        if (period <= 1)
        {
            return dep;
        }

        // Here book accumulates the depreciation taken so far, not the remaining value.
        var book = dep;
        double next = 0;

        for (var i = 2; i <= period; i++)
        {
            // Each year within the life takes (cost - book) * rate, so period 2 of the example is
            // (1000 - 369) * 0.369, about 232.84. A period beyond the life applies only the 12 -
            // month fraction of that amount.
            next = i > life ? (cost - book) * rate * (12 - month) / 12 : (cost - book) * rate;
            book += next;
        }

        return next;
    }
}
