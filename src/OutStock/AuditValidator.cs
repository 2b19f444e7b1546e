/*
 * Checks, before a sales outbound bill is audited, whether it needs inter-organization settlement
 * and, if so, whether the conversion rules from the sales outbound bill to the step-wise
 * transfer-out and transfer-in bills exist. Validate scans each bill and compares the settlement
 * organization of its first finance row with the head owner organization. It asks the two rule
 * getters only when those differ. The getters fetch each rule from the settlement service once per
 * validator instance and keep the result, so a batch of bills costs at most two service calls.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库单审核校验器(是否组织间结算单据，则校验对应的单据转换规则是否存在)
    /// </summary>
    internal class AuditValidator : AbstractValidator
    {
        /// <summary>
        /// The flag is kept apart from the rule so that a null result is cached too; testing the
        /// rule for null instead would call the service again for every bill when the rule is
        /// absent.
        /// </summary>
        bool isFirstCheckTransferOutRule = true;
        ConvertRuleElement transferOutRule;
        bool isFirstCheckTransferInRule = true;
        ConvertRuleElement transferInRule;

        /// <summary>
        /// 校验单据的业务逻辑
        /// </summary>
        /// <param name="dataEntities">当前待校验的单据数据包(已过滤)</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Null or empty input ends validation with no errors and without creating the
            // settlement service.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0
                )
            {
                return;
            }
            IOverOrgSettleService overOrgSettleService = ServiceFactory.GetOverOrgSettleServiceService(this.Context);
            foreach (ExtendedDataEntity item in dataEntities)
            {

                var stockDetailObj = item["SAL_OUTSTOCKFIN"] as DynamicObjectCollection;

                // Only bills whose head owner type is an owner organization and whose first
                // finance row carries a settlement organization are checked; other owner types
                // pass with no error.
                if (Convert.ToString(item["OwnerTypeIdHead"]) == "BD_OwnerOrg" && stockDetailObj[0]["SettleOrgId"] != null)
                {
                    var settleOrg = stockDetailObj[0]["SettleOrgId"] as DynamicObject;
                    var orgObj = item["OwnerIdHead"] as DynamicObject;
                    // Settlement is inter-organization only when the two organization ids differ,
                    // e.g. owner 100 and settlement 200; equal ids, or a missing object on either
                    // side, skip the bill.
                    if (settleOrg != null && orgObj != null && Convert.ToInt64(settleOrg["Id"]) != Convert.ToInt64(orgObj["Id"]))
                    {

                        // 获取组织间结算规则：获取transferOutRule
                        var rule = this.GetTransferOutRule(overOrgSettleService);
                        // The bill id becomes the error's bill key, so each message is attached to
                        // this bill.
                        var varBillKey = Convert.ToString(item["Id"]);

                        if (rule == null)
                        {
                            // 单据转换规则【&】不存在或者名称为空！
                            validateContext.AddError(null, new ValidationErrorInfo(string.Empty, varBillKey,
                                        item.DataEntityIndex, item.RowIndex, "SalOutStock000",
                                        ResManager.LoadKDString(
                                        "销售出库单需要进行组织间结算，但系统没有启用销售出库单->分步式调出单单据转换流程，无法进行！", "005129030001198",
                                                SubSystemType.SCM), "", ErrorLevel.Error));
                        }

                        // 获取组织间结算规则：获取transferInRule
                        rule = this.GetTransferInRule(overOrgSettleService);
                        // The transfer-in check runs even after a transfer-out error, so one bill
                        // can receive both SalOutStock000 and SalOutStock001.
                        if (rule == null)
                        {
                            // 单据转换规则【&】不存在或者名称为空！
                            validateContext.AddError(null, new ValidationErrorInfo(string.Empty, varBillKey,
                                        item.DataEntityIndex, item.RowIndex, "SalOutStock001",
                                        ResManager.LoadKDString(
                                        "销售出库单需要进行组织间结算，但系统没有启用销售出库单->分步式调入单单据转换流程，无法进行！", "005129030003475",
                                                SubSystemType.SCM), "", ErrorLevel.Error));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取调拨出库单的单据转换规则，第一次取的时候从服务层中获取
        /// </summary>
        /// <param name="service">调用服务层接口需要的参数</param>
        /// <returns></returns>
        private ConvertRuleElement GetTransferOutRule(IOverOrgSettleService service)
        {
            // Only the first call reaches the service; later calls return the stored rule, null
            // included.
            if (this.isFirstCheckTransferOutRule)
            {
                this.transferOutRule = service.GetRule(this.Context, "SAL_OUTSTOCK",
                    "STK_TRANSFEROUT", "SalOutStockToTransferOut");
                this.isFirstCheckTransferOutRule = false;
            }
            return this.transferOutRule;
        }
        /// <summary>
        /// 获取调拨入库单的单据转换规则，第一次取的时候从服务层中获取
        /// </summary>
        /// <param name="service">调用服务层接口需要的参数</param>
        /// <returns></returns>
        private ConvertRuleElement GetTransferInRule(IOverOrgSettleService service)
        {
            // Same once-only lookup as GetTransferOutRule, for the rule to the step-wise
            // transfer-in bill.
            if (this.isFirstCheckTransferInRule)
            {
                this.transferInRule = service.GetRule(this.Context, "SAL_OUTSTOCK",
                    "STK_TRANSFERIN", "SalOutStockToTransferIn");
                this.isFirstCheckTransferInRule = false;
            }
            return this.transferInRule;
        }
    }
}
