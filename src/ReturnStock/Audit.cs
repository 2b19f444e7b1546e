/*
 * Runs the audit operation for sales return bills. Before saving, it registers two validators on
 * the bill header. AuditValidator checks that the two conversion rules needed for settlement
 * between organizations exist. FreezeCustValidator is configured through the return customer
 * property. OnPreparePropertys makes sure the settlement org, owner, owner type, return type, bill
 * type and return customer fields are loaded for these checks. After the transaction, the
 * consignment-settle selection entry ids linked to the audited bills are collected and their
 * return quantities are written back. The validator caches each rule lookup, so a bill batch
 * queries each rule only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    [Description("审核-校验")]
    public class Audit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Adds the fields that the validators and writeback read from the bill, so they are
        /// present even when the caller loaded a narrower field set; the base call comes after the
        /// additions.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSettleOrgId");
            e.FieldKeys.Add("FOwnerIdHead");
            e.FieldKeys.Add("FOwnerTypeIdHead");
            e.FieldKeys.Add("FReturnType");
            e.FieldKeys.Add("FBillTypeId");
            e.FieldKeys.Add("FRetcustId");
            base.OnPreparePropertys(e);
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // With no bills in the batch, nothing is written back.
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                // Finds consignment-settle selection entries tied to these bills, using the
                // sales-return source type, then writes the return quantity back for exactly those
                // ids.
                List<long> ids = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, (int)ConsignmentSettleSourceType.SalReturnStock);
                WriteBackCommon.WriteBackConsignmentSettleReturnQty(this.Context, ids);
            }
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // AlwaysValidate with EntityKey FBillHead makes the rule check run once per bill
            // header rather than per entry row.
            AuditValidator auditValidator = new AuditValidator();
            auditValidator.AlwaysValidate = true;
            auditValidator.EntityKey = "FBillHead";
            e.Validators.Add(auditValidator);

            //冻结
            K3.SCM.App.Validator.FreezeCustValidator freezeCustValidator = new K3.SCM.App.Validator.FreezeCustValidator();
            freezeCustValidator.AlwaysValidate = true;
            freezeCustValidator.EntityKey = "FBillHead";
            freezeCustValidator.billHeadOrm = "SAL_RETURNSTOCK";
            freezeCustValidator.freezeType = "ReturnStock";
            freezeCustValidator.custId = "RetcustId_Id";
            e.Validators.Add(freezeCustValidator);
        }
    }


    /// <summary>
    /// Rejects bills that need settlement between organizations when either sales-return conversion
    /// rule (to transfer-out or to transfer-in) is not available.
    /// </summary>
    class AuditValidator : AbstractValidator
    {
        /// <summary>
        /// Separate flags are kept because a null rule is a valid cached result: without them a
        /// missing rule would be queried again for every bill.
        /// </summary>
        bool isFirstCheckTransferOutRule = true;
        bool isFirstCheckTransferInRule = true;
        Kingdee.BOS.Core.Metadata.ConvertElement.ConvertRuleElement transferOutRule;
        Kingdee.BOS.Core.Metadata.ConvertElement.ConvertRuleElement transferInRule;

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // The settlement service is fetched once per Validate call and shared by both rule
            // lookups.
            IOverOrgSettleService serviceOverOrgSettle = ServiceFactory.GetOverOrgSettleServiceService(this.Context);
            foreach (var dataEntity in dataEntities)
            {
                //组织间结算时的规则校验
                var billTypeHeadDynamicObjectCollection = dataEntity["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection;
                // Only bills owned by an organization (owner type BD_OwnerOrg) whose first finance
                // row carries a settlement org are candidates.
                if (Convert.ToString(dataEntity["OwnerTypeIdHead"]) == "BD_OwnerOrg" && billTypeHeadDynamicObjectCollection[0]["SettleOrgId"] != null)
                {
                    var settleOrg = billTypeHeadDynamicObjectCollection[0]["SettleOrgId"] as DynamicObject;
                    var owner = dataEntity["OwnerIdHead"] as DynamicObject;
                    // Settlement applies only when the settlement org and owner differ, e.g.
                    // settlement org 100 with owner 200 is checked, while 100 with 100 is skipped.
                    if (settleOrg != null && owner != null && Convert.ToInt64(settleOrg["Id"]) != Convert.ToInt64(owner["Id"]))
                    {
                        //检查用户是否启用了销售退货单->分步式调出单的转换规则
                        var transferOutRule = GetTransferOutRule(serviceOverOrgSettle);
                        // The bill's own Id, as text, identifies the failing bill in each error.
                        string settleOrgIdStr = Convert.ToString(dataEntity["Id"]);
                        if (transferOutRule == null)
                        {
                            // Error SalReturnStock000 is added without stopping, so the
                            // transfer-in rule is still checked and one bill can carry both
                            // errors.
                            validateContext.AddError(null, new ValidationErrorInfo("",
                            settleOrgIdStr,
                            dataEntity.DataEntityIndex,
                            dataEntity.RowIndex,
                            "SalReturnStock000",
                            ResManager.LoadKDString("销售退货单需要进行组织间结算，但系统没有启用销售退货单->分步式调出单单据转换流程，无法进行！",
                                "005129030001570",
                                SubSystemType.SCM),
                            "",
                            ErrorLevel.Error));
                        }

                        //检查用户是否启用了销售退货单->分步式调入单的转换规则
                        transferInRule = GetTransferInRule(serviceOverOrgSettle);
                        if (transferInRule == null)
                        {
                            validateContext.AddError(null, new ValidationErrorInfo("",
                            settleOrgIdStr,
                            dataEntity.DataEntityIndex,
                            dataEntity.RowIndex,
                            "SalReturnStock001",
                            ResManager.LoadKDString("销售退货单需要进行组织间结算，但系统没有启用销售退货单->分步式调入单单据转换流程，无法进行！",
                                "005129030003484",
                                SubSystemType.SCM),
                            "",
                            ErrorLevel.Error));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取转换规则，并用全局变量记住
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private Kingdee.BOS.Core.Metadata.ConvertElement.ConvertRuleElement GetTransferOutRule(IOverOrgSettleService service)
        {
            // Only the first call queries the service; later calls return the stored rule, even
            // when it was null.
            if (isFirstCheckTransferOutRule)
            {
                transferOutRule = service.GetRule(this.Context,
                    "SAL_RETURNSTOCK", "STK_TRANSFEROUT", "SalReturnStockToTransferOut");
                isFirstCheckTransferOutRule = false;
            }
            return transferOutRule;
        }
        /// <summary>
        /// 获取转换规则，并用全局变量记住
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        private Kingdee.BOS.Core.Metadata.ConvertElement.ConvertRuleElement GetTransferInRule(IOverOrgSettleService service)
        {
            // Same caching as the transfer-out lookup, keyed on its own flag.
            if (isFirstCheckTransferInRule)
            {
                transferInRule = service.GetRule(this.Context,
                    "SAL_RETURNSTOCK", "STK_TRANSFERIN", "SalReturnStockToTransferIn");
                isFirstCheckTransferInRule = false;
            }
            return transferInRule;
        }
    }
}
