/*
 * Runs after batch price adjustment bills are audited and makes effective those whose sales org
 * asks for it. OnPreparePropertys requests header fields such as sales org, bill number, price
 * list and adjust type, along with the entry price and date fields. EndOperationTransaction keeps
 * the bills whose org has AdjustEffectWithoutClick set and passes them together to
 * BatchEffective.SetEffective. When that succeeds, it calls UpdateBillActiveData for each one and
 * adds a success message naming its bill number. Unlike the single-bill audit, the base
 * EndOperationTransaction is called at the end.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Enums;
using System.ComponentModel;
using Kingdee.BOS.App.Data;
using Kingdee.K3.Core.BD;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 批量调价单审核插件
    /// </summary>
    [Description("批量调价单审核插件")]
    public class BatchAudit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 预先加载插件需要的值
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These are header fields. The keys are added before the base call, the reverse of the
            // order in Audit.
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FMapId");
            e.FieldKeys.Add("FBillNo");
            e.FieldKeys.Add("FPriceListId");
            e.FieldKeys.Add("FAdjustType");


            // Entry fields: the same set Audit requests, without FEffectiveStatus.
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FMaterialTypeIdA");
            e.FieldKeys.Add("FMaterialGroupId");
            e.FieldKeys.Add("FPriceObject");
            e.FieldKeys.Add("FToQty");
            e.FieldKeys.Add("FAfterPrice");
            e.FieldKeys.Add("FAfterDownPrice");
            e.FieldKeys.Add("FBeforeEffDate");
            e.FieldKeys.Add("FAfterEffDate");
            e.FieldKeys.Add("FBeforeUnEffDate");
            e.FieldKeys.Add("FAfterUnEffDate");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FUnEffective");
            e.FieldKeys.Add("FMatUnitId");
            e.FieldKeys.Add("FBomId");
            e.FieldKeys.Add("FLot");
            e.FieldKeys.Add("FBeforeDefBaseDataO");
            e.FieldKeys.Add("FBeforeDefBaseDataT");
            e.FieldKeys.Add("FBeforeDefAssistantO");
            e.FieldKeys.Add("FBeforeDefAssistantT");
            e.FieldKeys.Add("FBeforeDefTextO");
            e.FieldKeys.Add("FBeforeDefTextT");
            e.FieldKeys.Add("FBeforeDefPriceO");
            e.FieldKeys.Add("FBeforeDefPriceT");
            e.FieldKeys.Add("FAfterDefBaseDataO");
            e.FieldKeys.Add("FAfterDefBaseDataT");
            e.FieldKeys.Add("FAfterDefAssistantO");
            e.FieldKeys.Add("FAfterDefAssistantT");
            e.FieldKeys.Add("FAfterDefTextO");
            e.FieldKeys.Add("FAfterDefTextT");
            e.FieldKeys.Add("FAfterDefPriceO");
            e.FieldKeys.Add("FAfterDefPriceT");
            // Called last here, after all keys are added.
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 重载父类
        /// </summary>
        public override void EndOperationTransaction(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.EndOperationTransactionArgs e)
        {
            // Each bill follows the parameter of its own sales org, since bills audited together can
            // belong to different orgs. With no entities nothing is made effective.
            DynamicObject[] effectBills = (((OperationTransactionArgs)e).DataEntitys ?? new DynamicObject[0]).Where(bill => Convert.ToBoolean(SystemParameterServiceHelper
                .GetParamter(this.Context, Convert.ToInt64(bill["SaleOrgId_Id"]), 0, "SAL_SystemParameter", "AdjustEffectWithoutClick"))).ToArray();

            // With no qualifying bill, SetEffective is not called and no message is added; the
            // base call below still runs.
            if (effectBills.Any())
            {
                //有点击生效的，直接调用生效
                var batchEffective = new BatchEffective();
                // The bills whose org asks for it are made effective in a single call, and one
                // success flag covers them all.
                bool isSuccess = batchEffective.SetEffective(this.Context, effectBills);
                // Each bill made effective is stamped and reported by its number; the key is "ID"
                // here, while Audit uses "Id".
                foreach (DynamicObject bill in isSuccess ? effectBills : new DynamicObject[0])
                {
                    // Example: with three audited bills where two orgs have the parameter set and
                    // SetEffective returns true, this runs twice and two messages are added; with
                    // false it runs for none.
                    batchEffective.UpdateBillActiveData(base.Context, Convert.ToInt64(bill["ID"]));

                    // The message text comes from a localized resource in the SCM subsystem, with
                    // {0} filled by the bill number.
                    var opResult = new OperateResult
                    {
                        Message =
                            string.Format(ResManager.LoadKDString("单据编号为【{0}】的批量调价单，生效成功！", "004103000033459", SubSystemType.SCM), Convert.ToString(bill["BillNo"]))
                    };
                    // OperationResult here is the plug-in's inherited result, not a local flag as
                    // in Audit.
                    OperationResult.OperateResult.Add(opResult);
                }
            }

            // Reached whether or not any bill was made effective.
            base.EndOperationTransaction(e);
            
        }
     
    }
}
