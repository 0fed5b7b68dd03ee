/*
 * Writes amounts and whole numbers as upper-case Spanish words. A number is split into a millions
 * group and a remainder, each group into thousands and a last part, and each part of up to three
 * digits into hundreds and the value below one hundred. The apocope flag passed down these calls
 * picks the short forms UN and VEINTIÚN where a number qualifies MIL or MILLONES, and the full UNO
 * elsewhere.
 */
namespace Dravonix.Reports.Expressions;

/// <summary>Turns a number into its Spanish words — "UN MILLÓN DOS MIL ONCE
/// 50/100 DÓLARES". For the amount on a cheque or an invoice.</summary>
public static class NumberToWords
{
    static readonly string[] UnitsAndTeens =
    {
        "", "UNO", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE",
        "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISÉIS", "DIECISIETE",
        "DIECIOCHO", "DIECINUEVE", "VEINTE", "VEINTIUNO", "VEINTIDÓS", "VEINTITRÉS",
        "VEINTICUATRO", "VEINTICINCO", "VEINTISÉIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE"
    };

    static readonly string[] Tens =
    {
        "", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"
    };

    static readonly string[] Hundreds =
    {
        "", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS",
        "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS"
    };

    /// <summary>The largest amount Amount() will write out.</summary>
    public const decimal MaxValue = 999_999_999_999.99m;

    /// <summary>A number and a currency, e.g. "MIL DIECISIETE 30/100 DÓLARES".</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="amount"/> is larger than <see cref="MaxValue"/>.
    /// </exception>
    public static string Amount(decimal amount, string currency = "dólares")
    {
        bool negative = amount < 0;
        // Rounding happens before the range check, so 999,999,999,999.995 rounds up past MaxValue
        // and throws, while 1017.305 becomes 1017.31.
        amount = decimal.Round(decimal.Abs(amount), 2, MidpointRounding.AwayFromZero);
        if (amount > MaxValue)
            throw new ArgumentOutOfRangeException(
                nameof(amount), "El monto es demasiado grande para escribirlo en letras.");
        long whole = (long)decimal.Truncate(amount);
        // For 1017.30 this gives whole 1017 and cents 30, producing MIL DIECISIETE 30/100 DÓLARES;
        // TrimEnd drops the trailing space when the currency is blank.
        int cents = (int)((amount - whole) * 100);
        string words = whole == 0 ? "CERO" : Words(whole);
        string result = $"{words} {cents:00}/100 {currency.Trim().ToUpperInvariant()}".TrimEnd();
        return negative ? $"MENOS {result}" : result;
    }

    /// <summary>A whole number in Spanish words (0 – 999,999,999,999).</summary>
    public static string Words(long number)
    {
        if (number < 0 || number > 999_999_999_999L)
            throw new ArgumentOutOfRangeException(nameof(number));
        if (number == 0) return "CERO";

        int millions = (int)(number / 1_000_000);
        int rest = (int)(number % 1_000_000);

        var parts = new List<string>(2);
        // Only the millions group passes apocope true, so 21,000,000 gives VEINTIÚN MILLONES while
        // a final 21 stays VEINTIUNO.
        if (millions == 1) parts.Add("UN MILLÓN");
        else if (millions > 1) parts.Add(BelowMillion(millions, true) + " MILLONES");
        if (rest > 0) parts.Add(BelowMillion(rest, false));

        return string.Join(' ', parts);
    }

    static string BelowMillion(int n, bool apocope)
    {
        int thousands = n / 1_000;
        int rest = n % 1_000;

        var parts = new List<string>(2);
        // One thousand is written MIL, not UN MIL. Larger thousands counts use the short forms, so
        // 21,000 gives VEINTIÚN MIL and 31,000 gives TREINTA Y UN MIL.
        if (thousands == 1) parts.Add("MIL");
        else if (thousands > 1) parts.Add(BelowThousand(thousands, true) + " MIL");
        if (rest > 0) parts.Add(BelowThousand(rest, apocope));

        return string.Join(' ', parts);
    }

    static string BelowThousand(int n, bool apocope)
    {
        // Exactly 100 is CIEN, which also makes 100,000 CIEN MIL; 101 to 199 use CIENTO.
        if (n == 100) return "CIEN";

        int hundreds = n / 100;
        int rest = n % 100;

        string below = BelowHundred(rest, apocope);
        if (hundreds == 0) return below;
        return rest == 0 ? Hundreds[hundreds] : Hundreds[hundreds] + " " + below;
    }

    static string BelowHundred(int n, bool apocope)
    {
        // Below 30 each number is a single word from the table. From 30 up, the tens and units are
        // joined by Y, so 45 gives CUARENTA Y CINCO.
        if (n < 30)
            return apocope && n == 1 ? "UN" : apocope && n == 21 ? "VEINTIÚN" : UnitsAndTeens[n];

        int tens = n / 10;
        int units = n % 10;
        return units == 0 ? Tens[tens] : Tens[tens] + " Y " + (apocope && units == 1 ? "UN" : UnitsAndTeens[units]);
    }
}
