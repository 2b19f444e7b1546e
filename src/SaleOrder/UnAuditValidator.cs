/*
 * Blocks un-auditing of sales orders that are mid-change, have downstream change bills, or are
 * linked to receipt bills, and registers these checks with the un-audit operation.
 * UnAuditValidator walks each order's entry rows for change flags, queries T_SAL_XORDER for orders
 * with changed rows, and then runs one query against receipt bill entries for every collected
 * order id. Each error is tied back to the order's data-entity index through a map filled during
 * the first pass, so that pass must finish before the receipt query. UnAudit loads the change and
 * lock fields, then adds the lock, optional reserve, and this validator.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 反审核校验器
    /// </summary>
    public class UnAuditValidator : AbstractValidator
    {
        /// <summary>
        /// Errors are reported per order; no entity is removed here, and later checks still run for
        /// an order that already has an error.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty array returns before any database query is built.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            List<long> saleOrderIds = new List<long>();
            // Maps each order id to the index of its first entity in the batch; a repeated id
            // keeps that first index, and all errors for that id use it.
            Dictionary<long, int> saleOrderIndex = new Dictionary<long, int>();
            DynamicObjectCollection entryColl = null;
            bool isExist = false;
            string sql = "";
            StringBuilder sbErrorBillNos = new StringBuilder();

            foreach (var billEntry in dataEntities)
            {
                // The buffer is reused across orders, so it is emptied here to keep one order's
                // change bill numbers out of the next order's message.
                sbErrorBillNos.Clear();
                isExist = false;

                long orderId = Convert.ToInt64(billEntry["Id"]);
                string orderBillNo = Convert.ToString(billEntry["BillNo"]);
                // Every order id, including ones that fail the change checks below, is collected
                // here and later used in the receipt bill query.
                if (!saleOrderIds.Contains(orderId))
                {
                    saleOrderIds.Add(orderId);
                    saleOrderIndex.Add(orderId, billEntry.DataEntityIndex);
                }

                entryColl = billEntry["SaleOrderEntry"] as DynamicObjectCollection;

                // 是否存在变更新增的行
                foreach (DynamicObject entry in entryColl)
                {
                    // A row flagged "I" (compared case-insensitively) means the order has rows
                    // added by a change that is still open.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(entry["ChangeFlag"]), "I"))
                    {
                        isExist = true;
                        break;
                    }
                }

                if (isExist)
                {
                    // 存在新增的行，可能是取消变更的单据，反审核时取消变更
                    // 增加校验，不允许变更中反审核
                    validateContext.AddError(null, new ValidationErrorInfo(
                        "",
                        Convert.ToString(orderId),
                        saleOrderIndex[orderId],
                        0,
                        "SaleOrderChangingUnAudit",
                        string.Format(ResManager.LoadKDString("销售订单【{0}】正在变更中，不允许反审核", "005129030006176", SubSystemType.SCM), orderBillNo),
                        "",
                        ErrorLevel.Error));
                    // Skipping here means an order with "I" rows is not queried for change bills,
                    // but it is still included in the receipt bill check after the loop.
                    continue; // 直接跳出，无需再取下游
                }

                // 取下游变更单
                isExist = false;
                foreach (DynamicObject entry in entryColl)
                {
                    // The downstream change bill lookup runs only when at least one row is flagged
                    // "C".
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(entry["ChangeFlag"]), "C"))
                    {
                        isExist = true;
                        break;
                    }
                }

                // 存在传变更
                if (isExist)
                {
                    // 校验是否已下推了销售变更单,是否存在下游变更
                    sql = string.Format("SELECT A.FBILLNO FROM T_SAL_XORDER A " +
                        " WHERE A.FPKIDX = {0}", orderId);
                    // Every T_SAL_XORDER row whose FPKIDX equals this order id counts as a
                    // downstream change bill.
                    using (var rd = DBUtils.ExecuteReader(ctx, sql))
                    {
                        while (rd.Read())
                        {
                            // Each number is followed by a comma, so the message drops the last
                            // character: rows "X1" and "X2" build "X1,X2," and display as "X1,X2".
                            string changeBillNo = Convert.ToString(rd["FBILLNO"]) + ",";
                            sbErrorBillNos.Append(changeBillNo);
                        }
                    }

                    if (sbErrorBillNos.Length > 0)
                    {
                        validateContext.AddError(null, new ValidationErrorInfo(
                            "",
                            Convert.ToString(orderId),
                            saleOrderIndex[orderId],
                            0,
                            "SaleOrderChangingUnAudit",
                            string.Format(ResManager.LoadKDString("销售订单【{0}】存在下游变更单【{1}】，不允许反审核", "005129000020036", SubSystemType.SCM), orderBillNo, sbErrorBillNos.Remove(sbErrorBillNos.Length - 1, 1).ToString()),
                            "",
                            ErrorLevel.Error));
                    }
                }
            }

            // 反审核校验下游是否存在收款单
            sql = string.Format("SELECT A.FBILLNO,B.FSALEORDERID FROM T_AR_RECEIVEBILL A INNER JOIN T_AR_RECEIVEBILLENTRY B" +
                                "\r\n                                ON A.FID=B.FID  WHERE B.FSALEORDERID IN ({0})",
                                string.Join(",", saleOrderIds.ToArray()));

            // The receipt query below uses an IN list of every collected id, so one round trip
            // covers the whole batch.
            List<string> lstFBillNos;
            string fBillNo;
            long fSaleOrderId;
            using (var rd = DBUtils.ExecuteReader(ctx, sql))
            {
                lstFBillNos = new List<string>();
                while (rd.Read())
                {
                    fBillNo = Convert.ToString(rd["FBILLNO"]);
                    fSaleOrderId = Convert.ToInt64(rd["FSALEORDERID"]);
                    // A receipt bill is reported once for each linked order. If it has several
                    // entry rows for the same order, only one error is added for that order.
                    if (!lstFBillNos.Contains(fBillNo + "|" + fSaleOrderId))
                    {
                        // The order id from the receipt row is looked up in the index map, which
                        // holds every id collected in the first pass.
                        validateContext.AddError(null, new ValidationErrorInfo(
                            "",
                            Convert.ToString(fSaleOrderId),
                            saleOrderIndex[fSaleOrderId],
                            0,
                            "SaleOrder100",
                            string.Format(ResManager.LoadKDString("销售订单与收款单{0}相关联，不能反审核", "005129030001114", SubSystemType.SCM), fBillNo),
                            "",
                            ErrorLevel.Error));
                        lstFBillNos.Add(fBillNo + "|" + fSaleOrderId);
                    }
                }
            }
        }
    }


    /// <summary>
    /// 反审核服务端插件
    /// </summary>
    public class UnAudit : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 单据服务端插件事件执行
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These fields are added to the loaded properties so validators can read the lock and
            // change flags.
            e.FieldKeys.Add("FLOCKFLAG");
            e.FieldKeys.Add("FCHANGEFLAG");
        }

        /// <summary>
        /// 注册字段校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // The lock validator is added for every un-audit and runs even where other validators
            // may be skipped.
            LockStockValidator lockValidator = new LockStockValidator();
            lockValidator.EntityKey = "FBillHead";
            lockValidator.AlwaysValidate = true;
            lockValidator.Option = this.Option;
            e.Validators.Add(lockValidator);

            ICommonService commonService = ServiceFactory.GetCommonService(this.Context);
            // 系统参数：启用预留
            object paramValue = commonService.GetSystemProfile(this.Context, 0, "MFG_PLNParam", "IsEnableReserve", false);
            if (Convert.ToBoolean(paramValue))
            {
                ReserveValidator reserveValidator = new ReserveValidator();
                reserveValidator.EntityKey = "FBillHead";
                reserveValidator.Option = this.Option;
                e.Validators.Add(reserveValidator);
            }
            // The common service is closed after its last use, before the remaining validator is
            // added.
            ServiceFactory.CloseService(commonService);

            // 反审核下游是否存在收款单
            UnAuditValidator unAuditValidator = new UnAuditValidator();
            // AlwaysValidate makes the change and receipt checks run for every un-audit request.
            unAuditValidator.AlwaysValidate = true;
            unAuditValidator.EntityKey = "FBillHead";
            e.Validators.Add(unAuditValidator);
        }
    }
}
