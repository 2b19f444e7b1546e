// Stand-in of the host platform: the database. Every statement is recorded with its parameters; a query is
// answered from the rows that the input gives for a text the statement contains, else with nothing.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace Kingdee.BOS.App.Data
{
    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            this.Sql = sql;
            this.Param = param ?? new List<SqlParam>();
        }

        public SqlObject(string sql, SqlParam param) : this(sql, new List<SqlParam> { param })
        {
        }

        public string Sql { get; }

        public List<SqlParam> Param { get; }
    }

    public static class DBUtils
    {
        /// <summary>
        /// In this stub, the count is the number of rows that the input answers for the statement.
        /// Nothing is written, whereas the platform runs the statement against the database.
        /// </summary>
        public static int Execute(Context ctx, string sql, params SqlParam[] paras)
        {
            return Host.Query(sql, paras).Rows.Count;
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paras)
        {
            return Execute(ctx, sql, paras.ToArray());
        }

        public static void ExecuteBatch(Context ctx, List<SqlObject> sqls)
        {
            sqls.ForEach(s => Host.Query(s.Sql, s.Param));
        }

        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize = 0)
        {
            sqls.ForEach(s => Host.Query(s));
        }

        public static void ExecuteBatchWithTime(Context ctx, List<string> sqls, int batchSize, int timeout)
        {
            ExecuteBatch(ctx, sqls);
        }

        public static void ExecuteBatchWithTime(Context ctx, List<SqlObject> sqls, int timeout)
        {
            ExecuteBatch(ctx, sqls);
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paras)
        {
            DataTable table = Host.Query(sql, paras);
            if (table.Rows.Count == 0 || table.Columns.Count == 0 || table.Rows[0][0] == DBNull.Value)
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(table.Rows[0][0], typeof(T), CultureInfo.InvariantCulture);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paras)
        {
            return Host.Query(sql, paras).CreateDataReader();
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paras)
        {
            return ExecuteReader(ctx, sql, paras.ToArray());
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> paras)
        {
            DataSet set = new DataSet();
            set.Tables.Add(Host.Query(sql, paras));
            return set;
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type = null,
            IDictionary<string, Type> columns = null, CommandType commandType = CommandType.Text, params SqlParam[] paras)
        {
            DataTable table = Host.Query(sql, paras);
            DynamicObjectType rowType = new DynamicObjectType("Row");
            DynamicObjectCollection rows = new DynamicObjectCollection(rowType);
            foreach (DataRow row in table.Rows)
            {
                DynamicObject obj = new DynamicObject(rowType);
                foreach (DataColumn column in table.Columns)
                {
                    obj[column.ColumnName] = row[column] == DBNull.Value ? null : row[column];
                }
                rows.Add(obj);
            }
            return rows;
        }

        public static void BulkInserts(Context ctx, DataTable table)
        {
            BulkInserts(ctx, table.TableName, "", table);
        }

        /// <summary>
        /// This stub only logs the table's rows, and it ignores the columns argument. The
        /// platform's bulk insert would write the rows into the named table.
        /// </summary>
        public static void BulkInserts(Context ctx, string tableName, string columns, DataTable table)
        {
            Host.Log.Add("bulk insert " + tableName + " " + Host.Format(table.Rows.Cast<DataRow>().Select(r =>
                table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] == DBNull.Value ? null : r[c]))));
        }

        /// <summary>
        /// The delete is logged together with the parameter table's rows, but nothing is removed.
        /// The platform's batch delete would remove the matching rows from the table.
        /// </summary>
        public static void BatchDelete(Context ctx, BatchSqlParam param, string columns = null)
        {
            Host.Log.Add("batch delete " + param.TableName + " where " + string.Join(" and ", param.Wheres) + " " + Host.Format(
                param.Table.Rows.Cast<DataRow>().Select(r => r.ItemArray)));
        }

        /// <summary>
        /// No table is created here: the call is only logged, and the name is returned exactly as
        /// given.
        /// </summary>
        public static string CreateSessionTemplateTable(Context ctx, string name, string schema)
        {
            Host.Log.Add("create session table " + name + " " + schema);
            return name;
        }

        public static void DropSessionTemplateTable(Context ctx, string name)
        {
            Host.Log.Add("drop session table " + name);
        }
    }
}
