// Stand-in of the host platform: operation options and results, exceptions and small host types that the plug-ins use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>The options of an operation: named variables and the interaction flags the user confirmed.</summary>
    public class OperateOption
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> InteractionFlags { get; } = new HashSet<string>();

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        /// <summary>The variables that the plug-ins set or the runner gave, for the output.</summary>
        public IReadOnlyDictionary<string, object> Variables => this.variables;

        public void SetVariableValue(string name, object value)
        {
            this.variables[name] = value;
        }

        public bool TryGetVariableValue<T>(string name, out T value)
        {
            value = default(T);
            if (!this.variables.TryGetValue(name, out object raw))
            {
                return false;
            }
            value = raw is JsonNode node ? (T)StandIn.Host.ToValue(node, typeof(T)) : (T)raw;
            return true;
        }

        public T GetVariableValue<T>(string name, T defaultValue = default(T))
        {
            return this.TryGetVariableValue(name, out T value) ? value : defaultValue;
        }

        public bool HasInteractionFlag(string flag)
        {
            return this.InteractionFlags.Contains(flag);
        }
    }

    public static class OperateOptionExt
    {
        public static bool HasInteractionFlag(OperateOption option, string flag)
        {
            return option.HasInteractionFlag(flag);
        }
    }

    public interface IOperationResult : Kingdee.BOS.Core.Interaction.IInteractionResult
    {
        bool IsSuccess { get; set; }

        bool IsShowMessage { get; set; }

        OperateResultCollection OperateResult { get; }

        List<ValidationErrorInfo> ValidationErrors { get; }
    }

    /// <summary>The result of an operation or a service's save.</summary>
    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; } = true;

        public bool IsShowMessage { get; set; }

        public OperateResultCollection OperateResult { get; set; } = new OperateResultCollection();

        public List<ValidationErrorInfo> ValidationErrors { get; set; } = new List<ValidationErrorInfo>();

        public Kingdee.BOS.Core.Interaction.InteractionContext InteractionContext { get; set; }

        public object Sponsor { get; set; }

        public override string ToString()
        {
            return "result IsSuccess=" + this.IsSuccess + string.Concat(this.ValidationErrors.Select(e => "; " + e));
        }
    }

    public class OperateResultCollection : List<OperateResult>
    {
    }

    public class OperateResult
    {
        public bool SuccessStatus { get; set; }

        public string Message { get; set; }

        public object MessageType { get; set; }

        public object Name { get; set; }

        public object PKValue { get; set; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
            this.Code = code;
        }

        public string Code { get; }
    }

    /// <summary>A text in several languages, by locale id.</summary>
    public class LocaleValue : Dictionary<int, string>
    {
        public LocaleValue()
        {
        }

        public LocaleValue(string value, int lcid)
        {
            this[lcid] = value;
        }

        public new string this[int lcid]
        {
            get { return this.TryGetValue(lcid, out string value) ? value : this.Values.FirstOrDefault(); }
            set { base[lcid] = value; }
        }

        public override string ToString()
        {
            return this.Values.FirstOrDefault();
        }
    }

    public enum DatabaseType
    {
        MS_SQL_Server,
        Oracle
    }

    public enum OperationStatus
    {
        EDIT
    }

    public static class KDTimeZone
    {
        public static DateTime MinSystemDateTime => new DateTime(1900, 1, 1);
    }

    public enum ConsignmentSettleSourceType
    {
        SalOutStock = 1,
        SalReturnStock = 2
    }

    /// <summary>A filter of the bills that a validator checks.</summary>
    public delegate ExtendedDataEntity[] FiltDataEntities(ExtendedDataEntity[] dataEntities);

    public class AfterExecuteOperationTransaction
    {
        public DynamicObject[] DataEntitys { get; set; }

        public ExtendedDataEntity[] SelectedRows { get; set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            this.Key = key;
        }

        public string Key { get; }

        public override string ToString()
        {
            return this.Key;
        }
    }

    /// <summary>A session of the database; the stand-in records nothing for it.</summary>
    public class SessionScope : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class BatchSqlParam
    {
        public BatchSqlParam(string tableName, DataTable table, string columns = null)
        {
            this.TableName = tableName;
            this.Table = table;
        }

        public string TableName { get; }

        public DataTable Table { get; }

        public string TableAliases { get; set; }

        public List<string> Wheres { get; } = new List<string>();

        public void AddWhereExpression(string column, KDDbType type, string field, string alias = null)
        {
            this.Wheres.Add(column + "=" + field);
        }
    }

    public static class DataEntityExtend
    {
        public static void CopyAllPropertyValues(DynamicObject target, DynamicObject source)
        {
            foreach (string name in source.Names.ToList())
            {
                target[name] = source[name];
            }
        }
    }

    /// <summary>The cache of bill objects; the stand-in records the evictions.</summary>
    public class DataEntityCacheManager
    {
        private readonly DynamicObjectType type;

        public DataEntityCacheManager(Context ctx, DynamicObjectType type)
        {
            this.type = type;
        }

        public void RemoveCacheByPrimaryKey(string key)
        {
            // This only records the eviction, so a cached bill object stays as it was. The host's
            // manager removes the entry for that primary key.
            StandIn.Host.Log.Add("cache remove " + this.type?.Name + " " + key);
        }
    }
}
