/*
 * Saves sales system parameters after the save transaction. For each saved entity, two parameter
 * sets are rewritten: price-control rows with their non-warning material rows, and
 * controlled-available-quantity rows. Each set is rewritten by deleting the organization's stored
 * rows and saving objects copied from the form's entries. The shared field lOrgId carries the
 * organization id from the row loops to the deletes and cache removal that follow them.
 * OnAddValidators adds SaveValidator, which uses SaleParameterClass as a case-insensitive key of
 * bill form and control time. Under that key it rejects rows whose bill type repeats within the
 * same key, or that clash with one fixed bill type id.
 */
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleSysParameter
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Kingdee.BOS;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.BOS.App;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.Bill;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.Enums;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Core.Validation;
    using Kingdee.BOS.Orm;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Resource;
    using Kingdee.BOS.Core.Metadata.FieldElement;
    using Kingdee.BOS.Core.SqlBuilder;
    using Kingdee.K3.SCM.Contracts;

    /// <summary>
    /// 销售系统参数保存：保存价格参数和受控可用量参数
    /// </summary>
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// lOrgId is set from OrgIdForApp and then overwritten by each kept row. The deletes
        /// therefore use the last kept row's organization, or OrgIdForApp when no row is kept.
        /// </summary>
        private long lOrgId;

        /// <summary>
        /// 将参数设置回写到数据中心
        /// </summary>
        /// <param name="e">事件</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // The base call runs first. The price and available-quantity parameters are then saved
            // one after the other and do not depend on each other.
            base.EndOperationTransaction(e);
            //保存销售价格控制参数
            this.SavePriceSysParamData(e.DataEntitys);
            //保存受控可用量参数
            this.SaveAvailableQtySysParamData(e.DataEntitys);

        }

        /// <summary>
        /// 价格参数保存处理
        /// </summary>
        /// <param name="DataEntitys"></param>
        private void SavePriceSysParamData(DynamicObject[] DataEntitys)
        {
            //保存服务
            ISaveService iss = ServiceHelper.GetService<ISaveService>();
            //元数据的服务
            IMetaDataService ms = ServiceHelper.GetService<IMetaDataService>(); 
            

            //销售价格控制参数表的元数据 
            FormMetadata priceParamModuleMeta = (FormMetadata)ms.Load(this.Context, "SAL_PriceSysParameter", true);
            //销售价格控制参数表的业务对象
            BusinessInfo priceParamModuleBusioInfo = priceParamModuleMeta.BusinessInfo;
            // This list is replaced for each entity, so each Save call holds only that entity's
            // rows.
            List<DynamicObject> listPriceSysParamObj = new List<DynamicObject>();
            // The table's name and seven columns describe T_SAL_PRICESYSPARAMUCMAT so that
            // DBUtils.BulkInserts can write to it. The table is created once, before the entity
            // loop.
            DataTable dtPriceParamUc = new DataTable("T_SAL_PRICESYSPARAMUCMAT");// 销售价格控制参数-不预警物料 获取T_SAL_PRICESYSPARAMUCMAT的表结构
            dtPriceParamUc.Columns.Add("FPRICESYSUCMATID", typeof(String));
            dtPriceParamUc.Columns.Add("FORGID", typeof(Int64));
            dtPriceParamUc.Columns.Add("FBILLFORMID", typeof(String));
            dtPriceParamUc.Columns.Add("FBILLTYPEID", typeof(String));
            dtPriceParamUc.Columns.Add("FSEQ", typeof(Int32));
            dtPriceParamUc.Columns.Add("FLIMITPRICECTRLTIME", typeof(String));
            dtPriceParamUc.Columns.Add("FMATERIALID", typeof(Int64));
            foreach (DynamicObject dyData in DataEntitys)
            {
                listPriceSysParamObj = new List<DynamicObject>();
                // OrgIdForApp is the fallback used when the entry has no row to keep.
                lOrgId = Convert.ToInt64(dyData["OrgIdForApp"]);
                DynamicObjectCollection pricesysparamCol = dyData["PriceSysParam"] as DynamicObjectCollection;
                foreach (DynamicObject priceData in pricesysparamCol)
                {
                    // Rows missing either the bill form or the bill type are neither saved nor
                    // given material rows. SaveValidator skips the same rows.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(priceData["BillFormId"]) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(priceData["BillTypeId_Id"]))//无单据类型和单据不走保存
                        continue;

                    // Each kept row is copied field by field into an object of the
                    // SAL_PriceSysParameter business type, because that object type is the one
                    // passed to Save.
                    DynamicObject dynamicParam = new DynamicObject(priceParamModuleBusioInfo.GetDynamicObjectType());
                    dynamicParam["Id"] = priceData["Id"];
                    dynamicParam["BillFormId"] = priceData["BillFormId"];
                    dynamicParam["BillTypeId"] = priceData["BillTypeId"];
                    dynamicParam["BillTypeId_Id"] = priceData["BillTypeId_Id"];
                    dynamicParam["LimitPriceCtrl"] = priceData["LimitPriceCtrl"];
                    dynamicParam["OrgId"] = priceData["OrgId"];
                    dynamicParam["OrgId_Id"] = priceData["OrgId_Id"];
                    dynamicParam["Seq"] = priceData["Seq"];
                    dynamicParam["SpecUserId"] = priceData["SpecUserId"];
                    dynamicParam["SpecUserId_Id"] = priceData["SpecUserId_Id"];
                    dynamicParam["SpecPass"] = priceData["SpecPass"];
                    dynamicParam["ConfirmPass"] = priceData["ConfirmPass"];
                    dynamicParam["LimitPriceCtrlTime"] = priceData["LimitPriceCtrlTime"];
                    dynamicParam["PriceCheckSource"] = priceData["PriceCheckSource"]; //价格控制依据

                    DynamicObjectCollection materCol = priceData["UnControlMaterialId"] as DynamicObjectCollection;
                    // Only parameter rows that have non-warning materials add rows to the table.
                    if (materCol != null && materCol.Count > 0) //不预警物料
                    {
                        // rowNum restarts for each parameter row, so FSEQ runs 1, 2, 3… within
                        // each row's material list.
                        int rowNum = 0;
                        foreach (DynamicObject itemObj in materCol)
                        {
                            rowNum++;
                            #region 分录数据组织

                            DataRow pricerow = dtPriceParamUc.NewRow();
                            // Each material row gets a new GUID in "N" format: 32 hex digits with
                            // no hyphens.
                            pricerow["FPRICESYSUCMATID"] = Guid.NewGuid().ToString("N");
                            pricerow["FORGID"] = priceData["OrgId_Id"];
                            pricerow["FBILLFORMID"] = priceData["BillFormId"];
                            pricerow["FBILLTYPEID"] = priceData["BillTypeId_Id"];
                            pricerow["FSEQ"] = rowNum;
                            pricerow["FLIMITPRICECTRLTIME"] = priceData["LimitPriceCtrlTime"];
                            DynamicObject materialdo = itemObj["UnControlMaterialId"] as DynamicObject;
                            // A material row with no material object is stored with FMATERIALID 0.
                            pricerow["FMATERIALID"] = materialdo == null ? 0 : Convert.ToInt64(materialdo["Id"]);
                            dtPriceParamUc.Rows.Add(pricerow);

                            #endregion
                        }
                    }
                    // The last kept row's organization becomes the one whose stored rows the
                    // DELETE below removes.
                    lOrgId = Convert.ToInt64(priceData["OrgId_Id"]);
                    listPriceSysParamObj.Add(dynamicParam);   //每单据类型、单据可以配置一行
                }
                //先删参数和不预警物料，再保存参数和不预警物料
                DBUtils.Execute(this.Context, string.Format("DELETE t_sal_pricesysparam WHERE FOrgId={0};DELETE T_SAL_PRICESYSPARAMUCMAT WHERE FOrgId={0}", lOrgId));
                // If no row is kept, the organization's rows are still deleted and nothing is
                // saved, which leaves it with no price parameters.
                if (listPriceSysParamObj.Count > 0)
                {
                    // Save runs after the DELETE, so the saved rows replace the old ones rather
                    // than adding to them.
                    iss.Save(this.Context, priceParamModuleBusioInfo, listPriceSysParamObj.ToArray());
                    #region 保存不预警物料
                    // Material rows are bulk-inserted only after the parameter rows are saved, and
                    // only when the table holds rows.
                    if (dtPriceParamUc.Rows != null && dtPriceParamUc.Rows.Count > 0)
                    {
                        DBUtils.BulkInserts(this.Context, dtPriceParamUc);
                    }
                    #endregion
                }
            }
        }        

        /// <summary>
        /// 受控可用量参数处理
        /// </summary>
        /// <param name="DataEntitys"></param>
        private void SaveAvailableQtySysParamData(DynamicObject[] DataEntitys)
        {
            //保存服务
            ISaveService iss = ServiceHelper.GetService<ISaveService>();
            // The common service is needed only for the cache removal at the end of each entity.
            ICommonService cs = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(this.Context);
            //元数据的服务
            IMetaDataService ms = ServiceHelper.GetService<IMetaDataService>();           
            
            //受控可用量参数表的元数据
            FormMetadata availableQtyModuleMeta = (FormMetadata)ms.Load(this.Context, "Sal_AvailableQtySysParam", true);
            //受控可用量参数表的业务对象
            BusinessInfo availableQtyModuleBusioInfo = availableQtyModuleMeta.BusinessInfo;

            // This list is replaced for each entity, as in the price method.
            List<DynamicObject> listAvailableQtySysParamObj = new List<DynamicObject>();


            //受控可用量参数
            foreach (DynamicObject dyData in DataEntitys)
            {
                //受控可用量参数
                listAvailableQtySysParamObj = new List<DynamicObject>();
                // OrgIdForApp is the fallback organization when no available-quantity row is kept.
                lOrgId = Convert.ToInt64(dyData["OrgIdForApp"]);
                DynamicObjectCollection availableQtyParamCol = dyData["AvailableQtyEntity"] as DynamicObjectCollection;
                string billFormId = "";
                foreach (DynamicObject availableQtyData in availableQtyParamCol)
                {
                    // Only a missing bill form skips a row here; unlike the price rows, there is
                    // no bill type to check.
                    billFormId = Convert.ToString(availableQtyData["BillFormId_U"]);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billFormId))//无单据类型不走保存
                        continue;
                    DynamicObject dynamicAvaiParam = new DynamicObject(availableQtyModuleBusioInfo.GetDynamicObjectType());
                    dynamicAvaiParam["Id"] = availableQtyData["Id"];
                    // The form id is stored in upper case, for example "ab_cd" becomes "AB_CD".
                    dynamicAvaiParam["BillFormId"] = billFormId.ToUpperInvariant();
                    dynamicAvaiParam["Control"] = availableQtyData["Control"];
                    dynamicAvaiParam["OrgId"] = availableQtyData["OrgId_U"];
                    dynamicAvaiParam["OrgId_Id"] = availableQtyData["OrgId_U_Id"];
                    dynamicAvaiParam["Seq"] = availableQtyData["Seq"];
                    dynamicAvaiParam["DeliQtyFrom"] = availableQtyData["DeliQtyFrom"];
                    dynamicAvaiParam["DeliQtyBillStatus"] = availableQtyData["DeliQtyBillStatus"];
                    dynamicAvaiParam["ControlTime"] = availableQtyData["ControlTime"];
                    dynamicAvaiParam["OwnerTypeField"] = availableQtyData["OwnerTypeField"];
                    dynamicAvaiParam["OwnerIDField"] = availableQtyData["OwnerIDField"];
                    dynamicAvaiParam["MaterialIDField"] = availableQtyData["MaterialIDField"];
                    dynamicAvaiParam["MtoNoField"] = availableQtyData["MtoNoField"];
                    dynamicAvaiParam["LotIDField"] = availableQtyData["LotIDField"];
                    dynamicAvaiParam["BOMIDField"] = availableQtyData["BOMIDField"];
                    dynamicAvaiParam["StockStatusIDField"] = availableQtyData["StockStatusIDField"];
                    dynamicAvaiParam["ProduceDateField"] = availableQtyData["ProduceDateField"];
                    dynamicAvaiParam["ExpireDateField"] = availableQtyData["ExpireDateField"];
                    dynamicAvaiParam["AuxPropIDField"] = availableQtyData["AuxPropIDField"];
                    dynamicAvaiParam["BaseUnitIDField"] = availableQtyData["BaseUnitIDField"];
                    dynamicAvaiParam["BillBaseQTYField"] = availableQtyData["BillBaseQTYField"];
                    dynamicAvaiParam["BillNoField"] = availableQtyData["BillNoField"];
                    dynamicAvaiParam["StockOrgIDField"] = availableQtyData["StockOrgIDField"];
                    dynamicAvaiParam["AllowMinusStockField"] = availableQtyData["AllowMinusStockField"];
                    dynamicAvaiParam["WaitQtyByTransfer"] = availableQtyData["WaitQtyByTransfer"];
                    //受控可用量页签增加的字段
                    dynamicAvaiParam["StockIdField"] = availableQtyData["StockIdField"];
                    dynamicAvaiParam["StockLocIdField"] = availableQtyData["StockLocIdField"];
                    dynamicAvaiParam["StockDirectField"] = availableQtyData["StockDirectField"];
                    dynamicAvaiParam["FEnableDoubleCheck"] = availableQtyData["FEnableDoubleCheck"];
                    // As in the price method, the last kept row's organization decides which
                    // stored rows the DELETE removes.
                    lOrgId = Convert.ToInt64(availableQtyData["OrgId_U_Id"]);
                    listAvailableQtySysParamObj.Add(dynamicAvaiParam);
                }
                DBUtils.Execute(this.Context, string.Format("DELETE T_SAL_AVAILABLEQTYPARAM WHERE FOrgId={0}", lOrgId));
                // When no row is kept, the DELETE still runs and nothing is saved.
                if (listAvailableQtySysParamObj.Count > 0)
                {
                    iss.Save(this.Context, availableQtyModuleBusioInfo, listAvailableQtySysParamObj.ToArray());
                }
                //清除可用量视图的缓存
                cs.RemoveCache(this.Context, "SaleSystemParameters", Convert.ToString(lOrgId));
                // The "All" entry of "SaleSystemParameters" is removed along with the one keyed by
                // this organization id, for every entity whether or not rows were saved.
                cs.RemoveCache(this.Context, "SaleSystemParameters", "All");
            }
        }

        /// <summary>
        /// 增加校验器
        /// </summary>
        /// <param name="e">添加验证器时显示类</param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {            
            // The validator is set to always run on the FBillHead entity, so the duplicate check
            // covers every save of this form.
            SaveValidator saveValidator = new SaveValidator();
            saveValidator.AlwaysValidate = true;
            saveValidator.EntityKey="FBillHead";
            e.Validators.Add(saveValidator);            
        }

    }

}

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleSysParameter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Kingdee.BOS;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.Validation;
    using Kingdee.BOS.Orm;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Resource;

    /// <summary>
    /// 销售价格控制参数：检测单据类型和控制时点是否重复，等于“全部”的不能与其他单据类型重复
    /// </summary>
    public class SaveValidator : AbstractValidator
    {
        /// <summary>
        /// 价格参数服务端校验
        /// </summary>
        /// <param name="dataEntities">验证实体数组</param>
        /// <param name="validateContext">验证上下文</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Each entity gets its own dictionaries, so duplicates are looked for only within one
            // entity's rows.
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // Only the PriceSysParam entry is checked; the available-quantity rows are not.
                DynamicObjectCollection priceList = dataEntity["PriceSysParam"] as DynamicObjectCollection;
                //检测字典容器
                //（1）Key：单据+限价控制时点Key=billID-limitPriceCtrlTime
                //（2）Value：key：billtypeid,value:行号                
                Dictionary<SaleParameterClass, Dictionary<string, int>> checkDictionary = new Dictionary<SaleParameterClass, Dictionary<string, int>>();

                // typeIdDict is reassigned for every row to the dictionary of that row's key.
                Dictionary<string, int> typeIdDict = new Dictionary<string, int>();
                // seq counts skipped rows as well, so the numbers in messages match the rows'
                // positions in the entry.
                int seq = 0;
                foreach (DynamicObject priceData in priceList)
                {
                    seq++;
                    // A row with no bill type or form is skipped, like it is in the save.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(priceData["BillFormId"]) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(priceData["BillTypeId_Id"]))
                        continue;
                    string billTypeId = priceData["BillTypeId_Id"].ToString();
                    string billFormId = priceData["BillFormId"].ToString();
                    string limitPriceCtrlTime = priceData["LimitPriceCtrlTime"].ToString();

                    // Rows with the same bill form and control time, ignoring case, land in the
                    // same group.
                    SaleParameterClass billAllInfo = new SaleParameterClass(billFormId, limitPriceCtrlTime);

                    //已经检测中包含
                    if (checkDictionary.ContainsKey(billAllInfo))
                    {
                        //若包含，则继续检测billType
                        typeIdDict = checkDictionary[billAllInfo];

                        //若检测的里面已经有billType了，则直接报错
                        if (typeIdDict.ContainsKey(billTypeId) || typeIdDict.ContainsKey("8F7BFAF1AB0A4DCFBCE09A540F19C5C3") || billTypeId == "8F7BFAF1AB0A4DCFBCE09A540F19C5C3")
                        {
                            // noA is the value ElementAt(0) returns from the group's dictionary,
                            // which is the row number of an earlier row in the group. For example,
                            // rows 1 (form F, time T, type t1), 2 (F, T, t2) and 3 (F, T, t1)
                            // accept row 2 and report rows 1 and 3. If row 2's type were the fixed
                            // id, row 2 itself would be reported.
                            int noA = typeIdDict.Values.ElementAt(0);
                            // A rejected row is not added to the group, so later rows are compared
                            // only with the accepted ones.
                            validateContext.AddError(null, new ValidationErrorInfo(
                                    "",
                                    "",
                                    dataEntity.DataEntityIndex, dataEntity.RowIndex,
                                    "SaleSys005",
                                    GetMessageString(noA, seq),
                                    "",
                                    ErrorLevel.NonSavable
                                ));
                        }
                        else
                        {
                            // A new bill type in an existing group is recorded with its row
                            // number.
                            typeIdDict.Add(billTypeId, seq);//将billTypeId当key，行号放在value，形成一个对应，以判断记录存在的位置
                        }
                    }
                    else
                    {
                        //若没有，则形成记录
                        typeIdDict = new Dictionary<string, int>();
                        // The first row of a group starts its dictionary, even if its type is the
                        // fixed id. Any later row in that group then clashes with it.
                        typeIdDict.Add(billTypeId, seq);
                        checkDictionary.Add(billAllInfo, typeIdDict);
                    }
                }
            }
        }

        /// <summary>
        /// 消息文案结果
        /// </summary>
        /// <param name="noA"></param>
        /// <param name="noB"></param>
        /// <returns></returns>
        private string GetMessageString(int noA, int noB)
        {
            // Both row numbers go into the localized message with no other row details.
            return string.Format(ResManager.LoadKDString("价格参数第{0}和{1}行数据重复！\n单据名称和限价控制时点一样，单据类型为“全部”和其他类型的记录不能同时存在。", "004103000014224", SubSystemType.SCM),
                                noA, noB);
        }
    }

    /// <summary>
    /// 辅助类验证器
    /// </summary>
    class SaleParameterClass
    {
        /// <summary>
        /// The key holds the bill form and the control time joined by a hyphen, for example "F-T".
        /// </summary>
        internal string BillAllInfoString;

        internal SaleParameterClass(string billFormID, string limitPriceCtrlTime)
        {
            BillAllInfoString = string.Format("{0}-{1}", billFormID, limitPriceCtrlTime);
        }

        public override bool Equals(object obj)
        {
            // Equality compares the joined strings using the current culture, ignoring case.
            SaleParameterClass obj2 = (SaleParameterClass)obj;
            return this.BillAllInfoString.Equals(obj2.BillAllInfoString, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // The hash ignores case as Equals does, so keys that differ only in case meet in one
            // bucket.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.BillAllInfoString);
        }
    }
}
