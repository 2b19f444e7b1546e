/*
 * Handles deletion of return bills. At the start of the transaction it collects the consignment
 * settlement entries tied to the bills. At the end it writes their return quantities back and
 * removes the deleted bills' rows from T_SAL_SALOUTRETURNTABLE. lstSettleSelRowFIds carries the
 * entries from the first event to the second, so the two must run in that order.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Set only when BeginOperationTransaction sees bills; EndOperationTransaction passes it to
        /// the write-back as it is.
        /// </summary>
        private List<long> lstSettleSelRowFIds;

        /// <summary>
        /// Adds these fields so they are loaded onto the data entities handed to the transaction
        /// events.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSrcType");
            e.FieldKeys.Add("FStockOrgId");
            e.FieldKeys.Add("FEntity_Link_FSId");
            e.FieldKeys.Add("FBillTypeId");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 事务开始前
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {

            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                //记录被操作的销售结算分录
                lstSettleSelRowFIds = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, 1);
            }
        }

        /// <summary>
        /// 事务提交后
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Runs before the FID check and uses whatever entries were captured at the start.
            WriteBackCommon.WriteBackConsignmentSettleReturnQty(this.Context, lstSettleSelRowFIds);
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                List<long> listFID = new List<long>();
                // Duplicate bill ids are dropped before the parameter is built.
                foreach (var row in e.DataEntitys)
                {
                    var fId = Convert.ToInt64(row["Id"]);
                    if (!listFID.Contains(fId))
                    {
                        listFID.Add(fId);
                    }
                }
                if (listFID.Count > 0)
                {
                    // All ids go in one table-valued parameter, so the statement text is the same
                    // for any number of bills.
                    var sql = "DELETE FROM T_SAL_SALOUTRETURNTABLE WHERE FID IN (SELECT FID FROM TABLE(fn_StrSplit(@FID, ',', 1))) ";
                    var ps = new SqlParam("@FID", Kingdee.BOS.KDDbType.udt_inttable, listFID.ToArray());

                    DBUtils.Execute(this.Context, sql, ps);
                    }
            }
        }
    }
}
