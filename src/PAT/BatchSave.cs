/*
 * Handles saving a sales batch price-adjustment bill through three hooks. OnPreparePropertys asks
 * for the entry fields read here to be loaded, and OnAddValidators registers BatchSaveValidator
 * against the bill header. BeforeExecuteOperationTransaction turns blank custom base-data ids into
 * "0". BeginOperationTransaction fills a row's missing before-adjustment price and validity dates
 * from the matching entry of the row's own price list. The validator gathers every missing-field,
 * duplicate and overlapping-date message for one bill into a single buffer and raises at most one
 * error per bill. Rows with price object "A" are keyed by material and its attributes, and rows
 * with "B" by material group.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 销售批量调价单保存操作
    /// </summary>
    [Description("销售批量调价单保存操作")]
    public class BatchSave : AbstractOperationServicePlugIn
    {

        /**
         * 验证前准备需要用的数据包
         * 预加载数据包
         * 加载之后框架自动加载validators对象里的"BillHead"节点里的所有字段信息，
         * 而其他非业务字段信息则需要自己预加载下
         * */
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Several of these keys feed the duplicate check (FToQty, FAuxPropId, FMatUnitId,
            // FAfterEffDate, FAfterUnEffDate) and the price list lookup (FPriceListId,
            // FMaterialId). If one of them reads back as null, the Convert calls later turn it
            // into 0, an empty string or DateTime.MinValue, which quietly changes which rows
            // match.
            e.FieldKeys.Add("FPriceListId");
            e.FieldKeys.Add("FAdjustType");
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FMaterialTypeIdA");
            e.FieldKeys.Add("FToQty");
            e.FieldKeys.Add("FAfterPrice");
            e.FieldKeys.Add("FAfterDownPrice");
            e.FieldKeys.Add("FAfterEffDate");
            e.FieldKeys.Add("FAfterUnEffDate");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FUnEffective");
            e.FieldKeys.Add("FMatUnitId");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 加入保存校验
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // EntityKey FBillHead binds the validator to the bill header. Validate therefore gets
            // one entity per bill and walks SAL_BATCHADJUSTENTRY itself, so it can compare the
            // rows against each other.
            BatchSaveValidator validator = new BatchSaveValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
            base.OnAddValidators(e);
        }

        /// <summary>
        /// 开启事务之前
        /// </summary>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            //处理定义基础资料和定义字符串字段为null的情况，以免保存单据时报错
            foreach (ExtendedDataEntity row in e.SelectedRows)
            {
                DynamicObject docSalAdjust = row.DataEntity;
                DynamicObjectCollection docSalAdjustResults = docSalAdjust["SAL_BATCHADJUSTENTRY"] as DynamicObjectCollection;
                DynamicObject docSalAdjustResult = null;
                // Only a null, empty or whitespace id in the four fields (before and after, O and
                // T) is replaced with the string "0"; a non-blank id is kept. Convert.ToString
                // turns null into an empty string, so Trim is never called on null.
                int iRowSums = docSalAdjustResults.Count;
                for (int i = 0; i < iRowSums; i++)
                {
                    docSalAdjustResult = docSalAdjustResults[i];
                    if (string.IsNullOrWhiteSpace(Convert.ToString(docSalAdjustResult["BeforeDefBaseDataO_Id"]).Trim()))
                    {
                        docSalAdjustResult["BeforeDefBaseDataO_Id"] = "0";
                    }
                    if (string.IsNullOrWhiteSpace(Convert.ToString(docSalAdjustResult["AfterDefBaseDataO_Id"]).Trim()))
                    {
                        docSalAdjustResult["AfterDefBaseDataO_Id"] = "0";
                    }
                    if (string.IsNullOrWhiteSpace(Convert.ToString(docSalAdjustResult["BeforeDefBaseDataT_Id"]).Trim()))
                    {
                        docSalAdjustResult["BeforeDefBaseDataT_Id"] = "0";
                    }
                    if (string.IsNullOrWhiteSpace(Convert.ToString(docSalAdjustResult["AfterDefBaseDataT_Id"]).Trim()))
                    {
                        docSalAdjustResult["AfterDefBaseDataT_Id"] = "0";
                    }
                }
            }
        }

        /// <summary>
        /// 提取基准价之前/前后价格
        /// </summary>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // A call with no bills returns at once and changes nothing.
            if (e.DataEntitys == null || e.DataEntitys.Length == 0)
            {
                return;
            }

            foreach (DynamicObject docSalAdjust in e.DataEntitys)
            {
                DynamicObjectCollection docSalAdjustResults = docSalAdjust["SAL_BATCHADJUSTENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject docSalAdjustResult in docSalAdjustResults)
                {
                    // Missing before-values get defaults: a null date becomes an empty string and
                    // a null price becomes 0. A stored price of 0 is therefore treated the same as
                    // no price.
                    string sBeforeEffDate = docSalAdjustResult["BeforeEffDate"] == null ? "" : Convert.ToString(docSalAdjustResult["BeforeEffDate"]);
                    string sBeforeUnEffDate = docSalAdjustResult["BeforeUnEffDate"] == null ? "" : Convert.ToString(docSalAdjustResult["BeforeUnEffDate"]);
                    decimal dBeforePrice = docSalAdjustResult["BeforePrice"] == null ? 0 : Convert.ToDecimal(docSalAdjustResult["BeforePrice"]);
                    // Rows whose adjust type is "A" are never looked up and keep whatever
                    // before-values they carry.
                    string sAdjustType = docSalAdjustResult["AdjustType"] == null ? "" : Convert.ToString(docSalAdjustResult["AdjustType"]);
                    if (sAdjustType != "A") // 全国调价只批改价格
                    {
                        // The lookup runs only when at least one before-value is missing. Example:
                        // price 12.5 with both dates set skips the row. Price 0 with both dates
                        // set does the lookup, but only the price is written back.
                        if (dBeforePrice == 0 || string.IsNullOrWhiteSpace(sBeforeEffDate) || string.IsNullOrWhiteSpace(sBeforeUnEffDate))
                        {
                            #region 价格调改，更新基础算法
                            // PriceObject chooses the match rule below. "A" matches a price list
                            // entry by material and its attributes; any other value, including
                            // empty, matches by material group.
                            string sPriceObject = Convert.ToString(docSalAdjustResult["PriceObject"]);
                            ///调价单只传2个基础属性：物料编码，物料分组编码
                            DynamicObject docMatId = docSalAdjustResult["MaterialId"] as DynamicObject;
                            // A missing reference becomes id 0. Since Convert.ToInt64 also turns a
                            // null entry id into 0, a row with no material can match only entries
                            // that have no material either.
                            long lMaterialId = docMatId == null ? 0 : Convert.ToInt64(docMatId["Id"]);
                            DynamicObject docMatGroup = docSalAdjustResult["MaterialGroupId"] as DynamicObject;
                            long lMaterialGroup = docMatGroup == null ? 0 : Convert.ToInt64(docMatGroup["Id"]);

                            DynamicObject docUnitID = docSalAdjustResult["MatUnitId"] as DynamicObject;
                            long lPriceListUnitId = docUnitID == null ? 0 : Convert.ToInt64(docUnitID["Id"]);

                            ///价格表上单位换算到调价单上的单位的比例
                            decimal dPriceListToQty = Convert.ToDecimal(docSalAdjustResult["ToQty"]);

                            DynamicObject docPriceAuxPty = docSalAdjustResult["AuxPropId"] as DynamicObject;
                            long sPriceAuxPty = docPriceAuxPty == null ? 0 : Convert.ToInt64(docPriceAuxPty["Id"]);
                            DynamicObject docBomId = docSalAdjustResult["BomId"] as DynamicObject;
                            long lBomId = docBomId == null ? 0 : Convert.ToInt64(docBomId["Id"]);
                            string sLot = docSalAdjustResult["Lot_Text"] == null ? " " : Convert.ToString(docSalAdjustResult["Lot_Text"]);

                            //根据基础算法查询出上次调的价格

                            DynamicObject dynPriceList = docSalAdjustResult["PriceListId"] as DynamicObject;
                            // With no price list, or a price list without entries, the row keeps
                            // its missing values and no error is raised.
                            if (dynPriceList != null)
                            {
                                DynamicObjectCollection priceListCollection = dynPriceList["SAL_PRICELISTENTRY"] as DynamicObjectCollection;
                                if (priceListCollection != null && priceListCollection.Count > 0)
                                {
                                    DynamicObject docPriceDetail = null;
                                    // A material row must equal the entry on all six of material,
                                    // ToQty, unit, aux property, BOM and lot text. ToQty is
                                    // compared as a decimal, so 1 and 1.0 match. Of the matches,
                                    // the one with the largest SEQ is taken, or null when nothing
                                    // matches.
                                    if (sPriceObject == "A")
                                    {
                                        //取得最新的生成时间
                                        docPriceDetail = priceListCollection.Where(p =>
                                        {
                                            if (Convert.ToInt64(p["MaterialId_Id"]) == lMaterialId &&
                                                Convert.ToDecimal(p["ToQty"]) == dPriceListToQty &&
                                                Convert.ToInt64(p["UnitID_Id"]) == lPriceListUnitId &&
                                                Convert.ToInt64(p["AuxPropId_Id"]) == sPriceAuxPty &&
                                                Convert.ToInt64(p["BomId_Id"]) == lBomId &&
                                                Convert.ToString(p["Lot_Text"]) == sLot)
                                                return true;
                                            else
                                                return false;
                                        })
                                            .OrderBy(p => p["MaterialId"])
                                            .OrderByDescending(p => p["SEQ"])
                                            .FirstOrDefault();
                                    }
                                    else
                                    {
                                        //取得最新的生成时间
                                        docPriceDetail = priceListCollection.Where(p =>
                                        {
                                            // A group row matches on material group, unit and
                                            // ToQty only; aux property, BOM and lot are not
                                            // compared. Of the matches, the one with the largest
                                            // SEQ is taken.
                                            if (Convert.ToInt64(p["MaterialGroupId_Id"]) == lMaterialGroup
                                                && Convert.ToInt64(p["UnitID_Id"]) == lPriceListUnitId &&
                                                Convert.ToDecimal(p["ToQty"]) == dPriceListToQty)
                                                return true;
                                            else
                                                return false;
                                        })
                                        .OrderBy(p => p["MaterialId"])
                                        .OrderByDescending(p => p["SEQ"])
                                        .FirstOrDefault();
                                    }
                                    // Each missing value is filled on its own: the price when it
                                    // was 0, and each date when it was blank and the entry has
                                    // one. Example: price 0 with dates set gets only the entry's
                                    // Price. If that Price is null, 0 is written back and the row
                                    // stays priceless.
                                    if (docPriceDetail != null)
                                    {
                                        //如果调价单原来价格不存在，则取价格表上的价格
                                        if (dBeforePrice == 0)
                                        {
                                            decimal dPrice = docPriceDetail["Price"] == null ? 0 : Convert.ToDecimal(docPriceDetail["Price"]);
                                            docSalAdjustResult["BeforePrice"] = dPrice;
                                        }

                                        //如果调价单原来有效期不存在，则取价格表上的有效期
                                        if (string.IsNullOrWhiteSpace(sBeforeEffDate) && docPriceDetail["EffectiveDate"] != null)
                                        {
                                            docSalAdjustResult["BeforeEffDate"] = docPriceDetail["EffectiveDate"];
                                        }
                                        if (string.IsNullOrWhiteSpace(sBeforeUnEffDate) && docPriceDetail["ExpiryDate"] != null)
                                        {
                                            docSalAdjustResult["BeforeUnEffDate"] = docPriceDetail["ExpiryDate"];
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rejects a bill whose adjustment rows leave out their material or material group. It also
    /// rejects rows on the same price list that repeat the same key with equal or overlapping
    /// after-adjustment validity.
    /// </summary>
    internal class BatchSaveValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {

            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                DynamicObjectCollection docSalAdjustResults = dataEntity["SAL_BATCHADJUSTENTRY"] as DynamicObjectCollection;

                string sPriceObject = "A";
                string Id = Convert.ToString(dataEntity["Id"]);
                // Each bill is checked on its own; rows of different bills are never compared.
                CheckDuplicaton(dataEntity, docSalAdjustResults, sPriceObject, Id, validateContext);
            }
        }

        /// <summary>
        /// Fills one buffer per bill, must-fill messages first and duplicate messages after them. A
        /// non-empty buffer becomes a single error-level entry.
        /// </summary>
        private void CheckDuplicaton(ExtendedDataEntity dataEntity, DynamicObjectCollection docSalAdjustResults, string sPriceObject, string sBillPkId, ValidateContext validateContext)
        {
            int iRowSums = docSalAdjustResults.Count;
            StringBuilder sbErrorMsg = new StringBuilder();
            //检查第2步中物料编码、物料分组编码是否录入
            this.CheckMustFillByPriceObject(docSalAdjustResults, iRowSums, sbErrorMsg);
            //检查第2步中物料编码、物料分组编码是否有重复
            this.CheckDuplicationByPriceObject(docSalAdjustResults, iRowSums, sPriceObject, sbErrorMsg);

            if (sbErrorMsg.Length > 0)
            {
                string newstr = sbErrorMsg.ToString();
                // The text is cut to 1700 characters. A bill with many conflicts then shows only
                // the leading messages, and the last one may end mid-sentence.
                if (sbErrorMsg.Length > 1700)
                {
                    newstr = newstr.Substring(0, 1700);
                }
                // The error carries the bill's DataEntityIndex and RowIndex rather than any entry
                // row's, under code SALADJUST002.
                validateContext.AddError(null, new ValidationErrorInfo("", sBillPkId, dataEntity.DataEntityIndex, dataEntity.RowIndex, "SALADJUST002", newstr, "", ErrorLevel.Error));
            }
        }

        /// <summary>
        /// 检查第2步明细中物料编码、物料分组编码是否录入
        /// </summary>
        private void CheckMustFillByPriceObject(DynamicObjectCollection docSalAdjustResults, int iRowSums, StringBuilder sbErrorMsg)
        {
            // PriceObject "A" requires a material. Every other value, including a null one that
            // converts to empty, requires a material group. Each message names the row by its Seq
            // value, not by its index.
            for (var iRow = 0; iRow < iRowSums; iRow++)
            {
                //调价对象
                DynamicObject docSalAdjustResult = docSalAdjustResults[iRow];
                string sPriceObject = Convert.ToString(docSalAdjustResult["PriceObject"]);
                if (sPriceObject == "A")
                {
                    DynamicObject docMatId = docSalAdjustResult["MaterialId"] as DynamicObject;
                    if (docMatId == null)
                    {
                        string strErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行的物料编码是必录项！", "004103000024979", SubSystemType.SAL), docSalAdjustResult["Seq"]);
                        sbErrorMsg.AppendLine(strErrorMsg);
                    }
                }
                else
                {
                    DynamicObject docMatGroupId = docSalAdjustResult["MaterialGroupId"] as DynamicObject;
                    if (docMatGroupId == null)
                    {
                        string strErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行的物料分组编码是必录项！", "004103000024978", SubSystemType.SAL), docSalAdjustResult["Seq"]);
                        sbErrorMsg.AppendLine(strErrorMsg);
                    }
                }
            }
        }

        /// <summary>
        /// 检查明细中物料编码、物料分组编码有无重复
        /// </summary>
        private void CheckDuplicationByPriceObject(DynamicObjectCollection docSalAdjustResults, int iRowSums, string sPriceObject, StringBuilder sbErrorMsg)
        {
            // The price list ids are declared outside the pair loop but are reassigned for every
            // pair before they are used.
            long lPriceListID1 = 0;
            long lPriceListID2 = 0;
            // Every unordered pair is compared once, lower index first. With 3 rows the pairs are
            // (0,1), (0,2) and (1,2), so n rows cost n(n-1)/2 comparisons.
            for (var iRow = 0; iRow < iRowSums; iRow++)
            {
                //调价对象
                DynamicObject docSalAdjustResult = docSalAdjustResults[iRow];
                // Rows with different PriceObject values are never compared, so a material row and
                // a group row never conflict here.
                string sPriceObject1 = Convert.ToString(docSalAdjustResult["PriceObject"]);
                for (int rowMerge = iRow + 1; rowMerge < iRowSums; rowMerge++)
                {
                    DynamicObject docSalAdjustResultCompare = docSalAdjustResults[rowMerge];
                    string sPriceObject2 = Convert.ToString(docSalAdjustResultCompare["PriceObject"]);
                    //第1、2步中调价对象需相同
                    if (sPriceObject1 != sPriceObject2)
                    {
                        continue;
                    }
                    long lMaterialId1 = 0;
                    long lMaterialId2 = 0;
                    long lMaterialGroupId1 = 0;
                    long lMaterialGroupId2 = 0;
                    // Material rows load material ids and group rows load group ids; the other
                    // pair of ids stays 0.
                    if (sPriceObject1 == "A")
                    {
                        lPriceListID1 = Convert.ToInt64(docSalAdjustResult["PriceListId_Id"]);
                        lPriceListID2 = Convert.ToInt64(docSalAdjustResultCompare["PriceListId_Id"]);
                        lMaterialId1 = Convert.ToInt64(docSalAdjustResult["MaterialId_Id"]);
                        lMaterialId2 = Convert.ToInt64(docSalAdjustResultCompare["MaterialId_Id"]);
                    }
                    else
                    {
                        lPriceListID1 = Convert.ToInt64(docSalAdjustResult["PriceListId_Id"]);
                        lPriceListID2 = Convert.ToInt64(docSalAdjustResultCompare["PriceListId_Id"]);
                        lMaterialGroupId1 = Convert.ToInt64(docSalAdjustResult["MaterialGroupId_Id"]);
                        lMaterialGroupId2 = Convert.ToInt64(docSalAdjustResultCompare["MaterialGroupId_Id"]);  
                    }
                    // && binds tighter than ||, so the test reads (A, same material, same price
                    // list) or (B, same group, same price list). Rows with any other PriceObject
                    // never reach Check, and rows on different price lists never conflict.
                    if (sPriceObject1 == "A" && lMaterialId1 == lMaterialId2 && lPriceListID1 == lPriceListID2 || sPriceObject1 == "B" && lMaterialGroupId1 == lMaterialGroupId2 && lPriceListID1 == lPriceListID2)
                    {
                        this.Check(sPriceObject1, docSalAdjustResult, docSalAdjustResultCompare, sbErrorMsg);
                    }
                }
            }
        }

        /// <summary>
        /// 比较明细中物料编码、物料分组编码的合理性(重复性)
        /// </summary>
        private void Check(string sPriceObject, DynamicObject doSalAdjustResult, DynamicObject doSalAdjustResultCompare, StringBuilder sbErrorMsg)
        {

            // These defaults stay only for fields the chosen branch does not read. For "B" rows,
            // aux property, BOM and lot remain 0 or empty on both sides and so never tell two rows
            // apart.
            long lMaterialId = 0;
            long lMaterialId_Compare = 0;
            long lAuxPropId = 0;
            long lAuxPropId_Compare = 0;
            long lBomId = 0;
            long lBomId_Compare = 0;
            string sLot = string.Empty;
            string sLot_Compare = string.Empty;
            string sResultDefBaseDataO = "0";
            string sResultDefBaseDataO_Compare = "0";
            string sResultDefBaseDataT = "0";
            string sResultDefBaseDataT_Compare = "0";
            string sResultAssistantO = string.Empty;
            string sResultAssistantO_Compare = string.Empty;
            string sResultAssistantT = string.Empty;
            string sResultAssistantT_Compare = string.Empty;
            string sNewDefTextO = string.Empty;
            string sNewDefTextO_Compare = string.Empty;
            string sNewDefTextT = string.Empty;
            string sNewDefTextT_Compare = string.Empty;
            if (sPriceObject == "A")
            {
                // For material rows lMaterialId holds the unit id here. The material itself was
                // already matched by CheckDuplicationByPriceObject.
                lMaterialId = Convert.ToInt64(doSalAdjustResult["MatUnitId_Id"]);
                lMaterialId_Compare = Convert.ToInt64(doSalAdjustResultCompare["MatUnitId_Id"]);
                lAuxPropId = Convert.ToInt64(doSalAdjustResult["AuxPropId_Id"]);
                lAuxPropId_Compare = Convert.ToInt64(doSalAdjustResultCompare["AuxPropId_Id"]);
                lBomId = Convert.ToInt64(doSalAdjustResult["BomId_Id"]);
                lBomId_Compare = Convert.ToInt64(doSalAdjustResultCompare["BomId_Id"]);
                // Lot text is trimmed, so "L1" and " L1 " count as the same lot.
                sLot = Convert.ToString(doSalAdjustResult["Lot_Text"]).Trim();
                sLot_Compare = Convert.ToString(doSalAdjustResultCompare["Lot_Text"]).Trim();
            }
            // Custom fields are compared as trimmed strings for both price objects, and a null
            // value becomes an empty string.
            sResultDefBaseDataO = Convert.ToString(doSalAdjustResult["AfterDefBaseDataO_Id"]).Trim();
            sResultDefBaseDataO_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefBaseDataO_Id"]).Trim();
            sResultDefBaseDataT = Convert.ToString(doSalAdjustResult["AfterDefBaseDataT_Id"]).Trim();
            sResultDefBaseDataT_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefBaseDataT_Id"]).Trim();
            sResultAssistantO = Convert.ToString(doSalAdjustResult["AfterDefAssistantO_Id"]).Trim();
            sResultAssistantO_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefAssistantO_Id"]).Trim();
            sResultAssistantT = Convert.ToString(doSalAdjustResult["AfterDefAssistantT_Id"]).Trim();
            sResultAssistantT_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefAssistantT_Id"]).Trim();
            sNewDefTextO = Convert.ToString(doSalAdjustResult["AfterDefTextO"]).Trim();
            sNewDefTextO_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefTextO"]).Trim();
            sNewDefTextT = Convert.ToString(doSalAdjustResult["AfterDefTextT"]).Trim();
            sNewDefTextT_Compare = Convert.ToString(doSalAdjustResultCompare["AfterDefTextT"]).Trim();
            decimal decToQty = Convert.ToDecimal(doSalAdjustResult["ToQty"]);
            // A missing date converts to DateTime.MinValue, so two rows that both lack after-dates
            // compare as equal.
            DateTime dtSeEffDate = Convert.ToDateTime(doSalAdjustResult["AfterEffDate"]);
            DateTime dtUnEffDate = Convert.ToDateTime(doSalAdjustResult["AfterUnEffDate"]);
            decimal decToQty_Compare = Convert.ToDecimal(doSalAdjustResultCompare["ToQty"]);
            DateTime dtSeEffDate_Compare = Convert.ToDateTime(doSalAdjustResultCompare["AfterEffDate"]);
            DateTime dtUnEffDate_Compare = Convert.ToDateTime(doSalAdjustResultCompare["AfterUnEffDate"]);
            if (sPriceObject == "A")
            {
                // A match on every key and on both after-dates is reported as a duplicate. The
                // overlap branch is tried only when this one fails, so a pair gets at most one
                // message.
                if (lAuxPropId == lAuxPropId_Compare && lMaterialId == lMaterialId_Compare && decToQty == decToQty_Compare
                               && dtSeEffDate == dtSeEffDate_Compare && dtUnEffDate == dtUnEffDate_Compare
                               && lBomId == lBomId_Compare && sLot == sLot_Compare && sResultDefBaseDataO == sResultDefBaseDataO_Compare
                               && sResultDefBaseDataT == sResultDefBaseDataT_Compare && sResultAssistantO == sResultAssistantO_Compare
                               && sResultAssistantT == sResultAssistantT_Compare
                               && sNewDefTextO == sNewDefTextO_Compare && sNewDefTextT == sNewDefTextT_Compare)
                {
                    string strErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料和第 {1} 行物料的 [ 物料编码 + 单位 + BOM版本 + 批号 + 辅助属性 + 至 + 调后生效日 + 调后失效日 + 自定义字段 ] 重复！", "005129000033486", SubSystemType.SAL), doSalAdjustResult["Seq"], doSalAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(strErrorMsg);
                }
                else if (lAuxPropId == lAuxPropId_Compare && lMaterialId == lMaterialId_Compare && decToQty == decToQty_Compare
                               && lBomId == lBomId_Compare && sLot == sLot_Compare && sResultDefBaseDataO == sResultDefBaseDataO_Compare
                               && sResultDefBaseDataT == sResultDefBaseDataT_Compare && sResultAssistantO == sResultAssistantO_Compare
                               && sResultAssistantT == sResultAssistantT_Compare
                               && sNewDefTextO == sNewDefTextO_Compare && sNewDefTextT == sNewDefTextT_Compare
                               && !(dtUnEffDate_Compare < dtSeEffDate && dtSeEffDate <= dtUnEffDate)
                               && !(dtUnEffDate < dtSeEffDate_Compare && dtSeEffDate_Compare <= dtUnEffDate_Compare))
                {
                    // This branch fires when the keys match but neither row lies wholly after the
                    // other. Example in day numbers: rows on days 1–90 and 91–180 pass, while 1–90
                    // and 60–180 fail. A row that starts on the day the other ends also fails,
                    // because the test needs a strictly later start. A row whose start is after
                    // its own end never counts as the later row.
                    string strErrorMsg = string.Format(ResManager.LoadKDString("物料、辅助属性、BOM版本、批号、单位、至、自定义字段相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "005129000033487", SubSystemType.SAL), doSalAdjustResult["Seq"], doSalAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(strErrorMsg);
                }
            }
            else if (sPriceObject == "B")
            {
                // Item-group rows never read aux property, BOM or lot. Here lMaterialId and
                // lMaterialId_Compare hold the unit ids, so only quantity, unit, dates and custom
                // fields separate two group rows.
                lMaterialId = Convert.ToInt64(doSalAdjustResult["MatUnitId_Id"]);
                lMaterialId_Compare = Convert.ToInt64(doSalAdjustResultCompare["MatUnitId_Id"]);
                // Group rows are keyed on ToQty, unit, both after-dates and the custom fields. The
                // material group and price list were already matched by the caller.
                if (decToQty == decToQty_Compare && lMaterialId == lMaterialId_Compare && dtSeEffDate == dtSeEffDate_Compare
                               && dtUnEffDate == dtUnEffDate_Compare && sResultDefBaseDataO == sResultDefBaseDataO_Compare
                               && sResultDefBaseDataT == sResultDefBaseDataT_Compare
                               && sResultAssistantO == sResultAssistantO_Compare && sResultAssistantT == sResultAssistantT_Compare
                               && sNewDefTextO == sNewDefTextO_Compare && sNewDefTextT == sNewDefTextT_Compare)
                {
                    string strErrorMsg = string.Format(ResManager.LoadKDString("第 {0} 行物料分组和第 {1} 行物料分组的 [ 物料分组编码 + 至 + 调后生效日 + 调后失效日 + 自定义字段 ] 重复！", "004103000024982", SubSystemType.SAL), doSalAdjustResult["Seq"], doSalAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(strErrorMsg);
                }
                else if (decToQty == decToQty_Compare && lMaterialId == lMaterialId_Compare
                               && sResultDefBaseDataO == sResultDefBaseDataO_Compare
                               && sResultDefBaseDataT == sResultDefBaseDataT_Compare
                               && sResultAssistantO == sResultAssistantO_Compare && sResultAssistantT == sResultAssistantT_Compare
                               && sNewDefTextO == sNewDefTextO_Compare && sNewDefTextT == sNewDefTextT_Compare
                                && !(dtUnEffDate_Compare < dtSeEffDate && dtSeEffDate <= dtUnEffDate)
                                && !(dtUnEffDate < dtSeEffDate_Compare && dtSeEffDate_Compare <= dtUnEffDate_Compare))
                {
                    // The same overlap test as for material rows, without aux property, BOM or
                    // lot. Group rows with equal unit, ToQty and custom fields must have date
                    // ranges where one starts strictly after the other ends.
                    string strErrorMsg = string.Format(ResManager.LoadKDString("物料分组、单位、至、自定义字段相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "004103000024990", SubSystemType.SAL), doSalAdjustResult["Seq"], doSalAdjustResultCompare["Seq"]);
                    sbErrorMsg.AppendLine(strErrorMsg);
                }
            }
        }
    }
}
