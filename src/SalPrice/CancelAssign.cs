/*
 * At the end of the cancel operation's transaction, queues SQL that sets each processed price
 * list's header audit status and all of its entry row audit statuses to 'R', then runs the whole
 * queue in one batch. EndOperationTransaction gathers each bill's entry ids and hands them to
 * ChangeEntryStatus, which adds two statements per bill to listSqlObj. The bill id goes through
 * the field lBillId, so it must be assigned before ChangeEntryStatus runs for that bill. A bill
 * with no entries gets no statement, not even for its header.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System.ComponentModel;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.DataEntity;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
    /// <summary>
    /// 销售价目表撤销操作服务端插件
    /// </summary>
    [Description("销售价目表撤销操作服务端插件")]
    public class CancelAssign : AbstractOperationServicePlugIn
    {
        #region 变量
        /// <summary>
        /// 待批量执行的SQL
        /// </summary>
        List<Kingdee.BOS.App.Data.SqlObject> listSqlObj = new List<Kingdee.BOS.App.Data.SqlObject>();
        /// <summary>
        /// 记录打开的分录主键
        /// </summary>
        string strEntryId = string.Empty;
        /// <summary>
        /// 记录单据主键
        /// </summary>
        long lBillId;
        #endregion
        /// <summary>
        /// 添加需要加载的字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Adds the row audit status field to the loaded fields so that the entry collection is
            // loaded with it.
            e.FieldKeys.Add("FRowAuditStatus");
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            #region 如果是撤销操作
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                StringBuilder sbEntryId = new StringBuilder();
                for (int i = 0; i < e.DataEntitys.Count(); i++)
                {
                    DynamicObject dynamicObject = e.DataEntitys[i];
                    // ChangeEntryStatus reads this field, not a parameter, so it must hold the
                    // current bill's id before that call.
                    lBillId = Convert.ToInt64(dynamicObject["Id"]);
                    // 价目表分录
                    DynamicObjectCollection docEntry = dynamicObject["SAL_PRICELISTENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject doc in docEntry)
                    {
                        // Each id is followed by a comma, so entries 101 and 102 give "101,102,".
                        sbEntryId.AppendFormat("{0},", Convert.ToInt64(doc["Id"]));
                    }
                    #region 如果取消维护，把当前单据的行审核状态修改为重新审核
                    if (sbEntryId.Length > 0)
                    {
                        // Drops the trailing comma, so "101,102," becomes "101,102". Clearing the
                        // builder keeps one bill's ids out of the next bill's IN list.
                        strEntryId = sbEntryId.ToString().Substring(0, sbEntryId.Length - 1);//去掉最后的逗号
                        sbEntryId.Clear();
                        ChangeEntryStatus(strEntryId);
                    }
                    #endregion
                }
            }
            #endregion
            // Runs even when no entities came in; the queue is then empty.
            Kingdee.BOS.App.Data.DBUtils.ExecuteBatch(this.Context, this.listSqlObj);
            // Emptying the queue keeps a later call on the same instance from running these
            // statements again.
            listSqlObj.Clear();
        }

        #region 把当前单据对应的行审核状态改为 重新审核
        /// <summary>
        /// 把当前单据对应的行审核状态改为 重新审核
        /// </summary>
        private void ChangeEntryStatus(string strEntryId)
        {

            // An empty id list would produce "IN ()", so nothing is queued for it.
            if (strEntryId.Length <= 0)
            {
                return;
            }
            // The header update uses the bill id that the caller stored in lBillId.
            string sql = string.Format(
                    @"UPDATE T_SAL_PRICELIST SET FAUDITSTATUS = 'R' WHERE FID = {0}"
                , lBillId);
            listSqlObj.Add(new Kingdee.BOS.App.Data.SqlObject(sql, new List<SqlParam>()));

            // The ids are joined straight into the IN list, for example "WHERE FENTRYID IN
            // (101,102)".
            sql = string.Format(
                       @"UPDATE T_SAL_PRICELISTENTRY SET FROWAUDITSTATUS = 'R' WHERE FENTRYID IN ({0})"
                   , strEntryId);
            listSqlObj.Add(new Kingdee.BOS.App.Data.SqlObject(sql, new List<SqlParam>()));
        }
        #endregion
    }
}
