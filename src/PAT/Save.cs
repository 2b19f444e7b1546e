/*
 * Save operation plugin for price-adjustment bills. It declares the fields the operation must load
 * and registers a header-level validator. Before the save transaction, it writes "0" into blank
 * custom base-data ids on the adjustment-result rows. The validator walks each bill's
 * "SAL_ADJUSTPRICERESULT" rows. For each row it checks that the material (price object "A") or
 * material group ("B") and the pricing unit are filled. It then compares every pair of rows with
 * the same material or group, looking for exact duplicates or overlapping validity dates. All
 * messages for one bill are gathered in one StringBuilder and reported as a single error, cut to
 * 1700 characters.
 */
using System;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 价格调整保存
    /// </summary>
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 当准备操作事务字段时
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Each key read by the validator or the transaction step below is listed here so the
            // operation loads it onto the rows; a new check on another field needs its key added
            // too.
            e.FieldKeys.Add("FPriceListIdHead");
            e.FieldKeys.Add("FAdjustNo");
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FMaterialTypeIdA");
            e.FieldKeys.Add("FMaterialGroupId");
            e.FieldKeys.Add("FToQty");
            e.FieldKeys.Add("FAfterPrice");
            e.FieldKeys.Add("FAfterDownPrice");
            e.FieldKeys.Add("FAfterEffDate");
            e.FieldKeys.Add("FAfterUnEffDate");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FUnEffective");
            e.FieldKeys.Add("FMatUnitId");
            e.FieldKeys.Add("FBomId");
            e.FieldKeys.Add("FLot");
            e.FieldKeys.Add("FBeforeDefBaseDataO");
            e.FieldKeys.Add("FBeforeDefBaseDataT");
            e.FieldKeys.Add("FAfterDefBaseDataO");
            e.FieldKeys.Add("FAfterDefBaseDataT");
            e.FieldKeys.Add("FAfterDefAssistantO");
            e.FieldKeys.Add("FAfterDefAssistantT");
            e.FieldKeys.Add("FAfterDefTextO");
            e.FieldKeys.Add("FAfterDefTextT");
            base.OnPreparePropertys(e);
        }


        /// <summary>
        /// 添加验证器(创建校验器)
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            SaveValidator saveValidator = new SaveValidator();
            saveValidator.AlwaysValidate = true;
            // EntityKey "FBillHead" makes the validator receive one entity per bill, which then
            // reaches its entry rows through the "SAL_ADJUSTPRICERESULT" collection.
            saveValidator.EntityKey = "FBillHead";
            e.Validators.Add(saveValidator);
            base.OnAddValidators(e);
        }

        /// <summary>
        /// 将自定义字段为空的默认赋值为0
        /// </summary>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // Each selected bill's result rows are visited; the collection is expected to be
            // present, since its Count is read without a null test.
            foreach (var row in e.SelectedRows)
            {
                //数据行
                DynamicObject dataRow = row.DataEntity;
                DynamicObjectCollection docAdjustResults = dataRow["SAL_ADJUSTPRICERESULT"] as DynamicObjectCollection;
                DynamicObject doAdjustResult = null;
                for (int i = 0, iRowSums = docAdjustResults.Count; i < iRowSums; i++)
                {
                    doAdjustResult = docAdjustResults[i];
                    // Convert.ToString turns a null value into an empty string, so a null, empty
                    // or whitespace-only id is replaced by the string "0" while a real id is left
                    // as is; the four before/after and O/T ids are handled independently.
                    if (String.IsNullOrWhiteSpace(Convert.ToString(doAdjustResult["BeforeDefBaseDataO_Id"]).Trim()))
                    {
                        doAdjustResult["BeforeDefBaseDataO_Id"] = "0";
                    }
                    if (String.IsNullOrWhiteSpace(Convert.ToString(doAdjustResult["AfterDefBaseDataO_Id"]).Trim()))
                    {
                        doAdjustResult["AfterDefBaseDataO_Id"] = "0";
                    }
                    if (String.IsNullOrWhiteSpace(Convert.ToString(doAdjustResult["BeforeDefBaseDataT_Id"]).Trim()))
                    {
                        doAdjustResult["BeforeDefBaseDataT_Id"] = "0";
                    }
                    if (String.IsNullOrWhiteSpace(Convert.ToString(doAdjustResult["AfterDefBaseDataT_Id"]).Trim()))
                    {
                        doAdjustResult["AfterDefBaseDataT_Id"] = "0";
                    }

                }
            }
        }
    }


    /// <summary>
    /// 单据保存
    /// </summary>
    internal class SaveValidator : AbstractValidator
    {
        /// <summary>
        /// 校验单据新对象
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Each bill is checked on its own; rows are never compared across bills.
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // The checks need only the result rows, the bill's price object code ("A" for
                // material, "B" for material group, as the messages below show) and the bill id,
                // which tags the error with its bill.
                DynamicObjectCollection docAdjustResults = dataEntity["SAL_ADJUSTPRICERESULT"] as DynamicObjectCollection;
                DynamicObject docAdjustPlan = dataEntity["SAL_ADJUSTPRICEPLAN"] as DynamicObject;
                // 散价对象
                String sPriceObject = dataEntity["PaObject"].ToString();
                // 单据内码
                String sBillPkId = dataEntity["Id"].ToString();

                // 验证物料或物料分组是否有重复


                //相同物料、BOM版本、批号、辅助属性生效日期不能是交叉状态时进行提示
                // 验证明细开始\结束时间重叠问题
                CheckDuplicaton(dataEntity, docAdjustResults, sPriceObject, sBillPkId, validateContext);
            }
        }

        /// <summary>
        /// 检查明细是否有重复的物料 or 物料分组
        /// </summary>
        private void CheckDuplicaton(ExtendedDataEntity dataEntity, DynamicObjectCollection docAdjustResults, string sPriceObject, string sBillPkId, ValidateContext validateContext)
        { 
            // The row count is taken once and passed down, so both pair loops use the count as it
            // stood when the check began.
            int iRowSums = docAdjustResults.Count;
            StringBuilder sbErrorMessage = new StringBuilder();

            CheckDuplicationByPriceObject(docAdjustResults, iRowSums, sPriceObject, sbErrorMessage);

            // Nothing is reported when no rule fired; otherwise all collected lines go out as one
            // error under "SALADJUST002", tied to the bill's entity index and row index.
            if (sbErrorMessage.Length > 0)
            {
                String sErrorMessage = sbErrorMessage.ToString();

                // Text longer than 1700 characters is cut to its first 1700, which can end
                // mid-line; the remaining messages are dropped, but the single error is still
                // raised.
                if (sbErrorMessage.Length > 1700)
                {
                    sErrorMessage = sErrorMessage.Substring(0, 1700);
                }

                validateContext.AddError(
                    null,
                    new ValidationErrorInfo(
                        "",
                        sBillPkId,
                        dataEntity.DataEntityIndex,
                        dataEntity.RowIndex,
                        "SALADJUST002",
                        sErrorMessage,
                        "",
                        ErrorLevel.Error));
            }
        }

        /// <summary>
        /// 根据散价对象检查分录数据重复
        /// </summary>
        private void CheckDuplicationByPriceObject(DynamicObjectCollection docAdjustResults, int iRowSums, string sPriceObject, StringBuilder sbErrorMsg)
        {
            // Every row is checked for required fields, then compared with each later row only, so
            // each unordered pair is seen once: four rows give
            // (0,1),(0,2),(0,3),(1,2),(1,3),(2,3), six pairs.
            for (int i = 0; i < iRowSums; i++)
            {
                DynamicObject doAdjustResult = docAdjustResults[i];

                // 检查物料分组 or 物料 是否为空
                CheckMaterialOrGroup(sPriceObject, doAdjustResult, sbErrorMsg);

                for (int j = i + 1; j < iRowSums; j++)
                {
                    DynamicObject doAdjustResultCompare = docAdjustResults[j];
                    // Both keys start at 0 and stay 0 for a price object other than "A" or "B", so
                    // every pair then reaches Check, which acts only on "A" or "B".
                    long lMaterialId = 0;
                    long lCompareMaterialId = 0;

                    if (sPriceObject == "A") 
                    {
                        lMaterialId = Convert.ToInt64(doAdjustResult["MaterialId_Id"]);
                        lCompareMaterialId = Convert.ToInt64(doAdjustResultCompare["MaterialId_Id"]);
                    }
                    else if (sPriceObject == "B")
                    {
                        lMaterialId = Convert.ToInt64(doAdjustResult["MaterialGroupId_Id"]);
                        lCompareMaterialId = Convert.ToInt64(doAdjustResultCompare["MaterialGroupId_Id"]);
                    }
                                              
                    // Only rows sharing a material (A) or group (B) get the detailed comparison;
                    // two rows both left at 0 also match here, besides the required-field message
                    // each one gets.
                    if (lMaterialId == lCompareMaterialId)
                    {
                        Check(sPriceObject, doAdjustResult, doAdjustResultCompare, sbErrorMsg);
                    }
                }
            }
        }

        /// <summary>
        /// 检查物料分组 or 物料 是否为空
        /// </summary>
        private void CheckMaterialOrGroup(string sPriceObject, DynamicObject doAdjustResult, StringBuilder sbErrorMsg)
        {
            long lMaterialOrGroupId = 0;
            // The pricing unit is required in both modes, so a row with a material or group but
            // unit 0 still gets the message; any other price object code adds nothing.
            long lUintId = Convert.ToInt64(doAdjustResult["MatUnitId_Id"]);
            if (sPriceObject == "A")
            {
                lMaterialOrGroupId = Convert.ToInt64(doAdjustResult["MaterialId_Id"]);
                if ((lMaterialOrGroupId == 0) || (lUintId == 0))
                {
                    // The message cites the row's "Seq" value rather than its position in the
                    // collection.
                    String errorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料的物料编码和计价单位是必填项！", "005129000025114", SubSystemType.SCM), doAdjustResult["Seq"]);
                    sbErrorMsg.AppendLine(errorMsg);
                    return;
                }
            }
            else if (sPriceObject == "B")
            {
                lMaterialOrGroupId = Convert.ToInt64(doAdjustResult["MaterialGroupId_Id"]);
                if ((lMaterialOrGroupId == 0) || (lUintId == 0))
                {
                    String errorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料分组的物料分组编码和计价单位是必填项！", "005129000025113", SubSystemType.SCM), doAdjustResult["Seq"]);
                    sbErrorMsg.AppendLine(errorMsg);
                }
            }
        }

        /// <summary>
        /// 验证分录中是否存在重复的物料或者物料分组，且生效日期是否不能交叉。
        /// </summary>
        private void Check(string sPriceObject, DynamicObject doAdjustResult, DynamicObject doAdjustResultCompare, StringBuilder sbErrorMsg)
        {
            #region 获取参数
            // Auxiliary property, BOM and lot are read only for "A", the only mode whose
            // conditions use them; unit, custom fields, quantity and dates are read for both.
            long lUintId = 0;
            long lCompareUintId = 0;
            long lAuxPropId = 0;
            long lCompareAuxPropId = 0;
            long lBomId = 0;
            long lCompareBomId = 0;
            String sLotId = String.Empty;
            String sCompareLotId = String.Empty;
            String sAfterDefOId = "0";
            String sAfterDefTId = "0";
            String sAfterDefAssistantO = String.Empty;
            String sAfterDefAssistantT = String.Empty;
            String sAfterDefOIdCompare = "0";
            String sAfterDefTIdCompare = "0";
            String sAfterDefAssistantOCompare = String.Empty;
            String sAfterDefAssistantTCompare = String.Empty;
            String sAfterDefTextO = String.Empty;
            String sAfterDefTextT = String.Empty;
            String sAfterDefTextOCompare = String.Empty;
            String sAfterDefTextTCompare = String.Empty;


            if (sPriceObject == "A")
            {
                lAuxPropId = Convert.ToInt64(doAdjustResult["AuxPropId_Id"]);
                lCompareAuxPropId = Convert.ToInt64(doAdjustResultCompare["AuxPropId_Id"]);
                lBomId = Convert.ToInt64(doAdjustResult["BomId_Id"]);
                lCompareBomId = Convert.ToInt64(doAdjustResultCompare["BomId_Id"]);
                // Lot text is trimmed, so "L1 " and "L1" count as the same lot.
                sLotId = Convert.ToString(doAdjustResult["Lot_Text"]).Trim();
                sCompareLotId = Convert.ToString(doAdjustResultCompare["Lot_Text"]).Trim();
            }
            lUintId = Convert.ToInt64(doAdjustResult["MatUnitId_Id"]);
            lCompareUintId = Convert.ToInt64(doAdjustResultCompare["MatUnitId_Id"]);

            // Custom ids and texts are compared as trimmed strings, so "" and "0" count as
            // different ids in this comparison.
            sAfterDefOId = Convert.ToString(doAdjustResult["AfterDefBaseDataO_Id"]).Trim();
            sAfterDefOIdCompare = Convert.ToString(doAdjustResultCompare["AfterDefBaseDataO_Id"]).Trim();
            sAfterDefTId = Convert.ToString(doAdjustResult["AfterDefBaseDataT_Id"]).Trim();
            sAfterDefTIdCompare = Convert.ToString(doAdjustResultCompare["AfterDefBaseDataT_Id"]).Trim();
            sAfterDefAssistantO = Convert.ToString(doAdjustResult["AfterDefAssistantO_Id"]).Trim();
            sAfterDefAssistantOCompare = Convert.ToString(doAdjustResultCompare["AfterDefAssistantO_Id"]).Trim();
            sAfterDefAssistantT = Convert.ToString(doAdjustResult["AfterDefAssistantT_Id"]).Trim();
            sAfterDefAssistantTCompare = Convert.ToString(doAdjustResultCompare["AfterDefAssistantT_Id"]).Trim();
            sAfterDefTextO = Convert.ToString(doAdjustResult["AfterDefTextO"]).Trim();
            sAfterDefTextOCompare = Convert.ToString(doAdjustResultCompare["AfterDefTextO"]).Trim();
            sAfterDefTextT = Convert.ToString(doAdjustResult["AfterDefTextT"]).Trim();
            sAfterDefTextTCompare = Convert.ToString(doAdjustResultCompare["AfterDefTextT"]).Trim();

            // Quantity threshold and validity dates of both rows; a null date converts to
            // DateTime.MinValue, so two rows without dates compare equal.
            Decimal dWanted = Convert.ToDecimal(doAdjustResult["ToQty"]);
            DateTime dAjustEffeicveDate = Convert.ToDateTime(doAdjustResult["AfterEffDate"]);
            DateTime dAjustUneffectiveDate = Convert.ToDateTime(doAdjustResult["AfterUnEffDate"]);
            Decimal dWantedCompare = Convert.ToDecimal(doAdjustResultCompare["ToQty"]);
            DateTime dAjustEffeicveDateCompare = Convert.ToDateTime(doAdjustResultCompare["AfterEffDate"]);
            DateTime dAjustUneffectiveDateCompare = Convert.ToDateTime(doAdjustResultCompare["AfterUnEffDate"]);

            #endregion
         
            if (sPriceObject == "A")
            {
                // The exact-duplicate test runs first and returns, so a pair with identical keys
                // and identical dates gets only the duplicate message, never the overlap message
                // too.
                if (lAuxPropId == lCompareAuxPropId && lUintId == lCompareUintId && dAjustEffeicveDate == dAjustEffeicveDateCompare && dAjustUneffectiveDate == dAjustUneffectiveDateCompare && dWanted == dWantedCompare && lBomId == lCompareBomId && sLotId == sCompareLotId && (sAfterDefOId == sAfterDefOIdCompare && sAfterDefTId == sAfterDefTIdCompare && sAfterDefAssistantO == sAfterDefAssistantOCompare && sAfterDefAssistantT == sAfterDefAssistantTCompare && sAfterDefTextO == sAfterDefTextOCompare && sAfterDefTextT == sAfterDefTextTCompare))
                {

                    String sErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料和第 {1} 行物料的 [ 物料编码 + 单位 + BOM版本 + 批号 + 辅助属性 + 至 + 调后生效日 + 调后失效日 + 自定义字段 ] 重复！", "005129000033486", SubSystemType.SCM),
                        doAdjustResult["Seq"], doAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(sErrorMsg);
                    return;
                }
                else if (lAuxPropId == lCompareAuxPropId && lUintId == lCompareUintId && dWanted == dWantedCompare && lBomId == lCompareBomId && sLotId == sCompareLotId && (sAfterDefOId == sAfterDefOIdCompare && sAfterDefTId == sAfterDefTIdCompare && sAfterDefAssistantO == sAfterDefAssistantOCompare && sAfterDefAssistantT == sAfterDefAssistantTCompare && sAfterDefTextO == sAfterDefTextOCompare && sAfterDefTextT == sAfterDefTextTCompare))
                {
                    // A pair passes only if one row lies wholly after the other, with the earlier
                    // row's expiry strictly before the later row's effective date. Example with
                    // day numbers: days 1–10 against 11–20 passes, since 10 < 11 and 11 <= 20;
                    // days 1–10 against 10–20 fails, because a shared boundary day counts as
                    // overlap.
                    if (!((dAjustUneffectiveDateCompare < dAjustEffeicveDate) && (dAjustEffeicveDate <= dAjustUneffectiveDate)) && !((dAjustUneffectiveDate < dAjustEffeicveDateCompare) && (dAjustEffeicveDateCompare <= dAjustUneffectiveDateCompare)))
                    {
                        String sErrorMsg = string.Format(ResManager.LoadKDString("物料、辅助属性、BOM版本、批号、单位、至、自定义字段相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "005129000033487", SubSystemType.SCM),
                                doAdjustResult["Seq"], doAdjustResultCompare["Seq"]);

                        sbErrorMsg.AppendLine(sErrorMsg);
                        return;
                    }
                }
            }
            else if (sPriceObject == "B")
            {
                // For "B" the key is quantity, unit and the custom fields only; auxiliary
                // property, BOM and lot take no part.
                if (dWanted == dWantedCompare && lUintId == lCompareUintId && dAjustEffeicveDate == dAjustEffeicveDateCompare && dAjustUneffectiveDate == dAjustUneffectiveDateCompare && (sAfterDefOId == sAfterDefOIdCompare && sAfterDefTId == sAfterDefTIdCompare && sAfterDefAssistantO == sAfterDefAssistantOCompare && sAfterDefAssistantT == sAfterDefAssistantTCompare && sAfterDefTextO == sAfterDefTextOCompare && sAfterDefTextT == sAfterDefTextTCompare))
                {

                    String sErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料分组和第 {1} 行物料分组的 [ 物料分组编码 + 至 + 调后生效日 + 调后失效日 + 自定义字段 ] 重复！", "004103000024982", SubSystemType.SCM),
                        doAdjustResult["Seq"],
                        doAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(sErrorMsg);
                    return;
                }
                else if (dWanted == dWantedCompare && lUintId == lCompareUintId && (sAfterDefOId == sAfterDefOIdCompare && sAfterDefTId == sAfterDefTIdCompare && sAfterDefAssistantO == sAfterDefAssistantOCompare && sAfterDefAssistantT == sAfterDefAssistantTCompare && sAfterDefTextO == sAfterDefTextOCompare && sAfterDefTextT == sAfterDefTextTCompare))

                {
                    // Same overlap rule as for materials; this is the last step, so at most one
                    // message is added per pair.
                    if (!((dAjustUneffectiveDateCompare < dAjustEffeicveDate) && (dAjustEffeicveDate <= dAjustUneffectiveDate)) && !((dAjustUneffectiveDate < dAjustEffeicveDateCompare) && (dAjustEffeicveDateCompare <= dAjustUneffectiveDateCompare)))
                    {
                        String sErrorMsg = string.Format(ResManager.LoadKDString("物料分组、单位、至、自定义字段相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "004103000024990", SubSystemType.SCM),
                        doAdjustResult["Seq"],
                        doAdjustResultCompare["Seq"]);

                        sbErrorMsg.AppendLine(sErrorMsg);
                    }
                }
            }
        }
    }
}
