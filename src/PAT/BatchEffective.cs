/*
 * Applies batch sales price adjustment documents to sales price lists inside an operation
 * transaction, then marks each document header effective by direct SQL. BeginOperationTransaction
 * calls SetEffective, which for each document gathers the distinct price lists its rows point to
 * and loads them. It then rewrites their entry rows in memory through UpdateSalPriceList, checks
 * for unmatched rows with CheckUpdateError, and saves the lists with SaveSalPriceList before
 * moving to the next document. Rows with adjust type B overwrite price rows that match all of
 * their pre-adjustment values, while rows with adjust type A update, split or append price rows by
 * comparing dates. The matching step and CheckUpdateError share the two instance dictionaries of
 * unmatched row numbers, so the check must run after UpdateSalPriceList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 销售批量调价单生效操作插件
    /// </summary>
    [Description("销售批量调价单生效操作")]
    public class BatchEffective : AbstractOperationServicePlugIn
    {
        //错误记录字典，用于保存因为条件不符合导致更新失败的调价单的第几行
        private Dictionary<int, string> errorEntryA = new Dictionary<int, string>();
        /// <summary>
        /// Same shape as errorEntryA, filled for rows whose PriceObject is B: the key is the
        /// 1-based adjustment row number and the value is the name of the price list that had no
        /// matching row. CheckUpdateError reads both dictionaries after UpdateSalPriceList has
        /// filled them.
        /// </summary>
        private Dictionary<int, string> errorEntryB = new Dictionary<int, string>();
        /// <summary>
        /// Declares the fields of the adjustment documents that this operation reads. The matching,
        /// comparison and row-building steps below read these fields through indexers such as
        /// AdjustType, PriceObject, AfterPrice and BeforeEffDate, so a field read later should be
        /// listed here too.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FName");
            e.FieldKeys.Add("FPriceListId");
            e.FieldKeys.Add("FAdjustType");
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
            //调价前自定义字段
            e.FieldKeys.Add("FBeforeDefBaseDataO");
            e.FieldKeys.Add("FBeforeDefBaseDataT");
            e.FieldKeys.Add("FBeforeDefAssistantO");
            e.FieldKeys.Add("FBeforeDefAssistantT");
            e.FieldKeys.Add("FBeforeDefTextO");
            e.FieldKeys.Add("FBeforeDefTextT");
            e.FieldKeys.Add("FBeforeDefPriceO");
            e.FieldKeys.Add("FBeforeDefPriceT");
            //调价后自定义字段
            e.FieldKeys.Add("FAfterDefBaseDataO");
            e.FieldKeys.Add("FAfterDefBaseDataT");
            e.FieldKeys.Add("FAfterDefAssistantO");
            e.FieldKeys.Add("FAfterDefAssistantT");
            e.FieldKeys.Add("FAfterDefTextO");
            e.FieldKeys.Add("FAfterDefTextT");
            e.FieldKeys.Add("FAfterDefPriceO");
            e.FieldKeys.Add("FAfterDefPriceT");
            // FMapId is requested along with the custom fields; InsertPriceEntry copies a MapId
            // onto each new price row.
            e.FieldKeys.Add("FMapId");
            base.OnPreparePropertys(e);
        }
        #region SetEffective
        /// <summary>
        /// Runs the price-list update inside the operation transaction, before the document headers
        /// are stamped. SetEffective returns false only for an empty or null batch, because the
        /// match check and the save report problems by throwing KDException, so those errors leave
        /// this method as exceptions rather than through the cancel flags.
        /// </summary>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            bool openresult = SetEffective(this.Context, e.DataEntitys);
            if (!openresult)
            {
                // Setting both flags stops the form service and the operation when SetEffective
                // reports false.
                e.CancelFormService = true;
                e.CancelOperation = true;
            }
            // Every document in the batch is stamped effective.
            foreach (DynamicObject bill in e.DataEntitys ?? new DynamicObject[0])
            {
                // The header update goes straight to the database by SQL, apart from the
                // price-list save, and is keyed by the document's ID.
                UpdateBillActiveData(this.Context, Convert.ToInt64(bill["ID"]));
            }
        }
        /// <summary>
        /// SetEffective
        /// </summary>
        /// <param name="context">上下文信息</param>
        /// <param name="dataEntities">实体集合</param>
        /// <returns></returns>
        public bool SetEffective(Context context, DynamicObject[] dataEntities)
        {
            // A null or empty batch yields false, which BeginOperationTransaction turns into a
            // cancelled operation.
            if (dataEntities != null && dataEntities.Any())
            {
                // Documents are handled one at a time: each document's price lists are loaded
                // fresh, changed and saved before the next document starts.
                foreach (DynamicObject docSalAdjustPrice in dataEntities)
                {
                    //调价单名称
                    var ptName = docSalAdjustPrice.DynamicObjectType.Properties.ContainsKey("Name")
                        ? Convert.ToString(docSalAdjustPrice["Name"])
                        : "";
                    //取单据体
                    DynamicObjectCollection docSalAdjustPriceMaterials =
                        docSalAdjustPrice["SAL_BATCHADJUSTENTRY"] as DynamicObjectCollection;
                    // Only the Id of each row's price-list reference is used; this variable is
                    // overwritten row by row.
                    DynamicObject docPriceList = null;
                    var priceListArray = new List<object>();

                    // Collects each distinct price-list id referenced by the rows in first-seen
                    // order; for rows pointing at lists X, Y, X the array ends as X, Y.
                    foreach (DynamicObject salAdjustPriceMaterial in docSalAdjustPriceMaterials)
                    {
                        docPriceList = salAdjustPriceMaterial["PriceListId"] as DynamicObject;
                        // Each row's PriceListId must be loaded as an object here, since its Id is
                        // read directly.
                        object fID = docPriceList["Id"];
                        if (!priceListArray.Contains(fID))
                        {
                            priceListArray.Add(fID);
                        }
                    }
                    #region 更新销售价目表
                    //根据价目表获取价目表信息
                    DynamicObject[] doPriceListArray = LoadPriceListArray(context, priceListArray);
                    // Changes the loaded price-list objects in memory only and records rows that
                    // found no target; nothing reaches the database until SaveSalPriceList.
                    UpdateSalPriceList(docSalAdjustPriceMaterials, doPriceListArray);
                    var byes = true;
                    // CheckUpdateError reports unmatched rows by throwing, with ptName in the
                    // message, and returns true otherwise.
                    byes = CheckUpdateError(ptName);
                    if (!byes)
                    {
                        return false;
                    }
                    #endregion
                    //执行保存
                    byes = SaveSalPriceList(context, doPriceListArray, docSalAdjustPrice);
                    // SaveSalPriceList also throws on failure and returns true on success.
                    if (!byes)
                    {
                        return false;
                    }
                }
                // Reached only after every document's price lists were saved.
                return true;
            }
            return false;
        }
        /// <summary>
        /// 更新单据头中的生效人和生效状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fid"></param>
        public void UpdateBillActiveData(Context ctx, long fid)
        {
            // The effective date comes from the time service, not from the local clock.
            ITimeService bmsService = Kingdee.BOS.App.
               ServiceHelper.GetService<ITimeService>();
            // Writes status S, the effective timestamp and the current user id onto the header row
            // whose FID matches. The DateTime goes into the SQL in its default string form and is
            // parsed back by TO_DATE with the pattern YYYY-MM-DD HH24:MI:SS, so the two forms must
            // agree for the statement to run.
            var strSql = string.Format(
                "UPDATE {0} SET FEffectiveStatus='S',FEFFECTIVEDATE=TO_DATE('{1}','YYYY-MM-DD HH24:MI:SS'),FEFFECTIVEUSERID={2} WHERE FID = {3}",
                       "T_SAL_BATCHADJUST", bmsService.GetSystemDateTime(ctx), ctx.UserId, fid);
            DBUtils.Execute(ctx, strSql);
        }

        /// <summary>
        /// 加载价目表集合
        /// </summary>
        /// <param name="lstPriceList">价目表集合</param>
        /// <returns>价目表集合</returns>
        private DynamicObject[] LoadPriceListArray(Context context, List<object> lstPriceList)
        {
            // No ids means nothing to load, and null is returned.
            if (lstPriceList == null || lstPriceList.Count < 1) { return null; }
            var metaService = Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(context);
            // The sales price list metadata supplies the object type whose SAL_PRICELISTENTRY
            // collection the update steps read and change.
            FormMetadata meta = (FormMetadata)metaService.Load(context, "BD_SAL_PriceList", true);
            var priceList = meta.BusinessInfo;
            DynamicObjectType dynamicObjectType = priceList.GetDynamicObjectType();
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            // Loads all requested price lists in one call; the caller maps the results by Id, so
            // their order does not matter.
            return viewService.Load(context, lstPriceList.ToArray(), dynamicObjectType);
        }

        /// <summary>
        /// 调价表各行更新销售价目表各行
        /// </summary>
        /// <param name="docSalAdjustPriceMaterials">调价表单体</param>
        /// <param name="doPriceListArray">价目表实体集合</param>
        private void UpdateSalPriceList(
            DynamicObjectCollection docSalAdjustPriceMaterials,
            DynamicObject[] doPriceListArray)
        {
            // Indexes the loaded price lists by Id, keeping the first object for a repeated Id, so
            // all rows aimed at one list change the same object that is later saved.
            var dicPriceList = new Dictionary<long, DynamicObject>();
            long fid = 0;
            foreach (var doPriceList in doPriceListArray)
            {
                fid = Convert.ToInt64(doPriceList["Id"]);
                if (!dicPriceList.Keys.Contains(fid))
                {
                    dicPriceList.Add(fid, doPriceList);
                }
            }
            DynamicObject priceList = null;
            DynamicObjectCollection priceListEntry = null;
            string priceObject = "";
            // i is the zero-based row index; it becomes the 1-based row number in error messages.
            for (int i = 0; i < docSalAdjustPriceMaterials.Count; i++)
            {
                //根据调价表行对应的价目表fid找到相应的价目表
                fid = Convert.ToInt64(docSalAdjustPriceMaterials[i]["PriceListId_Id"]);
                // Despite its name, priceList holds the adjustment row itself; the target list's
                // rows go into priceListEntry.
                priceList = docSalAdjustPriceMaterials[i];
                // priceListEntry is taken from the dictionary only when the row's list was loaded
                // and is not null.
                if (dicPriceList.ContainsKey(fid) && dicPriceList[fid] != null)
                {
                    // This entry collection is what the chosen strategy reads, overwrites or
                    // appends to.
                    priceListEntry = dicPriceList[fid]["SAL_PRICELISTENTRY"] as DynamicObjectCollection;
                }
                // AdjustType picks the strategy: B overwrites existing price rows that match the
                // row's pre-adjustment values and records a miss as an error, A finds, splits or
                // appends price rows by date, and any other value leaves the row unapplied.
                priceObject = Convert.ToString(priceList["AdjustType"]);
                if (StringUtils.EqualsIgnoreCase(priceObject, "B"))
                {
                    //调价表某行是按物料分组调价
                    UpdatePriceListByMaterialsOrType(priceList, priceListEntry, "A", i);
                }
                else if (StringUtils.EqualsIgnoreCase(priceObject, "A"))
                {
                    //调价表某行是按物料或物料类别调价
                    bool isAffectPrice = false;
                    //物料不为空时，读取物料辅助属性是否参与价表调价
                    if (priceList["MaterialId"] != null)
                    {
                        // The material's auxiliary-property rows decide isAffectPrice: it turns
                        // true as soon as any row has IsAffectPrice set, and the !isAffectPrice
                        // test stops a later false from clearing it, so rows false, true, false
                        // give true.
                        DynamicObjectCollection dentp = ((DynamicObject)priceList["MaterialId"])["MaterialAuxPty"]
                           as DynamicObjectCollection;
                        if (dentp.Count > 0 && dentp != null)
                        {
                            foreach (var d in dentp)
                            {
                                if (d != null && !isAffectPrice)
                                {
                                    isAffectPrice = Convert.ToBoolean(d["IsAffectPrice"]);
                                }
                            }
                        }
                    }
                    // The flag travels with the row and the target entry collection into the
                    // insert step.
                    InsertPriceListByMaterialsOrType(priceList, priceListEntry, isAffectPrice);
                }
            }
        }

        /// <summary>
        /// 检查调价单更新错误记录
        /// 如果存在更新销售价目表错误的调价单，新增弹出提示
        /// </summary>
        /// <param name="ptName">调价单的单据编号</param>
        /// <returns>ture:无错误记录，false：新增异常错误调价单记录</returns>
        private bool CheckUpdateError(string ptName)
        {
            // Returns true when both error dictionaries are empty; otherwise it builds one message
            // with a line per unmatched row and throws KDException, so a caller never sees false
            // from here.
            var blRet = true;
            StringBuilder strError = new StringBuilder();
            //生效审批不通过，构造错误信息给用户看
            if (errorEntryA.Count > 0 || errorEntryB.Count > 0)
            {
                blRet = false;
                // The message opens with the document name passed in as ptName, then one line per
                // failed row.
                strError.Append(string.Format(ResManager.LoadKDString("批量调价单{0}生效失败！原因如下：", "004103000035823", SubSystemType.SCM), ptName));
                strError.Append("\r\n");
                //批量调价中“按物料调价部分”没有完成的记录
                if (errorEntryA.Count > 0)
                {
                    // Each line names the 1-based row and the price list it was checked against,
                    // for rows matched by material.
                    foreach (var item in errorEntryA)
                    {
                        int no = item.Key;
                        string priceListName = item.Value;
                        strError.Append(string.Format(ResManager.LoadKDString("批量调价第{0}行的“物料+计价单位+至+辅助属性+BOM版本+批号+调前生效日+调前失效日+调前自定义字段”与原价目表{1}无匹配明细条目，无法生效更新！", "004103000035824", SubSystemType.SCM), no, priceListName));
                        strError.Append("\r\n");
                    }
                }
                //批量调价中“按物料类别调价部分”没有完成的记录
                if (errorEntryB.Count > 0)
                {
                    // Rows matched by material group get their own message text and are listed
                    // after all material rows.
                    foreach (var item in errorEntryB)
                    {
                        int no = item.Key;
                        string priceListName = item.Value;
                        strError.Append(string.Format(ResManager.LoadKDString("批量调价第{0}行的“物料分组+计价单位+至+调前生效日+调前失效日+调前自定义字段”与原价目表{1}无匹配明细条目，无法生效更新！", "004103000035825", SubSystemType.SCM), no, priceListName));
                        strError.Append("\r\n");
                    }
                }
                // The throw comes before SaveSalPriceList, so this document's changed price lists
                // are not saved.
                throw new KDException("", strError.ToString());
            }
            return blRet;
        }

        /// <summary>
        /// 根据调价表中的条件，更新销售价目表
        /// </summary>
        /// <param name="context">上下文</param>
        /// <param name="doPriceListArray">价目表实体集合</param>
        /// <param name="doSalAdjustPrice">调价表实体集合</param>
        /// <returns></returns>
        private bool SaveSalPriceList(Context context, DynamicObject[] doPriceListArray, DynamicObject doSalAdjustPrice)
        {
            // Saves every price list loaded for this document in one call, with no option object
            // and an empty operation key.
            bool blnRet = true;

            ISaveService saveService = ServiceHelper.GetService<ISaveService>();
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            ILogService logService = ServiceHelper.GetService<ILogService>();
            // Loads the same sales price list metadata as LoadPriceListArray, so the save uses the
            // form the objects were built from.
            FormMetadata meta = (FormMetadata)metaService.Load(context, "BD_SAL_PriceList", true);
            var priceList = meta.BusinessInfo;
            var operationResult = saveService.Save(context, priceList, doPriceListArray, null, "");
            if (!operationResult.IsSuccess)
            {
                blnRet = false;
                StringBuilder validationErrors = new StringBuilder();
                // Each validation error is appended to the message and also written as its own
                // business-operation log entry against the price list form, so the log holds one
                // entry per error while a single exception is raised.
                foreach (var item in operationResult.ValidationErrors)
                {
                    validationErrors.Append(item.Message);
                    validationErrors.Append("\r\n");
                    LogObject logObject = new LogObject();
                    logObject.Description = item.Message;
                    logObject.Environment = OperatingEnvironment.BizOperate;
                    logObject.OperateName = Kingdee.BOS.Resource.ResManager.LoadKDString("销售调价表更新销售价目表失败！", "005129030000997", Kingdee.BOS.Resource.SubSystemType.SCM);
                    logObject.ObjectTypeId = "BD_SAL_PriceList";
                    logService.WriteLog(context, logObject);
                }
                // The combined messages are thrown after logging, so this method never returns
                // false; blnRet reaches the caller only as true.
                throw new KDException("", (Kingdee.BOS.Resource.ResManager.LoadKDString("销售调价表更新销售价目表失败！原因如下：", "005129030001000", Kingdee.BOS.Resource.SubSystemType.SCM) + "\r\n" + validationErrors));
            }
            return blnRet;
        }

        /// <summary>
        /// 根据物料或物料类别来更新价目表
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">调价表某行</param>
        /// <param name="docPriceListMaterials">销售价目表单体</param>
        /// <param name="priceObject">调价对象</param>
        /// <param name="i">调价表中的第i行，循环得来，因为调价表不会写行号，只能通过当前来提示调价时的错误信息时使用</param>
        private void UpdatePriceListByMaterialsOrType(DynamicObject doSalAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, string priceObject, int i)
        {
            // Matches one adjustment row against every row of its price list using the row's
            // pre-adjustment values, and overwrites each match with the post-adjustment values.
            // Key variables start at 0 or empty text before the branch for the row's PriceObject
            // fills them.
            long materialId = 0, newMaterialId = 0;
            long materialGroupId = 0, newMaterialGroupId = 0;
            long newMatUnitId = 0, matUnitId = 0;
            decimal toQty = 0, newToQty = 0;
            string beforeEffDate = "";
            string beforeUnEffDate = "";
            string afterEffDate = "";
            string afterUnEffDate = "";
            long befauxPropId = 0, auxPropId = 0;
            long bombillheadId = 0, bombillheadId2 = 0;
            string befdefbasedataoId = "0";
            string afterdefbasedataoId = "0";
            string befdefbasedatatId = "0";
            string afterdefbasedatatId = "0";
            string befdefassistantoId = "";
            string afterdefassistantoId = "";
            string befdefassistanttId = "";
            string afterdefassistanttId = "";
            string befdeftexto = "";
            string afterdeftexto = "";
            string befdeftextt = "";
            string afterdeftextt = "";
            string befdefpriceo = "";
            string afterdefpriceo = "";
            string befdefpricet = "";
            string afterdefpricet = "";
            string beflot = string.Empty;
            string afterlot = string.Empty;
            //获取调价前的信息
            priceObject = Convert.ToString(doSalAdjustPriceMaterial["PriceObject"]);
            // The custom-field before-values are read for both object kinds and compared as
            // strings with each price row's current values.
            befdefbasedataoId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataO_Id"]);
            befdefbasedatatId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefBaseDataT_Id"]);
            befdefassistantoId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantO_Id"]);
            befdefassistanttId = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantT_Id"]);
            befdeftexto = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextO"]);
            befdeftextt = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextT"]);
            befdefpriceo = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceO"]);
            befdefpricet = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceT"]);
            // PriceObject A keys the match on material, unit, ToQty, aux property, BOM, lot and
            // the before dates; B keys it on material group, ToQty and the before dates.
            if (priceObject == "A")
            {
                //物料
                materialId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);
                // Ids come from the _Id properties through Convert.ToInt64, so an empty reference
                // reads as 0 and only matches another 0.
                matUnitId = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);
                // ToQty keeps its fractional part, as on the price-list side below.
                toQty = Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]);
                // Dates are kept as strings, so a match needs the row's before dates and the price
                // row's dates to render to the same text, time part included.
                beforeEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);
                beforeUnEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
                befauxPropId = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);
                bombillheadId = Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]);
                // Lot text is trimmed here and on the price-list side, so surrounding spaces do
                // not block a match.
                beflot = Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]).Trim();
            }
            else if (priceObject == "B")
            {
                //物料分组
                materialGroupId = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]);
                toQty = Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]);
                beforeEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);
                beforeUnEffDate = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
            }
            // Each flag is set once any price row matches; a row with no match at all is recorded
            // as an error after the scan.
            bool flagdetailA = false;  //是否可以更新调价单明细
            bool flagdetailB = false;  //是否可以更新调价单品组
            //变量i由传值传过来,取到当前的行号，循环比较价目表的每一行
            for (int j = 0; j < docPriceListMaterials.Count; j++)
            {
                //把价目表中其的每一行取出来进行比较
                DynamicObject doPriceListMaterial = docPriceListMaterials[j];
                // The price row's custom values are re-read for each row and compared with the
                // adjustment row's before values.
                afterdefbasedataoId = Convert.ToString(doPriceListMaterial["DefBaseDataO_Id"]);
                afterdefbasedatatId = Convert.ToString(doPriceListMaterial["DefBaseDataT_Id"]);
                afterdefassistantoId = Convert.ToString(doPriceListMaterial["DefAssistantO_Id"]);
                afterdefassistanttId = Convert.ToString(doPriceListMaterial["DefAssistantT_Id"]);
                afterdeftexto = Convert.ToString(doPriceListMaterial["DefTextO"]);
                afterdeftextt = Convert.ToString(doPriceListMaterial["DefTextT"]);
                afterdefpriceo = Convert.ToString(doPriceListMaterial["DefaultPriceO"]);
                afterdefpricet = Convert.ToString(doPriceListMaterial["DefaultPriceT"]);
                if (priceObject == "A")
                {
                    //把物料id、计价单位id、至数量、生效日期、失效日期,辅助属性取出来，与调价表的进行对比
                    newMaterialId = Convert.ToInt64(doPriceListMaterial["MaterialId_Id"]);
                    // The price row's UnitId is compared with the adjustment row's MatUnitId.
                    newMatUnitId = Convert.ToInt64(doPriceListMaterial["UnitId_Id"]);
                    newToQty = Convert.ToDecimal(doPriceListMaterial["ToQty"]);
                    // The price row's EffectiveDate and ExpiryDate are what the row's before dates
                    // must equal.
                    afterEffDate = Convert.ToString(doPriceListMaterial["EffectiveDate"]);
                    afterUnEffDate = Convert.ToString(doPriceListMaterial["ExpiryDate"]);
                    auxPropId = Convert.ToInt64(doPriceListMaterial["AuxPropId_Id"]);
                    bombillheadId2 = Convert.ToInt64(doPriceListMaterial["BomId_Id"]);
                    // Same trimming as the row's lot, so "L01 " and "L01" compare equal.
                    afterlot = Convert.ToString(doPriceListMaterial["Lot_Text"]).Trim();
                }
                else if (priceObject == "B")
                {
                    //物料分组
                    newMaterialGroupId = Convert.ToInt64(doPriceListMaterial["MaterialGroupId_Id"]);
                    newToQty = Convert.ToDecimal(doPriceListMaterial["ToQty"]);
                    afterEffDate = Convert.ToString(doPriceListMaterial["EffectiveDate"]);
                    afterUnEffDate = Convert.ToString(doPriceListMaterial["ExpiryDate"]);
                }
                if (priceObject == "A")
                {
                    // Every key must be equal; ToQty is compared as decimal, so 10 and 10.0 match
                    // while 10.5 and 10 do not.
                    if (materialId == newMaterialId && matUnitId == newMatUnitId &&
                        toQty == newToQty && auxPropId == befauxPropId && bombillheadId2 == bombillheadId && afterlot == beflot
                            && beforeEffDate == afterEffDate && beforeUnEffDate == afterUnEffDate && befdefbasedataoId == afterdefbasedataoId
                                && befdefbasedatatId == afterdefbasedatatId && befdefassistantoId == afterdefassistantoId && befdefassistanttId == afterdefassistanttId
                                    && befdeftexto == afterdeftexto && befdeftextt == afterdeftextt && befdefpriceo == afterdefpriceo && befdefpricet == afterdefpricet)
                    {
                        //把调价表中的价格取出来更新到价目表的相关字段中
                        doPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        // On a match the after values replace the price row's Price, DownPrice,
                        // BOM, lot, dates and custom fields, while its material, unit and ToQty
                        // stay as they were.
                        doPriceListMaterial["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                        doPriceListMaterial["BomId_Id"] = doSalAdjustPriceMaterial["BomId_Id"];
                        doPriceListMaterial["Lot_Text"] = doSalAdjustPriceMaterial["Lot_Text"];
                        // The row's after dates become the price row's dates, so a later
                        // adjustment must use them as its before dates to find this row again.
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
                        // The scan has no break, so every price row that matches is overwritten,
                        // not just the first.
                        flagdetailA = true;
                    }
                }
                else
                {
                    // Group rows use the group id in place of material, aux property, BOM and lot.
                    if (materialGroupId == newMaterialGroupId &&
                        matUnitId == newMatUnitId && toQty == newToQty &&
                        beforeEffDate == afterEffDate && beforeUnEffDate == afterUnEffDate &&
                            befdefbasedataoId == afterdefbasedataoId && befdefbasedatatId == afterdefbasedatatId && befdefassistantoId == afterdefassistantoId && befdefassistanttId == afterdefassistanttId
                                && befdeftexto == afterdeftexto && befdeftextt == afterdeftextt && befdefpriceo == afterdefpriceo && befdefpricet == afterdefpricet)
                    {
                        //把调价表中的价格取出来更新到价目表的相关字段中
                        doPriceListMaterial["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                        // Group matches take the after prices, dates and custom fields but leave
                        // BOM and lot unchanged.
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
                        flagdetailB = true;
                    }
                }
            }

            // The price list name for the error message comes from the row's PriceListId object,
            // or is empty text when that object is null.
            DynamicObject pricelisttemp = doSalAdjustPriceMaterial["PriceListId"] as DynamicObject;
            string pricelistname = pricelisttemp == null ? "" : Convert.ToString(pricelisttemp["Name"]);
            // The key is i + 1, so the third adjustment row (i = 2) is reported as row 3;
            // PriceObject values other than A and B record nothing.
            if (priceObject == "A" && !flagdetailA)
            {
                //添加进 errorEntryA
                errorEntryA.Add(i + 1, pricelistname);
            }
            else if (priceObject == "B" && !flagdetailB)
            {
                //添加进 errorEntryB
                errorEntryB.Add(i + 1, pricelistname);
            }
        }

        /// <summary>
        /// 根据调价表的物料或物料类别更新价目表
        /// </summary>
        /// <param name="doSalAdjustPriceMaterial">调价表某行</param>
        /// <param name="docPriceListMaterials">销售价目表单体</param>
        private void InsertPriceListByMaterialsOrType(DynamicObject doSalAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, bool isAffectPrice)
        {
            // 获取 单据体属性类型
            DynamicObjectType doType = docPriceListMaterials.DynamicCollectionItemPropertyType;
            // The adjustment row is wrapped once; the wrapper supplies the dates compared below
            // and the values copied into any new price row.
            MetaPatEntryData salAdjustPriceMaterial = new MetaPatEntryData(doSalAdjustPriceMaterial);
            // 根据关键字查找相似记录
            string priceObject = Convert.ToString(doSalAdjustPriceMaterial["PriceObject"]);
            DynamicObject priceListMaterial = null;
            // Material rows need the same material, aux property, unit, ToQty, BOM and lot, a
            // ForbidStatus other than B, and the row's after custom-field values, not the before
            // values used by the in-place update.
            if (StringUtils.EqualsIgnoreCase(priceObject, "A"))
            {
                // Among candidates the one with the latest ExpiryDate is taken, so of two matching
                // rows ending on day 30 and day 60 the day-60 row is compared; with no candidate
                // the result is null.
                priceListMaterial = docPriceListMaterials.Where(
                    p =>
                    {
                        if (p["MaterialId"] != null)
                        {
                            // Lot text is compared here without trimming.
                            return Convert.ToInt64(p["MaterialId_Id"]) ==
                                Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"])
                                && Convert.ToInt64(p["AuxPropId_Id"]) ==
                                    Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"])
                                            && Convert.ToInt64(p["UnitId_Id"]) ==
                                                Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                                                    && Convert.ToDecimal(p["ToQty"]) ==
                                                        Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"])
                                                            && p["ForbidStatus"].ToString() != "B"
                                                                //--满足物料-BOM 价目表
                                                                && Convert.ToInt64(p["BomId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"])
                                                                && Convert.ToString(p["Lot_Text"]) == Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"])
                                                                //自定义维度新增
                                                                && Convert.ToString(p["DefBaseDataO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"])
                                                                && Convert.ToString(p["DefBaseDataT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"])
                                                                && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"])
                                                                && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"])
                                                                && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"])
                                                                && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"])
                                                                && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"])
                                                                && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"]);
                        }
                        return false;
                    }).OrderByDescending(p => { return p["ExpiryDate"]; }).FirstOrDefault();
            }
            else
            {
                //物料分组
                priceListMaterial = docPriceListMaterials.Where(
                    p =>
                    {
                        // Group rows match on material group, unit, ToQty, a ForbidStatus other
                        // than B and the after custom-field values; material, aux property, BOM
                        // and lot are not checked.
                        if (p["MaterialGroupId"] != null)
                        {
                            return Convert.ToInt64(p["MaterialGroupId_Id"]) ==
                                Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"])
                                && Convert.ToInt64(p["UnitId_Id"]) ==
                                    Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"])
                                            && Convert.ToDecimal(p["ToQty"]) ==
                                                Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"])
                                                    && p["ForbidStatus"].ToString() != "B"
                                                    //自定义维度新增
                                                    && Convert.ToString(p["DefBaseDataO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"])
                                                    && Convert.ToString(p["DefBaseDataT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"])
                                                    && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"])
                                                    && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"])
                                                    && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"])
                                                    && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"])
                                                    && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"])
                                                    && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"]);
                        }
                        return false;
                    }).OrderByDescending(p => { return p["ExpiryDate"]; }).FirstOrDefault();
            }

            //不存在插入当条记录
            if (priceListMaterial == null)
            {
                // With no matching price row the adjustment becomes a new row and nothing else
                // changes.
                InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);
                return;
            }

            //存在，根据生效日 失效日判断
            var bef_date = Convert.ToDateTime(priceListMaterial["EffectiveDate"]);
            // Both dates are converted to DateTime, so the tests below compare points in time
            // rather than text.
            var bef_undate = Convert.ToDateTime(priceListMaterial["ExpiryDate"]);

            // An exact match on both dates overwrites the row's prices and dates in place.
            if (bef_date == salAdjustPriceMaterial.EffectiveDate
                && bef_undate == salAdjustPriceMaterial.ExpiryDate)
            {
                // 更新策略,获取价目表fsid相同的行（不考虑是否含参与日期调价的情况）,有则更新
                DynamicObject priceListentry = priceListMaterial;
                // Same start and same end: the existing row takes the after Price, DownPrice and
                // dates, and no row is added.
                if (priceListentry != null)
                {
                    priceListentry["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
                    priceListentry["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
                    priceListentry["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
                    priceListentry["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
                    return;
                }
            }
            else if (bef_date >= salAdjustPriceMaterial.EffectiveDate)
            {
                // The existing row starts on or after the new start, so the operation fails; an
                // existing row starting on day 10 and a new row starting on day 10 with a
                // different end lands here.
                var msg = ResManager.LoadKDString("调价表更新价目表失败。原因如下：与对应价目表存在物料、物料属性、辅助属性、至相同情况下，新记录的生效日小于或等于原记录的生效日）",
                    "005129030003478", SubSystemType.SCM);
                throw new KDException("", msg);
            }
            else if (bef_date < salAdjustPriceMaterial.EffectiveDate && bef_undate > salAdjustPriceMaterial.EffectiveDate)
            {
                // 更新策略,获取价目表fsid相同的行（不考虑是否含参与日期调价的情况）,有则更新
                DynamicObject priceListentry = priceListMaterial;
                // The new start falls inside the existing range: the existing row ends one day
                // before the new start and a new row is appended, so a row for days 1 to 30 with a
                // new start on day 10 becomes days 1 to 9, followed by the new row.
                if (priceListentry != null)
                {
                    priceListentry["ExpiryDate"] = salAdjustPriceMaterial.EffectiveDate.AddDays(-1);
                    InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);
                    return;
                }
            }
            else if (bef_undate <= salAdjustPriceMaterial.EffectiveDate)
            {
                // The existing row ends on or before the new start, so it stays as it is and the
                // new row is appended; this branch covers every case the three earlier tests
                // leave.
                InsertPriceEntry(salAdjustPriceMaterial, docPriceListMaterials, doType);
            }
        }

        /// <summary>
        /// 新增数据
        /// </summary>
        /// <param name="salAdjustPriceMaterial"></param>
        /// <param name="docPriceListMaterials"></param>
        /// <param name="doType"></param>
        private static void InsertPriceEntry(MetaPatEntryData salAdjustPriceMaterial,
            DynamicObjectCollection docPriceListMaterials, DynamicObjectType doType)
        {
            // The new row is built from the entry collection's item type, so it fits the
            // collection it is added to.
            var insertrow = new DynamicObject(doType);
            // Seq continues after the current rows: with 5 rows the new one gets 6, and a second
            // insert into the same list in this run gets 7.
            insertrow["Seq"] = docPriceListMaterials.Count + 1;
            insertrow["UnitId_Id"] = salAdjustPriceMaterial.UnitId;
            insertrow["UnitId"] = salAdjustPriceMaterial.UnitIdObj;
            insertrow["PriceBase"] = 1;
            insertrow["ToQty"] = salAdjustPriceMaterial.ToQty;
            insertrow["Price"] = salAdjustPriceMaterial.AfterPrice;
            insertrow["DownPrice"] = salAdjustPriceMaterial.DownPrice;
            insertrow["EffectiveDate"] = salAdjustPriceMaterial.EffectiveDate;
            insertrow["ExpiryDate"] = salAdjustPriceMaterial.ExpiryDate;
            // New rows start with ForbidStatus A, no forbidder or forbid date and RowAuditStatus
            // A, so later adjustment rows in the same run can match them, since the searches
            // exclude only ForbidStatus B.
            insertrow["ForbidStatus"] = "A";
            insertrow["ForbiderId_Id"] = 0;
            insertrow["ForbiderId"] = null;
            insertrow["ForbidDate"] = null;
            insertrow["AuxPropId_Id"] = salAdjustPriceMaterial.AuxPropId;
            insertrow["AuxPropId"] = salAdjustPriceMaterial.AuxPropIdObj;
            // Reference fields receive both the id and the object value, the same way the update
            // steps set them on existing price rows.
            insertrow["MaterialTypeId_Id"] = salAdjustPriceMaterial.MaterialTypeId;
            insertrow["MaterialTypeId"] = salAdjustPriceMaterial.MaterialTypeIdObj;
            insertrow["MaterialId_Id"] = salAdjustPriceMaterial.MaterialId;
            insertrow["MaterialId"] = salAdjustPriceMaterial.MaterialIdObj;
            insertrow["MaterialGroupId_Id"] = salAdjustPriceMaterial.MaterialGroupId;
            insertrow["MaterialGroupId"] = salAdjustPriceMaterial.MaterialGroupIdObj;
            insertrow["RowAuditStatus"] = "A";
            insertrow["BomId_Id"] = salAdjustPriceMaterial.BomId;
            insertrow["Lot_Text"] = salAdjustPriceMaterial.LotText;
            //自定义维度 
            insertrow["DefBaseDataO_Id"] = salAdjustPriceMaterial.AfterDefBaseDataOId;
            insertrow["DefBaseDataO"] = salAdjustPriceMaterial.AfterDefBaseDataO;
            insertrow["DefBaseDataT_Id"] = salAdjustPriceMaterial.AfterDefBaseDataTId;
            insertrow["DefBaseDataT"] = salAdjustPriceMaterial.AfterDefBaseDataT;
            insertrow["DefAssistantO_Id"] = salAdjustPriceMaterial.AfterDefAssistantOId;
            insertrow["DefAssistantO"] = salAdjustPriceMaterial.AfterDefAssistantO;
            insertrow["DefAssistantT_Id"] = salAdjustPriceMaterial.AfterDefAssistantTId;
            insertrow["DefAssistantT"] = salAdjustPriceMaterial.AfterDefAssistantT;
            insertrow["DefTextO"] = salAdjustPriceMaterial.AfterDefTextO;
            insertrow["DefTextT"] = salAdjustPriceMaterial.AfterDefTextT;
            insertrow["DefaultPriceO"] = salAdjustPriceMaterial.AfterDefPriceO;
            insertrow["DefaultPriceT"] = salAdjustPriceMaterial.AfterDefPriceT;
            // The wrapper's MapId is copied so the new row carries the row's map reference.
            insertrow["MapId_Id"] = salAdjustPriceMaterial.MapId;
            // The row is added only to the in-memory collection; it reaches the database when
            // SaveSalPriceList saves the owning price list.
            docPriceListMaterials.Add(insertrow); //添加
        }
        #endregion SetEffective
    }
}
