// Stand-in for the Unity engine's JsonUtility, written on System.Text.Json.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly JsonDocumentOptions parseOptions = new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Skip };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var buffer = new ArrayBufferWriter<byte>();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var writer = new Utf8JsonWriter(buffer, options))
                WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default(T) : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return null;
            // There is no check that rejects types derived from UnityEngine.Object, unlike Unity,
            // whose FromJson throws ArgumentException for them and points to FromJsonOverwrite
            // instead.
            object target = Create(type);
            Fill(json, target, false);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            Fill(json, objectToOverwrite, true);
        }

        static void Fill(string json, object target, bool overwrite)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, parseOptions); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON parse error: the top-level value is not an object.");
                ReadObject(doc.RootElement, target, 0, overwrite);
            }
        }

        // ---- type rules ----

        static FieldInfo[] Fields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && !f.IsLiteral && Supported(f.FieldType, true))
                .ToArray();
        });

        static bool IsNumber(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(float) || t == typeof(double);

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static bool IsSerializableObject(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !t.IsPrimitive && !t.IsEnum
            && !t.ContainsGenericParameters && t.Assembly != typeof(object).Assembly
            && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t);

        static bool Supported(Type t, bool allowCollection)
        {
            if (t == typeof(string) || t == typeof(bool) || t.IsEnum || IsNumber(t)) return true;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type e = ElementType(t);
                return allowCollection && e != null && Supported(e, false);
            }
            return IsSerializableObject(t);
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (FieldInfo f in Fields(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteRawValue(((float)v).ToString("R", CultureInfo.InvariantCulture), true);
            else if (t == typeof(double)) w.WriteRawValue(((double)v).ToString("R", CultureInfo.InvariantCulture), true);
            else if (t == typeof(ulong) || (t.IsEnum && Enum.GetUnderlyingType(t) == typeof(ulong))) w.WriteNumberValue(Convert.ToUInt64(v, CultureInfo.InvariantCulture));
            else if (t.IsEnum || IsNumber(t)) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (ElementType(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, item, e, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Create(t), t, depth + 1);
        }

        // ---- reading ----

        static void ReadObject(JsonElement el, object target, int depth, bool overwrite)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
                if (el.TryGetProperty(f.Name, out JsonElement v) && TryRead(v, f.FieldType, f.GetValue(target), depth, overwrite, out object value))
                    f.SetValue(target, value);
        }

        // existing: the field's current value, filled in place for structs, and for classes when overwriting.
        static bool TryRead(JsonElement v, Type t, object existing, int depth, bool overwrite, out object result)
        {
            result = null;
            JsonValueKind kind = v.ValueKind;
            if (kind == JsonValueKind.Null) return !t.IsValueType;
            if (t == typeof(string)) { if (kind != JsonValueKind.String) return false; result = v.GetString(); return true; }
            if (t == typeof(bool)) { if (kind != JsonValueKind.True && kind != JsonValueKind.False) return false; result = v.GetBoolean(); return true; }
            if (t.IsEnum || IsNumber(t))
            {
                if (kind != JsonValueKind.Number) return false;
                Type nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                if (nt == typeof(float) || nt == typeof(double))
                    result = nt == typeof(float) ? (object)(float)v.GetDouble() : v.GetDouble();
                else
                {
                    if (!v.TryGetDecimal(out decimal d) || d != decimal.Truncate(d)) return false;
                    try { result = Convert.ChangeType(d, nt, CultureInfo.InvariantCulture); }
                    catch (OverflowException) { return false; }
                }
                if (t.IsEnum) result = Enum.ToObject(t, result);
                return true;
            }
            if (ElementType(t) is Type e)
            {
                if (kind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (JsonElement item in v.EnumerateArray())
                    items.Add(TryRead(item, e, null, depth, false, out object r) ? r : (e.IsValueType ? Activator.CreateInstance(e) : null));
                IList list = t.IsArray ? Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                    if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                result = list;
                return true;
            }
            if (kind != JsonValueKind.Object || depth >= MaxDepth) return false;
            object target = (t.IsValueType || overwrite) && existing != null ? existing : Create(t);
            ReadObject(v, target, depth + 1, overwrite);
            result = target;
            return true;
        }
    }
}
