/*
 * Provides a shared helper for sales order operation plug-ins that writes one change flag onto a
 * set of sales order entries in a single update.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using System.Collections.Generic;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderX
{
    public class AbstractSaleOrderXOprerationServicePlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public void ChangeOrderBillChangeFlag(List<long> lstEntryIds, PurchaseOrderChangeFlagEnum.ChangeFlag changeFlag)
        {
            if (lstEntryIds == null || lstEntryIds.Count == 0)
            {
                return;
            }
            //变更状态 合同转订单 时候更新状态
            string sSql = $@"UPDATE T_SAL_ORDERENTRY 
                           SET FCHANGEFLAG=@ChangeFlag
                           WHERE FEntryID IN (SELECT FID FROM TABLE(fn_StrSplit(@FEntryID,',',1)))";
            // The flag is stored as the enum member name given by ToString, and the entry ids are
            // passed as one udt_inttable parameter matched against the FID rows of fn_StrSplit; a
            // null or empty list returns before any database call.
            var listParam = new List<SqlParam>();
            listParam.Add(new SqlParam("@ChangeFlag", KDDbType.AnsiString, changeFlag.ToString()));
            listParam.Add(new SqlParam("@FEntryID", KDDbType.udt_inttable, lstEntryIds.ToArray()));
            DBUtils.Execute(this.Context, sSql, listParam);
        }
    }
}
