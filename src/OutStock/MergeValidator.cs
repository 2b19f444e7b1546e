/*
 * Rejects a merge based on the "DeleteData" list it is given. It adds an error when the first
 * listed bill already has downstream bills, according to the business flow data service. It also
 * adds an error when the list holds two or more entries. Both errors can be added in the same run.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    internal class MergeValidator : AbstractValidator
    {
        public List<DynamicObject> lstDeleteDatas { get; set; }
        public BusinessInfo businessInfo { get; set; }
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // With no entities or no listed bills, there is nothing to check.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0 || lstDeleteDatas == null || lstDeleteDatas.Count == 0)
            {
                return;
            }
            DynamicObject oldBill = lstDeleteDatas[0];
            IBusinessFlowDataService ibusinessFlowDataService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowDataService>();
            // The push check uses the validator's EntityKey, which Merge sets to the header,
            // together with the first listed bill.
            IsPushArgs pushArgs = new IsPushArgs(businessInfo, this.EntityKey, oldBill);
            if (ibusinessFlowDataService.IsPush(base.Context, pushArgs))
            {
                string strInfo = ResManager.LoadKDString("合并操作的新单已关联下游单据，不允许合并操作！", "004103000033325", SubSystemType.SCM);
                ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo("",
                    Convert.ToString(oldBill["Id"]), 0, 0,
                    "OutStockMerge001", strInfo, "", ErrorLevel.Error);
                validateContext.AddError((null), validationErrorInfo);
            }
            // Only one listed bill is allowed, so two or more produce a separate error under the
            // same code.
            if (lstDeleteDatas.Count >= 2)
            {
                string strInfo = ResManager.LoadKDString("合并操作的新单超过一张，不允许合并操作！", "004103000033326", SubSystemType.SCM);
                ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo("",
                    Convert.ToString(oldBill["Id"]), 0, 0,
                    "OutStockMerge001", strInfo, "", ErrorLevel.Error);
                validateContext.AddError((null), validationErrorInfo);
            }
        }
    }
}
