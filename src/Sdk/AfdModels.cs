/*
 * Parses one fixed-layout record line into an AfdRegistro with a 9-digit NSR, an 11-digit PIS and
 * a UTC timestamp. TryParse checks the length, the type character, the NSR digits, the date slice
 * and the PIS in turn, and returns false at the first failure. TryParseDate tries an offset-aware
 * parse first and falls back to a host-local parse converted to UTC.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DALVENIA.TopdataCollectorV2.Sdk;

public static class AfdLineParser
{
    public static bool TryParse(string line, out AfdRegistro registro)
    {
        registro = default;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var normalizada = line.TrimEnd();
        // The minimum of 45 is 9 NSR digits, 1 type character, 24 date characters and 11 PIS
        // digits. Lines that start with nine 9s are rejected as well.
        if (normalizada.Length < 45 || normalizada.StartsWith("999999999", StringComparison.Ordinal))
        {
            return false;
        }

        // Position 9 holds the record type, and only types 3 and 5 go on to be parsed.
        var tipo = normalizada[9];
        if (tipo is not ('3' or '5'))
        {
            return false;
        }

        var nsr = normalizada[..9];
        if (!Regex.IsMatch(nsr, "^\\d{9}$", RegexOptions.CultureInvariant))
        {
            return false;
        }

        // Characters 10 to 33 hold the timestamp. A trailing offset such as -0300 is rewritten as
        // -03:00 so that it parses as an offset.
        var dataRaw = NormalizeOffsetToken(normalizada[10..34]);
        if (!TryParseDate(dataRaw, out var dataHorario))
        {
            return false;
        }

        var payload = normalizada.Length > 34
            ? normalizada[34..].Trim()
            : string.Empty;

        if (tipo == '5' && payload.Length > 1 && IsTipoPrefix(payload[0]))
        {
            payload = payload[1..].Trim();
        }

        // The first run of 11 digits anywhere in the payload becomes the PIS, so a longer digit
        // run yields only its first 11 digits.
        var pisMatch = Regex.Match(payload, "\\d{11}", RegexOptions.CultureInvariant);
        var pis = pisMatch.Value;

        if (string.IsNullOrWhiteSpace(pis))
        {
            return false;
        }

        registro = new AfdRegistro(nsr, pis, dataHorario);
        return true;
    }

    private static bool TryParseDate(string input, out DateTime value)
    {
        value = default;
        var normalizado = NormalizeOffsetToken(input);

        // An explicit offset is honoured: for example, 08:00 at -03:00 becomes 11:00 UTC.
        if (DateTimeOffset.TryParse(
                normalizado,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var dt))
        {
            value = dt.UtcDateTime;
            return true;
        }

        // Without an offset, the text is read as host local time and then shifted to UTC by ToUtc.
        if (DateTime.TryParse(
                normalizado,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var localDt))
        {
            value = ToUtc(localDt);
            return true;
        }

        return false;
    }

    private static DateTime ToUtc(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return value;
        }

        if (value.Kind == DateTimeKind.Unspecified)
        {
            value = DateTime.SpecifyKind(value, DateTimeKind.Local);
        }

        return value.ToUniversalTime();
    }

    private static string NormalizeOffsetToken(string token)
    {
        return Regex.Replace(token.Trim(), "([+-]\\d{2})(\\d{2})$", "$1:$2");
    }

    private static bool IsTipoPrefix(char value)
    {
        return char.ToUpperInvariant(value) is 'A' or 'E' or 'I' or 'S';
    }
}

public readonly record struct AfdRegistro(string Nsr, string Pis, DateTime DataHoraMarcacaoUtc);
