/*
 * Handles deletion of sales outbound bills at three points of the operation.
 * BeginOperationTransaction records the entry ids that a net-settlement selection imported from
 * these bills. BeforeExecuteOperationTransaction clears the outbound flag on the inspection serial
 * numbers used by the selected bills. EndOperationTransaction passes the recorded ids to
 * WriteBackConsignmentSettleOutStockQty. The lstSettleSelRowFIds field carries state from the
 * first event to the last, so both must run on the same plugin instance in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using Kingdee.K3.SCM.App.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库删除服务端插件
    /// </summary>
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 净结算已选订单拣货引入行的行Id
        /// </summary>
        private List<long> lstSettleSelRowFIds;

        /// <summary>
        /// FSerialId and the link field FEntity_Link_FSId are requested so that serial and
        /// source-link data are present on the entities the later events and the write-back helper
        /// read.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSrcType");
            e.FieldKeys.Add("FStockOrgId");
            e.FieldKeys.Add("FEntity_Link_FSId");
            e.FieldKeys.Add("FBillTypeId");
            e.FieldKeys.Add("FB2COrderDetailId");

            // 出库单序列号
            e.FieldKeys.Add("FSerialId");
            base.OnPreparePropertys(e);
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // When no bills are passed, the id list is never assigned and stays null, and that
            // null is still handed to the write-back in EndOperationTransaction.
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                //获取主单据发货单下推生成出库单并且被净结算已选单据引入的单据体内码
                lstSettleSelRowFIds = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, SonTypeEnum.OutStock);
            }
        }

        /// <summary>
        /// 操作执行前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            if (e.SelectedRows == null)
            {
                return;
            }
            // Holds the header Id of each selected bill; the SQL below matches these values
            // against FID on the outbound entry table.
            List<Int64> outStockSerialList = new List<Int64>();
            foreach (ExtendedDataEntity item in e.SelectedRows)
            {
                outStockSerialList.Add(Convert.ToInt64(item.DataEntity["Id"]));
            }

            // 出库单序列号
            if (outStockSerialList.Count > 0)
            {
                // The ids go in as one table-valued integer parameter that fn_StrSplit unpacks
                // inside the statement, so a single statement covers any number of bills.
                var par = new SqlParam("@FID", KDDbType.udt_inttable, outStockSerialList.ToArray());
                // 清除检验序列号的出库标记
                List<SqlObject> list = new List<SqlObject>();
                string strSql = string.Empty;

                // For each distinct pair of serial id and inspection entry id found on the bills'
                // outbound serial rows, where the serial id is above 0, the matching inspection
                // serial row gets FOUTSTKFLAG set to '0'. Rows with no match are left as they are.
                strSql = @"MERGE INTO T_QM_STKAPPMTRLSERIAL T USING
                       (
                       	SELECT DISTINCT S.FSERIALID,R.FQMENTRYID FROM T_SAL_OUTSTOCKSERIAL S LEFT JOIN T_SAL_OUTSTOCKENTRY_R R ON S.FENTRYID=R.FENTRYID 
                       	where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FID,',',1)) B WHERE B.FID = R.FID) AND ISNULL(S.FSERIALID,0)>0
                        ) UT ON (T.FENTRYID = UT.FQMENTRYID AND T.FSERIALID=UT.FSERIALID)
                       WHEN MATCHED THEN UPDATE SET T.FOUTSTKFLAG = '0'";
                list.Add(new SqlObject(strSql, par));
                strSql = string.Empty;

                if (list.Count > 0)
                {
                    // With Required, the batch joins an ambient transaction if one exists and
                    // otherwise creates its own. The update is committed only once Complete is
                    // reached without an exception.
                    using (var scope = new KDTransactionScope(TransactionScopeOption.Required))
                    {
                        DBUtils.ExecuteBatch(this.Context, list);
                        scope.Complete();
                    };
                }
            }
        }

        /// <summary>
        /// 操作结束后事件
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            //回写净结算已选单据引入的单据体行
            WriteBackCommon.WriteBackConsignmentSettleOutStockQty(this.Context, lstSettleSelRowFIds);
        }
    }
}
