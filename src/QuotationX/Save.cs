/*
 * Runs after quotation change bills are saved. Unless the first saved bill has status "C", the
 * quotation entries each bill refers to, and the quotation header, are flagged Changing. Then, for
 * each bill, the referenced quotation is loaded and a copy is merged with the change through
 * QuotationChangeHandler. The result is stored as a history version with the status read from the
 * bill's ISACTIVE. The first save of a bill against a quotation at version "000" also stores the
 * unchanged quotation as a "C" version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Common.BusinessEntity.Common;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.QuotationX
{
    [Description("销售报价变更单服务端插件---保存操作")]
    public class Save : AbstractQuotationXOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            if ((e.DataEntitys == null) || (e.DataEntitys.Count() < 1))
                return;
            //允许修改和保存为草稿状态的变更单在保存成功或修改成功后
            //即当前变更单不为保存下个版本后再继续保存时不将订单行记下变更状态
            if (!Convert.ToString(e.DataEntitys[0]["DocumentStatus"]).Equals("C"))
            {
                List<long> lstEntryIds = new List<long>();
                long lEntryId = 0;
                long lPKIDX = 0;
                foreach (DynamicObject soObj in e.DataEntitys)
                {
                    lPKIDX = Convert.ToInt64(soObj["PKIDX"]);
                    DynamicObjectCollection doryEntry = soObj["SAL_QUOTATIONENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject entryObj in doryEntry)
                    {
                        lEntryId = Convert.ToInt64(entryObj["PKIdX"]);
                        if (lEntryId > 0 && !lstEntryIds.Contains(lEntryId))
                        {
                            lstEntryIds.Add(lEntryId);
                        }
                    }
                    // Called once per bill with that bill's distinct positive entry ids. The list
                    // is cleared afterwards so bills do not share ids.
                    ChangeOrderBillChangeFlag(lPKIDX, lstEntryIds, PurchaseOrderChangeFlagEnum.ChangeFlag.Changing);
                    lstEntryIds.Clear();
                }
            }

            #region 2、销售报价变更的历史版本保存
            long lSaleOrgId = 0;
            foreach (DynamicObject soObj in e.DataEntitys)
            {
                lSaleOrgId = Convert.ToInt64(soObj["SaleOrgId_Id"]);
                object taxCombination = Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(
                        this.Context, -1L, -1L, "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0L);
                bool bIsUseTaxCombination = false;
                if (taxCombination != null)
                {
                    bIsUseTaxCombination = Convert.ToBoolean(taxCombination);
                }
                long lSoId = Convert.ToInt64(soObj["Id"]);
                long lSPKIDX = Convert.ToInt64(soObj["PKIDX"]);

                //把当前变更到的修改订单传到变更工具类的baseData属性中
                QuotationChangeHandler handler = new QuotationChangeHandler(this.Context);
                //明细修订历史信息
                FormMetadata formMetaData = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "SAL_QUOTATION") as FormMetadata;
                handler.orderBusinessInfo = formMetaData.BusinessInfo;

                DynamicObject[] orderObj = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(
                    this.Context, new object[] { lSPKIDX }, formMetaData.BusinessInfo.GetDynamicObjectType());
                if (orderObj != null && orderObj.Count() >= 1)
                {
                    //准备变更数据
                    handler.lstNotFields = this.Option.GetVariableValue<List<string>>("TakeEffectNotWriteBackFields", new List<string>());
                    handler.baseOrderData = ObjectUtils.CreateCopy(orderObj[0]) as DynamicObject;
                    handler.changeOrderData = soObj;
                    handler.para_IsUseTaxCombination = bIsUseTaxCombination;

                    handler.SetCommonVarValue();

                    handler.SetNewDataFromOriginalData(handler.baseOrderData, handler.changeOrderData, true, handler.lstNotFields);

                    // A bill not loaded from the database is being saved for the first time. This
                    // flag decides whether the original quotation is stored too.
                    bool isFirstNewSave = !soObj.DataEntityState.FromDatabase;
                    this.DoOrderChangeVersionDataSave(lSaleOrgId, handler, orderObj[0], isFirstNewSave);
                }
            }
            #endregion
        }

        private void DoOrderChangeVersionDataSave(long lMainSaleOrgId, QuotationChangeHandler handler, DynamicObject beforeChangeSO, bool isFirstNewSave)
        {
            if (handler == null)
                return;

            ICommonService commonService = ServiceHelper.GetService<ICommonService>();

            bool bIsChange = true;

            if (bIsChange)
            {
                List<OrderVersion> lstVersion = new List<OrderVersion>();
                // On a bill's first save, when the quotation is still at "000", the loaded
                // quotation is stored first as version "C". Its ChangeStatus and ChangeReason are
                // cleared on that object, not on the merged copy.
                if (isFirstNewSave && Convert.ToString(beforeChangeSO["VersionNo"]).Equals("000"))
                {
                    beforeChangeSO["ChangeStatus"] = string.Empty;
                    beforeChangeSO["ChangeReason"] = string.Empty;
                    OrderVersion originalVersion = handler.SetOrderVersionObjectForSave(handler.orderBusinessInfo, beforeChangeSO, "C");
                    lstVersion.Add(originalVersion);
                }
                // The merged version's status is the change bill's ISACTIVE value, so it follows
                // the bill's active state.
                string changeStatus = Convert.ToString(handler.changeOrderData["ISACTIVE"]);
                OrderVersion nowVersion = handler.SetOrderVersionObjectForSave(handler.orderBusinessInfo, handler.baseOrderData,
                    changeStatus);
                lstVersion.Add(nowVersion);

                // Both versions go in one call, and isFirstNewSave is passed along with them.
                commonService.SaveOrderChangeVersionData(this.Context, lstVersion, isFirstNewSave);
            }
        }
    }
}
