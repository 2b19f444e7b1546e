/*
 * Applies a sales price adjustment bill to its sales price list when the bill's effective
 * operation runs. For each bill, BeginOperationTransaction loads the price list named in the bill
 * head. It then walks the adjustment rows and changes that price list's entries in memory, and
 * saves the whole price list through the save service. A failed save writes one log record per
 * validation message and throws KDException. Rows with an adjustment number overwrite existing
 * entries equal to their "before" values; other rows add an entry or trim or overwrite the latest
 * matching one. The price list's PriceObject picks the key: "A" keys by material (with auxiliary
 * property, BOM and lot), "B" by material group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 销售调价表-生效操作
    /// </summary>
    public class Effective : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Declares every bill field the later steps read. The "Before" keys are compared with
        /// price list entry values and the "After" keys are copied into entries, so a key dropped
        /// here can leave that property empty on the entities this operation receives.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // The head price list is the one price list that is loaded, changed and saved for each
            // bill.
            e.FieldKeys.Add("FPriceListIdHead");
			e.FieldKeys.Add("FAdjustNo");
			e.FieldKeys.Add("FMaterialId");
			e.FieldKeys.Add("FMaterialTypeIdA");
			e.FieldKeys.Add("FMaterialGroupId");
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
			// Before and after pairs of the two custom base data, assistant data, text and price
			// fields; both sides of each pair take part in entry matching or updating.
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
            // FMapId is loaded with the other fields but is not read by any step shown here.
            e.FieldKeys.Add("FMapId");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 开始操作，解决价目表物料版本问题
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // A null or empty entity set does nothing; otherwise each bill runs its own load,
            // update and save cycle in turn.
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                foreach (DynamicObject doSalAdjust in e.DataEntitys)
                {
                    // SAL_ADJUSTPRICERESULT holds the adjustment rows that drive every change;
                    // PriceListIdHead is the referenced price list object whose Id and PriceObject
                    // are read next.
                    DynamicObjectCollection docSalAdjustPriceMaterials = doSalAdjust["SAL_ADJUSTPRICERESULT"] as DynamicObjectCollection;
                    DynamicObject doHeadPriceList = doSalAdjust["PriceListIdHead"] as DynamicObject;

                    //获取价目表
                    DynamicObject[] doPriceListArray = LoadPriceListArray(doHeadPriceList["Id"]);

                    //销售价目表价格对象是否有物料或物料组
                    string sPriceObject = doHeadPriceList["PriceObject"].ToString();

                    //更新价目表
                    UpdateSalPriceList(docSalAdjustPriceMaterials, doPriceListArray, sPriceObject);

                    //保存价目表
                    bool isSuccess = SaveSalPriceList(doPriceListArray, doSalAdjust);

                    // SaveSalPriceList raises KDException when the save fails, so the error
                    // normally leaves this method through that exception; the two cancel flags are
                    // set only when it returns false.
                    if (!isSuccess)
                    {
                        e.CancelFormService = true;
                        e.CancelOperation = true;
                    }
                }
            }
        }

        /// <summary>
        /// 得到价目表动态数组
        /// </summary>
        /// <param name="lPriceList"></param>
        /// <returns></returns>
        private DynamicObject[] LoadPriceListArray(object lPriceList)
        {
            //价目表Id
            List<object> lstPrePriceListId = new List<object>();
            // A one-element id list; the view service returns the loaded price list with its entry
            // collection at index 0, which UpdateSalPriceList reads.
            lstPrePriceListId.Add(lPriceList);

            // Metadata for the BD_SAL_PriceList form is loaded here to build the dynamic type, and
            // loaded again in SaveSalPriceList for the save.
            IMetaDataService metaDataService = ServiceFactory.GetMetaDataService(this.Context);
            FormMetadata priceListMeta = (FormMetadata)metaDataService.Load(this.Context, "BD_SAL_PriceList", true);

            //销售价目表元数据
            BusinessInfo priceListBuzInfo = priceListMeta.BusinessInfo;
            // The dynamic object type derived from the form's business info tells the view service
            // which properties and entry collections to fill.
            DynamicObjectType priceListDynType = priceListBuzInfo.GetDynamicObjectType();

            //查看价目表
            IViewService prepareSrv = ServiceHelper.GetService<IViewService>();

            return prepareSrv.Load(this.Context, lstPrePriceListId.ToArray(), priceListDynType);
        }

        /// <summary>
        /// 更新价目表
        /// </summary>
        /// <param name="docSalAdjustPriceMaterials">调价表明细</param>
        /// <param name="doPriceListArray">价目表</param>
        /// <param name="sPriceObject">价目表价格对象</param>
        private void UpdateSalPriceList(DynamicObjectCollection docSalAdjustPriceMaterials, DynamicObject[] doPriceListArray, string sPriceObject)
        {
            // Requires the load to have returned the price list; an empty array would throw here.
            // Changes go straight into this object's SAL_PRICELISTENTRY collection, and that same
            // object is what SaveSalPriceList saves.
            DynamicObject doPriceList = doPriceListArray[0];
            DynamicObjectCollection docPriceListMaterials = doPriceList["SAL_PRICELISTENTRY"] as DynamicObjectCollection;

            // Rows run in bill order and later rows see entries changed or appended by earlier
            // ones; for example, an entry appended for row 1 can be matched, trimmed or
            // overwritten while row 3 is processed.
            for (int i = 0; i < docSalAdjustPriceMaterials.Count; i++)
            {
                DynamicObject doSalAdjustPriceMaterial = docSalAdjustPriceMaterials[i];

                
                //更新价目表
                if (!string.IsNullOrWhiteSpace(doSalAdjustPriceMaterial["AdjustNo"].ToString()))
                {
                    // A non-blank AdjustNo marks a row aimed at existing entries: every entry
                    // whose current values equal the row's "before" values receives the row's
                    // "after" values, and nothing is appended.
                    UpdatePriceListByMaterialsOrGroup(doSalAdjustPriceMaterial, docPriceListMaterials, sPriceObject, i);
                }
                else// 调价表中无列记录，子价目表为A，如果子价目表存在此行记录，则更新已存在的价目表，不存在则插入一条记录
                {
                    // Becomes true when any auxiliary property of the row's material has
                    // IsAffectPrice set; a row without a material object leaves it false.
                    bool isAffectPrice = false;//物料属性是否影响价格
                    if ((DynamicObject)doSalAdjustPriceMaterial["MaterialId"] != null)
                    {
                        DynamicObjectCollection docMetAuxProps = ((DynamicObject)doSalAdjustPriceMaterial["MaterialId"])["MaterialAuxPty"] as DynamicObjectCollection;

                        if (docMetAuxProps != null && docMetAuxProps.Count > 0)
                        {
                            foreach (DynamicObject docMetAuxProp in docMetAuxProps)
                            {
                                // Once the flag is true, later properties are no longer converted,
                                // so one price-affecting property is enough.
                                if (!isAffectPrice && docMetAuxProp != null)
                                {
                                    isAffectPrice = Convert.ToBoolean(docMetAuxProp["IsAffectPrice"]);
                                }
                            }
                        }
                    }

                    // Rows with a blank AdjustNo take the insert path, which appends, overwrites,
                    // trims or throws depending on how the row's dates relate to the latest
                    // matching entry.
                    InsertPriceListByMaterialsOrGroup(doSalAdjustPriceMaterial, docPriceListMaterials, isAffectPrice, sPriceObject);
                }
            }
        }

        /// <summary>
        /// 保存价目表
        /// </summary>
        /// <param name="doPriceListArray"></param>
        /// <returns></returns>
        private bool SaveSalPriceList(DynamicObject[] doPriceListArray, DynamicObject doSalAdjustPrice)
        {
            bool isSuccess = true;

            // The save, metadata and log services are taken from ServiceHelper, while
            // LoadPriceListArray takes its metadata service from ServiceFactory.
            ISaveService saveService = ServiceHelper.GetService<ISaveService>();
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            ILogService logService = ServiceHelper.GetService<ILogService>();

            // The price list form's BusinessInfo tells the save service how to validate and store
            // the dynamic objects passed in.
            FormMetadata priceListMeta = (FormMetadata)metaDataService.Load(this.Context, "BD_SAL_PriceList", true);

            //销售价目表元数据
            BusinessInfo priceListBuzInfo = priceListMeta.BusinessInfo;

            //保存销售价目表
            IOperationResult operationResult = saveService.Save(this.Context, priceListBuzInfo, doPriceListArray);

            // On failure each validation message is gathered, one per line, into the exception
            // text, and each is also written to the log.
            if (!operationResult.IsSuccess)
            {
                isSuccess = false;

                StringBuilder sbErrinfo = new StringBuilder();

                foreach (var validationErrorInfo in operationResult.ValidationErrors)
                {
                    sbErrinfo.Append(validationErrorInfo.Message);
                    sbErrinfo.Append("\r\n");

                    // One log record per validation error, marked as service environment and typed
                    // to the price list form, with a localized operation name.
                    LogObject logObj = new LogObject
                    {
                        Description = validationErrorInfo.Message,
                        Environment = OperatingEnvironment.Service,
                        OperateName = ResManager.LoadKDString("销售调价表更新销售价目表失败！", "005129030000997", SubSystemType.SCM),
                        ObjectTypeId = "BD_SAL_PriceList"
                    };

                  logService.WriteLog(this.Context, logObj);
                }

                // The exception text is the localized heading, a line break, then all collected
                // messages; throwing ends the operation for every bill.
                throw new KDException("", ResManager.LoadKDString("销售调价表更新销售价目表失败！原因如下：", "005129030001000", SubSystemType.SCM) + "\r\n" + sbErrinfo);
            }
            // Reached only after a successful save, so the value here is true.
            return isSuccess;
        }

        #region 销售调价表更新销售价目表

        /// <summary>
        /// 更新价目表内容
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">目的对象：销售调价表明细</param>
        /// <param name="docPriceListMaterials">源对象：销售价目表明细</param>
        /// <param name="sPriceObject">价目表价格对象</param>
        /// <param name="i">调价表明细行号</param>
        /// <remarks>直接修改源对象集合</remarks>
        private void UpdatePriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int i)
        {
            // Each pair holds one price list entry's value and the adjustment row's matching
            // value; all are reassigned on each loop pass before comparison.
            long iMaterialId = 0;
            long iSalAdjustMaterialId = 0;
            long iUnitId = 0;
            long iSalAdjustUnitId = 0;
            decimal ToQty = new decimal(0);
            decimal SalAdjustToQty = new decimal(0);
            string ED = "";
            string SalAdjustED = "";
            string UED = "";
            string SalAdjustUED = "";
            long iAuxPropId = 0;
            long iSalAdjustAuxPropId = 0;
            long iBomId = 0;
            long iSalAdjustBomId = 0;

            // Lots and the custom fields are compared as strings, while ids and quantities are
            // compared as numbers.
            string strLot = string.Empty;//批号
            string strSalAdjustLot = string.Empty;//调价表物料批号

            // Custom base data strings start as "0" and the rest as empty, but every one is
            // overwritten before any comparison; Convert.ToString turns a null field into an empty
            // string, so two null fields compare equal.
            string strDefBaseDataO = "0";
            string strSalAdjustDefBaseDataO = "0";
            string strDefBaseDataT = "0";
            string strSalAdjustDefBaseDataT = "0";

            string strDefAssistantO = "";
            string strSalAdjustDefAssistantO = "";
            string strDefAssistantT = "";
            string strSalAdjustDefAssistantT = "";

            string strDefTextO = "";
            string strSalAdjustDefTextO = "";
            string strDefTextT = "";
            string strSalAdjustDefTextT = "";

            string strDefaultPriceO = "";
            string strSalAdjustDefaultPriceO = "";
            string strDefaultPriceT = "";
            string strSalAdjustDefaultPriceT = "";

            #region 匹配规则（不含地图匹配）

            //有Id的情况下，匹配价目表
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                // Every entry is checked; the loop does not stop at the first match, so all
                // entries equal to the row's before values are updated.
                DynamicObject doPriceListMaterial = docPriceListMaterials[j];

                // The eight custom fields are compared against the row's "Before" values for both
                // price objects.
                strDefBaseDataO = Convert.ToString(doPriceListMaterial["DefBaseDataO_Id"]);
                strSalAdjustDefBaseDataO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataO_Id"]);
                strDefBaseDataT = Convert.ToString(doPriceListMaterial["DefBaseDataT_Id"]);
                strSalAdjustDefBaseDataT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataT_Id"]);

                strDefAssistantO = Convert.ToString(doPriceListMaterial["DefAssistantO_Id"]);
                strSalAdjustDefAssistantO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantO_Id"]);
                strDefAssistantT = Convert.ToString(doPriceListMaterial["DefAssistantT_Id"]);
                strSalAdjustDefAssistantT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantT_Id"]);

                strDefTextO = Convert.ToString(doPriceListMaterial["DefTextO"]);
                strSalAdjustDefTextO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextO"]);
                strDefTextT = Convert.ToString(doPriceListMaterial["DefTextT"]);
                strSalAdjustDefTextT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextT"]);

                strDefaultPriceO = Convert.ToString(doPriceListMaterial["DefaultPriceO"]);
                strSalAdjustDefaultPriceO = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceO"]);
                strDefaultPriceT = Convert.ToString(doPriceListMaterial["DefaultPriceT"]);
                strSalAdjustDefaultPriceT = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceT"]);

                //单位Id
                iUnitId = Convert.ToInt64(doPriceListMaterial["UnitId_Id"]);
                // The row's unit comes from MatUnitId and is compared with the entry's UnitId.
                iSalAdjustUnitId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);

                // "A" takes the key from material and also reads auxiliary property, BOM and lot;
                // "B" takes it from material group and reads none of those three.
                if (sPriceObject == "A")
                {
                    //物料Id
                    iMaterialId = Convert.ToInt64(doPriceListMaterial["MaterialId_Id"]);
                    iSalAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                    // Both quantities pass through Convert.ToInt64, which rounds a decimal to the
                    // nearest whole number with ties to even, so 10.4 and 10 compare equal and
                    // 10.5 becomes 10.
                    ToQty = (decimal)Convert.ToInt64(doPriceListMaterial["ToQty"]);
                    SalAdjustToQty = (decimal)Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    // Dates are compared as strings, so the entry's current effective and expiry
                    // dates must equal the row's before dates exactly, including any time part.
                    ED = Convert.ToString(doPriceListMaterial["EffectiveDate"]);
                    SalAdjustED = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    UED = Convert.ToString(doPriceListMaterial["ExpiryDate"]);
                    SalAdjustUED = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                    //辅助属性Id
                    iAuxPropId = Convert.ToInt64(doPriceListMaterial["AuxPropId_Id"]);
                    iSalAdjustAuxPropId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);

                    //Bom表Id
                    iBomId = Convert.ToInt64(doPriceListMaterial["BomId_Id"]);
                    iSalAdjustBomId = Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]);

                    // Lots are trimmed only for the comparison; the update below writes the row's
                    // untrimmed lot text.
                    strLot = Convert.ToString(doPriceListMaterial["Lot_Text"]).Trim();
                    strSalAdjustLot = Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]).Trim();
                }
                else if (sPriceObject == "B")
                {
                    //物料组Id
                    iMaterialId = Convert.ToInt64(doPriceListMaterial["MaterialGroupId_Id"]);
                    // For material groups the group id fills the same locals as the material id,
                    // so the comparison below stays the same shape.
                    iSalAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]);

                    ToQty = (decimal)Convert.ToInt64(doPriceListMaterial["ToQty"]);
                    SalAdjustToQty = (decimal)Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                    ED = Convert.ToString(doPriceListMaterial["EffectiveDate"]);
                    SalAdjustED = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                    UED = Convert.ToString(doPriceListMaterial["ExpiryDate"]);
                    SalAdjustUED = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
                }

                #region 更新

                // For materials all sixteen pairs must be equal: material, unit, quantity,
                // auxiliary property, BOM, lot, the two dates and the eight custom fields.
                if (sPriceObject == "A")
                {
                    if (iMaterialId == iSalAdjustMaterialId && iUnitId == iSalAdjustUnitId && ToQty == SalAdjustToQty
                        && iAuxPropId == iSalAdjustAuxPropId && iBomId == iSalAdjustBomId && strLot == strSalAdjustLot
                        && ED == SalAdjustED && UED == SalAdjustUED && strDefBaseDataO == strSalAdjustDefBaseDataO
                        && strDefBaseDataT == strSalAdjustDefBaseDataT && strDefAssistantO == strSalAdjustDefAssistantO
                        && strDefAssistantT == strSalAdjustDefAssistantT && strDefTextO == strSalAdjustDefTextO
                        && strDefTextT == strSalAdjustDefTextT && strDefaultPriceO == strSalAdjustDefaultPriceO
                        && strDefaultPriceT == strSalAdjustDefaultPriceT)
                    {
                        // A matched entry gets the after price, down price and dates, the row's
                        // BOM and lot, and the after custom values.
                        doPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        doPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        doPriceListMaterial["BomId_Id"] = doSalAdjustPriceMaterial["BomId_Id"];
                        doPriceListMaterial["Lot_Text"] = doSalAdjustPriceMaterial["Lot_Text"];
                        doPriceListMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        doPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];

                        // Reference-type custom fields are set by both id and object so the
                        // entry's id and referenced object agree.
                        doPriceListMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        doPriceListMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        doPriceListMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        doPriceListMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];

                        doPriceListMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        doPriceListMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        doPriceListMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        doPriceListMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];

                        doPriceListMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        doPriceListMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];

                        doPriceListMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        doPriceListMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }
                else
                {
                    // For any value other than "A" the same check runs without auxiliary property,
                    // BOM and lot, leaving thirteen pairs.
                    if (iMaterialId == iSalAdjustMaterialId && iUnitId == iSalAdjustUnitId && ToQty == SalAdjustToQty
                        && ED == SalAdjustED && UED == SalAdjustUED && strDefBaseDataO == strSalAdjustDefBaseDataO
                        && strDefBaseDataT == strSalAdjustDefBaseDataT && strDefAssistantO == strSalAdjustDefAssistantO
                        && strDefAssistantT == strSalAdjustDefAssistantT && strDefTextO == strSalAdjustDefTextO
                        && strDefTextT == strSalAdjustDefTextT && strDefaultPriceO == strSalAdjustDefaultPriceO
                        && strDefaultPriceT == strSalAdjustDefaultPriceT)
                    {
                        // Group entries get the same after values as material entries, except BOM
                        // and lot.
                        doPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        doPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        doPriceListMaterial["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                        doPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];

                        doPriceListMaterial["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
                        doPriceListMaterial["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
                        doPriceListMaterial["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
                        doPriceListMaterial["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];

                        doPriceListMaterial["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
                        doPriceListMaterial["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
                        doPriceListMaterial["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
                        doPriceListMaterial["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];

                        doPriceListMaterial["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
                        doPriceListMaterial["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];

                        doPriceListMaterial["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
                        doPriceListMaterial["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
                    }
                }

                #endregion 更新
            }
            #endregion

        }

        /// <summary>
        /// 插入价格集合
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">目的对象：销售调价表明细</param>
        /// <param name="docPriceListMaterials">源对象：销售价目表明细</param>
        /// <param name="isAffectPrice">物料属性是否影响价格</param>
        /// <param name="sPriceObject">价目表价格对象</param>
        /// <remarks>寻找存在对象附加插入新对象，确定处理周期</remarks>
        private void InsertPriceListByMaterialsOrGroup(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, bool isAffectPrice, string sPriceObject)
        {
            // The entry item type of the collection is what InsertPriceEntry uses to build a new
            // row.
            DynamicObjectType priceEntryType = docPriceListMaterials.DynamicCollectionItemPropertyType;

            // Wraps the adjustment row; its EffectiveDate and ExpiryDate are compared with the
            // matched entry below, and it supplies every value of an appended entry.
            MetaPatEntryData salAdjPriceMaterial = new MetaPatEntryData(doSalAdjustPriceMaterial);

            //匹配到的失效日最晚的价目表明细
            DynamicObject exDynFeatureOldPriceEntry = null;

            // The price object is compared without case here. Material rows match on material,
            // auxiliary property, unit, rounded quantity, BOM and lot; group rows match on group,
            // unit and quantity. Both paths also compare the eight custom fields with the row's
            // "After" values, unlike the update path. Entries without the key object or with
            // ForbidStatus "B" are skipped, and of all matches only the one with the latest
            // ExpiryDate is used.
            if (StringUtils.EqualsIgnoreCase(sPriceObject, "A"))//价格类型为物料
            {
                //根据条件获取源对象：销售价目表明细
                exDynFeatureOldPriceEntry = docPriceListMaterials
                    .Where(p =>
                    (DynamicObject)p["MaterialId"] != null
                    && Convert.ToInt64(p["MaterialId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"])
                    && Convert.ToInt64(p["AuxPropId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"])
                    && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                    && Convert.ToDecimal(p["ToQty"]) == (decimal)Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"])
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
                    ).OrderByDescending(p => p["ExpiryDate"]).FirstOrDefault();
            }
            else// 物料组行为
            {
                //根据条件获取源对象：销售价目表明细
                exDynFeatureOldPriceEntry = docPriceListMaterials
                    .Where(p =>
                    (DynamicObject)p["MaterialGroupId"] != null
                    && Convert.ToInt64(p["MaterialGroupId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"])
                    && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                    && Convert.ToDecimal(p["ToQty"]) == (decimal)Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"])
                    && p["ForbidStatus"].ToString() != "B"
                     && Convert.ToString(p["DefBaseDataO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"])
                     && Convert.ToString(p["DefBaseDataT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"])
                     && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"])
                     && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"])
                     && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"])
                     && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"])
                     && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"])
                     && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
                    ).OrderByDescending(p => p["ExpiryDate"]).FirstOrDefault();
            }

            #region 价格集合的处理过程

            //不存在该条件下的对象：直接插入目的对象
            if (exDynFeatureOldPriceEntry == null)
            {
                // No remaining entry has this key, so the row is appended with its own dates and
                // nothing else changes.
                InsertPriceEntry(salAdjPriceMaterial, docPriceListMaterials, priceEntryType);
                return;
            }

            //存在该条件下的对象：对源对象进行操作

            //存在记录的生效日
            DateTime exDynFeatureOldPriceEntryED = Convert.ToDateTime(exDynFeatureOldPriceEntry["EffectiveDate"]);
            // Example with the matched entry covering day 1 to day 30. A row for exactly day 1 to
            // day 30 overwrites it. A row starting on day 1 or earlier, with other dates, throws.
            // A row starting day 10 trims it to end on day 9 and is appended. A row starting day
            // 30 or later is appended and the old entry is left as it was.
            DateTime exDynFeatureOldPriceEntryUD = Convert.ToDateTime(exDynFeatureOldPriceEntry["ExpiryDate"]);

            //当生效日和失效日都相同
            if (exDynFeatureOldPriceEntryED == salAdjPriceMaterial.EffectiveDate && exDynFeatureOldPriceEntryUD == salAdjPriceMaterial.ExpiryDate)
            {
                DynamicObject priceListEntry = exDynFeatureOldPriceEntry;
                if (priceListEntry != null)
                {
                    // Same period: only price, down price and the two dates are replaced, and no
                    // entry is added.
                    priceListEntry["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                    priceListEntry["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                    priceListEntry["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                    priceListEntry["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    return;
                }
            }
            else if (salAdjPriceMaterial.EffectiveDate <= exDynFeatureOldPriceEntryED)
            {
                // The thrown KDException stops the operation with a localized message about the
                // conflicting effective date.
                throw new KDException("", ResManager.LoadKDString("调价表更新价目表失败。原因如下：与对应价目表存在物料、物料属性、辅助属性、至相同情况下，新记录的生效日小于或等于原记录的生效日）", "005129030003478", SubSystemType.SCM));
            }
            else if (exDynFeatureOldPriceEntryED < salAdjPriceMaterial.EffectiveDate && exDynFeatureOldPriceEntryUD > salAdjPriceMaterial.EffectiveDate)
            {
                DynamicObject priceListEntry = exDynFeatureOldPriceEntry;
                if (priceListEntry != null)
                {
                    // The old entry now ends the day before the new row starts, so the old and new
                    // periods meet without overlap.
                    priceListEntry["ExpiryDate"] = salAdjPriceMaterial.EffectiveDate.AddDays(-1);
                    InsertPriceEntry(salAdjPriceMaterial, docPriceListMaterials, priceEntryType);
                    return;
                }
            }
            else if (exDynFeatureOldPriceEntryUD <= salAdjPriceMaterial.EffectiveDate)
            {
                // The old entry keeps its expiry date and the new one is added after it.
                InsertPriceEntry(salAdjPriceMaterial, docPriceListMaterials, priceEntryType);
            }
            //其余情况不操作

            #endregion
        }

        /// <summary>
        /// 插入价目表明细
        /// </summary>
        /// <param name="salAdjustPriceMaterial">销售调价更新价目表元数据</param>
        /// <param name="docPriceListMaterials">价目表明细</param>
        /// <param name="doType">动态类型</param>
        private static void InsertPriceEntry(MetaPatEntryData salAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, DynamicObjectType doType)
        {
            // Builds a fresh entry of the price list's entry type from the wrapped adjustment row.
            DynamicObject doTemp = new DynamicObject(doType);
            // Seq is the current count plus one, taken before the add, so the new entry numbers
            // after the last one.
            doTemp["Seq"] = docPriceListMaterials.Count + 1;
            doTemp["UnitId_Id"] = salAdjustPriceMaterial.UnitId;
            doTemp["UnitId"] = salAdjustPriceMaterial.UnitIdObj;
            // Fixed values for every appended entry: price base 1, ForbidStatus "A",
            // RowAuditStatus "A", and no forbidder or forbid date.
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
            // Auxiliary property, material type, material and material group are all written
            // whichever price object is used, each with id and object.
            doTemp["AuxPropId_Id"] = salAdjustPriceMaterial.AuxPropId;
            doTemp["AuxPropId"] = salAdjustPriceMaterial.AuxPropIdObj;
            doTemp["MaterialTypeId_Id"] = salAdjustPriceMaterial.MaterialTypeId;
            doTemp["MaterialTypeId"] = salAdjustPriceMaterial.MaterialTypeIdObj;
            doTemp["MaterialId_Id"] = salAdjustPriceMaterial.MaterialId;
            doTemp["MaterialId"] = salAdjustPriceMaterial.MaterialIdObj;
            doTemp["MaterialGroupId_Id"] = salAdjustPriceMaterial.MaterialGroupId;
            doTemp["MaterialGroupId"] = salAdjustPriceMaterial.MaterialGroupIdObj;
            doTemp["RowAuditStatus"] = "A";
            // BOM is written by id only, and lot by its text.
            doTemp["BomId_Id"] = salAdjustPriceMaterial.BomId;
            doTemp["Lot_Text"] = salAdjustPriceMaterial.LotText;
            // The custom fields take the row's after values, matching the values the insert path
            // searched with.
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

            // The entry joins the collection that is saved later and that later adjustment rows
            // search.
            docPriceListMaterials.Add(doTemp);

        }

        /// <summary>
        /// 更新价目表明细的失效日期
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">目的对象：销售调价表明细</param>
        /// <param name="docPriceListMaterials">源对象：销售价目表明细</param>
        /// <param name="isAffectPrice">物料属性是否影响价格</param>
        /// <remarks>直接修改源对象集合</remarks>
        private void IsExistsMaterailsByCondition(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int row, bool isAffectPrice)
        {
            // Pairs of entry and row values, reassigned on each pass before comparison.
            long iMaterialId = 0;
            long iSalAdjustMaterialId = 0;
            long iUnitId = 0;
            long iSalAdjustUnitId = 0;
            decimal ToQty = new decimal(0);
            decimal SalAdjustToQty = new decimal(0);
            string ED = "";
            string SalAdjustED = "";
            string UED = "";
            string SalAdjustUED = "";
            long iAuxPropId = 0;
            long iSalAdjustAuxPropId = 0;

            #region 匹配规则

            // Every entry is compared with the row; each match has its expiry date replaced by the
            // row's after expiry date.
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                DynamicObject doPriceListMaterial = docPriceListMaterials[j];

                iMaterialId = Convert.ToInt64(doPriceListMaterial["MaterialId_Id"]);
                iSalAdjustMaterialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);

                iUnitId = Convert.ToInt64(doPriceListMaterial["UnitId_Id"]);
                iSalAdjustUnitId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);

                // Quantities go through the same Convert.ToInt64 rounding as in the update path.
                ToQty = (decimal)Convert.ToInt64(doPriceListMaterial["ToQty"]);
                SalAdjustToQty = (decimal)Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);

                // The entry's dates are compared as strings with the row's before dates.
                ED = Convert.ToString(doPriceListMaterial["EffectiveDate"]);
                SalAdjustED = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);

                UED = Convert.ToString(doPriceListMaterial["ExpiryDate"]);
                SalAdjustUED = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);

                iAuxPropId = Convert.ToInt64(doPriceListMaterial["AuxPropId_Id"]);
                iSalAdjustAuxPropId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);

                #region 优先级

                //物料属性影响价格时需同时满足6个条件，否则不考虑物料属性
                //物料相同 and 单位相同 and 数量相同 and 生效日期相同 and 失效日期相同 and 物料属性相同
                if (isAffectPrice)
                {
                    // With isAffectPrice the auxiliary property must also match; without it,
                    // entries that differ only in auxiliary property all match.
                    if (iMaterialId == iSalAdjustMaterialId && iUnitId == iSalAdjustUnitId && ToQty == SalAdjustToQty
                        && ED == SalAdjustED && UED == SalAdjustUED && iAuxPropId == iSalAdjustAuxPropId)
                    {
                        doPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }
                else
                {
                    // Five pairs must be equal here: material, unit, quantity and both dates.
                    if (iMaterialId == iSalAdjustMaterialId && iUnitId == iSalAdjustUnitId && ToQty == SalAdjustToQty
                        && ED == SalAdjustED && UED == SalAdjustUED)
                    {
                        doPriceListMaterial["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    }
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}
