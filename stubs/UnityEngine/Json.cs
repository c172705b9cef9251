// Stand-in for the Unity engine: JsonUtility, following the rules of Unity's serializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    // Written: public fields and private [SerializeField] ones, base class first; never properties,
    // statics, readonly or [NonSerialized] fields. A nested type must be [Serializable] (or one of
    // the engine's value types); arrays and List<T> of such, not nested in each other; enums as
    // numbers. A null string is written as "", a null array or list as [] and a null nested object
    // as a default one. Reading starts from a new object (so field initializers stay), fills the
    // fields the text names and ignores names it does not know.
    public static class JsonUtility
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType());
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            int p = 0;
            object node = Parse(json, ref p);
            SkipSpace(json, ref p);
            if (p != json.Length) throw Error();
            if (!(node is Dictionary<string, object>)) throw new ArgumentException("JSON must represent an object type.");
            return (T)Read(node, typeof(T), null);
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            foreach (Type b in chain)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType, true))
                        yield return f;
        }

        private static bool Serializable(Type t, bool allowList)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            Type e = Element(t);
            if (e != null) return allowList && Serializable(e, false);
            // Fields of engine object types, such as a GameObject or a component, are left out
            // entirely here, whereas Unity writes such a reference as an object holding its
            // instance ID.
            if (t.IsAbstract || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        private static Type Element(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        private static object New(Type t)
        {
            bool hasCtor = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            return hasCtor ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing ----

        private static void WriteObject(StringBuilder sb, object o, Type t)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(t))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(o), f.FieldType);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t)
        {
            Type e;
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) sb.Append(((float)v).ToString("R", Inv));
            else if (t == typeof(double)) sb.Append(((double)v).ToString("R", Inv));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsEnum) sb.Append(((IFormattable)Convert.ChangeType(v, Enum.GetUnderlyingType(t))).ToString(null, Inv));
            else if (t.IsPrimitive) sb.Append(((IFormattable)v).ToString(null, Inv));
            else if ((e = Element(t)) != null)
            {
                sb.Append('[');
                int i = 0;
                if (v != null)
                    foreach (object item in (IList)v)
                    {
                        if (i++ > 0) sb.Append(',');
                        WriteValue(sb, item, e);
                    }
                sb.Append(']');
            }
            else WriteObject(sb, v ?? New(t), t);
        }

        private static void WriteString(StringBuilder sb, string s)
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        // A number, true, false or null, kept as its text until the target type is known.
        private sealed class Bare { public string Text; }

        private static object Read(object node, Type t, object existing)
        {
            if (node is Bare bare)
            {
                string x = bare.Text;
                if (x == "null" || !(t.IsPrimitive || t.IsEnum)) return existing;
                if (t == typeof(bool)) return x == "true";
                if (t == typeof(float)) return float.Parse(x, Inv);
                if (t == typeof(double)) return double.Parse(x, Inv);
                Type n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object num = n == typeof(char) ? (char)(int)decimal.Parse(x, NumberStyles.Float, Inv)
                    : Convert.ChangeType(decimal.Parse(x, NumberStyles.Float, Inv), n, Inv);
                return t.IsEnum ? Enum.ToObject(t, num) : num;
            }
            if (node is string str) return t == typeof(string) ? str : existing;
            Type e = Element(t);
            if (node is List<object> list)
            {
                if (e == null) return existing;
                if (t.IsArray)
                {
                    Array a = Array.CreateInstance(e, list.Count);
                    for (int i = 0; i < list.Count; i++) a.SetValue(Read(list[i], e, null), i);
                    return a;
                }
                var l = (IList)Activator.CreateInstance(t);
                foreach (object item in list) l.Add(Read(item, e, null));
                return l;
            }
            if (e != null || t.IsPrimitive || t.IsEnum || t == typeof(string)) return existing;
            var d = (Dictionary<string, object>)node;
            object o = existing ?? New(t);
            foreach (FieldInfo f in Fields(t))
                if (d.TryGetValue(f.Name, out object v)) f.SetValue(o, Read(v, f.FieldType, f.GetValue(o)));
            return o;
        }

        private static object Parse(string s, ref int p)
        {
            SkipSpace(s, ref p);
            if (p >= s.Length) throw Error();
            if (s[p] == '{')
            {
                var d = new Dictionary<string, object>();
                p++;
                SkipSpace(s, ref p);
                if (p < s.Length && s[p] == '}') { p++; return d; }
                while (true)
                {
                    SkipSpace(s, ref p);
                    if (p >= s.Length || s[p] != '"') throw Error();
                    string key = ParseString(s, ref p);
                    SkipSpace(s, ref p);
                    Expect(s, ref p, ':');
                    d[key] = Parse(s, ref p);
                    SkipSpace(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    Expect(s, ref p, '}');
                    return d;
                }
            }
            if (s[p] == '[')
            {
                var list = new List<object>();
                p++;
                SkipSpace(s, ref p);
                if (p < s.Length && s[p] == ']') { p++; return list; }
                while (true)
                {
                    list.Add(Parse(s, ref p));
                    SkipSpace(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    Expect(s, ref p, ']');
                    return list;
                }
            }
            if (s[p] == '"') return ParseString(s, ref p);
            int start = p;
            while (p < s.Length && ",:[]{}\" \t\r\n".IndexOf(s[p]) < 0) p++;
            if (p == start) throw Error();
            return new Bare { Text = s.Substring(start, p - start) };
        }

        private static string ParseString(string s, ref int p)
        {
            var sb = new StringBuilder();
            p++;
            while (true)
            {
                if (p >= s.Length) throw Error();
                char c = s[p++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= s.Length) throw Error();
                char k = s[p++];
                switch (k)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (p + 4 > s.Length) throw Error();
                        sb.Append((char)int.Parse(s.Substring(p, 4), NumberStyles.HexNumber, Inv));
                        p += 4;
                        break;
                    default: sb.Append(k); break;
                }
            }
        }

        private static void SkipSpace(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }

        private static void Expect(string s, ref int p, char c)
        {
            if (p >= s.Length || s[p] != c) throw Error();
            p++;
        }

        private static ArgumentException Error() => new ArgumentException("JSON parse error: Invalid value.");
    }
}
