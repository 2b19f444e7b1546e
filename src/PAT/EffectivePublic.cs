/*
 * Applies the rows of a sales price adjustment to the sales price list named in its header, then
 * saves that list. SetEffective stores the context, loads the list through LoadPriceListArray, and
 * sends each adjustment row either to UpdatePriceListByMaterialsOrGroup (rows with a non-blank
 * AdjustNo, matched on Before values) or to InsertPriceListByMaterialsOrGroup (matched on After
 * values, then overwrite, split, append or reject by dates). All edits go to the loaded entry
 * collection in memory and reach storage only through the single save in SaveSalPriceList. A
 * failed save is logged per validation error and thrown as KDException.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// Any exception raised while rows are applied, such as the date rejection in the insert path,
    /// ends SetEffective before SaveSalPriceList is reached.
    /// </summary>
    public class EffectivePublic
    {
        /// <summary>
        /// Set at the start of SetEffective and read by LoadPriceListArray and SaveSalPriceList, so
        /// those private methods depend on SetEffective having run first.
        /// </summary>
        private Context ctx;
        /// <summary>
        /// 销售调价生效
        /// </summary>
        public bool SetEffective(DynamicObject dosAdjustPrice, Context cxt)
        {
            // Assigned before the price list is loaded, because loading and saving both pass this
            // context to the platform services.
            ctx = cxt;
            //获取子表行物料信息
            DynamicObjectCollection docSalAdjustPriceMaterials = dosAdjustPrice["SAL_ADJUSTPRICERESULT"] as DynamicObjectCollection;

            //获取价目表数据
            //加载销售价目表DynamicObject数组
            DynamicObject headObj = dosAdjustPrice["PriceListIdHead"] as DynamicObject;
            // The header's Id is the only key passed, and UpdateSalPriceList reads only element 0
            // of the result. The header's PriceObject value, read next, selects the matching mode:
            // "A" matches by material, and other values take the material group branches.
            DynamicObject[] doPriceListArray = LoadPriceListArray(headObj["Id"]);

            //价目单类型朝向
            string  sPriceObject = headObj["PriceObject"].ToString();

            //循环更新单据体
            UpdateSalPriceList(docSalAdjustPriceMaterials, doPriceListArray, sPriceObject);
            //保存价目表设计
            bool retVal = this.SaveSalPriceList(doPriceListArray, dosAdjustPrice);
            // Always true when reached, since SaveSalPriceList throws instead of returning false;
            // callers see success as true and failure as a KDException.
            return retVal;

        }
        /// <summary>
        /// 加载销售报价表DynamicObject数组
        /// </summary>
        /// <param name="lPriceList">价目表内码</param>
        /// <returns></returns>
        private DynamicObject[] LoadPriceListArray(object lPriceList)
        {
            /*******以下全为价目表信息********/
            //包含对象标识
            List<object> lst = new List<object>();
            // The view service loads by an array of keys, so the single price list id is wrapped
            // in a one-element list.
            lst.Add(lPriceList);

            //获取元数据服务
            IMetaDataService metadataService = ServiceFactory.GetMetaDataService(ctx);

            //以数组的方式加载对象数据
            FormMetadata formMetadata = (FormMetadata)metadataService.Load(ctx, "BD_SAL_PriceList", true);
            // The form's BusinessInfo supplies the DynamicObjectType the view service needs to
            // build the price list objects, whose SAL_PRICELISTENTRY collection is edited later.
            BusinessInfo priceListBusInfo = formMetadata.BusinessInfo;

            //加载销售价目表DynamicObject数组
            DynamicObjectType priceListDos = priceListBusInfo.GetDynamicObjectType();

            //获取视图服务
            IViewService viewService = ServiceHelper.GetService<IViewService>();

            //获取数据对象
            DynamicObject[] doPriceListArray = viewService.Load(ctx, lst.ToArray(), priceListDos);
            // The returned objects are edited in place by UpdateSalPriceList and the same array is
            // handed to SaveSalPriceList, so the save writes exactly those edits.
            return doPriceListArray;
        }
        /// <summary>
        /// 循环更新单据体
        /// </summary>
        /// <param name="docSalAdjustPriceMaterials">销售调价更新行数据集合</param>
        /// <param name="doPriceListArray">销售价目表数组</param>
        /// <param name="sPriceObject">销售价目表朝向</param>
        private void UpdateSalPriceList(DynamicObjectCollection docSalAdjustPriceMaterials,
            DynamicObject[] doPriceListArray,
            string sPriceObject)
        {
            //获取价目表实体数组
            DynamicObject dopriceList = doPriceListArray[0];
            // saleprice is the live entry collection of the loaded price list, so every update and
            // insert below changes the object that will be saved. Entries appended for one
            // adjustment row are also visible to the lookups for later adjustment rows.
            DynamicObjectCollection saleprice = dopriceList["SAL_PRICELISTENTRY"] as DynamicObjectCollection;

            // Adjustment rows are applied in their stored order; because inserts change the
            // collection, a different order can change which price entry a later row matches or
            // splits.
            for (int entryRowIndex = 0; entryRowIndex < docSalAdjustPriceMaterials.Count; entryRowIndex++)
            {
                //获取行数据对象
                DynamicObject dosalAdjustPriceMaterial = docSalAdjustPriceMaterials[entryRowIndex];
                // A non-blank AdjustNo sends the row to the in-place update path, matched on the
                // row's Before values; a blank one sends it to the insert path, matched on its
                // After values and then decided by dates.
                if (!string.IsNullOrWhiteSpace(dosalAdjustPriceMaterial["AdjustNo"].ToString()))
                {

                    // Update path: only entries that already hold all of this row's Before values
                    // are changed; if none match, nothing is added for this row.
                    UpdatePriceListByMaterialsOrGroup(dosalAdjustPriceMaterial, saleprice, sPriceObject, entryRowIndex);
                }
                else
                {
                    // Ends up true if at least one non-null auxiliary property entry of the row's
                    // material has IsAffectPrice set; for entries false, true, false the result is
                    // true.
                    bool isAffectPrice = false;
                    // Rows with no material object skip the scan and keep isAffectPrice false.
                    if (dosalAdjustPriceMaterial["MaterialId"] as DynamicObject != null)
                    {
                        var dosPriceListMaterialAuxPtys = ((DynamicObject)dosalAdjustPriceMaterial["MaterialId"])["MaterialAuxPty"] as DynamicObjectCollection;
                        if (dosPriceListMaterialAuxPtys.Count > 0 && dosPriceListMaterialAuxPtys != null)
                        {
                            // Once a true value is found, later entries are still visited but no
                            // longer read.
                            foreach (var item in dosPriceListMaterialAuxPtys)
                            {
                                // Null entries in the collection are skipped.
                                if (item != null) 
                                {
                                    //是否影响价格
                                    if (!isAffectPrice) 
                                    {
                                        // Convert.ToBoolean turns a null IsAffectPrice value into
                                        // false.
                                        isAffectPrice = Convert.ToBoolean(item["IsAffectPrice"]);

                                    }

                                }
                            }
                        }


                    }
                    // Insert path: chooses by dates whether to overwrite, split or append an
                    // entry, and may throw, which ends the whole call before any save.
                    InsertPriceListByMaterialsOrGroup(dosalAdjustPriceMaterial, saleprice, isAffectPrice, sPriceObject);
                }

            }
        }
        /// <summary>
        /// 保存销售价目表设计
        /// </summary>
        /// <param name="doPriceListArray">doPriceList数据对象</param>
        /// <param name="doSalAdjustPrice">销售调价表数据对象</param>
        /// <returns></returns>
        private bool SaveSalPriceList(DynamicObject[] doPriceListArray, DynamicObject doSalAdjustPrice)
        {
            // Stays true unless the save fails, and the failure branch always throws, so false
            // never leaves this method.
            bool retVal = true;

            //获取保存服务
            ISaveService saveService = ServiceHelper.GetService<ISaveService>();

            //获取元数据服务
            IMetaDataService metadataService = ServiceHelper.GetService<IMetaDataService>();

            //获取业务日志
            ILogService logService = ServiceHelper.GetService<ILogService>();

            //以数组的方式加载对象数据
            FormMetadata PriceListSchema = (FormMetadata)metadataService.Load(ctx, "BD_SAL_PriceList", true);
            // Metadata is loaded again because the save call takes the form's BusinessInfo along
            // with the objects to save.
            BusinessInfo PriceListBusInfo = PriceListSchema.BusinessInfo;

            //保存销售价目表
            IOperationResult operationResult = saveService.Save(ctx, PriceListBusInfo, doPriceListArray, null, "");
            // The whole array is saved in one call; on failure its validation errors are the only
            // reasons gathered below.
            if (!operationResult.IsSuccess)
            {
                retVal = false;
                // Collects every validation message, one per line, for the exception text.
                StringBuilder sb = new StringBuilder();
                foreach (var item in operationResult.ValidationErrors)
                {
                    sb.Append(item.Message);
                    sb.Append("\r\n");
                    // Each error is also written as its own business log entry under the price
                    // list object type, so the log holds one record per failed validation.
                    LogObject logObject = new LogObject()
                    {
                        Description = item.Message,
                        Environment = OperatingEnvironment.BizOperate,//操作环境
                        OperateName = ResManager.LoadKDString("销售调价表更新销售价目表失败！", "005129030000997", SubSystemType.SCM),//操作名称
                        ObjectTypeId = "BD_SAL_PriceList"//业务对象标识
                    };
                    // Logs are written before the throw, so every error is recorded even though
                    // the exception ends the call.
                    logService.WriteLog(ctx, logObject);
                }
                // Throwing ends SetEffective, so its caller receives the combined messages instead
                // of a false result.
                throw new KDException("", ResManager.LoadKDString("销售调价表更新销售价目表失败！原因如下：", "005129030001000", SubSystemType.SCM) + "\r\n" + sb);
            }
            return retVal;
        }
        /// <summary>
        /// 通过物料和物料分组更新价目表
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">销售调价表单据的实体行数据</param>
        /// <param name="docPriceListMaterials">销售价目表数据集合</param>
        /// <param name="sPriceObject">朝向</param>
        private void UpdatePriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, string sPriceObject, int i)
        {
            //物料或物料分组字段数值
            long materailIdOrGroupIdSales = 0;
            // Each pair of locals holds one field from the price list entry (the Sales name) and
            // the same field from the adjustment row; an entry is changed only when every compared
            // pair is equal. The pairs are refilled for every entry in the loop.
            long materailIdOrGroupId = 0;

            //计量单位
            long unIdOrMaterUnId = 0;
            long MaterUnId = 0;

            //至
            decimal toQtySales = 0;
            // ToQty goes through Convert.ToInt64 on both sides, so quantities are compared after
            // rounding to whole numbers: 10.4 and 10 both compare as 10.
            decimal toQtyValue = 0;

            //生效日期
            string effDateSales = "";
            // Dates are compared as the strings Convert.ToString produces; the entry's current
            // dates must equal the adjustment row's Before dates.
            string effDateValue = "";

            //失效日期
            string unEffDateSales = "";
            string unEffDateValue = "";

            //辅助属性ID
            long auxPropIdSales = 0;
            // Auxiliary property, BOM and lot are loaded and compared only for orientation A; for
            // other orientations they keep their initial values and are left out of the test.
            long auxPropId = 0;

            long bomIdSales = 0;
            long bomId = 0;

            // The custom base data and assistant ids start as "0" and the texts as empty, but each
            // is overwritten from both rows before the first comparison.
            string defBaseDataOSales = "0";
            string defBaseDataO = "0";
            string defBaseDataTSales = "0";
            string defBaseDataT = "0";

            string defAssistantOSales = "0";
            string defAssistantO = "0";
            string defAssistantTSales = "0";
            string defAssistantT = "0";

            string defTextOSales = "";
            string defTextO = "";
            string defTextTSales = "";
            string defTextT = "";

            // Default prices are compared as the text Convert.ToString produces, not as numbers.
            string defPriceOSales = "0";
            string defPriceO = "0";
            string defPriceTSales = "0";
            string defPriceT = "0";

            // Lot text is trimmed on both sides before comparing, so surrounding spaces do not
            // block a match.
            string lotTextSales = string.Empty;
            string lotText = string.Empty;

            //循环单据体
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                //数据源行
                DynamicObject docSalePriceMaterial = docPriceListMaterials[j];
                #region 参数赋值

                // The Before fields of the adjustment row are the values the target entry must
                // currently hold; the After fields written below replace them.
                defBaseDataOSales = Convert.ToString(docSalePriceMaterial["DefBaseDataO_Id"]);
                defBaseDataO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataO_Id"]);

                defBaseDataTSales = Convert.ToString(docSalePriceMaterial["DefBaseDataT_Id"]);
                defBaseDataT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataT_Id"]);

                defAssistantOSales = Convert.ToString(docSalePriceMaterial["DefAssistantO_Id"]);
                defAssistantO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantO_Id"]);

                defAssistantTSales = Convert.ToString(docSalePriceMaterial["DefAssistantT_Id"]);
                defAssistantT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantT_Id"]);

                defTextOSales = Convert.ToString(docSalePriceMaterial["DefTextO"]);
                defTextO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextO"]);

                defTextTSales = Convert.ToString(docSalePriceMaterial["DefTextT"]);
                defTextT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextT"]);

                defPriceOSales = Convert.ToString(docSalePriceMaterial["DefaultPriceO"]);
                defPriceO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceO"]);

                defPriceTSales = Convert.ToString(docSalePriceMaterial["DefaultPriceT"]);
                defPriceT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceT"]);

                // The adjustment's unit comes from MatUnitId_Id and is compared with the entry's
                // UnitId_Id.
                unIdOrMaterUnId = Convert.ToInt64(docSalePriceMaterial["UnitId_Id"]);
                MaterUnId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);

                //根据朝向获取相应子项
                if (sPriceObject == "A")
                {
                    // Orientation A identifies entries by material and also loads the
                    // material-level keys: auxiliary property, BOM and lot.
                    materailIdOrGroupIdSales = Convert.ToInt64(docSalePriceMaterial["MaterialId_Id"]);
                    materailIdOrGroupId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                    toQtySales = Convert.ToInt64(docSalePriceMaterial["ToQty"]);
                    toQtyValue = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    effDateSales = Convert.ToString(docSalePriceMaterial["EffectiveDate"]);
                    effDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    unEffDateSales = Convert.ToString(docSalePriceMaterial["ExpiryDate"]);
                    unEffDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                    auxPropIdSales = Convert.ToInt64(docSalePriceMaterial["AuxPropId_Id"]);
                    auxPropId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);

                    bomIdSales = Convert.ToInt64(docSalePriceMaterial["BomId_Id"]);
                    bomId = Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]);

                    // Convert.ToString yields an empty string for a null lot, so Trim does not
                    // throw here.
                    lotTextSales = Convert.ToString(docSalePriceMaterial["Lot_Text"]).Trim();
                    lotText = Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]).Trim();
                }
                else if (sPriceObject == "B")
                {
                    // Orientation B identifies entries by material group; the material-level keys
                    // are not loaded.
                    materailIdOrGroupIdSales = Convert.ToInt64(docSalePriceMaterial["MaterialGroupId_Id"]);
                    materailIdOrGroupId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]);

                    toQtySales = Convert.ToInt64(docSalePriceMaterial["ToQty"]);
                    toQtyValue = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    effDateSales = Convert.ToString(docSalePriceMaterial["EffectiveDate"]);
                    effDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    unEffDateSales = Convert.ToString(docSalePriceMaterial["ExpiryDate"]);
                    unEffDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
                }
                #endregion

                // The loop does not stop at a match: every entry that passes the full test is
                // updated, so duplicate entries with identical keys all receive the new values.
                if (sPriceObject == "A")
                {
                    //物料或物料分组相等，单位相等，至相等，生效日期相等，失效日期相等，则做更新操作
                    if (materailIdOrGroupIdSales == materailIdOrGroupId
                        && unIdOrMaterUnId == MaterUnId
                        && toQtySales == toQtyValue
                        && effDateSales == effDateValue
                        && unEffDateSales == unEffDateValue
                        && auxPropIdSales == auxPropId
                        && bomIdSales == bomId
                        && lotTextSales == lotText

                        && defBaseDataOSales == defBaseDataO
                        && defBaseDataTSales == defBaseDataT
                        && defAssistantOSales == defAssistantO
                        && defAssistantTSales == defAssistantT
                        && defTextOSales == defTextO
                        && defTextTSales == defTextT
                        && defPriceOSales == defPriceO
                        && defPriceTSales == defPriceT
                        )
                    {
                        // Price and DownPrice take the adjusted values, and the keys matched on
                        // Before values (dates and custom fields) move to their After values, so
                        // running the same row again would match this entry only where Before and
                        // After agree.
                        docSalePriceMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        docSalePriceMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        // BOM and lot are written from the adjustment row, whose values already
                        // equal the matched ones, the lot up to surrounding spaces.
                        docSalePriceMaterial["BomId_Id"] = doSalAdjustPriceMaterial["BomId_Id"];
                        docSalePriceMaterial["Lot_Text"] = doSalAdjustPriceMaterial["Lot_Text"];

                        docSalePriceMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        docSalePriceMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];

                        // Each custom field is set as both its _Id key and its object property, so
                        // the key and the referenced object stay in step.
                        docSalePriceMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        docSalePriceMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        docSalePriceMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        docSalePriceMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];
                        docSalePriceMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        docSalePriceMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        docSalePriceMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        docSalePriceMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];
                        docSalePriceMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        docSalePriceMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];
                        docSalePriceMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        docSalePriceMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }
                else
                {
                    //物料或物料分组相等，单位相等，至相等，生效日期相等，失效日期相等，则做更新操作
                    if (materailIdOrGroupIdSales == materailIdOrGroupId
                        && unIdOrMaterUnId == MaterUnId
                        && toQtySales == toQtyValue
                        && effDateSales == effDateValue
                        && unEffDateSales == unEffDateValue

                        && defBaseDataOSales == defBaseDataO
                        && defBaseDataTSales == defBaseDataT
                        && defAssistantOSales == defAssistantO
                        && defAssistantTSales == defAssistantT
                        && defTextOSales == defTextO
                        && defTextTSales == defTextT
                        && defPriceOSales == defPriceO
                        && defPriceTSales == defPriceT
                        )
                    {
                        // Group orientation writes the same values as orientation A except BOM and
                        // lot, which group entries are not matched on.
                        docSalePriceMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        docSalePriceMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        docSalePriceMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        docSalePriceMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];

                        docSalePriceMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        docSalePriceMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        docSalePriceMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        docSalePriceMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];
                        docSalePriceMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        docSalePriceMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        docSalePriceMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        docSalePriceMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];
                        docSalePriceMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        docSalePriceMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];
                        docSalePriceMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        docSalePriceMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }
            }
        }
        /// <summary>
        /// 通过物料和物料分组插入价目表
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">销售调价单行数据</param>
        /// <param name="docPriceListMaterials">销售价目表集合</param>
        /// <param name="isAffectPrice">是否影响价格</param>
        /// <param name="sPriceObject">朝向</param>
        private void InsertPriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, bool isAffectPrice, string sPriceObject)
        {
            //物料或物料分组数据类型
            DynamicObjectType doType = docPriceListMaterials.DynamicCollectionItemPropertyType;

            //销售调价数据
            MetaPatEntryData salAdjustPriceMaterial = new MetaPatEntryData(doSalAdjustPriceMaterial);

            //获取的销售价目表实体行数据
            DynamicObject doLastPriceListMaterial = null;

            #region 获取当前获取的销售价目表物料或物料组存在的最后一行记录

            //按物料朝向用LINQ语句查询物料,否则用LINQ语句查询物料分组
            if (sPriceObject == "A")
            {
                // Candidates must be enabled (ForbidStatus not B), reference a material object,
                // and equal the row on material, auxiliary property, unit, ToQty, BOM, lot and the
                // row's After custom fields. Sorting by ExpiryDate descending picks the candidate
                // that ends last. Unlike the update path, lot text is not trimmed and dates are
                // not part of the match; entries appended by earlier adjustment rows in this call
                // are candidates too.
                doLastPriceListMaterial = docPriceListMaterials
                    .Where(p =>
                        p["MaterialId"] as DynamicObject != null             //物料-物料
                        && Convert.ToInt64(p["MaterialId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"])
                        && Convert.ToInt64(p["AuxPropId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"])
                        && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                        && Convert.ToDecimal(p["ToQty"]) == Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"])
                        && p["ForbidStatus"].ToString() != "B"
                        && Convert.ToInt64(p["BomId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"])
                        && Convert.ToString(p["Lot_Text"]) == Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"])
                        && Convert.ToString(p["DefBaseDataO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"])
                        && Convert.ToString(p["DefBaseDataT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"])
                        && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"])
                        && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"])
                        && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"])
                        && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"])
                        && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"])
                        && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
                        )
                    .OrderByDescending(p => p["ExpiryDate"])
                    .FirstOrDefault();
            }
            else
            {
                // Group orientation uses the same rule keyed on material group, without auxiliary
                // property, BOM or lot. In both queries the entry's ToQty is compared as a decimal
                // with the row's ToQty rounded to a whole number, so an entry holding 10.5 matches
                // no row.
                doLastPriceListMaterial = docPriceListMaterials
                    .Where(p =>
                        p["MaterialGroupId"] as DynamicObject != null        //物料分组-物料分组
                        && Convert.ToInt64(p["MaterialGroupId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"])
                        && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                        && Convert.ToDecimal(p["ToQty"]) == Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"])
                        && p["ForbidStatus"].ToString() != "B"

                        && Convert.ToString(p["DefBaseDataO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"])
                        && Convert.ToString(p["DefBaseDataT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"])
                        && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"])
                        && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"])
                        && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"])
                        && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"])
                        && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"])
                        && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
                        )
                    .OrderByDescending(p => p["ExpiryDate"])
                    .FirstOrDefault();
            }
            #endregion
            // No enabled entry has these keys, so the adjustment becomes a new entry with its own
            // dates.
            if (doLastPriceListMaterial == null)
            {
                //未找到与之匹配的行，物料或物料组插入价目表数据
                InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);
            }
            else
            {
                //记录当前物料的主键
                // These conversions throw if the matched row has a null or unparsable date.
                DateTime LstEffectiveDate;
                // The matched entry is the latest-ending one with these keys; its dates decide
                // between overwrite, split, append and rejection.
                DateTime LstExpiryDate;
                LstEffectiveDate = Convert.ToDateTime(doLastPriceListMaterial["EffectiveDate"]);
                LstExpiryDate = Convert.ToDateTime(doLastPriceListMaterial["ExpiryDate"]);

                // Same period as the adjustment: Price, DownPrice and both dates are overwritten
                // from the row's After fields and no entry is added.
                if (LstEffectiveDate == salAdjustPriceMaterial.EffectiveDate
                    && LstExpiryDate == salAdjustPriceMaterial.ExpiryDate)
                {
                    //匹配的行存在
                    DynamicObject sPriceListMaterial = doLastPriceListMaterial;
                    if (sPriceListMaterial != null)
                    {
                        sPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        sPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        sPriceListMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        sPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }
                else
                {
                    // Here the periods differ, and exactly one of the three branches runs. With an
                    // existing entry starting 1 March: a new start on or before 1 March is
                    // rejected; a start of 1 April splits an entry ending 31 December; a start of
                    // 1 April appends after an entry ending 31 March. An entry ending on the new
                    // start date itself also takes the append branch without being shortened.
                    if (LstEffectiveDate >= salAdjustPriceMaterial.EffectiveDate)
                    {
                        //刚保存的调价单生效日小于等于之前的销售定价方案生效日期
                        throw new KDException("", ResManager.LoadKDString("调价表更新价目表失败。原因如下：与对应价目表存在物料、物料属性、辅助属性、至相同情况下，新记录的生效日小于或等于原记录的生效日）", "005129030003478", SubSystemType.SCM));
                    }
                    else if (LstEffectiveDate < salAdjustPriceMaterial.EffectiveDate && LstExpiryDate > salAdjustPriceMaterial.EffectiveDate)
                    {
                        //刚保存的调价单生效日大于之前的销售定价方案的生效日且调价单的生效日小于之前的调价方案的失效日
                        DynamicObject sPriceListMaterial = doLastPriceListMaterial;
                        if (sPriceListMaterial != null)
                        {
                            // Closes the older row the day before the new one starts so the two
                            // date ranges do not overlap. If the old row runs from 1 January to 31
                            // December and the new row starts on 1 July, the old row now expires
                            // on 30 June.
                            sPriceListMaterial["ExpiryDate"] = salAdjustPriceMaterial.EffectiveDate.AddDays(-1);//之前的销售定价方案的失效日期修改为刚保存的销售价目表的生效日期-1
                            // The shortened entry keeps its old price, and the new entry carries
                            // the adjusted price from the new start date on.
                            InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);//物料或物料组插入价目表数据
                        }
                    }
                    else if (LstExpiryDate <= salAdjustPriceMaterial.EffectiveDate)
                    {
                        //刚保存的调价单生效日大于之前的销售定价方案的失效日
                        //物料或物料组插入价目表数据
                        InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);
                    }

                }
            }

        }
        /// <summary>
        /// 向销售价目表中插入一行
        /// </summary>
        /// <param name="salAdjustPriceMaterial">销售调价行数据</param>
        /// <param name="docPriceListMaterials">销售价目表实体集合</param>
        /// <param name="doType">销售价目表实体行数据类型</param>
        private static void InsertPriceEntry(MetaPatEntryData salAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, DynamicObjectType doType)
        {
            //申请销售价目表实体行数据
            DynamicObject saleMaterialEntryRow = new DynamicObject(doType);
            //编号
            saleMaterialEntryRow["Seq"] = docPriceListMaterials.Count + 1;
            //单位
            saleMaterialEntryRow["UnitId_Id"] = salAdjustPriceMaterial.UnitId;
            // Seq is one past the current entry count, so a list with 5 entries gives the new row
            // Seq 6. Unit and the other references below are set as both the _Id key and the
            // object, so the entry carries the referenced data without a reload.
            saleMaterialEntryRow["UnitId"] = salAdjustPriceMaterial.UnitIdObj;

            //区间定价
            saleMaterialEntryRow["PriceBase"] = 1;
            //至
            saleMaterialEntryRow["ToQty"] = salAdjustPriceMaterial.ToQty;
            //含税单价
            saleMaterialEntryRow["Price"] = salAdjustPriceMaterial.AfterPrice;
            //浮动单价
            saleMaterialEntryRow["DownPrice"] = salAdjustPriceMaterial.DownPrice;
            //生效日期
            saleMaterialEntryRow["EffectiveDate"] = salAdjustPriceMaterial.EffectiveDate;
            //失效日期
            saleMaterialEntryRow["ExpiryDate"] = salAdjustPriceMaterial.ExpiryDate;
            //禁用状态
            saleMaterialEntryRow["ForbidStatus"] = "A";
            //禁用人
            saleMaterialEntryRow["ForbiderId_Id"] = 0;
            // A new entry starts enabled, with ForbidStatus A, no forbidder and no forbid date, so
            // it passes the ForbidStatus filter of the insert lookup for later adjustment rows in
            // the same call.
            saleMaterialEntryRow["ForbiderId"] = null;
            //禁用日期
            saleMaterialEntryRow["ForbidDate"] = null;
            //辅助属性
            saleMaterialEntryRow["AuxPropId_Id"] = salAdjustPriceMaterial.AuxPropId;
            // Material and material group are both copied whatever the orientation, with the
            // values taken from the adjustment row through MetaPatEntryData.
            saleMaterialEntryRow["AuxPropId"] = salAdjustPriceMaterial.AuxPropIdObj;
            //物料类型
            saleMaterialEntryRow["MaterialTypeId_Id"] = salAdjustPriceMaterial.MaterialTypeId;
            saleMaterialEntryRow["MaterialTypeId"] = salAdjustPriceMaterial.MaterialTypeIdObj;
            //物料
            saleMaterialEntryRow["MaterialId_Id"] = salAdjustPriceMaterial.MaterialId;
            saleMaterialEntryRow["MaterialId"] = salAdjustPriceMaterial.MaterialIdObj;

            //物料分组
            saleMaterialEntryRow["MaterialGroupId_Id"] = salAdjustPriceMaterial.MaterialGroupId;
            saleMaterialEntryRow["MaterialGroupId"] = salAdjustPriceMaterial.MaterialGroupIdObj;

            //行审核状态
            saleMaterialEntryRow["RowAuditStatus"] = "A";

            //BOM
            saleMaterialEntryRow["BomId_Id"] = salAdjustPriceMaterial.BomId;

            //批属性
            saleMaterialEntryRow["Lot_Text"] = salAdjustPriceMaterial.LotText;

            //产品系列
            saleMaterialEntryRow["DefBaseDataO_Id"] = salAdjustPriceMaterial.AfterDefBaseDataOId;
            // Custom fields take the After values, the same ones the insert lookup matches on, so
            // a later adjustment row with identical After keys finds this entry.
            saleMaterialEntryRow["DefBaseDataO"] = salAdjustPriceMaterial.AfterDefBaseDataO;

            //价格等级
            saleMaterialEntryRow["DefBaseDataT_Id"] = salAdjustPriceMaterial.AfterDefBaseDataTId;
            saleMaterialEntryRow["DefBaseDataT"] = salAdjustPriceMaterial.AfterDefBaseDataT;

            //风格
            saleMaterialEntryRow["DefAssistantO_Id"] = salAdjustPriceMaterial.AfterDefAssistantOId;
            saleMaterialEntryRow["DefAssistantO"] = salAdjustPriceMaterial.AfterDefAssistantO;

            //款式
            saleMaterialEntryRow["DefAssistantT_Id"] = salAdjustPriceMaterial.AfterDefAssistantTId;
            saleMaterialEntryRow["DefAssistantT"] = salAdjustPriceMaterial.AfterDefAssistantT;

            //文本1
            saleMaterialEntryRow["DefTextO"] = salAdjustPriceMaterial.AfterDefTextO;

            //文本2
            saleMaterialEntryRow["DefTextT"] = salAdjustPriceMaterial.AfterDefTextT;

            //默认价格1
            saleMaterialEntryRow["DefaultPriceO"] = salAdjustPriceMaterial.AfterDefPriceO;

            //默认价格2
            saleMaterialEntryRow["DefaultPriceT"] = salAdjustPriceMaterial.AfterDefPriceT;

            // Like BomId above, MapId is set by key only, without its object.
            saleMaterialEntryRow["MapId_Id"] = salAdjustPriceMaterial.MapId;
            //销售价目表集合添加新增行
            docPriceListMaterials.Add(saleMaterialEntryRow);
        }
        /// <summary>
        /// 判断是否有与之匹配的行
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">销售价目单行数据</param>
        /// <param name="docPriceListMaterials">销售价目表集合</param>
        /// <param name="sPriceObject">朝向</param>
        /// <param name="row">行数</param>
        /// <param name="isAffectPrice">是否影响价格</param>
        private void IsExistsMaterailsByCondition(DynamicObject doSalAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, string sPriceObject, int row, bool isAffectPrice)
        {
            //物料或物料分组字段数值
            long materailIdOrGroupIdSales = 0;
            // Sets a new expiry date on every entry whose material, unit, ToQty and current dates
            // equal the adjustment row's material, unit, ToQty and Before dates; when
            // isAffectPrice is true the auxiliary property must match as well. Nothing else on the
            // entry changes, and all matches are updated, not only the first.
            long materailIdOrGroupId = 0;

            //计量单位
            long unIdOrMaterUnId = 0;
            long MaterUnId = 0;

            //至
            decimal toQtySales = 0;
            // ToQty is rounded to a whole number on both sides before comparing, as in the update
            // path.
            decimal toQtyValue = 0;

            //生效日期
            string effDateSales = "";
            // Dates compare as strings from Convert.ToString, the same way as in
            // UpdatePriceListByMaterialsOrGroup.
            string effDateValue = "";

            //失效日期
            string unEffDateSales = "";
            string unEffDateValue = "";

            //辅助属性ID
            long auxPropIdSales = 0;
            long auxPropId = 0;

            // The locals are refilled for every entry, so no value carries over from one entry to
            // the next.
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                //物料或物料分组取值                
                DynamicObject docSalePriceMaterial = docPriceListMaterials[j];
                materailIdOrGroupIdSales = Convert.ToInt64(docSalePriceMaterial["MaterialId_Id"]);
                materailIdOrGroupId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                //计量单位
                unIdOrMaterUnId = Convert.ToInt64(docSalePriceMaterial["UnitId_Id"]);
                MaterUnId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);

                //至
                toQtySales = Convert.ToInt64(docSalePriceMaterial["ToQty"]);
                toQtyValue = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                //生效日期
                effDateSales = Convert.ToString(docSalePriceMaterial["EffectiveDate"]);
                effDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                //失效日期
                unEffDateSales = Convert.ToString(docSalePriceMaterial["ExpiryDate"]);
                unEffDateValue = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                //辅助属性
                auxPropIdSales = Convert.ToInt64(docSalePriceMaterial["AuxPropId_Id"]);
                auxPropId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);

                // True adds the auxiliary property id to the keys; false leaves it out, so entries
                // for every auxiliary property value of the material that pass the other tests are
                // changed.
                if (isAffectPrice)
                {
                    //物料或物料分组相等，单位相等，至相等，生效日期相等，失效日期相等，则做更新操作
                    if (materailIdOrGroupIdSales == materailIdOrGroupId
                        && unIdOrMaterUnId == MaterUnId
                        && toQtySales == toQtyValue
                        && effDateSales == effDateValue
                        && unEffDateSales == unEffDateValue
                        && auxPropIdSales == auxPropId
                        )
                    {
                        // Only ExpiryDate moves to the row's AfterUnEffDate; price and start date
                        // stay as they were.
                        docSalePriceMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }
                else
                {
                    //物料或物料分组相等，单位相等，至相等，生效日期相等，失效日期相等，则做更新操作
                    if (materailIdOrGroupIdSales == materailIdOrGroupId
                        && unIdOrMaterUnId == MaterUnId
                        && toQtySales == toQtyValue
                        && effDateSales == effDateValue
                        && unEffDateSales == unEffDateValue
                        )
                    {
                        // Same change as above, applied to every entry that passes the shorter
                        // test without the auxiliary property.
                        docSalePriceMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }
            }

        }

    }
}
