/*
 * Handles the merge operation for outbound bills. It reads the "DeleteData" list from the
 * operation option and passes it to MergeValidator. The first element is kept from
 * BeforeExecuteOperationTransaction until EndOperationTransaction. Inside the transaction, the
 * not-yet-linked receivable quantity is recalculated on non-standard bill types. After the
 * transaction, the flow tracker is saved and audited, and the kept bill's flow is removed through
 * DeleteLotBillFlow with a Delete operation.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.K3.BD.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.K3.SCM.App.Core.AppBusinessService;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    [Description("出库单合并操作服务端插件")]
    public class Merge : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// This holds the first "DeleteData" object between the before-transaction and
        /// end-transaction steps, so those steps must run in that order on the same instance.
        /// </summary>
        private DynamicObject optionDynamicObject;
        /// <summary>
        /// 要操作的数据库字段初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
            e.FieldKeys.Add("FBillNo");
        }
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // Only the first entry of the "DeleteData" list is kept for removal.
            this.optionDynamicObject = base.Option.GetVariableValue<List<DynamicObject>>("DeleteData")[0];
            base.BeforeExecuteOperationTransaction(e);
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            List<DynamicObject> lstDatas = new List<DynamicObject>();
            // The validator receives the whole list, so it can reject more than one entry and
            // check the first one for downstream links.
            base.Option.TryGetVariableValue("DeleteData", out lstDatas);
            MergeValidator validator = new  MergeValidator();
            validator.lstDeleteDatas = lstDatas;
            validator.businessInfo = base.BusinessInfo;
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            if (e.DataEntitys == null || e.DataEntitys.Count() <= 0)
                return;
            DynamicObjectCollection billDetails = null;
            decimal dNewARJoinQty = 0;
            decimal dBasePriceQtyNew = 0;
            decimal dBasePriceQty = 0;
            decimal dARJoinQty = 0;

            string sBillTypeID = "";

            foreach (var dy in e.DataEntitys)
            {
                billDetails = dy["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;

                sBillTypeID = Convert.ToString(dy["BillTypeID_Id"]);
                // Bills of the type the code's own comment calls standard sales outbound keep
                // their ARNOTJOINQTY unchanged. Every other type has it recalculated row by row.
                if (!StringUtils.EqualsIgnoreCase(sBillTypeID, "ea4889bc7c004230babdbe8f6ef889b7"))//标准销售出库
                {
                    foreach (var dyDetail in billDetails)
                    {
                        dBasePriceQtyNew = Convert.ToDecimal(dyDetail["PriceUnitQty"]);
                        dBasePriceQty = Convert.ToDecimal(dyDetail["PriceBaseQty"]);
                        dARJoinQty = Convert.ToDecimal(dyDetail["FBaseARJoinQty"]);
                        if (dBasePriceQty > 0)
                        {
                            // This uses the same scaling as the split: for example, PriceUnitQty
                            // 10, PriceBaseQty 20 and FBaseARJoinQty 8 leave 6 not linked. A
                            // non-positive PriceBaseQty uses the link quantity without scaling.
                            dNewARJoinQty = dARJoinQty * dBasePriceQtyNew / dBasePriceQty;
                        }
                        else
                        {
                            dNewARJoinQty = dARJoinQty;
                        }
                        dyDetail["ARNOTJOINQTY"] = dBasePriceQtyNew - dNewARJoinQty;
                    }
                }
            }
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            if (e.DataEntitys == null || e.DataEntitys.Count() <= 0)
                return;
            // 更新保存跟踪表
            IBusinessFlowTrackerService businessFlowTrackerService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowTrackerService>();
            // The tracker is saved and then audited for the merged bills, before the kept bill's
            // flow is removed.
            businessFlowTrackerService.Save(base.Context, e.DataEntitys, base.BusinessInfo, base.Option);
            businessFlowTrackerService.Audit(base.Context, e.DataEntitys, base.BusinessInfo, base.Option);

            // 删除已经合并的单据
            DeleteLotBillFlow deleteLotBillFlow = new DeleteLotBillFlow();

            // 要删除的单据对象

            DynamicObject deleteData = optionDynamicObject;

            // The three parameters are present as keys but hold null values.
            Dictionary<string, object> ownParameters = new Dictionary<string, object>();
            ownParameters["OperationId"] = null;
            ownParameters["OperateResult"] = null;
            ownParameters["OperateOption"] = null;

            // The first app business service on the operation is passed along when there is one,
            // otherwise null.
            FormBusinessService appBusinessService = this.FormOperation.AppBusinessService != null && this.FormOperation.AppBusinessService.Any() ? this.FormOperation.AppBusinessService[0] : null;
            AppBusinessServiceArgs serviceArgs = new AppBusinessServiceArgs(this.Context, this.BusinessInfo, this.BusinessInfo, deleteData, appBusinessService, ownParameters);
            // DeleteLotBillFlow is driven as a Delete operation on the object kept in
            // optionDynamicObject.
            serviceArgs.FormOperation = new FormOperation() { Operation = "Delete" };
            deleteLotBillFlow.DoAction(serviceArgs);

        }
    }
}
