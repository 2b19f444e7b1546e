// Stand-in of the host platform: utility classes (strings, objects, options, caches, JSON and cloning).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(object a, object b)
        {
            return string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string ReplaceFirst(string text, string oldValue, string newValue)
        {
            int index = text.IndexOf(oldValue, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty<T>(IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        public static object CreateCopy(DynamicObject obj)
        {
            return Kingdee.BOS.Orm.OrmUtils.Clone(obj, false, false);
        }
    }

    public static class OperateOptionUtils
    {
        public static bool GetIsFromImport(OperateOption option)
        {
            return option.GetVariableValue<bool>("IsFromImport");
        }

        public static void SetIgnoreWarning(OperateOption option, bool ignore)
        {
            option.SetVariableValue("IgnoreWarning", ignore);
        }
    }

    /// <summary>The host's caches; the stand-in records what is cleared.</summary>
    public static class CacheUtil
    {
        public static void ClearCache(string key, string region)
        {
            // This only records the call and clears nothing. In the host, this call drops the
            // cached entries of that key and region.
            StandIn.Host.Log.Add("cache clear " + key + " " + region);
        }
    }

    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataReader reader, string name)
        {
            object value = reader[name];
            return value == DBNull.Value ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    public static class OrmUtils
    {
        /// <summary>A copy of a bill object and its entry rows; references are shared.</summary>
        public static object Clone(DynamicObject obj, bool onlyDbProperty, bool clearPrimaryKeyValue)
        {
            DynamicObject copy = new DynamicObject(obj.DynamicObjectType);
            foreach (string name in obj.Names.ToList())
            {
                if (obj[name] is DynamicObjectCollection rows)
                {
                    DynamicObjectCollection copyRows = new DynamicObjectCollection(rows.DynamicCollectionItemPropertyType, copy);
                    foreach (DynamicObject row in rows)
                    {
                        copyRows.Add((DynamicObject)Clone(row, onlyDbProperty, clearPrimaryKeyValue));
                    }
                    copy[name] = copyRows;
                }
                else
                {
                    copy[name] = obj[name];
                }
            }
            if (clearPrimaryKeyValue && copy["Id"] != null)
            {
                copy["Id"] = 0L;
            }
            return copy;
        }
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { return this.TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }
}

namespace Kingdee.BOS.Util
{
    /// <summary>Marks a plug-in that the host may reload while running.</summary>
    public class HotUpdateAttribute : Attribute
    {
    }
}
