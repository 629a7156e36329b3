/*
 * Converts between JSON text and plain .NET object trees. Parse hands text to
 * JavaScriptSerializer, which yields nested Dictionary<string,object> and object[] values. Write
 * and WriteCompact walk any such tree back into JSON through the recursive WriteValue, and differ
 * only in the pretty flag. The Get* helpers read fields from a parsed dictionary and fall back to
 * a caller default when a key is missing, null or of an unusable shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Fenlator
{
    /// <summary>Boundary to System.Web.Script.Serialization.JavaScriptSerializer (in System.Web.Extensions).
    /// The type is referenced only here.</summary>
    internal static class Json
    {
        /// <summary>Returns Dictionary&lt;string,object&gt; / object[] / string / number / bool / null, or throws.</summary>
        public static object Parse(string s)
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Raises the serializer's input length cap to the largest string length, and allows up
            // to 256 levels of nesting before deserialization throws.
            ser.MaxJsonLength = int.MaxValue;
            ser.RecursionLimit = 256;
            return ser.DeserializeObject(s);
        }

        /// <summary>Object tree → JSON: 2-space indent, flat arrays single-line.</summary>
        public static string Write(object v)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, v, 0, true);
            return sb.ToString();
        }

        public static string WriteCompact(object v)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, v, 0, false);
            return sb.ToString();
        }

        static void Indent(StringBuilder sb, int level)
        {
            sb.Append('\n');
            sb.Append(' ', level * 2);
        }

        static void WriteValue(StringBuilder sb, object v, int ind, bool pretty)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings must be matched before the IEnumerable branch below, because a string is
            // itself enumerable and would otherwise be written as an array of characters.
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is int || v is long || v is short || v is byte || v is uint)
            {
                sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (v is double || v is float || v is decimal)
            {
                // The R format keeps enough digits for the double to round-trip, and the invariant
                // culture always gives a dot as the decimal separator.
                sb.Append(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are checked before IEnumerable because they are enumerable too; keys
            // pass through Convert.ToString, so non-string keys still become JSON strings.
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                if (dict.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    // The comma goes before the newline, so a pretty map with a=1 and b=2 at level
                    // 0 comes out as {\n  "a": 1,\n  "b": 2\n}.
                    if (!first) sb.Append(',');
                    first = false;
                    if (pretty) Indent(sb, ind + 1);
                    WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, kv.Value, ind + 1, pretty);
                }
                if (pretty) Indent(sb, ind);
                sb.Append('}');
                return;
            }
            IEnumerable en = v as IEnumerable;
            if (en != null)
            {
                // Flat arrays stay on one line, items separated by ", " when pretty.
                bool flat = true;
                int n = 0;
                // The first pass counts items and checks whether any is a map or a non-string
                // sequence; the loop below enumerates again, so the sequence must yield the same
                // items twice.
                foreach (object item in en)
                {
                    n++;
                    if (item is IDictionary || item is IEnumerable && !(item is string)) flat = false;
                }
                if (n == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                bool first = true;
                foreach (object item in en)
                {
                    // A flat pretty array stays on one line, so [1,2,3] prints as [1, 2, 3]; a
                    // nested one puts each item on its own indented line.
                    if (!first) sb.Append(pretty && flat ? ", " : ",");
                    first = false;
                    if (pretty && !flat) Indent(sb, ind + 1);
                    WriteValue(sb, item, ind + 1, pretty);
                }
                if (pretty && !flat) Indent(sb, ind);
                sb.Append(']');
                return;
            }
            WriteString(sb, v.ToString());
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == 0x2028 || c == 0x2029)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------- typed accessors ----------

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

        public static string GetStr(Dictionary<string, object> d, string k, string def)
        {
            object v;
            // A missing dictionary, a missing key and a JSON null all yield def; numbers are
            // turned into text with the invariant culture, so 1.5 gives "1.5".
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool GetBool(Dictionary<string, object> d, string k, bool def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            // Non-bool values are matched as trimmed lower-case text, so " TRUE " and 1 give true,
            // 0 gives false, and "yes" or 2 give def.
            string s = v.ToString().Trim().ToLowerInvariant();
            if (s == "true" || s == "1") return true;
            if (s == "false" || s == "0") return false;
            return def;
        }

        public static int GetInt(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try
            {
                // Going through double accepts both numbers and numeric strings, and
                // Convert.ToInt32 rounds half to even, so 2.5 gives 2. Non-numeric text or an
                // out-of-range value throws and yields def.
                return Convert.ToInt32(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            }
            catch { return def; }
        }

        public static IList GetList(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            // Returns null both for a missing key and for a value that is not a list, such as a
            // parsed object or a string.
            return v as IList;
        }

        public static List<string> GetStrList(Dictionary<string, object> d, string k)
        {
            // Never returns null. Items are trimmed, null and empty ones are dropped, and
            // duplicates are kept only on first sight, so [" a", "a", null, "b"] gives ["a", "b"].
            List<string> outp = new List<string>();
            IList l = GetList(d, k);
            if (l == null) return outp;
            foreach (object o in l)
            {
                if (o == null) continue;
                string s = o.ToString().Trim();
                if (s != "" && !outp.Contains(s)) outp.Add(s);
            }
            return outp;
        }
    }
}
