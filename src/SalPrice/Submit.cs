/*
 * Writes the audit status of sales price lists and their entries straight to the database when the
 * submit transaction ends, and exposes the same routine for other operations.
 * UpdatePriceListStatus gathers the entry ids of every passed bill, then sends two UPDATE
 * statements in one batch: one on T_SAL_PRICELIST for each header that owns one of those entries,
 * and one on T_SAL_PRICELISTENTRY for the entries themselves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
	/// <summary>
	/// 销售价目表提交服务插件
	/// </summary>
    public class Submit : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Loads the header and row status fields and the creating organization into the
            // entities of this operation.
            e.FieldKeys.Add("FRowAuditStatus");
            e.FieldKeys.Add("FAuditStatus");
            e.FieldKeys.Add("FCreateOrgId");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 重写EndOperationTransaction
        /// </summary>
        /// <param name="e">事务参数</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // The status is written by SQL, so the FAuditStatus values held in e.DataEntitys are
            // not changed here.
            UpdatePriceListStatus(this.Context, e.DataEntitys, "I");
        }

        /// <summary>
        /// 更新价目表及明细的审核状态
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="entitys">传入的实体数据包</param>
        /// <param name="destState">目标状态</param>
        public static void UpdatePriceListStatus(Context ctx, DynamicObject[] entitys, string destState)
        {
            List<DynamicObject> entity = new List<DynamicObject>();
            List<Int64> priceListEntryIds = new List<Int64>();
            if (!ObjectUtils.IsNullOrEmpty(entitys))
            {
                foreach (DynamicObject item in entitys)
                {
                    entity = (item["SAL_PRICELISTENTRY"] as DynamicObjectCollection).Select(p => p).ToList();
                    if (!ObjectUtils.IsNullOrEmpty(entity) && entity.Count > 0)
                    {
                        foreach (var row in entity)
                        {
                            priceListEntryIds.Add(Convert.ToInt64(row["Id"]));
                        }
                    }
                }
                // Returns without touching the database when the passed bills hold no entry rows
                // at all.
                if (priceListEntryIds.Count <= 0)
                {
                    return;
                }
            }

            List<SqlObject> listSqlExt = new List<SqlObject>();
            // The header is matched through its entries, so any price list that owns a listed
            // entry gets the new state in FAUDITSTATUS.
            string StrSqlExt = @"UPDATE T_SAL_PRICELIST AS  A SET FAUDITSTATUS= @State  WHERE  
EXISTS ( SELECT 1 FROM T_SAL_PRICELISTENTRY AS B WHERE A.FID=B.FID AND EXISTS 
    (SELECT 1 FROM TABLE(fn_StrSplit(@FID, ',',1)) C WHERE B.FENTRYID  = C.FID)) ";
            List<SqlParam> lstParam = new List<SqlParam>();
            lstParam.Add(new SqlParam("@State", DbType.AnsiString, destState));
            // The ids are de-duplicated and joined with commas, e.g. 101, 102, 101 become
            // "101,102", which fn_StrSplit expands into rows matched against FENTRYID.
            lstParam.Add(new SqlParam("@FID", DbType.String, string.Join(",", priceListEntryIds.Distinct())));
            listSqlExt.Add(new SqlObject(StrSqlExt, lstParam));

            StrSqlExt = @" UPDATE T_SAL_PRICELISTENTRY SET FROWAUDITSTATUS= @State WHERE 
EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FID, ',',1)) C WHERE T_SAL_PRICELISTENTRY.FENTRYID  = C.FID) ";
            // A fresh parameter list is built because the second SqlObject needs its own set of
            // the same two values.
            lstParam = new List<SqlParam>();
            lstParam.Add(new SqlParam("@State", DbType.AnsiString, destState));
            lstParam.Add(new SqlParam("@FID", DbType.String, string.Join(",", priceListEntryIds.Distinct())));
            listSqlExt.Add(new SqlObject(StrSqlExt, lstParam));
            // Both queued statements are sent together in one batch.
            DBUtils.ExecuteBatch(ctx,listSqlExt);
        }
    }
}
