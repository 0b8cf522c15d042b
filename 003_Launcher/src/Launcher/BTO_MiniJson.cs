/*
 * Recursive-descent JSON reader: Parse drives Value, and Value, Text, Word and Skip share one
 * index that each advances by ref. Syntax errors and reads past the end throw, and Parse turns
 * those exceptions into null; leftover non-whitespace also gives null. Str, Num, StrList, AsObject
 * and AsArray return a default on a missing key or wrong type. That lets callers chain them on a
 * null result without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// Small tolerant JSON reader for hub manifests, the journal and launcher.json.
/// Objects become Dictionary<string, object>, arrays List<object>, numbers long
/// (double when fractional), plus string, bool and null. Malformed text gives null.
internal static class BTO_MiniJson
{
    public static object Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        int i = 0;
        try
        {
            object v = Value(text, ref i);
            Skip(text, ref i);
            // For "{} x" Value stops at index 2 and Skip at 3, which is short of length 4, so the
            // result is null.
            return i == text.Length ? v : null;
        }
        catch (FormatException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    public static Dictionary<string, object> AsObject(object o) { return o as Dictionary<string, object>; }

    public static List<object> AsArray(object o) { return o as List<object>; }

    public static string Str(Dictionary<string, object> o, string key)
    {
        object v;
        return (o != null && o.TryGetValue(key, out v)) ? v as string : null;
    }

    public static long Num(Dictionary<string, object> o, string key, long def)
    {
        object v;
        if (o == null || !o.TryGetValue(key, out v)) return def;
        if (v is long) return (long)v;
        // A fractional number is truncated toward zero: 2.9 gives 2.
        if (v is double) return (long)(double)v;
        return def;
    }

    public static List<string> StrList(Dictionary<string, object> o, string key)
    {
        List<string> list = new List<string>();
        object v;
        List<object> arr = (o != null && o.TryGetValue(key, out v)) ? AsArray(v) : null;
        if (arr == null) return list;
        for (int i = 0; i < arr.Count; i++)
        {
            string s = arr[i] as string;
            if (s != null) list.Add(s);
        }
        return list;
    }

    /// <summary>
    /// Also skips U+FEFF, so text that starts with a byte-order mark still parses.
    /// </summary>
    private static void Skip(string t, ref int i)
    {
        while (i < t.Length && (char.IsWhiteSpace(t[i]) || t[i] == '\uFEFF')) i++;
    }

    private static object Value(string t, ref int i)
    {
        Skip(t, ref i);
        // At end of text this index throws IndexOutOfRangeException, which Parse maps to null; "["
        // alone fails this way.
        char c = t[i];
        if (c == '{')
        {
            // Keys are compared case-sensitively, and a repeated key keeps the last value.
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            while (true)
            {
                Skip(t, ref i);
                if (t[i] == '}') { i++; return o; } // also takes a trailing comma
                if (t[i] != '"') throw new FormatException();
                string k = Text(t, ref i);
                Skip(t, ref i);
                if (t[i++] != ':') throw new FormatException();
                o[k] = Value(t, ref i);
                Skip(t, ref i);
                if (t[i] == ',') { i++; continue; }
                if (t[i] != '}') throw new FormatException();
            }
        }
        if (c == '[')
        {
            List<object> a = new List<object>();
            i++;
            while (true)
            {
                Skip(t, ref i);
                // As with objects, a trailing comma is accepted: "[1,]" gives a one-item list.
                if (t[i] == ']') { i++; return a; }
                a.Add(Value(t, ref i));
                Skip(t, ref i);
                if (t[i] == ',') { i++; continue; }
                if (t[i] != ']') throw new FormatException();
            }
        }
        if (c == '"') return Text(t, ref i);
        // Word compares only a prefix, so literals are matched before the number scan runs.
        if (Word(t, ref i, "true")) return true;
        if (Word(t, ref i, "false")) return false;
        if (Word(t, ref i, "null")) return null;
        // The scan below takes any run of sign, digit, dot and exponent characters, without
        // checking their order.
        int start = i;
        while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
        string num = t.Substring(start, i - start);
        long l;
        // Integers that fit in a long stay long. "1.5", "1e3" or an integer too big for long fall
        // through to double; an empty run (an unexpected character) makes double.Parse throw
        // FormatException, so Parse returns null.
        if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
        return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static bool Word(string t, ref int i, string w)
    {
        if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
        i += w.Length;
        return true;
    }

    private static string Text(string t, ref int i)
    {
        StringBuilder sb = new StringBuilder();
        i++; // opening quote
        while (true)
        {
            // An unterminated string runs off the end and throws, which makes Parse return null.
            char c = t[i++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            char e = t[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                // Reads exactly four hex digits as one UTF-16 unit, so a surrogate pair arrives as
                // two escapes appended in order; too few characters or non-hex digits throw and
                // give null.
                case 'u': sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                default: sb.Append(e); break; // \" \\ \/
            }
        }
    }
}
