/*
 * Parses one flat JSON object whose keys and values are all strings into an ordinal-keyed
 * dictionary. Parse moves one shared index through the text, and SkipSpace, Expect, Peek and
 * ReadString each read from that index and advance it, so each helper starts exactly where the
 * last one stopped. Malformed input throws FormatException, usually with the position. A duplicate
 * key keeps its last value, and text after the closing brace is never read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanleRel.ChestKit.Data;

/// <summary>
/// Reads the flat <c>{ "Key": "Text" }</c> files we keep our label tables in.
///
/// Only what a flat string table needs: objects of strings, with the usual escapes.
/// No numbers, no nesting, no arrays.
/// </summary>
internal static class FlatJson
{
    public static Dictionary<string, string> Parse(string json)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        int at = 0;

        SkipSpace(json, ref at);
        Expect(json, ref at, '{');
        SkipSpace(json, ref at);

        // empty object
        if (Peek(json, at) == '}')
            return values;

        // Each pass reads one "key": "value" pair and then one separator: a comma loops back, a
        // closing brace ends the parse, and anything else throws. A trailing comma before the
        // brace fails because ReadString then expects a quote.
        do
        {
            SkipSpace(json, ref at);
            string key = ReadString(json, ref at);
            SkipSpace(json, ref at);
            Expect(json, ref at, ':');
            SkipSpace(json, ref at);
            values[key] = ReadString(json, ref at);
            SkipSpace(json, ref at);

            char next = Peek(json, at);
            // The index moves past the separator before it is checked, which is why the error
            // reports at - 1.
            at++;
            if (next == '}')
                return values;
            if (next != ',')
                throw new FormatException($"Expected ',' or '}}' at {at - 1}");
        }
        while (true);
    }

    private static string ReadString(string json, ref int at)
    {
        Expect(json, ref at, '"');
        StringBuilder text = new();

        while (true)
        {
            if (at >= json.Length)
                throw new FormatException("Unterminated string");

            char c = json[at++];
            if (c == '"')
                return text.ToString();
            if (c != '\\')
            {
                text.Append(c);
                continue;
            }

            if (at >= json.Length)
                throw new FormatException("Unterminated escape");

            char escaped = json[at++];
            switch (escaped)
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
                    if (at + 4 > json.Length)
                        throw new FormatException("Short \\u escape");
                    text.Append((char)int.Parse(json.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    at += 4;
                    break;
                default:
                    throw new FormatException($"Unknown escape \\{escaped}");
            }
        }
    }

    private static void SkipSpace(string json, ref int at)
    {
        while (at < json.Length && char.IsWhiteSpace(json[at]))
            at++;
    }

    /// <summary>
    /// Returning '\0' past the end lets callers compare against a character without checking bounds
    /// first.
    /// </summary>
    private static char Peek(string json, int at) => at < json.Length ? json[at] : '\0';

    private static void Expect(string json, ref int at, char expected)
    {
        if (Peek(json, at) != expected)
            throw new FormatException($"Expected '{expected}' at {at}");
        at++;
    }
}
