/*
 * Runs as the save-operation service plug-in for the return bills handled here, acting before
 * validation, before the save transaction and after it. OnPreparePropertys asks for the fields
 * that later steps read, and OnAddValidators swaps the platform stock-bill date validator for its
 * own set of header and entry validators. BeforeExecuteOperationTransaction fills each entry's
 * hidden owner-supplier, settle-customer and cross-legal-org fields from the settlement
 * organization and the entry's owner organization. EndOperationTransaction writes back consignment
 * return quantities and rebuilds the rows in T_SAL_SALOUTRETURNTABLE that link the saved entries
 * to their sales outstock sources. The bIsIOSBill field carries the user-parameter result inside
 * OnAddValidators.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// Overrides operation-framework hooks; the only instance state is bIsIOSBill.
    /// </summary>
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Set from the user parameter in OnAddValidators and read right after to decide whether
        /// the IOS customer/supplier validator is added.
        /// </summary>
        private bool bIsIOSBill = false;
        /// <summary>
        /// Keys added here load these fields into the data entities, so validators and the
        /// transaction hooks can read material, auxiliary units, bill types, source ids and the
        /// return customer; the base call follows the additions.
        /// </summary>
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FMaterialID");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FAuxUnitId");
            e.FieldKeys.Add("FAuxUnitQty");
            e.FieldKeys.Add("FExtAuxUnitId");
            e.FieldKeys.Add("FExtAuxUnitQty");
            e.FieldKeys.Add("FBillTypeId");
            e.FieldKeys.Add("FSrcBillTypeID");
            e.FieldKeys.Add("FSBILLID");
            e.FieldKeys.Add("FSID");
            e.FieldKeys.Add("FRetcustId");
            base.OnPreparePropertys(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // With no bills nothing is registered; this also guards the DataEntities[0] access
            // below.
            if (e.DataEntities.Count() < 1)
            {
                return;
            }
            // Only the first finance row of the first bill is checked, and if it is flagged
            // IsGenForIOS the method returns before any validator is touched, so the whole batch
            // saves without these checks.
            DynamicObject firstObj = (e.DataEntities[0]["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection).First();
            if (Convert.ToBoolean(firstObj["IsGenForIOS"]))
            {
                return;
            }

            // The match is by the validator's ToString text, so only a validator whose ToString
            // returns this full type name is removed; StockBillDateValidatorForSal is added in its
            // place further down.
            string strValid = "Kingdee.K3.SCM.App.Validator.StockBillDateValidator";
            var DatevalK3Core = e.Validators.Where(p => p.ToString() == strValid).FirstOrDefault();
            e.Validators.Remove(DatevalK3Core);
            
            // 增加对源单已完成的校验
            SrcBillStatusValidator SrcBillStatusvalidator = new SrcBillStatusValidator();
            // Runs on the header entity and gets the business info so it can reach the source bill
            // fields.
            SrcBillStatusvalidator.EntityKey = "FBillHead";
            SrcBillStatusvalidator.AlwaysValidate = true;
            SrcBillStatusvalidator.Info = base.BusinessInfo;
            e.Validators.Add(SrcBillStatusvalidator);

            // Checks the auxiliary-unit quantity on each entry against the material and its
            // auxiliary unit, using the ORM names MaterialID and AuxUnitID.
            SecQtyValidator SecQtyvalidator = new SecQtyValidator();
            SecQtyvalidator.MaterialOrmName = "MaterialID";
            SecQtyvalidator.SecQtyKey = "FAuxUnitQty";
            SecQtyvalidator.SecUnitOrmName = "AuxUnitID";
            SecQtyvalidator.AlwaysValidate = true;
            SecQtyvalidator.FormId = "SAL_RETURNSTOCK";
            SecQtyvalidator.Option = base.Option;
            SecQtyvalidator.EntityKey = "FEntity";

            e.Validators.Add(SecQtyvalidator);

            // Checks the auxiliary property values on each entry against its material.
            MaterialAuxPtyItemsValueValidator MaterialAuxPtyvalidator = new MaterialAuxPtyItemsValueValidator();
            MaterialAuxPtyvalidator.AlwaysValidate = true;
            MaterialAuxPtyvalidator.EntityKey = "FEntity";
            MaterialAuxPtyvalidator.MaterialName = "MaterialID";
            MaterialAuxPtyvalidator.AuxPtyName = "AuxPropId";
            e.Validators.Add(MaterialAuxPtyvalidator);

            // Checks the stock location value on each entry against the material and stock.
            StockLocValueValidator StockLocvalidator = new StockLocValueValidator();
            StockLocvalidator.AlwaysValidate = true;
            StockLocvalidator.EntityKey = "FEntity";
            StockLocvalidator.MaterialName = "MaterialID";
            StockLocvalidator.StockName = "StockID";
            StockLocvalidator.StockLocKey = "FStockLocId";
            e.Validators.Add(StockLocvalidator);
            // The parameter is read per operation, so a change to the user parameter takes effect
            // on the next save.
            bIsIOSBill = CheckIsIOSBillValid(); //是否处理IOS单据（IOS代销代管单据）
            // The validator is not added again once the option already carries this interaction
            // flag; ignore-warning is switched off first on the option passed to it.
            if (bIsIOSBill && !base.Option.HasInteractionFlag("IOSCustomerSuppilerValidator001"))
            {
                OperateOptionUtils.SetIgnoreWarning(base.Option, false);
                IOSCustomerSuppilerValidator IOSValidator = new IOSCustomerSuppilerValidator();
                IOSValidator.AlwaysValidate = true;
                IOSValidator.EntityKey = "FBillHead";
                // Each key is an "entity;property" pair; the customer side pairs the entry owner
                // org with the finance settle org, and the supplier side uses the same two orgs
                // the other way round.
                IOSValidator.CustomerUseOrg_Key = "SAL_RETURNSTOCKENTRY;OwnerId";  //供货客户使用组织			
                IOSValidator.CustomerCorrOrg_Key = "SAL_RETURNSTOCKFIN;SettleOrgID";  //供货客户所对应的组织
                // These hidden fields are the ones BeforeExecuteOperationTransaction fills for
                // org-type owners.
                IOSValidator.CustomerHiddenField_Key = "SAL_RETURNSTOCKENTRY;ESettleCustomerId"; //供货客户字段

                IOSValidator.SuppilerUseOrg_Key = "SAL_RETURNSTOCKFIN;SettleOrgID";  //供应商使用组织
                IOSValidator.SuppilerCorrOrg_Key = "SAL_RETURNSTOCKENTRY;OwnerId";  //供应商所对应的组织
                IOSValidator.SuppilerHiddenField_Key = "SAL_RETURNSTOCKENTRY;EOwnerSupplierId"; //供应商字段

                IOSValidator.OwnerTypeField_Key = "SAL_RETURNSTOCKENTRY;OwnerTypeId"; // 拥有者类型字段
                IOSValidator.BusinessInfo = base.BusinessInfo;
                IOSValidator.option = base.Option;
                e.Validators.Add(IOSValidator);
            }
            // 引入导入校验辅助单位明细多条相同记录验证插件
            if (OperateOptionUtils.GetIsFromImport(Option))
            {
                // Only for imported data; it checks both auxiliary quantity/unit pairs on the
                // entries and reports rows by Seq.
                var oddSecQtyValidator = new OddSecQtyValidator();
                oddSecQtyValidator.EntityKey = "FEntity";
                oddSecQtyValidator.SeqPtyName = "Seq";
                // Loads the localized entry caption through the resource id, with the Chinese text
                // as default.
                oddSecQtyValidator.EntryName = ResManager.LoadKDString("明细信息", "004103000015133", SubSystemType.STK);
                var secQtyAndUnits = new List<SecQtyFieldInfo> {
                                       new SecQtyFieldInfo{MaterialFieldKey = "FMaterialID",  
                                                           SecQtyFieldKey = "FAuxUnitQty",  
                                                           SecUnitFieldKey = "FAuxUnitID"}, 
                                       new SecQtyFieldInfo{MaterialFieldKey = "FMaterialID",  
                                                           SecQtyFieldKey = "FExtAuxUnitQty",  
                                                           SecUnitFieldKey = "FExtAuxUnitId"}
                                   };
                oddSecQtyValidator.SecQtyFields = secQtyAndUnits;
                e.Validators.Add(oddSecQtyValidator);
            }

            // 保存退货通知单检查客户冻结
            FreezeCustValidator FreezeCustvalidator = new FreezeCustValidator();
            FreezeCustvalidator.AlwaysValidate = true;
            FreezeCustvalidator.EntityKey = "FBillHead";
            FreezeCustvalidator.billHeadOrm = "SAL_RETURNSTOCK";
            FreezeCustvalidator.freezeType = "ReturnStock";
            FreezeCustvalidator.custId = "RetcustId_Id";

            e.Validators.Add(FreezeCustvalidator);

            // 单据日期范围检查
            {
                // errMessage starts as the validator's missing-field message and
                // GetBillCheckFields clears it only when every needed key is found, so a non-empty
                // value means a field is missing and the whole save is stopped by the exception.
                string errMessage = StockBillDateValidatorForSal.NoFetchFieldErrInfo;

                var needCommonKeys = StockBillDateValidatorForSal.NeedfieldKeys;
                var keyFieldKey = StockBillDateValidatorForSal.KeyFieldKey;
                // Stays empty unless the key field is found; it then becomes that field's entity,
                // which is where the date validator runs.
                string entryKey = "";
                Dictionary<string, Field> dicKeyField = new Dictionary<string, Field>();
                GetBillCheckFields(needCommonKeys, keyFieldKey, ref errMessage,
                                      ref dicKeyField, ref entryKey);
                if (!string.IsNullOrWhiteSpace(errMessage))
                {
                    throw new KDException(string.Empty, errMessage);
                }

                var validator = new StockBillDateValidatorForSal();
                validator.AlwaysValidate = true;
                validator.EntityKey = entryKey;
                validator.NeedFields = dicKeyField;
                // The filter comes from a virtual method that returns null here, so a subclass can
                // narrow which entities are date-checked.
                validator.DataEntitiesFilter = GetBillDateValidatorEntityFilter();

                e.Validators.Add(validator);

                // Checks the header bill date against the stock organization's allowed range, also
                // given the create date.
                var stockBillDatevalidate = new Kingdee.K3.BD.App.Core.Validator.SCM.StockBillDateRangeValidator();
                stockBillDatevalidate.EntityKey = "FBillHead";
                stockBillDatevalidate.FOrganizationId = "StockOrgId";
                stockBillDatevalidate.FDate = "Date";
                stockBillDatevalidate.FCreateDate = "CreateDate";
                stockBillDatevalidate.AlwaysValidate = true;
                e.Validators.Add(stockBillDatevalidate);
                #region 配套校验
                // Set up with the bill form id, stock org, source bill type property and entry
                // collection name.
                SuiteValidator suiteValidator = new SuiteValidator();
                suiteValidator.EntityKey = "FBillHead";
                suiteValidator.AlwaysValidate = true;
                suiteValidator.sFormId = "SAL_RETURNSTOCK";
                suiteValidator.sMainOrgKeyProp = "StockOrgId";
                suiteValidator.sSRCBillTypeKeyProp = "SrcBillTypeID";
                suiteValidator.sEntryKeyProp = "SAL_RETURNSTOCKENTRY";
                e.Validators.Add(suiteValidator);
                #endregion
            }
        }

        /// <summary>
        /// Loads the form's parameter metadata, then the current user's "UserParameter" object for
        /// this form id, and returns its IsIOSBill flag; a missing parameter object or a null flag
        /// gives false.
        /// </summary>
        private bool CheckIsIOSBillValid()
        {
            var metaDataService = ServiceFactory.GetMetaDataService(base.Context);
            FormMetadata formServiceMetadata = (FormMetadata)metaDataService.Load(base.Context, base.BusinessInfo.GetForm().ParameterObjectId, true);
            IUserParameterService userParameterService = ServiceFactory.GetUserParameterService(base.Context);

            // 获取用户参数配置 
            DynamicObject userParams = userParameterService.Load(base.Context, formServiceMetadata.BusinessInfo, base.Context.UserId, base.BusinessInfo.GetForm().Id, "UserParameter");
            // 存储是否系统参数配置为IOS业务单据  
            bool IsIOSBill = false;
            if (userParams != null)
            {
                IsIOSBill = userParams["IsIOSBill"] != null && Convert.ToBoolean(userParams["IsIOSBill"]);
            }
            return IsIOSBill;
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // Without selected rows nothing is filled and the base method is not called either.
            if (e.SelectedRows == null)
            {
                return;
            }
            // Shared across all selected bills, keyed "settleOrg|ownerOrg", so IsOverOrg is called
            // once per distinct pair.
            Dictionary<string, bool> isOverOrgCache = new Dictionary<string, bool>();

            var commonDataService = ServiceHelper.GetService<ICommonService>();

            // 客户使用组织是否共享，默认所有使用组织可用
            var IsCustomerShare = IsBaseDataShare(base.Context, "BD_Customer");
            foreach (var obj in e.SelectedRows)
            {
                var fins = obj.DataEntity["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection;
                // Only the first finance row's settlement organization is used for all entries of
                // the bill.
                var settleORg = fins.First()["SettleOrgID"] as DynamicObject;// 结算组织对象

                var entrys = obj.DataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                var currentOrgIds = new List<long>();
                // Collects distinct owner org ids; owners 100, 100 and 200 give [100, 200], and
                // entries without an owner are skipped.
                foreach (var entry in entrys)
                {
                    var owner = entry["OwnerID"] as DynamicObject;
                    if (owner == null)
                        continue;
                    if (currentOrgIds.Where(x => x == Convert.ToInt64(owner["Id"])).Count() == 0)
                        currentOrgIds.Add(Convert.ToInt64(owner["Id"]));
                }

                // 根据结算组织获取本组织对应的供应商及客户信息
                DynamicObjectCollection suppliers = null, customers = null;
                // With no owners both collections stay null and every org-type lookup below falls
                // to the clearing branch.
                if (currentOrgIds.Count > 0)
                {
                    // The supplier call passes the settle org first and the owner orgs second with
                    // true; the customer call swaps the lists and passes false.
                    suppliers = commonDataService.GetCustomOrSupplier(base.Context,
                        new List<long> { Convert.ToInt64(settleORg["Id"]) }, currentOrgIds, true);
                    customers = commonDataService.GetCustomOrSupplier(base.Context,
                        currentOrgIds, new List<long> { Convert.ToInt64(settleORg["Id"]) }, false);
                }

                foreach (var entry in entrys)
                {
                    var ownerTypeId = entry["OwnerTypeID"] as string;
                    var ownerId = entry["OwnerID"] as DynamicObject;
                    // 本财务组织为供应客户经办组织则根据对应供应商赋值
                    if (ownerTypeId.ToUpper() == "BD_OwnerOrg".ToUpper() && ownerId != null)
                    {
                        DynamicObject suppierObj = null;
                        if (suppliers != null)
                        {
                            // A supplier row matches when its FCorrespondOrgId equals this entry's
                            // owner org id; the first match wins.
                            suppierObj = suppliers.Where(x => Convert.ToInt64(x["FCorrespondOrgId"]) == Convert.ToInt64(ownerId["Id"])).FirstOrDefault();
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(suppierObj))
                        {
                            entry["EOwnerSupplierId_Id"] = suppierObj["FSupplierId"];
                        }
                        else
                        {
                            // With no match both the id and the reference are cleared so no stale
                            // supplier stays on the entry.
                            entry["EOwnerSupplierId_Id"] = 0;
                            entry["EOwnerSupplierId"] = null;
                        }

                        DynamicObject customerObj = null;
                        if (customers != null)
                        {
                            // When customers are shared the first returned row is taken regardless
                            // of use org; otherwise the row whose FUseOrgId equals the owner org
                            // is used.
                            if (IsCustomerShare)
                            {
                                customerObj = customers.FirstOrDefault();
                            }
                            else
                            {
                                customerObj = customers.Where(x => Convert.ToInt64(x["FUseOrgId"]) == Convert.ToInt64(ownerId["Id"])).FirstOrDefault();
                            }
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(customerObj))
                        {
                            entry["ESettleCustomerId_Id"] = customerObj["FCUSTID"];
                        }
                        else
                        {
                            // As with the supplier, both the id and the reference are cleared when
                            // no customer row fits.
                            entry["ESettleCustomerId_Id"] = 0;
                            entry["ESettleCustomerId"] = null;
                        }
                        //检测该单据是否跨法人使用
                        var orgKey = Convert.ToInt64(settleORg["Id"]) + "|" + Convert.ToInt64(ownerId["Id"]);
                        bool isOverOrg = false;
                        if (isOverOrgCache.ContainsKey(orgKey))
                        {
                            isOverOrg = isOverOrgCache[orgKey];
                        }
                        else
                        {
                            isOverOrg = commonDataService.IsOverOrg(base.Context,
                                Convert.ToInt64(settleORg["Id"]), Convert.ToInt64(ownerId["Id"]));
                            isOverOrgCache.Add(orgKey, isOverOrg);
                        }
                        // The flag is written on every org-type entry, so a value left from an
                        // earlier save is overwritten.
                        if (isOverOrg)
                        {
                            entry["IsOverLegalOrg"] = true;
                        }
                        else
                        {
                            entry["IsOverLegalOrg"] = false;
                        }
                    }
                    else
                    {
                        // Entries whose owner is not an organization, or has no owner, get both
                        // hidden fields cleared; IsOverLegalOrg is not changed here.
                        entry["EOwnerSupplierID_Id"] = 0;
                        entry["EOwnerSupplierID"] = null;
                        entry["ESettleCustomerId_Id"] = 0;
                        entry["ESettleCustomerId"] = null;
                    }
                }
            }
            // Runs after all entries are filled, so the base logic sees the updated values.
            base.BeforeExecuteOperationTransaction(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {

            #region 更新寄售入库单关联数量回写
            // Entry ids are gathered with mode 1 from the saved bills and passed to the
            // consignment write-back.
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                List<long> ids = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, 1);
                WriteBackCommon.WriteBackConsignmentSettleReturnQty(this.Context, ids);
            }
            #endregion

            #region 更新退货关联出库单详细表
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                // Rows collected here are bulk-inserted after this bill's old rows are deleted, so
                // the table reflects only the links the bills have now.
                DataTable tempTable = this.BuildSalOutReturnTable();

                // fn_StrSplit turns the passed id list into rows, so one statement deletes the
                // rows of every saved bill.
                string sqlDelete = "DELETE FROM T_SAL_SALOUTRETURNTABLE WHERE FID IN (SELECT FID FROM TABLE(fn_StrSplit(@FID, ',', 1))) ";
                List<long> billIds = new List<long>();
                foreach (var dataEntity in e.DataEntitys)
                {
                    //退货通知单单据Id
                    var id = Convert.ToInt64(dataEntity["Id"]);
                    // Keeps each bill id once in the delete list.
                    if (!billIds.Contains(id))
                    {
                        billIds.Add(id);
                    }
                    //行集合
                    foreach (var entity in dataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection)
                    {
                        //行源单类型
                        var srcBillTypeId = Convert.ToString(entity["SrcBillTypeID"]);
                        //上游单据是销售出库单
                        if (srcBillTypeId.Equals("SAL_OUTSTOCK") && entity["FEntity_Link"] != null)
                        {
                            //出库单源单关联关系
                            DynamicObjectCollection relations = (DynamicObjectCollection)entity["FEntity_Link"];
                            if (relations.Count >= 1)
                            {
                                foreach (var relation in relations)
                                {
                                    //源单ID
                                    if (Convert.ToInt64(relation["SBillId"]) >= 1)
                                    {
                                        // Each row stores the link id, the entry id, the bill id
                                        // and the source bill and source entry ids.
                                        DataRow row = tempTable.NewRow();
                                        row["FLINKID"] = Convert.ToInt64(relation["Id"]);
                                        row["FENTRYID"] = Convert.ToInt64(entity["Id"]);
                                        row["FID"] = id;
                                        row["FSBILLID"] = Convert.ToInt64(relation["SBillId"]);
                                        row["FSID"] = Convert.ToInt64(relation["SId"]);
                                        tempTable.Rows.Add(row);
                                    }
                                }
                            }
                        }
                    }
                }
                if (billIds.Count > 0)
                {
                    // The delete runs even when no new rows were built, so a bill whose outstock
                    // links were removed is left with no rows.
                    DBUtils.Execute(this.Context, sqlDelete, new SqlParam("@FID", KDDbType.udt_inttable, billIds.ToArray()));
                }
                if (tempTable.Rows.Count > 0)
                {
                    // Bulk insert targets the table named in BuildSalOutReturnTable.
                    DBUtils.BulkInserts(this.Context, tempTable);
                }
            }
            #endregion
        }

        /// <summary>
        /// The table name and five non-null Int64 columns, each defaulting to 0, mirror
        /// T_SAL_SALOUTRETURNTABLE for the bulk insert.
        /// </summary>
        private DataTable BuildSalOutReturnTable()
        {
            DataTable tempTable = new DataTable("T_SAL_SALOUTRETURNTABLE")
            {
                Columns = {
                       new DataColumn(){ColumnName="FLINKID", DataType=typeof(Int64), AllowDBNull=false, DefaultValue=0},
                       new DataColumn(){ColumnName="FENTRYID", DataType=typeof(Int64), AllowDBNull=false, DefaultValue=0},
                       new DataColumn(){ColumnName="FID", DataType=typeof(Int64), AllowDBNull=false, DefaultValue=0},
                       new DataColumn(){ColumnName="FSBILLID", DataType=typeof(Int64), AllowDBNull=false, DefaultValue=0},
                       new DataColumn(){ColumnName="FSID", DataType=typeof(Int64), AllowDBNull=false, DefaultValue=0},
                   }
            };
            return tempTable;
        }

        /// <summary>
        /// Looks up each needed key case-insensitively among the form's fields, filling the
        /// dictionary and returning the matched keys; it stops at the first missing key, so with
        /// keys [A, B] and B missing the dictionary holds only A and errMsg keeps its incoming
        /// message.
        /// </summary>
        private List<string> GetBillCheckFields(IEnumerable<string> needCommonKeys, string keyFieldKey,
            ref string errMsg, ref Dictionary<string, Field> fieldKeyName, ref string entityKey)
        {
            var allFields = this.BusinessInfo.GetFieldList();
            List<string> fieldKeys = new List<string>();
            // The dictionary is always replaced, so the caller's instance is not reused.
            fieldKeyName = new Dictionary<string, Field>();
            bool isNoErr = true;
            foreach (var fieldKey in needCommonKeys)
            {
                Field field = allFields.FirstOrDefault(p => p.Key.EqualsIgnoreCase(fieldKey));
                if (field != null)
                {
                    fieldKeyName[fieldKey] = field;
                    fieldKeys.Add(field.Key);

                    if (fieldKey.EqualsIgnoreCase(keyFieldKey))
                    {
                        // entityKey is set only when the key field is among the found fields;
                        // otherwise the caller's value stays.
                        entityKey = field.EntityKey;
                    }
                }
                else
                {
                    isNoErr = false;
                    break;
                }
            }
            if (isNoErr)
            {
                errMsg = "";
            }
            return fieldKeys;
        }

        /// <summary>
        /// Returns no filter here; overriding classes can supply one for the date validator.
        /// </summary>
        public virtual FiltDataEntities GetBillDateValidatorEntityFilter()
        {
            return null;
        }

        /// <summary>
        /// 判断基础资料是否共享
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="baseDataTypeId">基础资料类型</param>
        /// <returns></returns>
        private bool IsBaseDataShare(Context ctx, string baseDataTypeId)
        {
            // The query counts rows for the given base data type whose strategy type equals 1; a
            // count above zero is read as shared.
            int StrategyTypeOrg = 1;
            string sql = "SELECT COUNT(1) FROM T_META_BASEDATATYPE WHERE FBASEDATATYPEID= @BaseDataType AND FSTRATEGYTYPE= @StrategyType ";
            List<SqlParam> lstParams = new List<SqlParam>();
            lstParams.Add(new SqlParam("@BaseDataType", KDDbType.String, baseDataTypeId));
            lstParams.Add(new SqlParam("@StrategyType", KDDbType.Int32, StrategyTypeOrg));
            return DBUtils.ExecuteScalar<int>(ctx, sql, 0, lstParams.ToArray()) > 0;
        }
    }
}
