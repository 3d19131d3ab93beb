/*
 * Splits a Wi-Fi QR payload into key/value fields. TryParse checks for a case-insensitive "WIFI:"
 * prefix and passes the rest to TryParseTagged, which reads it one character at a time, with ';'
 * between pairs, ':' between key and value, and backslash as escape. Keys compare
 * case-insensitively, so the first value is kept and the duplicate flag is raised.
 */
using System.Text;

namespace BellaVik.Core;

internal static class WifiFields
{
    public static bool TryParse(
        string text,
        out Dictionary<string, string> fields,
        out bool duplicate)
    {
        fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        duplicate = false;
        if (!text.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return TryParseTagged(
            text.AsSpan(5),
            ';',
            ':',
            out fields,
            out duplicate);
    }

    /// <summary>
    /// Example: "S:Home\;Net;T:WPA;;" gives S = "Home;Net" and T = "WPA"; the escaped ';' stays in
    /// the value and the empty trailing pair is skipped.
    /// </summary>
    public static bool TryParseTagged(
        ReadOnlySpan<char> payload,
        char pairSeparator,
        char keySeparator,
        out Dictionary<string, string> fields,
        out bool duplicate)
    {
        fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        duplicate = false;
        var keyBuffer = new StringBuilder();
        var valueBuffer = new StringBuilder();
        var readingValue = false;
        var escaped = false;
        for (var position = 0; position < payload.Length; position++)
        {
            var character = payload[position];
            if (escaped)
            {
                (readingValue ? valueBuffer : keyBuffer).Append(character);
                escaped = false;
                continue;
            }

            if (character is '\\')
            {
                escaped = true;
                continue;
            }

            // Only the first key separator switches to the value, so later ':' characters become
            // part of the value.
            if (!readingValue && character == keySeparator)
            {
                readingValue = true;
                continue;
            }

            if (character == pairSeparator)
            {
                if (keyBuffer.Length is 0 && valueBuffer.Length is 0)
                {
                    readingValue = false;
                    continue;
                }

                // A value without a key, as in ":x;", rejects the whole payload.
                if (keyBuffer.Length is 0)
                {
                    return false;
                }

                var key = keyBuffer.ToString();
                if (!fields.TryAdd(key, valueBuffer.ToString()))
                {
                    duplicate = true;
                }

                keyBuffer.Clear();
                valueBuffer.Clear();
                readingValue = false;
                continue;
            }

            (readingValue ? valueBuffer : keyBuffer).Append(character);
        }

        // A final pair without a trailing separator is still stored, but only if its key is
        // non-empty; a lone trailing backslash is dropped.
        if (keyBuffer.Length > 0 && !fields.TryAdd(keyBuffer.ToString(), valueBuffer.ToString()))
        {
            duplicate = true;
        }

        return fields.Count > 0;
    }
}
