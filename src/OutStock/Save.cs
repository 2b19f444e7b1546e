/*
 * Runs as the server-side save operation plug-in for the sales outbound bill (SAL_OUTSTOCK),
 * adding work around the platform's save transaction. OnPreparePropertys asks for extra fields,
 * OnAddValidators registers the validators, and BeforeExecuteOperationTransaction fills each
 * entry's pick department and its hidden owner-supplier, settle-customer and cross-legal-org
 * fields before the data is written. After the transaction, AfterExecuteOperationTransaction
 * clears and then sets the outbound flag on serial numbers in T_QM_STKAPPMTRLSERIAL, and
 * EndOperationTransaction writes back consignment settlement and logistics data. The only instance
 * state is bIsIOSBill, which OnAddValidators sets through CheckIsIOSBillValid.
 */
using Kingdee.BOS.Core.Metadata.FieldElement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.App.Core.Validator.SCM;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库单保存插件
    /// </summary>
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 界面传过来的是否为借货出库用户参数值
        /// </summary>
        private bool bIsIOSBill = false;

        /// <summary>
        /// 准备关联数据
        /// </summary>
        /// <param name="e">参数</param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Each key asks the platform to load that field into the data packages passed to the
            // later events and validators. For example, SoorDerno, SaleDeptID and DeliveryDeptID
            // are read when the pick department is filled, and CustomerID supplies the
            // CustomerID_Id value that FreezeCustValidator reads.
            e.FieldKeys.Add("FMaterialID");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FRealQty");
            e.FieldKeys.Add("FBaseUnitQty");
            e.FieldKeys.Add("FAuxUnitQty");
            e.FieldKeys.Add("FAuxUnitID");
            e.FieldKeys.Add("FBillTypeId");
            e.FieldKeys.Add("FSoorDerno");
            e.FieldKeys.Add("FPickDeptId");
            e.FieldKeys.Add("FSaleDeptID");
            e.FieldKeys.Add("FDeliveryDeptID");
            e.FieldKeys.Add("FExtAuxUnitId");
            e.FieldKeys.Add("FExtAuxUnitQty");
            e.FieldKeys.Add("FCustomerID");

            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 操作执行完，数据包提交数据库后事件
        /// </summary>
        /// <param name="e">参数</param>
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // Nothing is written back when the save failed, so serial flags are never changed for
            // a bill that was not stored.
            if (!base.OperationResult.IsSuccess)
            {
                return;
            }
            if (e.DataEntitys == null || e.DataEntitys.Length == 0)
            {
                return;
            }

            // Each key follows the layout "FQMEntryID|FBaseQty|isKF" and each value lists the
            // serial ids whose outbound flag must be cleared. The variable can come back null, and
            // the check further down covers that case.
            Dictionary<string, List<long>> diDeleteSerial = new Dictionary<string, List<long>>();
            this.Option.TryGetVariableValue("DeleteSerialIds", out diDeleteSerial);

            // Holds the internal Id (FID) of every saved bill. These ids drive the second MERGE,
            // which sets the flags.
            List<long> lstNeedUpdateIds = new List<long>();

            foreach (DynamicObject dyObj in e.DataEntitys)
            {
                #region 回写关联到销售出库单的已发货序列号在源单的发货标记
                lstNeedUpdateIds.Add(Convert.ToInt64(dyObj["Id"]));
                #endregion
            }

            #region 回写关联到销售出库单的已发货序列号在源单的发货标记
            if (lstNeedUpdateIds.Count > 0)
            {
                // Passes all bill ids as one table-typed parameter, which fn_StrSplit in the
                // second MERGE reads. This avoids building a long IN list.
                SqlParam FIDsqlParam = new SqlParam("@FID", Kingdee.BOS.KDDbType.udt_inttable, lstNeedUpdateIds.ToArray());
                List<SqlObject> sqlList = new List<SqlObject>();
                string sqlText = string.Empty;
                string tbName = string.Empty;
                IDBService dbService = ServiceHelper.GetService<IDBService>();

                //1、需要回退的序列号-临时表
                if (diDeleteSerial != null && diDeleteSerial.Count > 0)
                {
                    // The temporary table gets a unique name and is created by
                    // BuildDeleteSerialTmpTable outside the ambient transaction. The table must
                    // exist before BulkInserts writes to it.
                    tbName = dbService.CreateTemporaryTableName(this.Context);
                    this.BuildDeleteSerialTmpTable(this.Context, tbName);
                    // The DataTable takes the temporary table's name and column names so that
                    // BulkInserts loads its rows into that table.
                    DataTable dt = new DataTable(tbName);
                    dt.Columns.Add(new DataColumn() { ColumnName = "FSERIALID", DataType = typeof(long), AllowDBNull = false, DefaultValue = 0 });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FQMENTRYID", DataType = typeof(long), AllowDBNull = false, DefaultValue = 0 });
                    if (diDeleteSerial.Count > 0)
                    {
                        foreach (var item in diDeleteSerial)
                        {
                            // Only the first segment of the key is used. For example, the key
                            // "1001|5|0" yields FQMENTRYID 1001, and each serial id in the list
                            // becomes one row paired with 1001.
                            long fqmentryId = Convert.ToInt64(item.Key.Split('|')[0]); //Key结构：FQMEntryID|FBaseQty|isKF
                            List<long> serialIds = item.Value;
                            foreach (long serialId in serialIds)
                            {
                                DataRow row = dt.NewRow();
                                row["FQMENTRYID"] = fqmentryId;
                                row["FSERIALID"] = serialId;
                                dt.Rows.Add(row);
                            }
                        }
                        // Rows are copied to the database now. The MERGE that reads them is only
                        // queued and runs later in the batch.
                        DBUtils.BulkInserts(this.Context, dt);
                        // Sets FOUTSTKFLAG to '0' on every matching entry/serial pair. Rows with
                        // serial id 0 are skipped. DISTINCT stops one target row from matching
                        // more than one source row, which MERGE treats as an error.
                        sqlText = string.Format(@"MERGE INTO T_QM_STKAPPMTRLSERIAL T USING
                        (
                        	SELECT DISTINCT R.FQMENTRYID,R.FSERIALID FROM {0} R where R.FSERIALID>0
                         ) UT ON (T.FENTRYID = UT.FQMENTRYID AND T.FSERIALID = UT.FSERIALID)
                        WHEN MATCHED THEN UPDATE SET T.FOUTSTKFLAG = '0'", tbName);
                        sqlList.Add(new SqlObject(sqlText, FIDsqlParam));
                    }
                }

                //2、回写-需要新增的序列号
                sqlText = @"MERGE INTO T_QM_STKAPPMTRLSERIAL T USING
                       (
                       	SELECT DISTINCT S.FSERIALID,R.FQMENTRYID FROM T_SAL_OUTSTOCKSERIAL S LEFT JOIN T_SAL_OUTSTOCKENTRY_R R ON S.FENTRYID=R.FENTRYID 
                       	where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FID,',',1)) B WHERE B.FID = R.FID) AND ISNULL(S.FSERIALID,0)>0
                        ) UT ON (T.FENTRYID = UT.FQMENTRYID AND T.FSERIALID=UT.FSERIALID)
                       WHEN MATCHED THEN UPDATE SET T.FOUTSTKFLAG = '1'";

                // Sets FOUTSTKFLAG to '1' for every serial now on the saved bills' entries,
                // matched through the entry's FQMENTRYID. The reset statement sits earlier in
                // sqlList, so a serial that appears in the delete list and is still on the bill
                // ends with '1'.
                sqlList.Add(new SqlObject(sqlText, FIDsqlParam));
                sqlText = string.Empty;

                //3、批量执行SQL
                if (sqlList.Count > 0)
                {
                    // Both MERGE statements run in one batch inside a Required scope, so they join
                    // any surrounding transaction and commit or roll back together.
                    KDTransactionScope tran = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required);
                    using (tran)
                    {
                        DBUtils.ExecuteBatch(this.Context, sqlList);
                        // tbName is only non-empty when a delete list existed and a temporary
                        // table was created, so the drop happens only in that case.
                        if (!string.IsNullOrWhiteSpace(tbName))
                        {
                            dbService.DeleteTemporaryTableName(this.Context, new string[] { tbName });
                        }
                        // If Complete is not reached, disposing the scope rolls back both updates.
                        tran.Complete();
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// 操作执行期间的事务性操作之前事件。用于事务性校验，获取事务性数据。 
        /// 在设置了OperationTransaction属性值【true】时，会触发该方法
        /// </summary>
        /// <param name="e">参数</param>
        /// <remarks>
        /// 关键功能：根据当前服务端的校验等级设置，确定是否需要触发该方法
        /// 主要应用场景：在操作履行过程中，当业务对象属性value的值有变化但没有保存到数据库时，如果依赖于数据库中的数据，
        /// 则需要将该值填充到【扩展数据包对象】中，以供校验器使用。
        /// 该插件方法会在事务开始后触发。
        /// </remarks>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // If no rows are selected, the entries are left unchanged.
            if (e.SelectedRows == null)
            {
                return;
            }
            // Caches IsOverOrg results under the key "settleOrg|ownerOrg", for example "100|200".
            // Each pair then needs only one service call for all bills in this operation.
            Dictionary<string, bool> dIsOverOrg = new Dictionary<string, bool>();
            ICommonService service = ServiceHelper.GetService<ICommonService>();
            foreach (ExtendedDataEntity extendDataEntity in e.SelectedRows)
            {
                // Takes the settle organization from the first row of the finance entity. If that
                // organization is empty, 0 is used.
                DynamicObjectCollection fobjs = extendDataEntity.DataEntity["SAL_OUTSTOCKFIN"] as DynamicObjectCollection;
                DynamicObject orgObj = fobjs[0]["SettleOrgID"] as DynamicObject;
                long orgId = orgObj == null ? 0 : Convert.ToInt64(orgObj["Id"]);
                // Runs one query per bill. Its result chooses how a settle customer is picked
                // below.
                bool isBaseDataShare = this.IsBaseDataShare(Context, "BD_Customer");
                DynamicObjectCollection entryObjs = extendDataEntity.DataEntity["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                // Collects the distinct owner ids of the bill's entries. For example, owners 5, 5
                // and 7 give [5, 7]. The Where/Count test skips ids already in the list.
                List<long> countList = new List<long>();
                foreach (DynamicObject entryObj in entryObjs)
                {
                    DynamicObject ownerObj = entryObj["OwnerID"] as DynamicObject;
                    if (ownerObj != null)
                    {
                        if (countList.Where(x => x == Convert.ToInt64(ownerObj["Id"])).Count() == 0)
                        {
                            countList.Add(Convert.ToInt64(((DynamicObject)entryObj["OwnerID"])["Id"]));
                        }
                    }
                }

                DynamicObjectCollection corrDynamicObjectCollection = null;
                DynamicObjectCollection useDynamicObjectCollection = null;
                if (countList.Count > 0)
                {
                    // Runs two lookups. The first passes the settle org as the first list and the
                    // owners as the second, with true, and its rows supply FCorrespondOrgId and
                    // FSupplierId. The second swaps the lists, with false, and its rows supply
                    // FUseOrgId and FCUSTID. When no entry has an owner, both collections stay
                    // null.
                    corrDynamicObjectCollection = service.GetCustomOrSupplier(Context, new List<long> { orgId }, countList, true);
                    useDynamicObjectCollection = service.GetCustomOrSupplier(Context, countList, new List<long> { orgId }, false);
                }

                foreach (DynamicObject entryObj in entryObjs)
                {
                    //根据控制参数判断
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(entryObj["SoorDerno"])))
                    { //关联上游单据
                        entryObj["PickDeptId_Id"] = extendDataEntity.DataEntity["SaleDeptID_Id"];
                        entryObj["PickDeptId"] = extendDataEntity.DataEntity["SaleDeptID"];
                    }
                    else
                    { //手工新建
                        entryObj["PickDeptId_Id"] = extendDataEntity.DataEntity["DeliveryDeptID_Id"];
                        entryObj["PickDeptId"] = extendDataEntity.DataEntity["DeliveryDeptID"];
                    }
                    string oTypePropertyName = entryObj["OwnerTypeID"] as string;
                    DynamicObject ownerId = entryObj["OwnerID"] as DynamicObject;
                    // Supplier and customer are derived only for owners of type BD_OwnerOrg,
                    // compared without regard to case. Other owner types go to the else branch,
                    // which clears the hidden fields.
                    if (oTypePropertyName.ToUpper() == "BD_OwnerOrg".ToUpper() && ownerId != null)
                    {
                        DynamicObject supplierObj = null;
                        if (corrDynamicObjectCollection != null)
                        {
                            // Picks the supplier row whose corresponding organization is this
                            // entry's owner organization.
                            supplierObj = corrDynamicObjectCollection.Where(x => Convert.ToInt64(x["FCorrespondOrgId"]) == Convert.ToInt64(ownerId["Id"])).FirstOrDefault();
                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(supplierObj))
                        {
                            entryObj["EOwnerSupplierId_Id"] = supplierObj["FSupplierId"];
                        }
                        else
                        {
                            // When no supplier matches, both the id and the reference object are
                            // cleared, so no stale supplier remains from an earlier save.
                            entryObj["EOwnerSupplierId_Id"] = 0;
                            entryObj["EOwnerSupplierId"] = null;
                        }
                        DynamicObject custOjb = null;
                        if (useDynamicObjectCollection != null)
                        {
                            // When customer data is shared, the first row is used whatever its use
                            // organization. Otherwise the row must have the owner organization as
                            // its use organization.
                            if (isBaseDataShare)
                            {
                                custOjb = useDynamicObjectCollection.FirstOrDefault();
                            }
                            else
                            {
                                custOjb = useDynamicObjectCollection.Where(x => Convert.ToInt64(x["FUseOrgId"]) == Convert.ToInt64(ownerId["Id"])).FirstOrDefault();
                            }

                        }
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(custOjb))
                        {
                            entryObj["ESettleCustomerId_Id"] = custOjb["FCUSTID"];
                        }
                        else
                        {
                            // When no customer is found, both fields are cleared in the same way
                            // as for the supplier.
                            entryObj["ESettleCustomerId_Id"] = 0;
                            entryObj["ESettleCustomerId"] = null;
                        }
                        //是否超越结算组织
                        long settleOrgId = orgId;
                        long ownerOrgId = Convert.ToInt64(ownerId["Id"]);
                        // The key combines the settle org and the owner org. For example, 100 and
                        // 200 give "100|200".
                        string key = settleOrgId.ToString() + "|" + ownerOrgId;
                        bool isOverOrg = false;
                        if (dIsOverOrg.ContainsKey(key))
                        {
                            isOverOrg = dIsOverOrg[key];
                        }
                        else
                        {
                            isOverOrg = service.IsOverOrg(Context, settleOrgId, ownerOrgId);
                            dIsOverOrg.Add(key, isOverOrg);
                        }
                        // Stores whether the settle and owner organizations cross a
                        // legal-organization boundary, as reported by IsOverOrg.
                        if (isOverOrg)
                        {
                            entryObj["IsOverLegalOrg"] = true;
                        }
                        else
                        {
                            entryObj["IsOverLegalOrg"] = false;
                        }
                    }
                    else
                    {
                        // Entries whose owner is not an organization get no owner supplier and no
                        // settle customer.
                        entryObj["EOwnerSupplierID_Id"] = 0;
                        entryObj["EOwnerSupplierID"] = null;
                        entryObj["ESettleCustomerId_Id"] = 0;
                        entryObj["ESettleCustomerId"] = null;
                    }
                }
            }
            base.BeforeExecuteOperationTransaction(e);
        }

        /// <summary>
        /// Creates the temporary table for serials to reset, with two non-null INT columns that
        /// default to 0 and one index on each column.
        /// </summary>
        private void BuildDeleteSerialTmpTable(Context ctx, string tempTableName)
        {
            string createSQL = " ( FSERIALID INT NOT NULL DEFAULT(0), FQMENTRYID INT NOT NULL DEFAULT(0))";
            string sql = string.Format(" CREATE TABLE {0} {1} ", tempTableName, createSQL);
            List<string> lstSqls = new List<string>();
            lstSqls.Add(sql);

            Guid g = Guid.NewGuid();
            // Index names are IDX_SAL plus the first 22 hex characters of a new GUID, so repeated
            // calls do not clash on index names.
            string indexName1 = g.ToString("N").Substring(0, 22);
            sql = string.Format(" CREATE INDEX IDX_SAL{0} ON {1} ({2}) ",
                                indexName1, tempTableName, "FSERIALID");
            lstSqls.Add(sql);

            g = Guid.NewGuid();
            string indexName2 = g.ToString("N").Substring(0, 22);
            sql = string.Format(" CREATE INDEX IDX_SAL{0} ON {1} ({2}) ",
                                indexName2, tempTableName, "FQMENTRYID");
            lstSqls.Add(sql);
            //生成临时表不参与事务
            using (KDTransactionScope tran = new KDTransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            {
                // The Suppress scope runs the DDL outside any ambient transaction, as the comment
                // above it states. The save transaction therefore does not include the table
                // creation.
                DBUtils.ExecuteBatchWithTime(ctx, lstSqls, lstSqls.Count, 120);
                tran.Complete();
            }
        }

        /// <summary>
        /// 校验是否为借货出库系统参数
        /// </summary>
        private bool CheckIsIOSBillValid()
        {
            // Loads the metadata of the form's parameter object, because the user parameter
            // package is read against that BusinessInfo.
            IMetaDataService metaService = ServiceFactory.GetMetaDataService(base.Context);
            FormMetadata meta = (FormMetadata)metaService.Load(base.Context, base.BusinessInfo.GetForm().ParameterObjectId, true);
            IUserParameterService service = ServiceFactory.GetUserParameterService(base.Context);

            // Reads the current user's parameters for this form. IsIOSBill is taken only when the
            // property exists and is not blank. Otherwise the current value of bIsIOSBill is
            // returned, which is false unless set earlier.
            DynamicObject obj = service.Load(base.Context, meta.BusinessInfo, base.Context.UserId, base.BusinessInfo.GetForm().Id, "UserParameter");
            if (obj != null && obj.DynamicObjectType.Properties.ContainsKey("IsIOSBill")
                && obj["IsIOSBill"] != null
                 && !string.IsNullOrWhiteSpace(obj["IsIOSBill"].ToString()))
            {
                bIsIOSBill = Convert.ToBoolean(obj["IsIOSBill"]);
            }
            return this.bIsIOSBill;
        }

        /// <summary>
        /// 添加校验器
        /// </summary>
        /// <param name="e">参数</param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Without data entities, no validators are added.
            if (e.DataEntities.Count() < 1)
                return;
            // Only the first bill's IsGenForIOS flag is checked. When it is true, no validators
            // from this plug-in are added for the whole batch, and the default date validator is
            // not removed.
            DynamicObject isGenForIOSObj = (e.DataEntities[0]["SAL_OUTSTOCKFIN"] as DynamicObjectCollection)[0];
            if (Convert.ToBoolean(isGenForIOSObj["IsGenForIOS"]))
                return;

            #region 保存校验
            SaveValidator val = new SaveValidator();
            val.AlwaysValidate = true;
            val.EntityKey = "FBillHead";
            val.Option = base.Option;
            e.Validators.Add(val);

            string strValid = @"Kingdee.K3.SCM.App.Validator.StockBillDateValidator";
            // Finds the platform's date validator by its type name through ToString and removes
            // it. StockBillDateValidatorForSal is added further down in its place.
            AbstractValidator validato = e.Validators.Where(p => p.ToString() == strValid).FirstOrDefault();
            e.Validators.Remove(validato);
            //源单状态校验器
            SrcBillStatusValidator sourceStatusValidator = new SrcBillStatusValidator();
            sourceStatusValidator.EntityKey = "FBillHead";
            sourceStatusValidator.AlwaysValidate = true;
            sourceStatusValidator.Info = this.BusinessInfo;
            e.Validators.Add(sourceStatusValidator);

            #region 辅助单位数量大于0校验器
            SecQtyValidator secQtyValidator = new SecQtyValidator();
            secQtyValidator.MaterialOrmName = "MaterialID";
            secQtyValidator.SecQtyKey = "FAuxUnitQty";
            secQtyValidator.SecUnitOrmName = "AuxUnitID";
            secQtyValidator.AlwaysValidate = true;
            secQtyValidator.FormId = "SAL_OUTSTOCK"; //单据标识
            secQtyValidator.Option = base.Option;
            secQtyValidator.EntityKey = "FEntity"; //校验需要显示的单据体标识
            e.Validators.Add(secQtyValidator);
            #endregion

            #region 物料的辅助属性值有效性校验器
            MaterialAuxPtyItemsValueValidator auxItemsVal = new MaterialAuxPtyItemsValueValidator();
            auxItemsVal.AlwaysValidate = true;
            auxItemsVal.EntityKey = "FEntity"; //校验需要显示的单据体标识
            //物料、辅助属性值字段
            auxItemsVal.MaterialName = "MaterialID";
            auxItemsVal.AuxPtyName = "AuxPropId";
            e.Validators.Add(auxItemsVal);
            #endregion

            #region 仓位值有效性校验器
            StockLocValueValidator slVal = new StockLocValueValidator();
            slVal.AlwaysValidate = true;
            slVal.EntityKey = "FEntity"; //校验需要显示的单据体标识
            slVal.MaterialName = "MaterialID";
            slVal.StockName = "StockID";
            slVal.StockLocKey = "FStockLocId";
            e.Validators.Add(slVal);
            #endregion

            #region 新增 借货出库通过批次号回推任务单 客户、供应商根据任务单带出 增加客户供应商不一致校验器
            this.bIsIOSBill = CheckIsIOSBillValid();
            // Adds the customer/supplier consistency check only when the user parameter is on and
            // the interaction flag "IOSCustomerSuppilerValidator001" is not yet set on the option.
            // Warnings are switched back on so the user sees them.
            if (this.bIsIOSBill && !OperateOptionExt.HasInteractionFlag(base.Option, "IOSCustomerSuppilerValidator001"))
            {
                OperateOptionUtils.SetIgnoreWarning(base.Option, false);
                Kingdee.K3.SCM.App.Validator.IOSCustomerSuppilerValidator val3 = new Kingdee.K3.SCM.App.Validator.IOSCustomerSuppilerValidator();
                val3.AlwaysValidate = true;
                val3.EntityKey = "FBillHead";
                // The keys use "entity;field" form. The customer is checked with the owner as use
                // org and the settle org as corresponding org, the supplier with these roles
                // swapped, in line with how the hidden fields were filled earlier.
                val3.CustomerUseOrg_Key = "SAL_OUTSTOCKENTRY;OwnerID";
                val3.CustomerCorrOrg_Key = "SAL_OUTSTOCKFIN;SettleOrgID";
                val3.CustomerHiddenField_Key = "SAL_OUTSTOCKENTRY;ESettleCustomerId";
                val3.SuppilerUseOrg_Key = "SAL_OUTSTOCKFIN;SettleOrgID";
                val3.SuppilerCorrOrg_Key = "SAL_OUTSTOCKENTRY;OwnerID";
                val3.SuppilerHiddenField_Key = "SAL_OUTSTOCKENTRY;EOwnerSupplierId";
                val3.OwnerTypeField_Key = "SAL_OUTSTOCKENTRY;OwnerTypeID";
                val3.BusinessInfo = this.BusinessInfo;
                val3.option = base.Option;
                e.Validators.Add(val3);
            }
            #endregion
            #endregion

            #region 从外部系统导入---【保存】时进行辅助单位小数位数校验
            // Applies only to data coming from import. The decimal places of both auxiliary
            // quantity fields are checked against their units.
            if (OperateOptionUtils.GetIsFromImport(base.Option))
            {
                Kingdee.K3.SCM.App.Validator.OddSecQtyValidator qv = new Kingdee.K3.SCM.App.Validator.OddSecQtyValidator();

                qv.EntityKey = "FEntity";
                qv.SeqPtyName = "Seq";
                qv.EntryName = ResManager.LoadKDString("明细信息", "004103000015133", SubSystemType.SCM, new object[0]);
                //辅助单位字段：物料字段、辅助数量字段，辅助单位字段
                List<SecQtyFieldInfo> lsecQtyFields = new List<SecQtyFieldInfo>();
                lsecQtyFields.Add(new SecQtyFieldInfo() { MaterialFieldKey = "FMaterialID", SecQtyFieldKey = "FAuxUnitQty", SecUnitFieldKey = "FAuxUnitID" });
                lsecQtyFields.Add(new SecQtyFieldInfo() { MaterialFieldKey = "FMaterialID", SecQtyFieldKey = "FExtAuxUnitQty", SecUnitFieldKey = "FExtAuxUnitId" });
                qv.SecQtyFields = lsecQtyFields;
                e.Validators.Add(qv);
            }
            #endregion

            #region 校验客户是否爲已停用/末级
            // Checks the customer held in CustomerID_Id on the bill head for the "OutStock" freeze
            // type.
            FreezeCustValidator val2 = new FreezeCustValidator();
            val2.AlwaysValidate = true;
            val2.EntityKey = "FBillHead";//指明该属性所归属的菜单

            val2.billHeadOrm = "SAL_OUTSTOCK";
            val2.freezeType = "OutStock";
            val2.custId = "CustomerID_Id";
            //增加校验器
            e.Validators.Add(val2);
            #endregion

            #region 验证日期格式正确性
            // errMsg starts as the validator's missing-field message. GetBillCheckFields clears it
            // only when every required field is found, so any missing field leads to the
            // KDException below.
            string errMsg = "";
            IEnumerable<string> needCommonKeys;
            errMsg = StockBillDateValidatorForSal.NoFetchFieldErrInfo;
            needCommonKeys = StockBillDateValidatorForSal.NeedfieldKeys;

            //主键字段 
            //FBILLNO,FID,FDETAILID等
            string keyFieldKey = StockBillDateValidatorForSal.KeyFieldKey;
            //字段 Key/Name对，OrmKey->FORMID
            //FID->1，FDETAILID->2
            Dictionary<string, Field> fieldKeyName = new Dictionary<string, Field>();
            //所在实体标识，如果是多单据体的话需传入此值
            string entityKey = "";

            //校验字段在数据中元数据是否存在
            List<string> lExistingFieldKeys = this.GetBillCheckFields(needCommonKeys, keyFieldKey,
                                                                  ref errMsg, ref fieldKeyName, ref entityKey);
            // A missing field aborts the validator setup with an exception, and no further
            // validators are added.
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                throw new KDException("", errMsg);
            }
            //生成校验类，并加入校验器
            StockBillDateValidatorForSal dateValidator = new StockBillDateValidatorForSal();
            dateValidator.AlwaysValidate = true;
            dateValidator.EntityKey = entityKey;
            dateValidator.NeedFields = fieldKeyName;

            // The filter comes from the virtual hook below, which returns null in this class.
            dateValidator.DataEntitiesFilter = GetBillDateValidatorEntityFilter();
            e.Validators.Add(dateValidator);
            #endregion

            #region 验证单据日期是否跨期
            // 创建校验器
            StockBillDateRangeValidator dateRangeValidator = new StockBillDateRangeValidator()
            {
                EntityKey = "FBillHead",
                FOrganizationId = "StockOrgId",
                FDate = "Date",
                FCreateDate = "FCreateDate",
                AlwaysValidate = true,
            };
            // 加入校验器
            e.Validators.Add(dateRangeValidator);
            #endregion
        }

        /// <summary>
        /// 结束操作后的处理
        /// </summary>
        /// <param name="e">参数</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Runs the base handling first. The write-backs below run only when data entities are
            // present.
            base.EndOperationTransaction(e);

            //从上游【寄售结算单】下推过来的情况，销售出库单状态改变后，回写寄售结算单中的出库数量
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                //获取上游寄售结算单的单身内码
                List<long> lstIds = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, 1);
                //回写寄售结算的逆向依存单据 
                WriteBackCommon.WriteBackConsignmentSettleOutStockQty(this.Context, lstIds);
            }
            if (e.DataEntitys != null
                && e.DataEntitys.Count() > 0)
            {
                //根据上游单据是否存在物流信息的回写
                WriteBackCommon.WriteBackLogisticsInfo(this.Context, e.DataEntitys);
            }
        }

        /// <summary>
        /// 获取校验要求的字段信息
        /// </summary>
        /// <param name="needCommonKeys">当前单据包含的字段信息，通用的字段key</param>
        /// <param name="keyFieldKey">业务键的字段</param>
        /// <param name="errMsg">如果获取失败的错误说明</param>
        /// <param name="fieldKeyName"> key：通过common传入的字段key获取到 vaule，当前单据的字段真实名。 作为返回值：字段key-元数据项名，给createValidator使用</param>
        /// <param name="entityKey">业务键字段之单据头或单据体标识</param>
        /// <returns>校验所需要的字段list，如果存在的话</returns>
        private List<string> GetBillCheckFields(IEnumerable<string> needCommonKeys, string keyFieldKey,
                                                ref string errMsg, ref Dictionary<string, Field> fieldKeyName, ref string entityKey)
        {
            // Resolves each required key against this form's fields without regard to case. Each
            // match is recorded both in fieldKeyName and in the returned list.
            List<Field> lfld = base.BusinessInfo.GetFieldList();
            List<string> lFields = new List<string>();
            // fieldKeyName is replaced with a new dictionary, so the caller's dictionary is not
            // filled.
            fieldKeyName = new Dictionary<string, Field>();
            bool bExists = true;
            foreach (string fieldKey in needCommonKeys)
            {
                Field fdElement = lfld.FirstOrDefault(p => p.Key.EqualsIgnoreCase(fieldKey));
                if (fdElement != null)//找到该字段
                {
                    fieldKeyName[fieldKey] = fdElement;
                    lFields.Add(fdElement.Key);
                    // entityKey records the entity that holds the key field, so the date validator
                    // runs on that header or entry.
                    if (fieldKey.EqualsIgnoreCase(keyFieldKey))
                        entityKey = fdElement.EntityKey;
                }
                else//没有找到该字段，校验器不可用
                {
                    // The first missing key stops the loop and leaves errMsg as passed in. For
                    // example, with the keys [FDate, FBillNo, X] and X missing, the caller keeps
                    // its error text.
                    bExists = false;
                    break;
                }
            }

            if (bExists)
            {
                errMsg = "";
            }
            return lFields;
        }

        /// <summary>
        /// Derived plug-ins can override this to limit which entities the date validator checks. A
        /// null result here means no filter is set.
        /// </summary>
        public virtual FiltDataEntities GetBillDateValidatorEntityFilter()
        {
            return null;
        }

        /// <summary>
        /// Returns true when T_META_BASEDATATYPE has at least one row with this base data type id
        /// and strategy type 1. Each call runs a COUNT query.
        /// </summary>
        private bool IsBaseDataShare(Context ctx, string baseDataTypeId)
        {
            int strategyType = 1;
            string sql = @"SELECT COUNT(1) FROM T_META_BASEDATATYPE WHERE FBASEDATATYPEID= @BaseDataType AND FSTRATEGYTYPE= @StrategyType ";
            List<SqlParam> lps = new List<SqlParam>();
            lps.Add(new SqlParam("@BaseDataType", KDDbType.String, baseDataTypeId));
            lps.Add(new SqlParam("@StrategyType", KDDbType.Int32, strategyType));
            int count = DBUtils.ExecuteScalar<int>(ctx, sql, 0, lps.ToArray());
            return count > 0;
        }
    }
}
