/*
 * Runs after a sales price adjustment bill is audited and, depending on a sales-org parameter,
 * makes it effective at once. OnPreparePropertys requests the header and entry fields the bills
 * must carry, and EndOperationTransaction then walks the audited bills one by one. For each bill
 * it reads AdjustEffectWithoutClick from SAL_SystemParameter for the bill's sales org. When that
 * is true, it hands the bill to EffectivePublic.SetEffective, and only if that returns true does
 * it set FEFFECTIVESTATUS to 'S' for the bill's FID in T_SAL_ADJUSTPRICE. Bills whose org
 * parameter is false are left as audited.
 */
using System;
using System.Collections.Generic;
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

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 销售调价单服务端插件---审核操作
    /// </summary>
    [Description("销售调价单服务端插件---审核操作")]
    public class Audit : AbstractOperationServicePlugIn
    {
        #region IValidationPropertys 成员
        /// <summary>
        /// 预先加载需要的属性字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
           // The base keys are kept and these are added after them. The list pairs Before and
           // After values of the effective and expiry dates, and of the custom fields suffixed O
           // and T.
           base.OnPreparePropertys(e);
           e.FieldKeys.Add("FSaleOrgId");
           e.FieldKeys.Add("FPriceListIdHead");
           e.FieldKeys.Add("FAdjustNo");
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
           // Its database column, FEFFECTIVESTATUS, is the one set to 'S' later in this class.
           e.FieldKeys.Add("FEffectiveStatus");  //2014.05.16新增
           e.FieldKeys.Add("FMapId");            //2014.12.11 特价申请单ID
        }
        #endregion

        /// <summary>
        /// 重载父类
        /// </summary>
        public override void EndOperationTransaction(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.EndOperationTransactionArgs e)
        {
            // A null or empty entity set makes the whole method a no-op.
            if (((OperationTransactionArgs)e).DataEntitys != null && ((OperationTransactionArgs)e).DataEntitys.Count() > 0)
            {
                // Reassigned for every bill that reaches SetEffective, so it only gates that
                // bill's status update.
                bool OperationResult = false;
                foreach (DynamicObject dict in ((OperationTransactionArgs)e).DataEntitys)
                {
                    DynamicObject SaleOrgId = dict["SaleOrgId"] as DynamicObject;
                    // A bill with no sales org reads the parameter for org 0.
                    long controlOrgId = SaleOrgId == null ? 0 : Convert.ToInt64(SaleOrgId["Id"]);
                    // The parameter is read per bill, so bills of different orgs in one audit can
                    // be treated differently.
                    bool paramid = Convert.ToBoolean(Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(this.Context, controlOrgId, 0, "SAL_SystemParameter", "AdjustEffectWithoutClick"));
                    if (paramid)
                    {
                        //进入到生效
                        EffectivePublic effective = new EffectivePublic();
                        // A new EffectivePublic is built for each bill.
                        OperationResult = effective.SetEffective(dict, this.Context);
                        if (OperationResult)
                        {
                            //符合条件的数据为生效的,
                            List<SqlObject> sqlList = new List<SqlObject>();
                            // The primary key is read as "Id"; with 1001 the statement becomes
                            // UPDATE ... WHERE FID = 1001.
                            long id = Convert.ToInt64(dict["Id"]);
                            //直接SQL语句更正
                            string updateSql = string.Format(@"UPDATE T_SAL_ADJUSTPRICE SET FEFFECTIVESTATUS = 'S' WHERE FID = {0}", id);
                            sqlList.Add(new SqlObject(updateSql, new List<SqlParam>()));

                            // Complete is reached only if ExecuteBatch returns without throwing.
                            using (var tx = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required)) //事务控制
                            {
                                DBUtils.ExecuteBatch(base.Context, sqlList);
                                tx.Complete();
                            }                         
                        }
                    }                   
                }
            }
        }
    }
}
