// Stand-in of the host platform: what the runner hands the host (answers, database rows) and what the plug-ins did to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    /// <summary>
    /// The state of one run: the answers of services and database that the input gives, and the log of
    /// statements and calls that the plug-ins made.
    /// </summary>
    public static class Host
    {
        private static JsonObject answers = new JsonObject();
        private static JsonArray database = new JsonArray();
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();

        /// <summary>Recorded statements and service calls, in order.</summary>
        public static List<string> Log { get; } = new List<string>();

        public static void Reset(JsonObject answerNode, JsonArray databaseNode)
        {
            answers = answerNode ?? new JsonObject();
            database = databaseNode ?? new JsonArray();
            calls.Clear();
            Log.Clear();
        }

        /// <summary>
        /// Answers a call of <paramref name="member"/> ("Interface.Member") from the input, the n-th call
        /// from "Interface.Member@n" where given (a null answer gives null); else <paramref name="otherwise"/>, or an empty or
        /// default value. The call is recorded.
        /// </summary>
        public static object Answer(string member, Type type, object[] args, DynamicObjectType objectType = null, object otherwise = null)
        {
            // Each member keeps its own call count, which rises even when no answer is given. With
            // answers under "M@2" and "M", the second call of M gets the first of them and every
            // other call gets the second.
            int n = calls[member] = calls.GetValueOrDefault(member) + 1;
            string key = answers.ContainsKey(member + "@" + n) ? member + "@" + n : member;
            JsonNode node = answers[key];
            // An answer key that is present but holds JSON null converts to null, or to the
            // default of a value type. A key that is absent gives otherwise, else Empty(type), and
            // a void call never reads an answer. Unlike a real service, the arguments never shape
            // the result.
            object result = type == typeof(void) ? null : node == null && !answers.ContainsKey(key) ? otherwise ?? Empty(type) : ToValue(node, type, objectType);
            Log.Add("call " + member + "(" + string.Join(", ", (args ?? new object[0]).Where(a => a is not Context && a is not DynamicObjectType).Select(Format)) + ")"
                + (type == typeof(void) ? "" : " -> " + Format(result)));
            // The entry rows of the bill objects handed over show what the service was given.
            foreach (DynamicObject obj in (args ?? new object[0]).SelectMany(a => a as IEnumerable<DynamicObject> ?? new[] { a as DynamicObject }).Where(o => o != null))
            {
                Log.AddRange(RowLines(obj, "  "));
            }
            return result;
        }

        /// <summary>The entry rows of a bill object, a line each, indented by depth.</summary>
        public static IEnumerable<string> RowLines(DynamicObject obj, string indent)
        {
            foreach (string name in obj.DynamicObjectType.CollectionNames.ToList())
            {
                foreach (DynamicObject row in obj[name] as DynamicObjectCollection ?? new DynamicObjectCollection(null))
                {
                    yield return indent + name + " " + row;
                    foreach (string line in RowLines(row, indent + "  "))
                    {
                        yield return line;
                    }
                }
            }
        }

        /// <summary>Records a statement with its parameters and returns the rows that the input gives for it.</summary>
        public static DataTable Query(string sql, IEnumerable<SqlParam> paras = null)
        {
            string text = sql + string.Concat((paras ?? new SqlParam[0]).Where(p => p != null)
                .Select(p => " | " + p.Name + "=" + Format(p.Value)));
            Log.Add("sql " + text.Trim());
            // Unlike a database, the statement is not run. The first database entry whose
            // "contains" text occurs in the statement, ignoring case, supplies all its rows, and
            // the parameters are only logged; when no entry matches, the table is empty.
            JsonObject match = database.OfType<JsonObject>().FirstOrDefault(d => sql.IndexOf(
                (string)d["contains"], StringComparison.OrdinalIgnoreCase) >= 0);
            DataTable table = new DataTable();
            JsonArray rows = match?["rows"] as JsonArray ?? new JsonArray();
            foreach (JsonObject row in rows.OfType<JsonObject>())
            {
                // Columns are added as new keys appear across the rows, each typed object. A row
                // that lacks a key another row has leaves that cell as DBNull.
                foreach (var kv in row.Where(kv => !table.Columns.Contains(kv.Key)))
                {
                    table.Columns.Add(kv.Key, typeof(object));
                }
                DataRow dataRow = table.NewRow();
                foreach (var kv in row)
                {
                    dataRow[kv.Key] = ToPlain(kv.Value) ?? DBNull.Value;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }

        /// <summary>The empty value of a type: an empty collection, a new result, else the default.</summary>
        public static object Empty(Type type)
        {
            if (type == typeof(string) || type == typeof(object) || type == typeof(DynamicObject))
            {
                return null;
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            Type concrete = Concrete(type);
            return concrete.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(concrete) : null;
        }

        private static Type Concrete(Type type)
        {
            if (!type.IsInterface)
            {
                return type;
            }
            if (type.IsGenericType)
            {
                Type def = type.GetGenericTypeDefinition();
                Type[] a = type.GetGenericArguments();
                if (def == typeof(IDictionary<,>))
                {
                    return typeof(Dictionary<,>).MakeGenericType(a);
                }
                return typeof(List<>).MakeGenericType(a);
            }
            // A host interface is answered by the plain class of the stand-in that implements it.
            return type.Assembly.GetTypes().FirstOrDefault(t => !t.IsInterface && type.IsAssignableFrom(t)
                && t.GetConstructor(Type.EmptyTypes) != null) ?? type;
        }

        /// <summary>Converts a JSON value of the input to the type that the caller expects (bill objects of objectType).</summary>
        public static object ToValue(JsonNode node, Type type, DynamicObjectType objectType = null)
        {
            if (node == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            Type under = Nullable.GetUnderlyingType(type) ?? type;
            if (node is JsonValue)
            {
                object plain = ToPlain(node);
                if (under == typeof(object))
                {
                    return plain;
                }
                if (under.IsEnum)
                {
                    return plain is string s ? Enum.Parse(under, s) : Enum.ToObject(under, plain);
                }
                if (under == typeof(DateTime))
                {
                    return Convert.ToDateTime(plain, CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(plain, under, CultureInfo.InvariantCulture);
            }
            if (type == typeof(object))
            {
                return node is JsonArray arr ? ToCollection(arr, objectType, null) : ToObject((JsonObject)node, objectType);
            }
            if (type == typeof(DynamicObject))
            {
                return ToObject((JsonObject)node, objectType);
            }
            if (type == typeof(DynamicObjectCollection))
            {
                return ToCollection((JsonArray)node, objectType, null);
            }
            if (type.IsArray)
            {
                JsonArray items = (JsonArray)node;
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(ToValue(items[i], type.GetElementType(), objectType), i);
                }
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                Type[] a = type.GetGenericArguments();
                return Activator.CreateInstance(type, ToValue(node["Key"], a[0]), ToValue(node["Value"], a[1]));
            }
            Type concrete = Concrete(type);
            object result = Activator.CreateInstance(concrete);
            if (result is IDictionary dictionary)
            {
                Type[] a = concrete.GetInterface("IDictionary`2").GetGenericArguments();
                foreach (var kv in (JsonObject)node)
                {
                    dictionary[Convert.ChangeType(kv.Key, a[0], CultureInfo.InvariantCulture)] = ToValue(kv.Value, a[1]);
                }
            }
            else if (result is IList list)
            {
                Type item = concrete.GetInterface("IList`1")?.GetGenericArguments()[0] ?? typeof(object);
                foreach (JsonNode child in (JsonArray)node)
                {
                    list.Add(ToValue(child, item, objectType));
                }
            }
            else
            {
                foreach (var kv in (JsonObject)node)
                {
                    PropertyInfo property = concrete.GetProperty(kv.Key);
                    property?.SetValue(result, ToValue(kv.Value, property.PropertyType));
                }
            }
            return result;
        }

        /// <summary>A JSON scalar as a plain value: bool, long, decimal or string.</summary>
        public static object ToPlain(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return node == null ? null : ToValue(node, typeof(object));
            }
            var element = value.GetValue<System.Text.Json.JsonElement>();
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.True:
                    return true;
                case System.Text.Json.JsonValueKind.False:
                    return false;
                case System.Text.Json.JsonValueKind.Number:
                    // Integral JSON numbers become long and the rest become decimal, so 3 gives
                    // long 3 and 3.5 gives decimal 3.5.
                    return element.TryGetInt64(out long l) ? l : element.GetDecimal();
                case System.Text.Json.JsonValueKind.String:
                    return element.GetString();
                default:
                    return null;
            }
        }

        /// <summary>
        /// A JSON object as a bill object: nested objects are reference objects (their Id also under Name_Id),
        /// arrays of objects entry collections, an object of locale ids a LocaleValue; "$fromDatabase": true marks it loaded
        /// from the database.
        /// </summary>
        public static DynamicObject ToObject(JsonObject node, DynamicObjectType type)
        {
            DynamicObject obj = new DynamicObject(type ?? new DynamicObjectType("Object"));
            foreach (var kv in node)
            {
                if (kv.Key == "$fromDatabase")
                {
                    obj.DataEntityState.FromDatabase = (bool)kv.Value;
                }
                else if (kv.Value is JsonArray array && (array.Count == 0 || array[0] is JsonObject))
                {
                    DynamicObjectType itemType = obj.DynamicObjectType.GetItemType(kv.Key);
                    obj[kv.Key] = ToCollection(array, itemType, obj);
                }
                else if (kv.Value is JsonObject child && child.Count > 0 && child.All(c => int.TryParse(c.Key, out _)))
                {
                    LocaleValue locale = new LocaleValue();
                    foreach (var c in child)
                    {
                        locale[int.Parse(c.Key)] = (string)c.Value;
                    }
                    obj[kv.Key] = locale;
                }
                else if (kv.Value is JsonObject reference)
                {
                    obj[kv.Key] = ToObject(reference, obj.DynamicObjectType.GetItemType(kv.Key));
                }
                else
                {
                    obj[kv.Key] = ToPlain(kv.Value);
                }
            }
            return obj;
        }

        public static DynamicObjectCollection ToCollection(JsonArray node, DynamicObjectType itemType, DynamicObject parent)
        {
            DynamicObjectCollection collection = new DynamicObjectCollection(itemType ?? new DynamicObjectType("Row"), parent);
            foreach (JsonObject row in node.OfType<JsonObject>())
            {
                collection.Add(ToObject(row, collection.DynamicCollectionItemPropertyType));
            }
            return collection;
        }

        /// <summary>A host's argument object as its set properties, "{Name: value, …}".</summary>
        public static string Properties(object value)
        {
            return "{" + string.Join(", ", value.GetType().GetProperties().Select(p => (p.Name, Value: p.GetValue(value)))
                .Where(v => v.Value != null).Select(v => v.Name + ": " + Format(v.Value))) + "}";
        }

        /// <summary>A readable form of a value for the output.</summary>
        public static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return "\"" + s + "\"";
                case DateTime d:
                    return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case decimal m:
                    return m.ToString(CultureInfo.InvariantCulture);
                case DynamicObject o:
                    return o.ToString();
                case DataTable t:
                    return "table[" + t.Rows.Count + "]";
                case IDictionary dictionary:
                    return "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(k => Format(k) + ": " + Format(dictionary[k]))) + "}";
                case IEnumerable e when value is not LocaleValue:
                    return "[" + string.Join(", ", e.Cast<object>().Select(Format)) + "]";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
