/*
 * Parses a JSON object whose values are all quoted strings into a dictionary with ordinal keys,
 * and throws FormatException on anything else. Parse moves one index through the text, passing it
 * by ref to SkipSpace, Expect and ReadString, and each of them advances it past what it consumed.
 * Numbers, arrays, literals and nested objects are rejected, because every value is read by
 * ReadString, which requires an opening quote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanleRel.ChestKit.Data
{
    /// <summary>
    /// Reads a language's file.
    /// </summary>
    /// <remarks>
    /// A flat object whose values are all quoted strings.
    /// </remarks>
    internal static class FlatJson
    {
        public static Dictionary<string, string> Parse(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int at = 0;
            SkipSpace(json, ref at);
            Expect(json, ref at, '{');

            SkipSpace(json, ref at);
            // An empty object such as "{}" returns an empty dictionary here; otherwise the loop
            // would require a key.
            if (Peek(json, at) == '}') return result;

            while (true)
            {
                SkipSpace(json, ref at);
                string key = ReadString(json, ref at);

                SkipSpace(json, ref at);
                Expect(json, ref at, ':');
                SkipSpace(json, ref at);

                // A repeated key keeps its last value, since the indexer overwrites the earlier
                // one.
                result[key] = ReadString(json, ref at);

                SkipSpace(json, ref at);
                char c = Peek(json, at);
                // The index moves past the separator before it is checked, which is why the error
                // reports at - 1; past the end Peek gives '\0', so cut-off input ends at the
                // throw.
                at++;
                if (c == '}') return result;
                if (c != ',') throw new FormatException("Expected ',' or '}' at " + (at - 1));
            }
        }

        private static string ReadString(string json, ref int at)
        {
            Expect(json, ref at, '"');

            var text = new StringBuilder();
            while (true)
            {
                if (at >= json.Length) throw new FormatException("Unterminated string");

                char c = json[at++];
                if (c == '"') return text.ToString();

                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }

                if (at >= json.Length) throw new FormatException("Unterminated escape");
                char escape = json[at++];
                switch (escape)
                {
                    case '"': text.Append('"'); break;
                    case '\\': text.Append('\\'); break;
                    case '/': text.Append('/'); break;
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u':
                        if (at + 4 > json.Length) throw new FormatException("Short \\u escape");
                        text.Append((char)int.Parse(json.Substring(at, 4),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    default:
                        throw new FormatException("Unknown escape \\" + escape);
                }
            }
        }

        private static void SkipSpace(string json, ref int at)
        {
            while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
        }

        private static char Peek(string json, int at)
        {
            // Returning '\0' past the end lets callers compare characters without checking bounds
            // themselves.
            return at < json.Length ? json[at] : '\0';
        }

        private static void Expect(string json, ref int at, char expected)
        {
            if (Peek(json, at) != expected)
                throw new FormatException($"Expected '{expected}' at {at}");
            at++;
        }
    }
}
