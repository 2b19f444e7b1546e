/*
 * Base class for the quotation change bill operation plugins. Its one helper writes a single
 * change flag to a set of quotation entry rows and the same value to the quotation header's change
 * status, in one database batch. The Save and Delete plugins call it once per change bill, passing
 * the quotation id and the entry ids that bill refers to.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System.Collections.Generic;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.QuotationX
{
    public class AbstractQuotationXOprerationServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Both statements store changeFlag.ToString(), so the entry FCHANGEFLAG and the header
        /// FCHANGESTATUS hold the same enum name.
        /// </summary>
        public void ChangeOrderBillChangeFlag(long fid, List<long> lstEntryIds, PurchaseOrderChangeFlagEnum.ChangeFlag changeFlag)
        {
            // An empty or null id list returns before anything is written, so the header status is
            // also left unchanged, even when fid is valid.
            if (lstEntryIds == null || lstEntryIds.Count == 0)
            {
                return;
            }
            List<SqlObject> sqlObjectList = new List<SqlObject>();
            string strUpdateEntrySQL = string.Format(
                @"UPDATE T_SAL_QUOTATIONENTRY 
                                    SET FCHANGEFLAG=@ChangeFlag
                                    WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FEntryID,',',1)) B WHERE B.FID = FEntryID)
					                ", changeFlag.ToString());
            List<SqlParam> updateEnrtySqlParam = new List<SqlParam>();
            updateEnrtySqlParam.Add(new SqlParam("@ChangeFlag", KDDbType.AnsiString, changeFlag.ToString()));
            // The id array is sent as an integer table parameter, and fn_StrSplit turns it into
            // rows. The EXISTS clause then updates only the entries whose FEntryID appears in the
            // list.
            updateEnrtySqlParam.Add(new SqlParam("@FEntryID", KDDbType.udt_inttable, lstEntryIds.ToArray()));
            sqlObjectList.Add(new SqlObject(strUpdateEntrySQL, updateEnrtySqlParam));

            string strUpdateHeadSQL = "UPDATE T_SAL_QUOTATION  SET FCHANGESTATUS = @ChangeStatus WHERE FID = @FID";
            List<SqlParam> updateHeadSqlParam = new List<SqlParam>();
            updateHeadSqlParam.Add(new SqlParam("@ChangeStatus", KDDbType.AnsiString, changeFlag.ToString()));
            updateHeadSqlParam.Add(new SqlParam("@FID", KDDbType.Int64, fid));
            sqlObjectList.Add(new SqlObject(strUpdateHeadSQL, updateHeadSqlParam));
            // The entry update is queued before the header update, and both are sent together with
            // 300 as the time argument.
            DBUtils.ExecuteBatchWithTime(this.Context, sqlObjectList, 300);
        }
    }
}
