/*
 * Handles the split operation for sales outbound bills. It asks for the bill number and split flag
 * fields and registers DisassemblyValidator on the bill header. Inside the transaction, entity 0
 * is the new bill and entity 1 is the bill it was split from. The new bill gets a suffixed bill
 * number and the split flag, and its rows have their downstream link quantities reset. Other bills
 * get their not-yet-linked receivable quantity recalculated. When any row was processed, the
 * business flow tracker is saved and then audited for every entity in the operation.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    [Description("销售出库单拆单服务端插件")]
    public class Disassembly : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 要操作的数据库字段初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // BillNo and DisassemblyFlag are written in BeginOperationTransaction, so their field
            // keys must be loaded here.
            base.OnPreparePropertys(e);
            e.FieldKeys.Add("FBillNo");
            e.FieldKeys.Add("FDisassemblyFlag");
        }
        /// <summary>
        /// 增加了校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // AlwaysValidate makes the validator run on every execution of the operation, and
            // EntityKey binds it to the bill header.
            DisassemblyValidator validator = new DisassemblyValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // A split needs both bills, so fewer than two entities leaves everything unchanged.
            if (e.DataEntitys == null || e.DataEntitys.Count() <= 1)
                return;
            // The new number is built from the old bill's Id and number by GetNewBillNo. The new
            // bill also gets the split flag.
            e.DataEntitys[0]["BillNo"] = this.GetNewBillNo(Convert.ToInt64(e.DataEntitys[1]["Id"]), Convert.ToString(e.DataEntitys[1]["BillNo"]), base.Context);
            e.DataEntitys[0]["DisassemblyFlag"] = true;

            DynamicObjectCollection billDetails = null;
            decimal dNewARJoinQty = 0;
            decimal dBasePriceQtyNew = 0;
            decimal dBasePriceQty = 0;
            decimal dARJoinQty = 0;
            // This becomes true as soon as any bill has at least one detail row, so the tracker is
            // saved only when rows were touched.
            bool bSaveBillFlow = false;

            string sBillTypeID = "";

            // This counts bills, not rows, so only the rows of the first entity (the new bill)
            // take the reset branch.
            int index = 0;

            foreach (var dyNewBill in e.DataEntitys)
            {
                // 单据下所有物料行信息
                billDetails = dyNewBill["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;

                sBillTypeID = Convert.ToString(dyNewBill["BillTypeID_Id"]);

                foreach (var dyNewBillDetail in billDetails)
                {
                    // Rows of the new bill start with no returns, receivables, invoices or inbound
                    // links, so each linked quantity and amount is zeroed.
                    if (index == 0)
                    {
                        //退货通知量
                        dyNewBillDetail["SECRETURNQTY"] = 0m;
                        dyNewBillDetail["ReturnQty"] = 0m;
                        dyNewBillDetail["BaseReturnQty"] = 0m;
                        //关联应收数量
                        dyNewBillDetail["ARJoinQty"] = 0m;
                        dyNewBillDetail["FBaseARJoinQty"] = 0m;
                        //已关联应收金额
                        dyNewBillDetail["ARJOINAMOUNT"] = 0m;
                        //已开票数量
                        dyNewBillDetail["BaseInvoicedQty"] = 0m;
                        //关联入库数量
                        dyNewBillDetail["JoinInStockQty"] = 0m;
                        dyNewBillDetail["BaseJoinInStockQty"] = 0m;
                        dyNewBillDetail["SECJOININSTOCKQTY"] = 0m;
                        //退货数量
                        dyNewBillDetail["StockBaseReturnQty"] = 0m;
                        //已关联应收数量
                        dyNewBillDetail["StockBaseARJoinQty"] = 0m;
                        dyNewBillDetail["SalBaseARJoinQty"] = 0m;
                        //退货入库数量
                        dyNewBillDetail["PURBASEJOININSTOCKQTY"] = 0m;
                        //应收单数量(计价) 差异数量
                        if (StringUtils.EqualsIgnoreCase(sBillTypeID, "ea4889bc7c004230babdbe8f6ef889b7"))//标准销售出库
                        {
                            dyNewBillDetail["ARNOTJOINQTY"] = 0m;
                        }
                        else
                        {
                            // For non-standard bill types, the whole pricing quantity counts as
                            // not yet linked to receivables.
                            dyNewBillDetail["ARNOTJOINQTY"] = dyNewBillDetail["PriceUnitQty"];
                        }

                        dyNewBillDetail["BeforeDisPriceQty"] = 0m;
                        //出库关联的退货通知单的退货通知量
                        dyNewBillDetail["SumRetNoticeQty"] = 0m;
                        //出库关联的退货通知单的退货数量
                        dyNewBillDetail["BaseSumRetNoticeQty"] = 0m;
                        //出库关联的退货单的退货数量
                        dyNewBillDetail["SumRetStockQty"] = 0m;
                        //出库关联的退货单的退货数量
                        dyNewBillDetail["BaseSumRetstockQty"] = 0m;
                        //出库关联的发票的关联数量
                        dyNewBillDetail["SumInvoicedQty"] = 0m;
                        //出库关联的发票的开票数量
                        dyNewBillDetail["BASEARQTY"] = 0m;
                        //出库关联的发票的明细的出库关联应收金额
                        dyNewBillDetail["ARAMOUNT"] = 0m;
                        //出库关联的发票的关联应收金额
                        dyNewBillDetail["SumInvoicedAMT"] = 0m;
                        //出库关联的发票的实收金额
                        dyNewBillDetail["SumReceivedAMT"] = 0m;
                        //出库关联的发票的开票数量
                        dyNewBillDetail["InvoicedQty"] = 0m;
                        //出库关联的发票的已开票数量
                        dyNewBillDetail["BaseSumInvoicedQty"] = 0m;
                        //出库关联的退货单的退货数量
                        dyNewBillDetail["StockBaseSumRetStockQty"] = 0m;
                    }
                    else
                    {
                        //应收单数量(计价) 差异数量
                        if (!StringUtils.EqualsIgnoreCase(sBillTypeID, "ea4889bc7c004230babdbe8f6ef889b7"))//标准销售出库
                        {
                            // The base-unit receivable link quantity is scaled into pricing units.
                            // For example, PriceUnitQty 10, PriceBaseQty 20 and FBaseARJoinQty 8
                            // give 8*10/20 = 4, so ARNOTJOINQTY becomes 6.
                            dBasePriceQtyNew = Convert.ToDecimal(dyNewBillDetail["PriceUnitQty"]);
                            dBasePriceQty = Convert.ToDecimal(dyNewBillDetail["PriceBaseQty"]);
                            dARJoinQty = Convert.ToDecimal(dyNewBillDetail["FBaseARJoinQty"]);
                            if (dBasePriceQty > 0)
                            {
                                dNewARJoinQty = dARJoinQty * dBasePriceQtyNew / dBasePriceQty;
                            }
                            else
                            {
                                // When PriceBaseQty is zero or negative, the linked quantity is
                                // subtracted without scaling, which also avoids dividing by zero.
                                dNewARJoinQty = dARJoinQty;
                            }
                            dyNewBillDetail["ARNOTJOINQTY"] = dBasePriceQtyNew - dNewARJoinQty;
                        }
                    }
                    bSaveBillFlow = true;
                }
                index++;
            }

            if (bSaveBillFlow)
            {
                // 更新保存跟踪表
                IBusinessFlowTrackerService businessFlowTrackerService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowTrackerService>();
                // The tracker receives all entities, new and old together, and is saved before it
                // is audited.
                businessFlowTrackerService.Save(base.Context, e.DataEntitys, base.BusinessInfo, base.Option);
                businessFlowTrackerService.Audit(base.Context, e.DataEntitys, base.BusinessInfo, base.Option);
            }
        }
        /// <summary>
        /// Finds the highest existing bill number among outbound bills that have a row whose
        /// FSRCENTRYID starts with the old Id followed by a literal underscore (the ESCAPE '/'
        /// keeps the underscore from acting as a wildcard). It then appends the next three-digit
        /// counter. An empty old number yields an empty string.
        /// </summary>
        private string GetNewBillNo(long lOldFid, string sOldBillNo, Context ctx)
        {
            string s = "";
            long iCount = 0;
            if (sOldBillNo.Length > 0)
            {
                //拼接SQL查询表已有相同ID的单据数量
                string sSQL = string.Format(@"select Max(h.FBillNo) from T_SAL_OUTSTOCKENTRY e
                                inner join T_SAL_OUTSTOCK h on e.FID=h.FID  where e.FSRCENTRYID LIKE '{0}/_%' ESCAPE '/' ", lOldFid);
                //查询结果
                string sCount = DBUtils.ExecuteScalar<string>(ctx, sSQL, "0");

                // The value "0" is the default passed to ExecuteScalar and means no earlier split
                // was found, so the counter stays 0.
                if (!sCount.Equals("0"))
                {
                    // The last three characters of the highest number are read as the counter. For
                    // example, "...001_002" gives 2.
                    iCount = Convert.ToInt64(sCount.Substring(sCount.Length - 3, 3));
                }
                // The counter is incremented and padded to three digits. For example, old "A1"
                // with a previous "A1_002" becomes "A1_003", and with no earlier split it becomes
                // "A1_001".
                s = sOldBillNo + '_' + Convert.ToString(iCount + 1).PadLeft(3, '0');
            }
            return s;
        }
    }
}
