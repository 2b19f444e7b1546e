/*
 * Applies sales price adjustment bills to the sales price lists they name. SetEffective stores the
 * context in a shared field and takes either the given bills or every due bill found by a query.
 * For each bill it reloads the head price list, changes that list's entry rows in memory and saves
 * it, then sets the bill's effective status to S in the database. An adjustment row with an adjust
 * number rewrites the price list rows it was computed from. Any other row is merged by date range
 * against the latest comparable row, which may shorten that row and append a new one. The helpers
 * read the context field, so they work only after SetEffective has set it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Log;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT;
using Kingdee.BOS.Core.Enums;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 审批具体方法
    /// </summary>
    public class PlanAuditMethod
    {
        /// <summary>
        /// Shared context for the helpers. SetEffective assigns it before anything else. The
        /// one-argument LoadPriceListArray and SaveSalPriceList read this field instead of taking a
        /// parameter, so calling them before SetEffective runs leaves them with a null context.
        /// </summary>
        private Context ctx;
        /// <summary>
        /// 更新价目表
        /// </summary>
        /// <param name="dosAdjustPrices"></param>
        public bool SetEffective(Context cxt, DynamicObject[] dosAdjustPrices = null)
        {
            // Must come first, because the loop below reaches methods that read the field rather
            // than cxt.
            ctx = cxt;
            // Stays false when there are no bills, so an empty batch returns false rather than
            // true.
            bool isSuccess = false;
            //获取销售调价表
            if (dosAdjustPrices == null)
            {
                // Without an id the helper runs its date-and-status query instead of loading by
                // key, so only due bills are processed.
                dosAdjustPrices = LoadPriceListArray(ctx, null, "SAL_ADJUSTPRICE");
            }
            foreach (DynamicObject doAdjustPrice in dosAdjustPrices)
            {
                // Result entry rows of the bill. Each one becomes either an in-place update or a
                // date-range merge against the price list's rows.
                DynamicObjectCollection docSalAdjustPriceMaterials = doAdjustPrice["SAL_ADJUSTPRICERESULT"] as DynamicObjectCollection;

                // The price list referenced in the bill head. Only its Id and PriceObject are read
                // here.
                var PriceListIdHead = doAdjustPrice["PriceListIdHead"] as DynamicObject;
                //更新销售价目表
                var doPriceListArray = LoadPriceListArray(PriceListIdHead["Id"]);

                // PriceObject picks the matching mode. A matches by material, together with
                // auxiliary property, BOM and lot. Any other value takes the material group branch
                // in the helpers below.
                string sPriceObject = PriceListIdHead["PriceObject"].ToString();
                // Rows are changed in memory only. Nothing reaches the database until the save on
                // the next line.
                UpdateSalPriceList(docSalAdjustPriceMaterials, doPriceListArray, sPriceObject);
                // A failed save throws rather than returning false. The exception leaves
                // SetEffective, so this bill and any later ones keep status K.
                isSuccess = SaveSalPriceList(doPriceListArray, doAdjustPrice);
                // If false is returned, the status update below is skipped for this bill and the
                // rest of the batch is abandoned.
                if (!isSuccess)
                {
                    return false;
                }
                // The applied bill is marked effective, so the next scheduled run does not load it again.
                Kingdee.BOS.App.Data.DBUtils.Execute(ctx, "UPDATE T_SAL_ADJUSTPRICE SET FEFFECTIVESTATUS = 'S' WHERE FID = @FID", new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(doAdjustPrice["Id"])));
            }
            // Holds the result of the last bill's save only. Earlier failures have already
            // returned or thrown.
            return isSuccess;
        }
        /// <summary>
        /// Loads documents of the form named by documentName. With an id it loads that one document
        /// by key. Without an id it queries the SAL_ADJUSTPRICE form no matter which documentName
        /// is given, so that path only makes sense for adjustment bills.
        /// </summary>
        private DynamicObject[] LoadPriceListArray(Context ctx, object lPriceList = null, string documentName = "BD_SAL_PriceList")
        {
            IMetaDataService metaDataService = ServiceFactory.GetMetaDataService(ctx);
            FormMetadata priceListMeta = metaDataService.Load(ctx, documentName, true) as FormMetadata;
            BusinessInfo priceListBusinessInfo = priceListMeta.BusinessInfo;
            DynamicObjectType documentType = priceListBusinessInfo.GetDynamicObjectType();

            IViewService viewService = ServiceHelper.GetService<IViewService>();

            //通过生效日期更新销售价目表！过滤单据状态已审核，生效状态为K
            if (lPriceList == null)
            {
                ITimeService timeservice = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
                // Whether a bill is due is decided by the time service's system time, not the
                // local clock.
                DateTime systemCurrentTime = timeservice.GetSystemDateTime(ctx);
                // Due bills have a planned effective date at or before now, document status C and
                // effective status K. The time is formatted with the invariant culture so the
                // TO_DATE pattern parses it under any thread culture.
                var filter = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter
                {
                    FormId = "SAL_ADJUSTPRICE",
                    FilterClauseWihtKey = string.Format(" FPLANEFFECTIVEDATE <=TO_DATE('{0}','YYYY-MM-DD HH24:MI:SS') AND FDOCUMENTSTATUS='C' and FEffectiveStatus='K'", systemCurrentTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                };
                return viewService.Load(ctx, documentType, filter);
            }
            // Loading by key takes an array, so the single id is wrapped in a one-element list.
            List<object> priceListIdArray = new List<object>();
            priceListIdArray.Add(lPriceList);
            return viewService.Load(ctx, priceListIdArray.ToArray(), documentType);
        }

        /// <summary>
        /// Same as the id path above, but it always loads the sales price list form and uses the
        /// ctx field, so it depends on SetEffective having run.
        /// </summary>
        private DynamicObject[] LoadPriceListArray(object lPriceList)
        {
            List<object> priceListIdArray = new List<object>();
            priceListIdArray.Add(lPriceList);
            IMetaDataService metaDataService = ServiceFactory.GetMetaDataService(ctx);
            FormMetadata priceListMeta = metaDataService.Load(ctx, "BD_SAL_PriceList", true) as FormMetadata;
            BusinessInfo priceListBusinessInfo = priceListMeta.BusinessInfo;
            DynamicObjectType documentType = priceListBusinessInfo.GetDynamicObjectType();

            IViewService viewService = ServiceHelper.GetService<IViewService>();
            return viewService.Load(ctx, priceListIdArray.ToArray(), documentType);
        }

        /// <summary>
        /// 更新销售价目表
        /// </summary>
        /// <param name="docSalAdjustPriceMaterials"></param>
        /// <param name="doPriceListArray"></param>
        /// <param name="sPriceObject"></param>
        private void UpdateSalPriceList(DynamicObjectCollection docSalAdjustPriceMaterials, DynamicObject[] doPriceListArray, string sPriceObject)
        {
            // Only the first document is used, since the caller loads by a single id. An empty
            // result makes this indexing throw.
            DynamicObject doPriceList = doPriceListArray[0];
            // These entry rows are changed in place and also receive new rows, so the later save
            // persists both kinds of change.
            DynamicObjectCollection docPriceListMaterials = doPriceList["SAL_PRICELISTENTRY"] as DynamicObjectCollection;

            #region 更新价目表
            for (int i = 0; i < docSalAdjustPriceMaterials.Count; i++)
            {
                // A non-blank adjust number sends the row to the in-place update, which never adds
                // rows. A blank one sends it to the date-range merge, which may add a row.
                if (!string.IsNullOrWhiteSpace(docSalAdjustPriceMaterials[i]["AdjustNo"].ToString()))
                {
                    UpdatePriceListByMaterialsOrGroup(docSalAdjustPriceMaterials[i], docPriceListMaterials, sPriceObject, i);
                }
                else
                {
                    //检查物料是否存在多属性的情况
                    bool isAffectPrice = false;
                    // Rows without a material, such as material group rows, keep isAffectPrice
                    // false.
                    if (docSalAdjustPriceMaterials[i]["MaterialId"] != null)
                    {
                        DynamicObjectCollection matAuxPties = (docSalAdjustPriceMaterials[i]["MaterialId"] as DynamicObject)["MaterialAuxPty"] as DynamicObjectCollection;
                        if (matAuxPties != null && matAuxPties.Count > 0)
                        {
                            foreach (var matAuxPty in matAuxPties)
                            {
                                // Becomes true at the first auxiliary property with IsAffectPrice
                                // set. Later properties cannot reset it, because the check skips
                                // them once it is true.
                                if (matAuxPty != null && isAffectPrice == false)
                                {
                                    isAffectPrice = Convert.ToBoolean(matAuxPty["IsAffectPrice"]);
                                }
                            }
                        }
                    }
                    //插入新的记录
                    InsertPriceListByMaterialsOrGroup(docSalAdjustPriceMaterials[i], docPriceListMaterials, isAffectPrice, sPriceObject);
                }
            }
            #endregion
        }


        /// <summary>
        /// 保存新的价目表
        /// </summary>
        /// <param name="doPriceListArray"></param>
        /// <param name="doSalAdjustPrice"></param>
        private bool SaveSalPriceList(DynamicObject[] doPriceListArray, DynamicObject doSalAdjustPrice)
        {
            // Only ever returns true, because a failed save throws after logging its errors.
            bool isSucess = true;
            ISaveService saveService = ServiceHelper.GetService<ISaveService>();
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            ILogService logService = ServiceHelper.GetService<ILogService>();
            FormMetadata priceListMeta = metaDataService.Load(ctx, "BD_SAL_PriceList", true) as FormMetadata;
            BusinessInfo priceListBusinessInfo = priceListMeta.BusinessInfo;
            // Persists in one call every change that UpdateSalPriceList made to the loaded price
            // list.
            IOperationResult result = saveService.Save(ctx, priceListBusinessInfo, doPriceListArray, null, "");
            if (!result.IsSuccess)
            {
                isSucess = false;
                StringBuilder sb = new StringBuilder();
                // Each validation error is written to the system log under the price list form and
                // also collected, one per line, into the exception text.
                foreach (var info in result.ValidationErrors)
                {
                    sb.Append(info.Message);
                    sb.Append("\r\n");
                    LogObject logObject = new LogObject
                    {
                        Description = info.Message,
                        Environment = OperatingEnvironment.System,
                        OperateName = ResManager.LoadKDString("销售调价表更新销售价目表失败！", "005129030000997", SubSystemType.SCM),
                        ObjectTypeId = "BD_SAL_PriceList"
                    };
                    logService.WriteLog(ctx, logObject);
                }
                // The exception carries all collected messages and propagates out of SetEffective
                // before the bill's status update.
                throw new KDException("", ResManager.LoadKDString("销售调价表更新销售价目表失败！原因如下：", "005129030001000", SubSystemType.SCM) + "\r\n" + sb);
            }
            return isSucess;
        }

        /// <summary>
        /// 物料组或物料的处理
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial"></param>
        /// <param name="docPriceListMaterials"></param>
        private void UpdatePriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int i)
        {
            // Finds the price list rows whose current values equal the adjustment row's Before
            // values and overwrites them with the After values. The locals are declared outside
            // the loop and reassigned for each row.
            long nMaterialId = 0;
            long nAdjustMaterialId = 0;
            long nUnitId = 0;
            long nAdjustUnitId = 0;
            decimal nTo = 0;
            decimal nAdjustTo = 0;
            string sEffDate = "";
            string sAdjustEffDate = "";
            string sUnEffDate = "";
            string sAdjustUnEffDate = "";
            long nAuxId = 0;
            long nAdjustAuxId = 0;
            long nBomId = 0;
            long nAdjustBomId = 0;

            long nDefBaseDataOId = 0;
            long nAfterDefBaseDataOId = 0;
            long nDefBaseDataTId = 0;
            long nAfterDefBaseDataTId = 0;
            string nDefAssistantOId = "";
            string nAfterDefAssistantOId = "";
            string nDefAssistantTId = "";
            string nAfterDefAssistantTId = "";
            string nDefTextO = "";
            string nAfterDefTextO = "";
            string nDefTextT = "";
            string nAfterDefTextT = "";
            string nDefPriceO = "";
            string nAfterDefPriceO = "";
            string nDefPriceT = "";
            string nAfterDefPriceT = "";

            string nLotO = string.Empty;
            string nLotT = string.Empty;
            // Every row is checked and every match is changed. The loop does not stop at the first
            // hit.
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                #region 通过物料获取对应的价目表物料进行新增、更新
                var docPriceListMaterial = docPriceListMaterials[j];
                // Each nAfter local holds the adjustment's Before value for a custom field. It
                // must equal the row's current value for the row to count as the one that was
                // adjusted.
                nDefBaseDataOId = Convert.ToInt64(docPriceListMaterial["DefBaseDataO_Id"]);
                nAfterDefBaseDataOId = Convert.ToInt64(doSalAdjustPriceMaterial["BeforeDefBaseDataO_Id"]);
                nDefBaseDataTId = Convert.ToInt64(docPriceListMaterial["DefBaseDataT_Id"]);
                nAfterDefBaseDataTId = Convert.ToInt64(doSalAdjustPriceMaterial["BeforeDefBaseDataT_Id"]);
                nDefAssistantOId = Convert.ToString(docPriceListMaterial["DefAssistantO_Id"]);
                nAfterDefAssistantOId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantO_Id"]);
                nDefAssistantTId = Convert.ToString(docPriceListMaterial["DefAssistantT_Id"]);
                nAfterDefAssistantTId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantT_Id"]);
                nDefTextO = Convert.ToString(docPriceListMaterial["DefTextO"]);
                nAfterDefTextO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextO"]);
                nDefTextT = Convert.ToString(docPriceListMaterial["DefTextT"]);
                nAfterDefTextT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextT"]);
                nDefPriceO = Convert.ToString(docPriceListMaterial["DefaultPriceO"]);
                nAfterDefPriceO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceO"]);
                nDefPriceT = Convert.ToString(docPriceListMaterial["DefaultPriceT"]);
                nAfterDefPriceT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceT"]);

                nUnitId = Convert.ToInt64(docPriceListMaterial["UnitId_Id"]);
                // The adjustment row keeps its unit in MatUnitId, while the price list row keeps
                // it in UnitId.
                nAdjustUnitId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);


                // 根据不同的控制维度取对应的ID--ID为AuxPropId、MaterialId、MaterialGroupId
                if (sPriceObject == "A")
                {
                    // Material mode compares material ids. Group mode below puts the group ids
                    // into the same locals.
                    nMaterialId = Convert.ToInt64(docPriceListMaterial["MaterialId_Id"]);
                    nAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                    // Both quantities go through Convert.ToInt64, which rounds a decimal to the
                    // nearest whole number with halves to even. So 10.4 and 10 compare equal, and
                    // 10.5 becomes 10.
                    nTo = Convert.ToInt64(docPriceListMaterial["ToQty"]);
                    nAdjustTo = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    // Dates are compared by their string forms, so both sides must agree down to
                    // the time part.
                    sEffDate = Convert.ToString(docPriceListMaterial["EffectiveDate"]);
                    sAdjustEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    sUnEffDate = Convert.ToString(docPriceListMaterial["ExpiryDate"]);
                    sAdjustUnEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                    nAuxId = Convert.ToInt64(docPriceListMaterial["AuxPropId_Id"]);
                    nAdjustAuxId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);

                    nBomId = Convert.ToInt64(docPriceListMaterial["BomId_Id"]);
                    nAdjustBomId = Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]);

                    nLotO = Convert.ToString(docPriceListMaterial["Lot_Text"]).Trim();
                    nLotT = Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]).Trim();
                }
                else if (sPriceObject == "B")
                {
                    // Group mode does not read auxiliary property, BOM or lot. Those locals keep
                    // their earlier values, and the group comparison below does not use them.
                    nMaterialId = Convert.ToInt64(docPriceListMaterial["MaterialGroupId_Id"]);
                    nAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]);

                    nTo = Convert.ToInt64(docPriceListMaterial["ToQty"]);
                    nAdjustTo = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    sEffDate = Convert.ToString(docPriceListMaterial["EffectiveDate"]);
                    sAdjustEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    sUnEffDate = Convert.ToString(docPriceListMaterial["ExpiryDate"]);
                    sAdjustUnEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
                }
                #region 根据以上条件更新销售价目表
                // In material mode the key also includes auxiliary property, BOM, lot and the
                // Before date range, on top of the custom field values.
                if (sPriceObject == "A")
                {
                    // In material mode the dates are part of the key, together with auxiliary property,
                    // BOM and lot. BOM and lot are also overwritten, which has no effect
                    // because they already matched.
                    if (nMaterialId == nAdjustMaterialId && nUnitId == nAdjustUnitId && nTo == nAdjustTo && nAuxId == nAdjustAuxId && nBomId == nAdjustBomId && nLotO == nLotT
                        && sEffDate == sAdjustEffDate && sUnEffDate == sAdjustUnEffDate
                        && nDefBaseDataOId == nAfterDefBaseDataOId && nDefBaseDataTId == nAfterDefBaseDataTId && nDefAssistantOId == nAfterDefAssistantOId && nDefAssistantTId == nAfterDefAssistantTId
                        && nDefTextO == nAfterDefTextO && nDefTextT == nAfterDefTextT && nDefPriceO == nAfterDefPriceO && nDefPriceT == nAfterDefPriceT)
                    {
                        // Price, down price, the effective range and the custom fields all take
                        // the adjustment's After values.
                        docPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        docPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        docPriceListMaterial["BomId_Id"] = doSalAdjustPriceMaterial["BomId_Id"];
                        docPriceListMaterial["Lot_Text"] = doSalAdjustPriceMaterial["Lot_Text"];
                        docPriceListMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        docPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                        docPriceListMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        docPriceListMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        docPriceListMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        docPriceListMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];

                        docPriceListMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        docPriceListMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        docPriceListMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        docPriceListMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];

                        docPriceListMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        docPriceListMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];

                        docPriceListMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        docPriceListMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }
                else
                {
                    // Every mode other than A comes here. The key is the same as in material mode
                    // but without auxiliary property, BOM and lot.
                    if (nMaterialId == nAdjustMaterialId && nUnitId == nAdjustUnitId && nTo == nAdjustTo && sEffDate == sAdjustEffDate && sUnEffDate == sAdjustUnEffDate
                        && nDefBaseDataOId == nAfterDefBaseDataOId && nDefBaseDataTId == nAfterDefBaseDataTId && nDefAssistantOId == nAfterDefAssistantOId && nDefAssistantTId == nAfterDefAssistantTId
                        && nDefTextO == nAfterDefTextO && nDefTextT == nAfterDefTextT && nDefPriceO == nAfterDefPriceO && nDefPriceT == nAfterDefPriceT)
                    {
                        // Same overwrite as in material mode, except that BOM and lot are not
                        // touched.
                        docPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        docPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        docPriceListMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        docPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                        docPriceListMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        docPriceListMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        docPriceListMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        docPriceListMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];

                        docPriceListMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        docPriceListMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        docPriceListMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        docPriceListMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];

                        docPriceListMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        docPriceListMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];

                        docPriceListMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        docPriceListMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }
                #endregion
                #endregion
            }
        }

        /// <summary>
        /// 物料组或物料的处理（插入或修改）
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial"></param>
        /// <param name="docPriceListMaterials"></param>
        private void InsertPriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, bool isAffectPrice, string sPriceObject)
        {
            // Row type of the entry collection, used to build new rows of the right shape.
            DynamicObjectType priceListType = docPriceListMaterials.DynamicCollectionItemPropertyType;
            // Wraps the adjustment row. Its EffectiveDate and ExpiryDate are the range that the
            // branches below compare against.
            MetaPatEntryData salAdjustPriceMaterial = new MetaPatEntryData(doSalAdjustPriceMaterial);
            DynamicObject doPriceList = null;
            if (sPriceObject == "A")
            {
                // Candidates are matched on the After custom field values, and forbidden rows
                // (status B) are skipped. Dates are not part of the key. The row's ToQty is
                // compared as a decimal against the adjustment's ToQty rounded to a whole number.
                // Among the matches, the row with the latest expiry date is taken.
                doPriceList = docPriceListMaterials.Where
                    (

                        p => p["MaterialId"] != null &&
                        Convert.ToInt64(p["MaterialId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]) &&
                        Convert.ToInt64(p["AuxPropId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]) &&
                        Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]) &&
                        Convert.ToDecimal(p["ToQty"]) == Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]) &&
                        p["ForbidStatus"].ToString() != "B" &&
                        Convert.ToInt64(p["BomId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]) &&
                        Convert.ToString(p["Lot_Text"]) == Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]) &&
                        Convert.ToInt64(p["DefBaseDataO_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"]) &&
                        Convert.ToInt64(p["DefBaseDataT_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"]) &&
                        Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"]) &&
                        Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"]) &&
                        Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"]) &&
                        Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"]) &&
                        Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"]) &&
                        Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
                    ).OrderByDescending(p => p["ExpiryDate"]).FirstOrDefault();
            }
            else
            {
                // Group mode matches on material group, unit, quantity and the custom fields only.
                doPriceList = docPriceListMaterials.Where
                    (
                        p => p["MaterialGroupId"] != null &&
                        Convert.ToInt64(p["MaterialGroupId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]) &&
                        Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]) &&
                        Convert.ToDecimal(p["ToQty"]) == Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]) &&
                        p["ForbidStatus"].ToString() != "B" &&
                        Convert.ToInt64(p["DefBaseDataO_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"]) &&
                        Convert.ToInt64(p["DefBaseDataT_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"]) &&
                        Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"]) &&
                        Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"]) &&
                        Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"]) &&
                        Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"]) &&
                        Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"]) &&
                        Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
                    ).OrderByDescending(p => p["ExpiryDate"]).FirstOrDefault();
            }
            // With no comparable row, the adjustment simply becomes a new row.
            if (doPriceList == null)
            {
                InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, priceListType);
                return;
            }
            // The ranges below are compared as DateTime values, unlike the string comparison in
            // the update path.
            DateTime effectiveDate = Convert.ToDateTime(doPriceList["EffectiveDate"]);
            DateTime expiryDate = Convert.ToDateTime(doPriceList["ExpiryDate"]);
            #region  判断生效日期需要重新插入一条，还是直接更新
            // The branch order matters. Identical ranges are checked first, so a row with the same
            // start but a different end falls into the next branch and throws.
            if (effectiveDate == salAdjustPriceMaterial.EffectiveDate && expiryDate == salAdjustPriceMaterial.ExpiryDate)
            {
                DynamicObject doPriceListEntry = doPriceList;
                if (doPriceListEntry != null)
                {
                    // With an identical range the row is updated in place from the After price,
                    // down price and dates, and no row is added.
                    doPriceListEntry["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                    doPriceListEntry["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                    doPriceListEntry["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                    doPriceListEntry["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    return;
                }
            }
            else if (effectiveDate >= salAdjustPriceMaterial.EffectiveDate)
            {
                //如果符合相应维度的价目表中新起始日小于或等于老起始日，提示对应的物料属性已存在具体日期的记录。因为从销售调价表生成价目表的核心逻辑是覆盖原始记录，如果将新记录的生效日起始日设置为早于原记录的生效日期，
                //就为覆盖的逻辑造成了混乱，造成对原记录无法理解或对原记录进行覆盖处理，为避免这个情况，对这个情况的处理是报错处理而不是直接将对应的销售调价表取消掉。
                throw new KDException("", ResManager.LoadKDString("调价表更新价目表失败。原因如下：与对应价目表存在物料、物料属性、辅助属性、至相同情况下，新记录的生效日小于或等于原记录的生效日）", "005129030003478", SubSystemType.SCM));
            }
            else if ((effectiveDate < salAdjustPriceMaterial.EffectiveDate) && (expiryDate > salAdjustPriceMaterial.EffectiveDate))
            {
                DynamicObject doPriceListEntry = doPriceList;
                if (doPriceListEntry != null)
                {
                    // When the ranges overlap, the old row is cut to end the day before the new
                    // start and the new row is appended. For example, an old row from day 1 to day
                    // 31 and a new start on day 10 leave the old row ending on day 9.
                    doPriceListEntry["ExpiryDate"] = salAdjustPriceMaterial.EffectiveDate.AddDays(-1);
                    InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, priceListType);
                    return;
                }
            }
            else if (expiryDate <= salAdjustPriceMaterial.EffectiveDate)
            {
                // The old row already ends on or before the new start, so it stays as it is and
                // only the new row is added.
                InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, priceListType);
            }
            #endregion
        }

        /// <summary>
        /// 新增分录行
        /// </summary>
        /// <param name="salAdjustPriceMaterial"></param>
        /// <param name="docPriceListMaterials"></param>
        /// <param name="doType"></param>
        private static void InsertPriceEntry(MetaPatEntryData salAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, DynamicObjectType doType)
        {
            // Builds an enabled row: forbid status A, forbidder and forbid date cleared, row audit
            // status A and price base 1. All other values come from the wrapped adjustment row.
            DynamicObject doTemp = new DynamicObject(doType);
            // Seq is one past the current count, so with five rows the new one gets 6.
            doTemp["Seq"] = docPriceListMaterials.Count + 1;
            doTemp["UnitId_Id"] = salAdjustPriceMaterial.UnitId;
            doTemp["UnitId"] = salAdjustPriceMaterial.UnitIdObj;
            doTemp["PriceBase"] = 1;
            doTemp["ToQty"] = salAdjustPriceMaterial.ToQty;
            doTemp["Price"] = salAdjustPriceMaterial.AfterPrice;
            doTemp["DownPrice"] = salAdjustPriceMaterial.DownPrice;
            doTemp["EffectiveDate"] = salAdjustPriceMaterial.EffectiveDate;
            doTemp["ExpiryDate"] = salAdjustPriceMaterial.ExpiryDate;
            doTemp["ForbidStatus"] = "A";
            doTemp["ForbiderId_Id"] = 0;
            doTemp["ForbiderId"] = null;
            doTemp["ForbidDate"] = null;
            doTemp["AuxPropId_Id"] = salAdjustPriceMaterial.AuxPropId;
            doTemp["AuxPropId"] = salAdjustPriceMaterial.AuxPropIdObj;
            doTemp["MaterialTypeId_Id"] = salAdjustPriceMaterial.MaterialTypeId;
            doTemp["MaterialTypeId"] = salAdjustPriceMaterial.MaterialTypeIdObj;
            doTemp["MaterialId_Id"] = salAdjustPriceMaterial.MaterialId;
            doTemp["MaterialId"] = salAdjustPriceMaterial.MaterialIdObj;
            doTemp["MaterialGroupId_Id"] = salAdjustPriceMaterial.MaterialGroupId;
            doTemp["MaterialGroupId"] = salAdjustPriceMaterial.MaterialGroupIdObj;
            doTemp["RowAuditStatus"] = "A";
            doTemp["BomId_Id"] = salAdjustPriceMaterial.BomId;
            doTemp["Lot_Text"] = salAdjustPriceMaterial.LotText;
            doTemp["DefBaseDataO_Id"] = salAdjustPriceMaterial.AfterDefBaseDataOId;
            doTemp["DefBaseDataO"] = salAdjustPriceMaterial.AfterDefBaseDataO;
            doTemp["DefBaseDataT_Id"] = salAdjustPriceMaterial.AfterDefBaseDataTId;
            doTemp["DefBaseDataT"] = salAdjustPriceMaterial.AfterDefBaseDataT;
            doTemp["DefAssistantO_Id"] = salAdjustPriceMaterial.AfterDefAssistantOId;
            doTemp["DefAssistantO"] = salAdjustPriceMaterial.AfterDefAssistantO;
            doTemp["DefAssistantT_Id"] = salAdjustPriceMaterial.AfterDefAssistantTId;
            doTemp["DefAssistantT"] = salAdjustPriceMaterial.AfterDefAssistantT;
            doTemp["DefTextO"] = salAdjustPriceMaterial.AfterDefTextO;
            doTemp["DefTextT"] = salAdjustPriceMaterial.AfterDefTextT;
            doTemp["DefaultPriceO"] = salAdjustPriceMaterial.AfterDefPriceO;
            doTemp["DefaultPriceT"] = salAdjustPriceMaterial.AfterDefPriceT;
            
            // The row is appended to the live collection, so later adjustment rows of the same
            // bill can match it in their own search.
            docPriceListMaterials.Add(doTemp);
        }
        /// <summary>
        /// Sets the expiry date to the adjustment's AfterUnEffDate on every row that matches
        /// material, unit, rounded quantity and the Before date range. Only the expiry date
        /// changes, and the row parameter is not read.
        /// </summary>
        private void IsExistsMaterailsByCondition(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int row ,bool isAffectPrice)
        {
            long nMaterialId = 0;
            long nAdjustMaterialId = 0;
            long nUnitId = 0;
            long nAdjustUnitId = 0;
            decimal nTo = 0;
            decimal nAdjustTo = 0;
            string sEffDate = "";
            string sAdjustEffDate = "";
            string sUnEffDate = "";
            string sAdjustUnEffDate = "";
            long nAuxId = 0;
            long nAdjustAuxId = 0;
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                #region 通过物料获取对应的价目表物料进行新增、更新
                var docPriceListMaterial = docPriceListMaterials[j];
                nMaterialId = Convert.ToInt64(docPriceListMaterial["MaterialId_Id"]);
                nAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                nUnitId = Convert.ToInt64(docPriceListMaterial["UnitId_Id"]);
                nAdjustUnitId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);

                // Both quantities are rounded to whole numbers, as in the update path.
                nTo = Convert.ToInt64(docPriceListMaterial["ToQty"]);
                nAdjustTo = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                // Dates are compared as strings against the adjustment's Before range.
                sEffDate = Convert.ToString(docPriceListMaterial["EffectiveDate"]);
                sAdjustEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                sUnEffDate = Convert.ToString(docPriceListMaterial["ExpiryDate"]);
                sAdjustUnEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                nAuxId = Convert.ToInt64(docPriceListMaterial["AuxPropId_Id"]);
                nAdjustAuxId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);
                #region 根据以上条件更新销售价目表
                // The auxiliary property joins the key only when isAffectPrice is true. Otherwise
                // rows that differ only in auxiliary property all get the new expiry date.
                if (isAffectPrice)
                {
                    if (nMaterialId == nAdjustMaterialId && nUnitId == nAdjustUnitId && nTo == nAdjustTo && sEffDate == sAdjustEffDate && sUnEffDate == sAdjustUnEffDate && nAuxId == nAdjustAuxId)
                    {
                        docPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }
                else
                {
                    if (nMaterialId == nAdjustMaterialId && nUnitId == nAdjustUnitId && nTo == nAdjustTo && sEffDate == sAdjustEffDate && sUnEffDate == sAdjustUnEffDate)
                    {
                        docPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }           
                #endregion
                #endregion
            }
        }
    }
}
