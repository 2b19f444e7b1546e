/*
 * Runs after change bills are deleted. For each bill, it resets the change flag on the quotation
 * entries the bill refers to, and on the quotation header. The flag becomes Changed when the
 * bill's version is above 1 and Initialized otherwise. It then batch-deletes the stored change
 * version records keyed by quotation id and version. Deleting version "001" also removes the "000"
 * record of the same quotation.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.QuotationX
{
    [Description("销售报价变更单服务端插件---删除操作")]
    public class Delete : AbstractQuotationXOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FPKIdX");
            e.FieldKeys.Add("FPKIdX_H");
            e.FieldKeys.Add("FVersionNo");
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            List<long> lstEntryIds = new List<long>();
            long lEntryId = 0;
            string strVersionNo = "";
            long lPKIDX = 0;
            // Pairs of (quotation id, version number) collected across all deleted bills for the
            // single batch delete at the end.
            List<KeyValuePair<long, string>> fidVersionNO = new List<KeyValuePair<long, string>>();
            foreach (DynamicObject soObj in e.DataEntitys)
            {
                strVersionNo = Convert.ToString(soObj["VersionNo"]);
                lPKIDX = Convert.ToInt64(soObj["PKIDX"]);
                fidVersionNO.Add(new KeyValuePair<long, string>(lPKIDX, strVersionNo));

                // "001" is compared ignoring case, and only then is the extra (id, "000") pair
                // queued.
                if (strVersionNo.EqualsIgnoreCase("001"))
                {
                    fidVersionNO.Add(new KeyValuePair<long, string>(lPKIDX, "000"));
                }

                DynamicObjectCollection doryEntry = soObj["SAL_QUOTATIONENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject entryObj in doryEntry)
                {
                    lEntryId = Convert.ToInt64(entryObj["PKIdX"]);
                    if (lEntryId > 0 && !lstEntryIds.Contains(lEntryId))
                    {
                        lstEntryIds.Add(lEntryId);
                    }
                }
                //订单删除时解锁被本单行自身锁掉的相关单据
                ChangeOrderBillChangeFlag(lPKIDX, lstEntryIds,
                    Convert.ToInt32(strVersionNo) > 1 ? PurchaseOrderChangeFlagEnum.ChangeFlag.Changed : PurchaseOrderChangeFlagEnum.ChangeFlag.Initialized);
                // Cleared after each bill so the next bill's flag update covers only its own
                // entries.
                lstEntryIds.Clear();
            }

            ClearSOChangeVersionData(this.Context, fidVersionNO);
        }
        /// <summary>
        /// Loads the pairs into a two-column DataTable, one row per pair. A single batch delete
        /// then removes rows of T_SCM_BILLCHANGEVERSIONS whose FOldFId matches f1 and FVersion
        /// matches f2. A null or empty list deletes nothing.
        /// </summary>
        public void ClearSOChangeVersionData(Context ctx, List<KeyValuePair<long, string>> lstFidVersion)
        {
            if (lstFidVersion == null || lstFidVersion.Count == 0)
                return;

            //批量删除
            DataTable dt = new DataTable();
            dt.Columns.Add("f1");
            dt.Columns.Add("f2");
            DataRow dr;
            foreach (var item in lstFidVersion)
            {
                dr = dt.NewRow();
                dr["f1"] = item.Key;
                dr["f2"] = item.Value;
                dt.Rows.Add(dr);
            }
            BatchSqlParam sqlparam = new BatchSqlParam("T_SCM_BILLCHANGEVERSIONS", dt);
            sqlparam.TableAliases = "t1";
            sqlparam.AddWhereExpression("f1", KDDbType.Int64, "FOldFId", "t1");
            sqlparam.AddWhereExpression("f2", KDDbType.String, "FVersion", "t1");
            DBUtils.BatchDelete(ctx, sqlparam);
        }
    }
}
