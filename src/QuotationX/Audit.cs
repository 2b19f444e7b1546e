/*
 * Finishes the audit of a quotation change bill. This happens only when the sales organization's
 * QuotationChangeEffectiveAfterAudit parameter is on. For each such bill, it reloads the full
 * change bill and the quotation it points to. QuotationChangeHandler then merges the change into a
 * copy of the quotation, and every entry of the copy is marked Changed. The copy is saved through
 * the save service with this operation's options. After that, the change bill is marked active and
 * a "B" history version of the merged quotation is stored. A failed save is turned into a
 * KDInteractionException.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.K3.SCM.Common.BusinessEntity.Common;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.QuotationX
{
    [Description("销售报价变更单服务端插件---审核操作")]
    public class Audit : AbstractQuotationXOprerationServicePlugIn
    {
        /// <summary>
        /// Asks the platform to load sales org, PKIDX and bill number. The loop reads SaleOrgId_Id
        /// and BillNo straight from the audited entities.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSALEORGID");
            e.FieldKeys.Add("FPKIDX");
            e.FieldKeys.Add("FBILLNO");
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            if ((e.DataEntitys == null) || (e.DataEntitys.Count() < 1))
                return;
            // These locals are declared once and reassigned for each audited bill.
            long lChangeSOId = 0;
            long lSaleOrgId = 0;
            long lSPKIDX = 0;
            string sChangeSOBillNo = "";
            bool bIsUseTaxCombination = false;
            //是否变更后生效
            bool bIsEffective = false;

            foreach (DynamicObject changeSO in e.DataEntitys)
            {
                #region 1、判断是否生效的变更单

                lSaleOrgId = Convert.ToInt64(changeSO["SaleOrgId_Id"]);
                sChangeSOBillNo = Convert.ToString(changeSO["BillNo"]);
                ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                // The parameter is read per sales organization, so bills of different orgs in one
                // batch can behave differently. A null value counts as false, and such bills get
                // no further processing here.
                object objOrderChangeValidateConfirm = commonService.GetSystemProfile(this.Context, lSaleOrgId,
                    "SAL_SystemParameter", "QuotationChangeEffectiveAfterAudit", false);
                bIsEffective = objOrderChangeValidateConfirm != null && Convert.ToBoolean(objOrderChangeValidateConfirm);

                #endregion

                if (bIsEffective)
                {
                    // Tax-mix switch, read with -1 for both id arguments and 0 as the default. It
                    // is copied into the handler as para_IsUseTaxCombination.
                    object taxCombination = Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(
                        this.Context, -1L, -1L, "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0L);
                    if (taxCombination != null)
                    {
                        bIsUseTaxCombination = Convert.ToBoolean(taxCombination);
                    }

                    lChangeSOId = Convert.ToInt64(changeSO["Id"]);

                    //读取变更单信息
                    FormMetadata changeBillBillMetaData = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "SAL_XQUOTATION", true) as FormMetadata;
                    // The change bill is reloaded by Id so the handler works on the complete bill,
                    // not only the fields prepared for this operation.
                    DynamicObject[] updatedChangeBills = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(
                        this.Context, new object[] { lChangeSOId }, changeBillBillMetaData.BusinessInfo.GetDynamicObjectType());

                    if (updatedChangeBills != null && updatedChangeBills.Count() >= 1)
                    {
                        // PKIDX on the change bill header holds the id of the quotation being
                        // changed, and it is used to load that quotation next.
                        lSPKIDX = Convert.ToInt64(updatedChangeBills[0]["PKIDX"]);

                        QuotationChangeHandler handler = new QuotationChangeHandler(this.Context);

                        //读取报价单信息
                        FormMetadata formMetaData = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "SAL_QUOTATION", true) as FormMetadata;
                        handler.orderBusinessInfo = formMetaData.BusinessInfo;
                        DynamicObject[] orderObj = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(
                            this.Context, new object[] { lSPKIDX }, formMetaData.BusinessInfo.GetDynamicObjectType());
                        if (orderObj != null && orderObj.Count() >= 1)
                        {
                            handler.lstNotFields = GetTakeEffectNotWriteBackFields(changeBillBillMetaData);
                            // The handler edits a copy, so orderObj[0] keeps the quotation as
                            // loaded. That untouched object is what later goes to
                            // DoOrderChangeVersionDataSave.
                            handler.baseOrderData = Kingdee.BOS.Util.ObjectUtils.CreateCopy(orderObj[0]) as DynamicObject;
                            handler.changeOrderData = updatedChangeBills[0];
                            handler.para_IsUseTaxCombination = bIsUseTaxCombination;

                            // Called only after orderBusinessInfo, lstNotFields, baseOrderData,
                            // changeOrderData and the tax flag have been assigned, and before the
                            // merge that uses them.
                            handler.SetCommonVarValue();

                            // Copies the change bill's values onto the quotation copy. Fields
                            // named in lstNotFields are passed as exclusions.
                            handler.SetNewDataFromOriginalData(handler.baseOrderData, handler.changeOrderData, true, handler.lstNotFields);
                            //增加变更字段备份并更新到最新版
                            handler.UpdateChangeFlagToChangedWhenActive(handler.baseOrderData);

                            long umSpecialApproveUserId = 0;

                            // Both variables go into this.Option, which is handed to the save call
                            // below. SpecialApproveUserId is always 0 here.
                            this.Option.SetVariableValue("IsOrderChange", true);

                            this.Option.SetVariableValue("SpecialApproveUserId", umSpecialApproveUserId);

                            // After the handler's own flag update, every entry row of the copy is
                            // set to Changed regardless of what it held.
                            foreach (DynamicObject order in handler.baseOrderData["SAL_QUOTATIONENTRY"] as DynamicObjectCollection)
                            {
                                order["ChangeFlag"] = PurchaseOrderChangeFlagEnum.ChangeFlag.Changed;
                            }

                            Dictionary<long, List<long>> dicOldRedEntryIds = GetOldOrderEntryIds(this.Context, new DynamicObject[] { handler.baseOrderData });

                            ICreditService crdSvr = ServiceHelper.GetService<ICreditService>();
                            
                            var saveServ = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
                            
                            // Saves the merged copy as a quotation, using the quotation business
                            // info and this audit's Option.
                            var rs = saveServ.Save(this.Context, handler.orderBusinessInfo, new DynamicObject[] { handler.baseOrderData },this.Option);
                            if (!rs.IsSuccess)
                            {
                                // A failed result that carries an interaction context and a
                                // sponsor is rethrown as a new KDInteractionException. That
                                // exception copies the context, form id, show parameter,
                                // interactive flag and message.
                                if (rs is IInteractionResult interact)
                                {
                                    if (interact.InteractionContext != null && rs.Sponsor != null)
                                    {
                                        KDInteractionException kdEx = new KDInteractionException(interact.InteractionContext.Option, rs.Sponsor);
                                        kdEx.InteractionContext.Context = interact.InteractionContext.Context;
                                        kdEx.InteractionContext.InteractionFormId = interact.InteractionContext.InteractionFormId;
                                        kdEx.InteractionContext.FormShowParameter = interact.InteractionContext.FormShowParameter;
                                        kdEx.InteractionContext.IsInteractive = interact.InteractionContext.IsInteractive;
                                        kdEx.InteractionContext.SimpleMessage = interact.InteractionContext.SimpleMessage;
                                        throw kdEx;
                                    }
                                    else
                                    {
                                        // Otherwise the message is built from a localized prefix.
                                        // Each validation error message follows on its own line,
                                        // then each operate result message on its own line.
                                        KDInteractionException kdEx1 = new KDInteractionException("");
                                        kdEx1.InteractionContext.SimpleMessage = ResManager.LoadKDString("销售报价单变更失败。失败原因：", "004103000021170", SubSystemType.SCM) + "\r\n";
                                        //将单据校验错误信息添加到操作结果中
                                        StringBuilder sbErrors = new StringBuilder();
                                        //错误明细信息
                                        foreach (ValidationErrorInfo err in rs.ValidationErrors)
                                        {
                                            sbErrors.Append(err.Message);
                                            sbErrors.Append("\r\n");
                                        }
                                        //遍历校验服务中操作结果，寻找保存失败的结果
                                        if (rs.OperateResult.Count > 0)
                                        {
                                            for (int i = 0; i < rs.OperateResult.Count; i++)
                                            {
                                                sbErrors.Append(rs.OperateResult[i].Message);
                                                sbErrors.Append("\r\n");
                                            }
                                        }
                                        kdEx1.InteractionContext.SimpleMessage += sbErrors.ToString();
                                        throw kdEx1;
                                    }
                                }
                            }

                            //将原订单版本更新成生效，并记生效日期
                            UpdateChangeOrderActiverData(this.Context, new DynamicObject[] { handler.changeOrderData });

                            //销售报价修改的历史版本保存
                            DoOrderChangeVersionDataSave(lSaleOrgId, handler, orderObj[0]);

                            // The success message is added only when both this operation and the
                            // quotation save report success.
                            if (this.OperationResult.IsSuccess && rs.IsSuccess)
                            {
                                OperateResult operateResult = new OperateResult();
                                operateResult.Message = string.Format(ResManager.LoadKDString("单据编号为【{0}】的销售报价变更单，生效成功！", "004103000021171", SubSystemType.SCM), sChangeSOBillNo);
                                this.OperationResult.OperateResult.Add(operateResult);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a map from each object's Id to the FENTRYID values found for that Id in
        /// T_SAL_ORDERENTRY. Ids of 0 and repeated Ids are skipped, and entry ids are
        /// de-duplicated. For example, two objects with Id 5 give one key, 5, queried once.
        /// </summary>
        private Dictionary<long, List<long>> GetOldOrderEntryIds(Context ctx, DynamicObject[] soObj)
        {
            Dictionary<long, List<long>> dicOldOrderEntryIds = new Dictionary<long, List<long>>();

            long lData;
            List<long> lstOld;
            string strSqlSrc = string.Empty;

            foreach (var d in soObj)
            {
                lData = Convert.ToInt64(d["Id"]);
                if (lData != 0 && !dicOldOrderEntryIds.ContainsKey(lData))
                {
                    lstOld = new List<long>();

                    strSqlSrc =
@"SELECT FENTRYID FROM T_SAL_ORDERENTRY T1
            	WHERE T1.FID = @BillId ";

                    SqlParam sqlParamSrc = new SqlParam("@BillId", KDDbType.Int64, lData);
                    using (IDataReader sqlSrcDataReader = DBUtils.ExecuteReader(ctx, strSqlSrc, sqlParamSrc))
                    {
                        while (sqlSrcDataReader.Read())
                        {
                            long fEntryId = DBReaderUtils.GetValue<long>(sqlSrcDataReader, "FENTRYID");
                            if (!lstOld.Contains(fEntryId))
                            {
                                lstOld.Add(fEntryId);
                            }
                        }
                    }
                    dicOldOrderEntryIds.Add(lData, lstOld);
                }
            }
            return dicOldOrderEntryIds;
        }

        /// <summary>
        /// Marks every given change bill with FIsActive 'B'. It records the server's current time
        /// as FActiveDate and the current user as FActiverId, all in one UPDATE.
        /// </summary>
        private void UpdateChangeOrderActiverData(Context ctx, DynamicObject[] changeObj)
        {
            ITimeService tsSvr = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
            List<long> lstChangeOrderId = new List<long>();
            foreach (var b in changeObj)
            {
                lstChangeOrderId.Add(Convert.ToInt64(b["Id"]));
            }

            string updateSql = string.Format(@"UPDATE {0} SET FIsActive='B',FActiveDate=@ActiveDate,FActiverId=@ActiverId WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FIDs,',',1)) B WHERE B.FID = {0}.FID)",
                "T_SAL_XQUOTATION");
            List<SqlParam> updateSqlParam = new List<SqlParam>();
            updateSqlParam.Add(new SqlParam("@ActiveDate", KDDbType.DateTime, tsSvr.GetSystemDateTime(ctx)));
            updateSqlParam.Add(new SqlParam("@ActiverId", KDDbType.Int64, ctx.UserId));
            updateSqlParam.Add(new SqlParam("@FIDs", KDDbType.udt_inttable, lstChangeOrderId.ToArray()));

            DBUtils.Execute(ctx, updateSql, updateSqlParam);
        }

        /// <summary>
        /// Stores one history version built from the handler's merged quotation with status "B".
        /// The false argument is passed to SaveOrderChangeVersionData.
        /// </summary>
        private void DoOrderChangeVersionDataSave(long lMainSaleOrgId, QuotationChangeHandler handler, DynamicObject beforeChangeSO)
        {
            if (handler == null)
                return;
            ICommonService commonService = ServiceHelper.GetService<ICommonService>();

            bool bIsChange = true;

            if (bIsChange)
            {
                List<OrderVersion> lstVersion = new List<OrderVersion>();
                OrderVersion nowVersion = handler.SetOrderVersionObjectForSave(handler.orderBusinessInfo, handler.baseOrderData, "B");
                lstVersion.Add(nowVersion);

                commonService.SaveOrderChangeVersionData(this.Context, lstVersion, false);
            }
        }

        /// <summary>
        /// 取得变更时保留但生效时不需要回写的字段集合
        /// </summary>
        private List<string> GetTakeEffectNotWriteBackFields(FormMetadata formMetadata)
        {
            // A non-empty list already placed in the operation options is returned as is.
            List<string> lstNotFields = this.Option.GetVariableValue<List<string>>("TakeEffectNotWriteBackFields", new List<string>());
            if (lstNotFields.Count > 0)
            {
                return lstNotFields;
            }
            // Otherwise the field keys listed in ReLoadKeys of the change bill form operation
            // whose Id is "TakeEffectNotWriteBackFields" are converted to property names. Keys
            // with no matching field are dropped, and an empty list results when that operation is
            // absent.
            FormOperation formOperation = formMetadata.BusinessInfo.GetForm().FormOperations.FirstOrDefault(o => o.Id == "TakeEffectNotWriteBackFields");
            List<string> lstFieldKeys = formOperation != null ? formOperation.ReLoadKeys : new List<string>();
            foreach (string strFieldKey in lstFieldKeys)
            {
                Field field = formMetadata.BusinessInfo.GetField(strFieldKey);
                if (field != null)
                {
                    lstNotFields.Add(field.PropertyName);
                }
            }
            return lstNotFields;
        }
    }
}
