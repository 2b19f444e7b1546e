/*
 * After change documents are deleted, resets the change flag on their sales order entry rows and
 * removes their stored version records. Each deleted document contributes a pair of its PKIDX and
 * version number, plus an extra "000" pair when the version is "001". Its entry rows' distinct
 * positive PKIdX values are passed to ChangeOrderBillChangeFlag, which sets cInChanging when the
 * version number is above 1 and Unknown otherwise. All collected pairs are deleted from
 * T_SCM_BILLCHANGEVERSIONS in one batch at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System.Data;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.K3.SCM.Common.BusinessEntity.Common;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderX
{
    /// <summary>
    /// 销售订单变更X服务端插件---删除操作
    /// </summary>
    [Description("销售订单变更X服务端插件---保存操作")]
    public class Delete : AbstractSaleOrderXOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // 无论生效时间是否在当前，都需要获取该单据信息
            e.FieldKeys.Add("FPKIdX");
            // SqlBuilder不能识别主键，必须要显示的指明具体字段
            e.FieldKeys.Add("FPKIdX_H");
            // VersionNo is read in EndOperationTransaction to choose the flag and the version rows
            // to clear.
            e.FieldKeys.Add("FVersionNo");

        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            List<Int64> ids = new List<Int64>();
            Int64 _pkid = 0;
            string strBillTypeCode = "";
            //销售订单单据内码，允许删除上一行达到删除多张单据的目的
            Int64 _salOrderPkid = 0;
            List<KeyValuePair<Int64, string>> lstFidVersion = new List<KeyValuePair<long, string>>();

            foreach (var item in e.DataEntitys)
            {
                strBillTypeCode = Convert.ToString(item["VersionNo"]);
                _salOrderPkid = Convert.ToInt64(item["PKIDX"]);
                lstFidVersion.Add(new KeyValuePair<long, string>(_salOrderPkid, strBillTypeCode));
                // Deleting version "001" also clears the "000" record stored under the same order
                // id.
                if (StringUtils.EqualsIgnoreCase(strBillTypeCode, "001"))
                {
                    lstFidVersion.Add(new KeyValuePair<long, string>(_salOrderPkid, "000"));
                }

                DynamicObjectCollection _entryRows = item["SaleOrderEntry"] as DynamicObjectCollection;
                //将列表数据转成集合 
                foreach (var items in _entryRows)
                {
                    _pkid = Convert.ToInt64(items["PKIdX"]);
                    // Zero ids and repeats are skipped, so each entry row is flagged once.
                    if (_pkid > 0 && !ids.Contains(_pkid))
                    {
                        ids.Add(_pkid);
                    }
                }
                // The version string is parsed as an integer: "002" gives 2 and sets cInChanging,
                // while "001" gives 1 and sets Unknown; a non-numeric version makes
                // Convert.ToInt32 throw.
                ChangeOrderBillChangeFlag(ids, Convert.ToInt32(strBillTypeCode) > 1 ? PurchaseOrderChangeFlagEnum.ChangeFlag.cInChanging : PurchaseOrderChangeFlagEnum.ChangeFlag.Unknown);
                // Cleared so the next document's rows are flagged with that document's own
                // version.
                ids.Clear();
            }

            ClearSOChangeVersionData(this.Context, lstFidVersion);
        }

        /// <summary>
        /// 清除变更的版本数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstFidVersion"></param>
        public void ClearSOChangeVersionData(Context ctx, List<KeyValuePair<Int64, string>> lstFidVersion)
        {
            // A null or empty list returns without touching the database.
            if (lstFidVersion == null || lstFidVersion.Count == 0)
            {
                return;
            }
            DataTable cenNoneBizPara = new DataTable();
            cenNoneBizPara.Columns.Add("f1");
            cenNoneBizPara.Columns.Add("f2");

            foreach (var item in lstFidVersion)
            {
                DataRow row = cenNoneBizPara.NewRow();
                row["f1"] = item.Key;
                row["f2"] = item.Value;
                cenNoneBizPara.Rows.Add(row);
            }
            // Each table row is one delete condition: f1 matches FOldFId as Int64 and f2 matches
            // FVersion as a string, so every (order id, version) pair is removed in a single batch
            // call.
            BatchSqlParam bsp = new BatchSqlParam("T_SCM_BILLCHANGEVERSIONS", cenNoneBizPara, "");
            bsp.TableAliases = "t1";
            bsp.AddWhereExpression("f1", KDDbType.Int64, "FOldFId", "t1");
            bsp.AddWhereExpression("f2", KDDbType.String, "FVersion", "t1");

            DBUtils.BatchDelete(ctx, bsp, "");
        }
    }
}
