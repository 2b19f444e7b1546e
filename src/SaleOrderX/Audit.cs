/*
 * Applies an approved sales order change to the sales order it targets when the audit transaction
 * ends. For each audited change document, the effective-after-audit setting is read for its sales
 * organization, and an operation option value of "1" can force it on. When it is on, the change
 * document and its sales order (found through PKIDX) are loaded and merged by XSaleOrderCommon.
 * Remaining quantities and close status are then recomputed and the order is saved through the
 * sales order's own save service. Only after a successful save are attachments copied across,
 * credit tracking rebuilt, the change rows marked active and a version snapshot written. A failed
 * save throws, which stops processing of the remaining documents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.K3.SCM.Common.BusinessEntity.Common;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderX
{
    /// <summary>
    /// 销售订单变更X服务端插件---审核操作
    /// </summary>
    [Description("销售订单变更X服务端插件---审核操作")]
    public class Audit : AbstractSaleOrderXOprerationServicePlugIn
    {
        /// <summary>
        /// Requests the sales organization, PKIDX and bill number on the audited entities;
        /// EndOperationTransaction reads SaleOrgId_Id and BillNo from each one.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // 无论生效时间是否在当前，都需要获取该单据信息
            e.FieldKeys.Add("FSALEORGID");
            e.FieldKeys.Add("FPKIDX");
            e.FieldKeys.Add("FBILLNO");
        }

        /// <summary>
        /// 销售变更审核完成事件
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // A null or empty set returns before any service lookup, so nothing is applied.
            if ((e.DataEntitys == null) || (e.DataEntitys.Count() < 1))
            {
                return;
            }
            // 销售订单主表内码
            long lSaleOrderId = 0;
            // 主销售组织
            long lMainSaleOrgId = 0;
            // 销售订单PKIDX
            long lSaleOrderPKIdx = 0;
            // 单据编号
            string sBillNo = "";

            // Recomputed for every document: first from the organization parameter, then possibly
            // forced on by the option.
            bool bEffectiveAfterAudit = false;

            foreach (DynamicObject dySaleOrderObj in e.DataEntitys)
            {
                // The parameter lookup below is keyed by this organization, so documents from
                // different organizations in one batch can resolve different settings.
                lMainSaleOrgId = Convert.ToInt64(dySaleOrderObj["SaleOrgId_Id"]);
                sBillNo = Convert.ToString(dySaleOrderObj["BillNo"]);

                var commonService = ServiceHelper.GetService<ICommonService>();
                //获取销售订单变更生效时间
                var effectAfterAuditObj = commonService.GetSystemProfile(this.Context, lMainSaleOrgId, "SAL_SystemParameter", "SOChangeEffectiveAfterAudit", false);
                // A missing parameter value counts as false.
                bEffectiveAfterAudit = effectAfterAuditObj != null && Convert.ToBoolean(effectAfterAuditObj);
                // 把画面的设置变为优先
                string sParam_EffectiveAfterAudit = "";
                Option.TryGetVariableValue<string>("EffectiveAfterAudit", out sParam_EffectiveAfterAudit);
                // Only the exact string "1" forces immediate effect; any other value or no value
                // leaves the organization setting as it is, so the option can turn the setting on
                // but never off.
                if ((sParam_EffectiveAfterAudit != null) && (sParam_EffectiveAfterAudit == "1"))
                {
                    bEffectiveAfterAudit = true;
                }
                // When false, the change document is audited but nothing is written to the sales
                // order here.
                if (bEffectiveAfterAudit)
                {
                    // Tax-mix parameter is read at the global level (-1, -1) with a default of 0;
                    // a null result leaves the flag false.
                    var para_IsUseTaxCombination = Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(this.Context, -1, -1, "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0l);
                    var bPara_IsUseTaxCombination = false;
                    if (para_IsUseTaxCombination != null)
                    {
                        bPara_IsUseTaxCombination = Convert.ToBoolean(para_IsUseTaxCombination);
                    }
                    // 获取主表的PKIDX字段，此时可以直接使用字典
                    lSaleOrderId = Convert.ToInt64(dySaleOrderObj["Id"]);
                    // Reloads the change document by id with the full SAL_XORDER object type, so
                    // its entries and finance data are available to the merge and not only the
                    // prepared fields.
                    FormMetadata metadataXOrder = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "SAL_XORDER", true);
                    var dyXOrders = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(this.Context, new object[] { lSaleOrderId }, metadataXOrder.BusinessInfo.GetDynamicObjectType());
                    if ((dyXOrders != null) && (dyXOrders.Count() >= 1))
                    {
                        // PKIDX on the change document is used as the internal id to load the
                        // SAL_SaleOrder it changes; if that load finds nothing, the document is
                        // skipped silently.
                        lSaleOrderPKIdx = Convert.ToInt64(dyXOrders[0]["PKIDX"]);
                        XSaleOrderCommon xSOCommon = new XSaleOrderCommon(this.Context);
                        FormMetadata metadataSOOrder = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "SAL_SaleOrder", true);
                        // orderBusinessInfo must be set before the merge, the save at the save
                        // call and the version snapshot, which all use it.
                        xSOCommon.orderBusinessInfo = metadataSOOrder.BusinessInfo;
                        var dybSOOrders = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(this.Context, new object[] { lSaleOrderPKIdx }, metadataSOOrder.BusinessInfo.GetDynamicObjectType());
                        if ((dybSOOrders != null) && (dybSOOrders.Count() >= 1))
                        {
                            // 从审核参数中拿到操作服务插件传过来的已处理分录内码
                            List<long> listParValues = Option.GetVariableValue<List<long>>("ListEntryIds", null);
                            //如果是新变更日志,超交部分取生效之前订阅分录中的数量 取订阅分录中总的已处理的数量
                            if (listParValues == null && dyXOrders[0].DynamicObjectType.Properties.Contains("SaleOrderFinance"))
                            {
                                // Fallback for change logs when the caller passed no ListEntryIds
                                // option: ids come from the first finance row's comma-separated
                                // PARTOFENTRYIDS.
                                var changeFinances = dyXOrders[0]["SaleOrderFinance"] as DynamicObjectCollection;
                                var liststrListIds = Convert.ToString(changeFinances[0]["PARTOFENTRYIDS"]).Split(',');
                                listParValues = new List<long>();
                                foreach (var strBizId in liststrListIds)
                                {
                                    // Blank pieces are skipped, so "12,,15" yields [12, 15]; a
                                    // non-numeric piece makes Convert.ToInt64 throw.
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strBizId))
                                    {
                                        listParValues.Add(Convert.ToInt64(strBizId));
                                    }
                                }
                            }

                            // Field list comes from the option first, then from the form's
                            // configured operation (see GetTakeEffectNotWriteBackFields).
                            xSOCommon.lstNotFields = GetTakeEffectNotWriteBackFields(metadataXOrder);
                            // The object returned by ObjectUtils.CreateCopy, not dybSOOrders[0]
                            // itself, becomes the base that is merged, recounted and saved;
                            // dybSOOrders[0] is later passed on separately to
                            // DoOrderChangeVersionDataSave.
                            xSOCommon.baseOrderData = ObjectUtils.CreateCopy(dybSOOrders[0]) as DynamicObject;
                            xSOCommon.changeOrderData = dyXOrders[0];
                            // 设置是否启用税外合计参数
                            xSOCommon.para_IsUseTaxCombination = bPara_IsUseTaxCombination;
                            // 设置参数
                            xSOCommon.SetCommonVarValue();
                            // 设置数据
                            xSOCommon.SetNewDataFromOriginalData(xSOCommon.baseOrderData, xSOCommon.changeOrderData, true, xSOCommon.lstNotFields, listParValues);
                            // Both option values are set before the save because this.Option is
                            // handed to saveService.Save below, letting the sales order save see
                            // that it runs as part of an order change.
                            long specialApprovedUserId = 0;
                            Option.SetVariableValue("IsOrderChange", true);
                            Option.SetVariableValue("SpecialApproveUserId", specialApprovedUserId);
                            // 重新计算数量
                            RecountRemainOutQty(xSOCommon.baseOrderData);
                            // Close status is derived from the merged entry rows, so it runs after
                            // the merge and before the save.
                            SetCloseStatusByBaseData(xSOCommon.baseOrderData);
                            //将要被覆盖的订阅分录
                            var toBeRewriteRowIds = GetOldOrderEntryIds(this.Context, new DynamicObject[] { xSOCommon.baseOrderData });
                            var creService = ServiceHelper.GetService<ICreditService>();
                            var saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
                            // Saves the merged order through the standard sales order save, using
                            // the SAL_SaleOrder business info rather than the change form.
                            IOperationResult opResult = saveService.Save(this.Context, xSOCommon.orderBusinessInfo, new DynamicObject[] { xSOCommon.baseOrderData }, this.Option, "");
                            // On failure the code always throws, so nothing after this block runs
                            // for a failed save.
                            if (!opResult.IsSuccess)
                            {
                                IInteractionResult interactionResult = opResult;
                                // When the save stopped for an interaction (a result with a
                                // context and sponsor), a new interaction exception carries the
                                // same form, parameters and message back to the client.
                                if (interactionResult.InteractionContext != null && interactionResult.Sponsor != null)
                                {
                                    var interactionException = new KDInteractionException(interactionResult.InteractionContext.Option, interactionResult.Sponsor);
                                    interactionException.InteractionContext.Context = interactionResult.InteractionContext.Context;
                                    interactionException.InteractionContext.InteractionFormId = interactionResult.InteractionContext.InteractionFormId;
                                    interactionException.InteractionContext.FormShowParameter = interactionResult.InteractionContext.FormShowParameter;
                                    interactionException.InteractionContext.IsInteractive = interactionResult.InteractionContext.IsInteractive;
                                    interactionException.InteractionContext.SimpleMessage = interactionResult.InteractionContext.SimpleMessage;
                                    throw interactionException;
                                }
                                // Otherwise one message is built: a fixed heading, then every
                                // validation error and every operate result message, each on its
                                // own line.
                                var exception = new KDInteractionException("");
                                exception.InteractionContext.SimpleMessage = ResManager.LoadKDString("销售订单变更失败。失败原因：", "005116030001402", SubSystemType.SCM) + "\r\n";
                                StringBuilder sb = new StringBuilder();
                                foreach (ValidationErrorInfo item in opResult.ValidationErrors)
                                {
                                    sb.Append(item.Message);
                                    sb.Append("\r\n");
                                }
                                if (opResult.OperateResult.Count > 0)
                                {
                                    for (int i = 0; i < opResult.OperateResult.Count; i++)
                                    {
                                        sb.Append(opResult.OperateResult[i].Message);
                                        sb.Append("\r\n");
                                    }
                                }
                                exception.InteractionContext.SimpleMessage += sb.ToString();
                                throw exception;
                            }
                            // Attachments are copied only after the order save succeeded;
                            // DoAttachmentSave throws if its own save fails.
                            DoAttachmentSave(xSOCommon);
                            var startCtl = false;
                            // Credit control is read at organization 0, independent of the sales
                            // organization used above.
                            var paraStartCtl = commonService.GetSystemProfile(this.Context, 0, "CRE_SystemParameter", "StartCreditCtl", false);
                            if (paraStartCtl != null)
                            {
                                startCtl = (bool)paraStartCtl;
                                if (startCtl)
                                {
                                    var ids = new List<long>();
                                    // TryGetValue sets ids to null when the order id is missing
                                    // from the dictionary, which happens when GetOldOrderEntryIds
                                    // skipped an id of 0.
                                    toBeRewriteRowIds.TryGetValue(lSaleOrderPKIdx, out ids);
                                    creService.ReBuildCreditTrackBySOBill(this.Context, lSaleOrderPKIdx, ids);
                                }
                            }
                            //生效直接把最后一版变成生效
                            UpdateChangeOrderActiverData(this.Context, new DynamicObject[] { xSOCommon.changeOrderData });
                            // Receives the object loaded before the merge as well as the merged
                            // common object.
                            DoOrderChangeVersionDataSave(lMainSaleOrgId, xSOCommon, dybSOOrders[0]);
                            // The success message is added only when both the current operation
                            // and the order save report success.
                            if (this.OperationResult.IsSuccess && opResult.IsSuccess)
                            {
                                OperateResult successResult = new OperateResult();
                                successResult.Message = string.Format(ResManager.LoadKDString("单据编号为”{0}“的销售订单新变更单，生效成功！", "004103000021309", SubSystemType.SCM), sBillNo);
                                this.OperationResult.OperateResult.Add(successResult);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// 重新计算数量
        /// </summary>
        /// <param name="dynamicObject"></param>
        private void RecountRemainOutQty(DynamicObject dynamicObject)
        {
            // Recomputes remaining quantities on every entry and delivery-plan row from the merged
            // quantities. Example: Qty 10 and BaseUnitQty 20 give a ratio of 0.5; with
            // BaseStockOutQty 6 and BaseReBackQty 2, BaseRemainOutQty = 20 - 6 + 2 = 16 and
            // RemainOutQty = 0.5 × 16 = 8.
            DynamicObjectCollection entryRows = dynamicObject["SaleOrderEntry"] as DynamicObjectCollection;
            foreach (var item in entryRows)
            {
                var baseRemainOutQty = new decimal(0);
                var qty = Convert.ToDecimal(item["Qty"]);
                var baseUnitQty = Convert.ToDecimal(item["BaseUnitQty"]);
                // A zero base quantity leaves the ratio 0, so RemainOutQty becomes 0 instead of
                // dividing by zero.
                if (baseUnitQty != new decimal(0))
                {
                    baseRemainOutQty = qty / baseUnitQty;
                }
                var remainoutQty = Convert.ToDecimal(item["BaseUnitQty"]) - Convert.ToDecimal(item["BaseStockOutQty"]) + Convert.ToDecimal(item["BaseReBackQty"]);
                item["BaseRemainOutQty"] = remainoutQty;
                item["RemainOutQty"] = baseRemainOutQty * remainoutQty;
                var entryPlanEntrys = item["OrderEntryPlan"] as DynamicObjectCollection;
                // Each plan row's remaining delivery and notice quantities are its planned
                // quantity minus the amount already committed or noticed, in both sales and base
                // units.
                foreach (var entryPlanItem in entryPlanEntrys)
                {
                    entryPlanItem["DeliRemainQty"] = Convert.ToDecimal(entryPlanItem["PlanQty"]) - Convert.ToDecimal(entryPlanItem["DeliCommitQty"]);
                    entryPlanItem["BaseDeliRemainQty"] = Convert.ToDecimal(entryPlanItem["BasePlanQty"]) - Convert.ToDecimal(entryPlanItem["BaseDeliCommitQty"]);
                    entryPlanItem["NOTICEREMAINQTY"] = Convert.ToDecimal(entryPlanItem["PlanQty"]) - Convert.ToDecimal(entryPlanItem["NOTICEQTY"]);
                    entryPlanItem["NOTICEREMAINBASEQTY"] = Convert.ToDecimal(entryPlanItem["BasePlanQty"]) - Convert.ToDecimal(entryPlanItem["NOTICEBASEQTY"]);
                }
            }
        }

        /// <summary>
        /// 根据基础单据体关闭行状态关闭状态
        /// </summary>
        /// <param name="dynamicObject"></param>
        private void SetCloseStatusByBaseData(DynamicObject dynamicObject)
        {
            // The header is closed only when every entry row's MrpCloseStatus is "B"; otherwise it
            // is reopened with closer and close date cleared.
            DynamicObjectCollection entryRows = dynamicObject["SaleOrderEntry"] as DynamicObjectCollection;
            int salOrderEntryCount = entryRows.Count();
            int closeCount = 0;
            string mrpCloseStatus = string.Empty;
            for (int i = 0; i < salOrderEntryCount; i++)
            {
                mrpCloseStatus = Convert.ToString(entryRows[i]["MrpCloseStatus"]);
                if (mrpCloseStatus == "B")
                {
                    closeCount++;
                }
            }

            // With no entry rows both counts are 0, so the order is marked closed.
            if (salOrderEntryCount == closeCount)
            {
                ITimeService timeservice = ServiceFactory.GetTimeService(this.Context);
                dynamicObject["CloseStatus"] = "B";
                dynamicObject["CloserId_Id"] = this.Context.UserId;
                // The close date comes from the system time service, and the closer is the current
                // user.
                dynamicObject["CloseDate"] = timeservice.GetSystemDateTime(this.Context);

            }
            else
            {
                dynamicObject["CloseStatus"] = "A";
                dynamicObject["CloserId_Id"] = 0;
                dynamicObject["CloseDate"] = null;
            }
        }

        /// <summary>
        /// 非业务数据变更附件
        /// </summary>
        /// <param name="xSOCommon"></param>
        private void DoAttachmentSave(XSaleOrderCommon xSOCommon)
        {
            // Copies the attachments filed under the change document onto the sales order. The
            // lookup key is the change form id plus the change document id.
            string sFormId = xSOCommon.changeOrderData["FFormId"] as string;
            long lChangeOrderId = Convert.ToInt64(xSOCommon.changeOrderData["Id"]);
            DynamicObjectCollection attachColletion;
            FormMetadata metadataAA = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "BOS_Attachment", true);
            BusinessInfo info = metadataAA.BusinessInfo;

            List<object> lstAttachIds = new List<object>();
            string sqlstr = @"SELECT FId FROM T_BAS_Attachment T1
            	WHERE T1.FBILLTYPE = @BILLTYPE and T1.FINTERID=@InterId";
            SqlParam param_billtype = new SqlParam("@BILLTYPE", KDDbType.String, sFormId);
            SqlParam param_interid = new SqlParam("@InterId", KDDbType.String, lChangeOrderId);
            List<SqlParam> lstSqlParams = new List<SqlParam>();
            lstSqlParams.Add(param_billtype);
            lstSqlParams.Add(param_interid);

            using (IDataReader dataReader = DBUtils.ExecuteReader(this.Context, sqlstr, lstSqlParams))
            {
                while (dataReader.Read())
                {
                    var attachId = DBReaderUtils.GetValue<long>(dataReader, "FId");
                    lstAttachIds.Add(attachId);
                }
            }

            // No attachments on the change document means nothing to save.
            if (lstAttachIds.Count() == 0)
            {
                return;
            }
            DynamicObject[] attachment = BusinessDataServiceHelper.Load(this.Context, lstAttachIds.ToArray(),
                info.GetDynamicObjectType());
            string sBaseFormId = xSOCommon.baseOrderData["FFormId"] as string;
            long lBaseOrderId = Convert.ToInt64(xSOCommon.baseOrderData["Id"]);
            var soChangeEntry = xSOCommon.changeOrderData["SaleOrderEntry"] as DynamicObjectCollection;
            DynamicObjectCollection newAttachs = new DynamicObjectCollection(info.GetDynamicObjectType());
            foreach (var item in attachment)
            {
                // Each loaded attachment is retargeted to the sales order's form id and internal
                // id.
                item["BillType"] = sBaseFormId;
                item["InterID"] = lBaseOrderId;
                //不复制原表id,附件列表的id特殊，需要生成名字是guid的目录，复制的话会出现文件夹被占用的问题
                item["Id"] = 0;

                long entryInterID = Convert.ToInt64(item["EntryInterID"]);
                // Entry-level attachments point at a change entry row; that row's PKIDX is used as
                // the matching sales order entry id.
                if (entryInterID > 0)
                {
                    var soChangeEntryRow = soChangeEntry.Where(obj => Convert.ToInt64(obj["Id"]) == entryInterID).FirstOrDefault();
                    item["EntryInterID"] = Convert.ToInt64(soChangeEntryRow["PKIDX"]);
                }
                //不复制特规的字段,直接复制会导致新生成的文件目录id和之前不一致，文件会找不到
                var newAttach = new DynamicObject(info.GetDynamicObjectType());
                // The new object receives the retargeted values, including the zeroed Id, so the
                // save below writes new attachment records.
                DataEntityExtend.CopyAllPropertyValues(newAttach, item);
                newAttachs.Add(newAttach);
            }
            IOperationResult saveResult = BusinessDataServiceHelper.Save(this.Context, info, newAttachs.ToArray());
            if (!saveResult.IsSuccess)
            {
                // An attachment save failure aborts the audit with a message asking the user to
                // save the attachments by hand.
                throw new KDInteractionException("") { InteractionContext = { SimpleMessage = ResManager.LoadKDString("变更单所属附件变更失败！请手动保存！", "004103000037356", SubSystemType.SCM) } };
            }
        }

        /// <summary>
        /// 获取订阅分录
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="soObj"></param>
        /// <returns></returns>
        private Dictionary<long, List<long>> GetOldOrderEntryIds(Context ctx, DynamicObject[] soObj)
        {
            // Maps each sales order id to the distinct FENTRYID values currently stored for it in
            // T_SAL_ORDERENTRY.
            Dictionary<long, List<long>> toBeRewriteRowIds = new Dictionary<long, List<long>>();
            long lSaleOrderID;
            foreach (var item in soObj)
            {
                lSaleOrderID = Convert.ToInt64(item["Id"]);
                //防止新增保存再审核
                if (lSaleOrderID != 0 && !toBeRewriteRowIds.ContainsKey(lSaleOrderID))
                {
                    List<Int64> ids = new List<Int64>();

                    string sqlstr = @"SELECT FENTRYID FROM T_SAL_ORDERENTRY T1
            	WHERE T1.FID = @BillId ";
                    SqlParam param_BillId = new SqlParam("@BillId", KDDbType.Int64, lSaleOrderID);
                    using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sqlstr, param_BillId))
                    {
                        while (dataReader.Read())
                        {
                            //取需要刷新的分录IDis
                            var entryId = DBReaderUtils.GetValue<Int64>(dataReader, "FENTRYID");
                            // Duplicate entry ids from the reader are skipped so each list holds
                            // unique ids.
                            if (!ids.Contains(entryId))
                            {
                                ids.Add(entryId);
                            }
                        }
                    }

                    toBeRewriteRowIds.Add(lSaleOrderID, ids);
                }
            }
            return toBeRewriteRowIds;
        }

        /// <summary>
        /// 审核销售变更单更新变更单的执行日期、是否执行
        /// </summary>
        /// <param name="changeObj"></param>
        private void UpdateChangeOrderActiverData(Context ctx, DynamicObject[] changeObj)
        {
            // Marks the change documents as active (FIsActive 'B') with the current system time
            // and user.
            ITimeService timeService = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
            List<Int64> _pkids = new List<Int64>();

            foreach (var item in changeObj)
            {
                //将列表数据转成集合 
                _pkids.Add(Convert.ToInt64(item["Id"]));
            }
            // The table is chosen from the first document's FFormId: SAL_XORDER updates
            // T_SAL_XORDERFIN, any other form T_SAL_ORDERCHANGE; all ids go in one IN list, e.g.
            // [101, 102] gives "FID IN (101,102)". The array must not be empty because
            // changeObj[0] is read.
            string strSqlExcute = string.Format("UPDATE {0} SET FIsActive='B',FActiveDate=TO_DATE('{1}','YYYY-MM-DD HH24:MI:SS'),FActiverId={2} WHERE FID IN ({3})", StringUtils.EqualsIgnoreCase(Convert.ToString(changeObj[0]["FFormId"]), "SAL_XORDER") ? "T_SAL_XORDERFIN" : "T_SAL_ORDERCHANGE", timeService.GetSystemDateTime(ctx).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), ctx.UserId, string.Join(",", _pkids));
            DBUtils.Execute(ctx, strSqlExcute);
        }

        /// <summary>
        /// 保存变更单版本数据
        /// </summary>
        /// <param name="lMainSaleOrgId"></param>
        /// <param name="xSOCommon"></param>
        private void DoOrderChangeVersionDataSave(long lMainSaleOrgId, XSaleOrderCommon xSOCommon, DynamicObject beforeChangeSO)
        {
            // A null common object means there is nothing to snapshot.
            if (xSOCommon == null)
            {
                return;
            }
            var commonService = ServiceHelper.GetService<ICommonService>();
            var soChangeType = commonService.GetSystemProfile(this.Context, lMainSaleOrgId, "SAL_SystemParameter", "SOChangeType", "A");
            if (soChangeType != null)
            {
                Convert.ToString(soChangeType);
            }
            var enableVersionManage = commonService.GetSystemProfile(this.Context, lMainSaleOrgId, "SAL_SystemParameter", "EnableVersionManage", false);
            // A missing EnableVersionManage value counts as false, and then no version data is
            // written.
            var bEnableVersionManage = enableVersionManage != null && Convert.ToBoolean(enableVersionManage);
            if (bEnableVersionManage)
            {
                List<OrderVersion> ordVersionObjList = new List<OrderVersion>();
                //一次变更之前的所有分录处理完，走下面逻辑
                OrderVersion baseVersion = xSOCommon.SetOrderVersionObjectForSave(xSOCommon.orderBusinessInfo, xSOCommon.baseOrderData, "B");
                ordVersionObjList.Add(baseVersion);
                commonService.SaveOrderChangeVersionData(this.Context, ordVersionObjList, false);
            }
        }

        /// <summary>
        /// 生效时不允许回写的字段集合
        /// </summary>
        /// <param name="formMetadata"></param>
        /// <returns></returns>
        private List<string> GetTakeEffectNotWriteBackFields(FormMetadata formMetadata)
        {
            // 参数的优先级：Option参数 > 界面配置 > 默认配置
            List<string> paraNeedChangeFields = Option.GetVariableValue<List<string>>("TakeEffectNotWriteBackFields", new List<string>());
            // A non-empty option list is returned as given, and the form configuration is not
            // read.
            if (paraNeedChangeFields.Count > 0)
            {
                return paraNeedChangeFields;
            }
            // The form's configured fields are the ReLoadKeys of the operation whose Id is
            // "TakeEffectNotWriteBackFields"; without that operation the list stays empty.
            FormOperation operation = formMetadata.BusinessInfo.GetForm().FormOperations.FirstOrDefault(o => o.Id == "TakeEffectNotWriteBackFields");
            var relKeys = operation != null ? operation.ReLoadKeys : new List<string>();
            foreach (string k in relKeys)
            {
                // Keys that resolve to no field are skipped, and the rest are converted to
                // property names for the merge.
                Field field = formMetadata.BusinessInfo.GetField(k);
                if (field != null)
                {
                    paraNeedChangeFields.Add(field.PropertyName);
                }
            }
            return paraNeedChangeFields;
        }
    }
}
