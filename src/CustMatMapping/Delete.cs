/*
 * Stops deletion of customer-material mapping records whose entries are already used by documents.
 * The Delete operation loads the sale org, customer, material and customer material number fields
 * and registers DeleteRefValitor on the header entity. The validator gathers every
 * SAL_CustMatMappingEntry Id across the batch, asks ISaleService.GetCustMatMappingRef once, and
 * adds a fatal Ref001 error when it reports a reference.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.ServiceHelper;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using System.Linq;
using System;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.CustMatMapping
{
    /// <summary>
    /// 删除
    /// </summary>
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Lists the fields to load for the records being deleted.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FCustomerId");
            e.FieldKeys.Add("FMaterialId");
            // 客户物料对应编码
            e.FieldKeys.Add("FCustMatNo");
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Bound to FBillHead with AlwaysValidate set, so it receives the header records being
            // deleted.
            DeleteRefValitor deleteRefValitor = new DeleteRefValitor();
            deleteRefValitor.AlwaysValidate = true;
            deleteRefValitor.EntityKey = "FBillHead";
            e.Validators.Add(deleteRefValitor);            
        }
    }

    /// <summary>
    /// 删除前验证客户物料对应关系是否已经被单据引用
    /// </summary>
    internal class DeleteRefValitor : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // With no records nothing is checked and no error is added.
            if (dataEntities != null && dataEntities.Count() > 0)
            {
                string entryKey = "";
                List<string> entryKeys = new List<string>();

                foreach (ExtendedDataEntity dataEntity in dataEntities)
                {
                    DynamicObjectCollection entryDataObjs = dataEntity.DataEntity["SAL_CustMatMappingEntry"] as DynamicObjectCollection;
                    if (entryDataObjs != null && entryDataObjs.Count > 0)
                    {
                        foreach (var entryData in entryDataObjs)
                        {
                            // Ids from all records are collected as strings so one service call
                            // checks the whole batch.
                            entryKey = Convert.ToString(entryData["Id"]);
                            entryKeys.Add(entryKey);
                        }
                    }                    
                }

                // 判断客户物料对应关系是否已经被单据引用
                if (entryKeys.Count > 0)
                {
                    ISaleService service = ServiceHelper.GetService<ISaleService>();
                    bool isRef = service.GetCustMatMappingRef(this.Context, entryKeys);

                    // One result covers all collected ids, so a single referenced entry yields one
                    // error with no record attached and no sign of which entry is in use.
                    if (isRef)
                    {
                        string sErr = ResManager.LoadKDString("客户物料对应编码已经被单据使用，不允许删除！", "004103000035483", SubSystemType.SCM);
                        validateContext.AddError(null, new ValidationErrorInfo("", "", 0, 0, "Ref001", sErr, "", ErrorLevel.FatalError));
                    }
                }                
            }
        }       
    }
}
