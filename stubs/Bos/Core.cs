// Stand-in of the host platform: the session context, SQL parameters, transactions and text resources.
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS
{
    /// <summary>The session of the user that runs the operation.</summary>
    public class Context
    {
        public long UserId { get; set; } = 100001;

        public LocaleInfo UserLocale { get; set; } = new LocaleInfo();

        public DatabaseType DatabaseType { get; set; } = DatabaseType.MS_SQL_Server;

        public object DBId { get; set; } = "db";

        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
    }

    public class LocaleInfo
    {
        public int LCID { get; set; } = 2052;
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    public enum KDDbType
    {
        AnsiString,
        DateTime,
        Decimal,
        Int32,
        Int64,
        String,
        udt_inttable
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public SqlParam(string name, DbType type, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>A database transaction of the host; the stand-in records nothing for it.</summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(TransactionScopeOption option)
        {
        }

        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A scheduled job's schedule; the plug-ins don't read it.</summary>
    public class Schedule
    {
    }

    public class PurchaseOrderChangeFlagEnum
    {
        public enum ChangeFlag
        {
            Changed,
            Changing,
            Initialized,
            N,
            NotChange,
            Unknown,
            Y,
            cInChanging
        }

        /// <summary>The change types of an order change row: added and deleted rows.</summary>
        public enum ChangeType
        {
            新增,
            删除
        }
    }

    /// <summary>The arguments before the operation's transaction: the bills selected.</summary>
    public class BeforeExecuteOperationTransaction
    {
        public ExtendedDataEntity[] SelectedRows { get; set; }

        public bool Cancel { get; set; }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        SAL,
        SCM,
        STK
    }

    public static class ResManager
    {
        /// <summary>Returns the text itself; the host would look up its translation.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}
