/*
 * Validates sale order change requests before they are applied. Validate walks each request and
 * its entry rows. It reports requests with no sales org or no entries, and rows with no source
 * link, then collects each linked row that passes the change-type filter as an EntryObj. Rows of
 * change type "D" first go to CheckOrderWasPushed, which registers five downstream bill types with
 * a push validator and reports each hit through AfterValidatedHavePushed. All collected rows are
 * then staged in a session temp table by CreateEntryTempTable and joined with the source sale
 * order tables in ValidateModifyEntryIsCorrect, which checks status and quantity rules per row,
 * with every problem added as an error to the shared ValidateContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange.BillPushValidator;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    /// <summary>
    /// Validate fills the three fields below before calling the private checks, so those checks can
    /// add errors and look up bill types without extra parameters; Validate must therefore run
    /// before any of them.
    /// </summary>
    class UpdateSaleOrderChangingValidator : AbstractValidator
    {
        private Context _ctx;
        private ValidateContext _validateContext;
        /// <summary>
        /// Maps each change request id to its bill type id; ValidateModifyEntryIsCorrect looks up
        /// each result row here and falls back to its bill type parameter when the id is absent.
        /// </summary>
        private Dictionary<long, string> _changeBillTypes = new Dictionary<long, string>();
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            _ctx = ctx;
            _validateContext = validateContext;
            // Cleared on every call so bill types from an earlier batch cannot match request ids
            // in this one.
            _changeBillTypes = new Dictionary<long, string>();
            string FBillType = "";
            // Holds the value read for the last request whose read returned non-null, or stays
            // false when every read returns null; that single value is passed to the quantity
            // checks for all rows.
            bool SOChangeNotValidatePOMOQty = false;
            Dictionary<long, object> SOChangeClosePara;
            DynamicObjectCollection EntryCollection;
            ICommonService commonService = ServiceFactory.GetCommonService(ctx);
            // Read once for all organizations; the result is keyed by org id, and CheckSystemValue
            // looks up each request's org in it.
            SOChangeClosePara = commonService.GetSystemProfile(ctx, "SAL_SystemParameter", "CloseSOAlterMaterial");
            List<EntryObj> ModifyEntryObj = new List<EntryObj>();
            List<EntryObj> AddEntryObj = new List<EntryObj>();
            List<EntryObj> DeleteEntryObj = new List<EntryObj>();

            foreach (ExtendedDataEntity item in dataEntities)
            {
                string FID = item["Id"].ToString();
                long requestId = Convert.ToInt64(item["Id"]);   //变更单ID
                string BillNo = Convert.ToString(item["BillNo"]);
                EntryCollection = item["SaleOrderChangeEntry"] as DynamicObjectCollection;
                String CanUpdateStatus = "";
                FBillType = Convert.ToString(item["FBillTypeID_Id"]);
                // Recorded per request so each result row can be checked against its own request's
                // bill type rather than the last one read.
                _changeBillTypes[requestId] = FBillType;

                DynamicObject orgObj = item["SaleOrgId"] as DynamicObject;

                // A missing sales org adds an error but processing goes on: CanUpdateStatus stays
                // empty, which later counts as not allowed for closed source orders, and the
                // per-org parameter is read with org id 0.
                if (orgObj == null)
                {
                    validateContext.AddError(null, new ValidationErrorInfo("", FID, item.DataEntityIndex, item.RowIndex,
                                           "SOChange001", ResManager.LoadKDString("销售组织为空！", "005129030001117", SubSystemType.SCM), "", ErrorLevel.Error));
                }
                else
                {
                    string SaleOrgID = Convert.ToString(orgObj["Id"]);
                    bool canCloseOrder = CheckSystemValue(SaleOrgID, SOChangeClosePara);
                    // A when the org's close parameter is true, otherwise B; this travels to the
                    // temp table as fallowclose, where A lets closed source orders and closed
                    // source entries pass.
                    CanUpdateStatus = canCloseOrder ? "A" : "B";
                }

                long orgID = orgObj == null ? 0 : Convert.ToInt64(orgObj["Id"]);
                //获取系统参数设置，是否检查计划订单和请购单
                object disObj = commonService.GetSystemProfile(ctx, orgID, "SAL_SystemParameter", "SOChangeNotValidatePOMOQty", "False");
                // A null result keeps whatever value an earlier request set.
                if (disObj != null)
                {
                    SOChangeNotValidatePOMOQty = Convert.ToBoolean(disObj);
                }
                //校验
                if (EntryCollection.Count <= 0)
                {
                    validateContext.AddError(null, new ValidationErrorInfo("", FID, item.DataEntityIndex, item.RowIndex,
                                           "SOChange003", ResManager.LoadKDString("请插入表体记录！", "005129030001123", SubSystemType.SCM), "", ErrorLevel.Error));
                }

                // Each row is handled on its own; rows whose change type equals the delete enum
                // member's name are skipped entirely, neither validated nor queued.
                foreach (DynamicObject entryItem in EntryCollection)
                {
                    String Seq = Convert.ToString(entryItem["Seq"]);
                    Int32 RowIndex = Convert.ToInt32(entryItem["Seq"]);
                    String ChangeType = Convert.ToString(entryItem["ChangeType"]);
                    long entryId = Convert.ToInt64(entryItem["Id"]);   //变更单单据体ID
                    if (entryItem["ChangeType"].ToString() != PurchaseOrderChangeFlagEnum.ChangeType.删除.ToString())
                    {
                        decimal NewQty = Convert.ToDecimal(entryItem["NQty"]);
                        decimal OldQty = Convert.ToDecimal(entryItem["OQty"]);

                        // Only the first link record is used: SBillId and SId give the source sale
                        // order's header and entry ids.
                        DynamicObjectCollection SaleOrderEntryLink = entryItem["FSaleOrderEntry_Link"] as DynamicObjectCollection;
                        if (SaleOrderEntryLink.Count > 0)
                        {
                            long OrderFid = Convert.ToInt64(SaleOrderEntryLink[0]["SBillId"]);    //原单FID
                            long OrderEntryid = Convert.ToInt64(SaleOrderEntryLink[0]["SId"]);    //原单FENTRYID
                            EntryObj modifyEntryObj = new EntryObj();
                            modifyEntryObj.Seq = Seq;
                            modifyEntryObj.Fid = OrderFid;
                            modifyEntryObj.Fentryid = OrderEntryid;
                            modifyEntryObj.FBillNo = BillNo;
                            modifyEntryObj.FNewQty = NewQty;
                            modifyEntryObj.FOldQty = OldQty;
                            modifyEntryObj.FCanUpdateClose = CanUpdateStatus;
                            modifyEntryObj.FChangeType = ChangeType;
                            modifyEntryObj.FChangeEntryId = entryId;
                            modifyEntryObj.FChangeFid = requestId;

                            // Every linked row that passes the change-type filter is queued for
                            // the status and quantity checks, whatever its change type.
                            ModifyEntryObj.Add(modifyEntryObj);

                            if (ChangeType == PurchaseOrderChangeFlagEnum.ChangeType.新增.ToString())
                            {
                                EntryObj addEntryObj = new EntryObj();
                                addEntryObj.Seq = Seq;
                                addEntryObj.Fid = OrderFid;
                                addEntryObj.Fentryid = OrderEntryid;
                                addEntryObj.FBillNo = BillNo;
                                addEntryObj.FCanUpdateClose = CanUpdateStatus;
                                addEntryObj.FChangeType = ChangeType;
                                addEntryObj.FChangeEntryId = entryId;
                                addEntryObj.FChangeFid = requestId;

                                AddEntryObj.Add(addEntryObj);
                            }

                            // Rows with change type D are also queued for the downstream push
                            // check, which reports a source entry that has already been pushed as
                            // not removable.
                            if (ChangeType == "D")
                            {
                                EntryObj deleteEntryObj = new EntryObj();
                                deleteEntryObj.Seq = Seq;
                                deleteEntryObj.Fid = OrderFid;
                                deleteEntryObj.Fentryid = OrderEntryid;
                                deleteEntryObj.FBillNo = BillNo;
                                deleteEntryObj.FCanUpdateClose = CanUpdateStatus;
                                deleteEntryObj.FChangeType = ChangeType;
                                deleteEntryObj.FChangeEntryId = entryId;
                                deleteEntryObj.FChangeFid = requestId;

                                DeleteEntryObj.Add(deleteEntryObj);
                            }
                        }
                        else
                        {
                            // Here the error's row index is the row's Seq, while the request-level
                            // errors above use the entity's own row index.
                            validateContext.AddError(null, new ValidationErrorInfo("", FID, item.DataEntityIndex, RowIndex,
                                  "SOChange013", string.Format(ResManager.LoadKDString("第{0}行原单不存在.", "005129030001126", SubSystemType.SCM), RowIndex),
                                  "", ErrorLevel.Error));
                        }
                    }
                }
            }

            // The push check runs before the status and quantity checks; both only add errors, so
            // all failures of a batch are reported together.
            if (DeleteEntryObj.Count > 0)
            {
                //下游单据引用校验
                CheckOrderWasPushed(DeleteEntryObj);
            }
            //变更单分录修改校验
            if (ModifyEntryObj.Count > 0)
            {
                // The bill type passed is the last one read in the loop; each row uses its own
                // request's bill type when it is known.
                ValidateModifyEntryIsCorrect(ModifyEntryObj, FBillType, SOChangeNotValidatePOMOQty);
            }
        }

        /// <summary>
        /// Checks every queued row against its source sale order entry in one query. Because the
        /// rows are joined to the order header, entry, _R and _D tables with inner joins, a row
        /// whose source entry is missing from any of them yields no result and therefore no error
        /// here.
        /// </summary>
        private void ValidateModifyEntryIsCorrect(List<EntryObj> validateEntryObj, string sBillType, bool SOChangeNotValidatePOMOQty)
        {
            using (var sessionScope = new SessionScope())
            {
                //销售订单取数逻辑保持与查询所有销售订单一致
                string tmpEntryList = CreateEntryTempTable(validateEntryObj);

                // FDELIVERYJOINQTY is ordered quantity minus the quantity still open for outbound,
                // e.g. FQty 10 and FCanOutQty 3 give 7; FRETURNDELIJOINQTY does the same with
                // absolute values for return quantities. The left join finds the request named by
                // tmp.fchangefid only in status A, B or D with cancel status A, and
                // FSoChangeEntryId becomes -1 when none matches.
                string Sql = @"
select a.FBillTypeID,b.FRETURNTYPE,a.FDocumentStatus,a.FCancelStatus,a.FCloseStatus,
b.FMRPFreezeStatus,b.FMRPCloseStatus,b.FMRPTerminateStatus,b.FChangeFlag,
b.FQty-c.FCanOutQty as FDELIVERYJOINQTY,abs(b.FQty)-abs(c.FCANRETURNQTY) as FRETURNDELIJOINQTY,c.FINVOICEJOINQTY,c.FPURJOINQTY,c.FARQTY,c.FTRANSJOINQTY,
tmp.*,isnull(e.fid,-1) FSoChangeEntryId from T_SAL_ORDER a
    inner join T_SAL_ORDERENTRY b on a.FID=b.FID
    inner join T_SAL_ORDERENTRY_R c on b.FENTRYID=c.FENTRYID
    inner join T_SAL_ORDERENTRY_D d on b.FENTRYID=d.FENTRYID
    inner join {0} tmp on b.FID=tmp.fid and b.FENTRYID=tmp.fentryid 
    left join T_SAL_ORDERCHANGE e on e.fid=tmp.fchangefid and  (e.FDOCUMENTSTATUS='A'  or e.FDOCUMENTSTATUS='D' or e.FDOCUMENTSTATUS='B') and e.FCANCELSTATUS='A'
            ";
                Sql = string.Format(Sql, tmpEntryList);
                using (IDataReader reader2 = DBUtils.ExecuteReader(_ctx, Sql))
                {
                    while (reader2.Read())
                    {
                        // The error is tied to the change request id from the temp table.
                        string fid = reader2["fchangefid"].ToString();
                        int frowno = Convert.ToInt32(reader2["frowno"]);
                        String FBillNo = Convert.ToString(reader2["fbillno"]);
                        string reurnType = Convert.ToString(reader2["FRETURNTYPE"]);
                        string rowBillType;
                        // Falls back to the caller's bill type only when the request id is missing
                        // from _changeBillTypes.
                        if (!_changeBillTypes.TryGetValue(Convert.ToInt64(reader2["fchangefid"]), out rowBillType))
                        {
                            rowBillType = sBillType;
                        }

                        // Any document status other than C is reported as a source order that is
                        // not audited.
                        if (Convert.ToString(reader2["FDocumentStatus"]) != "C")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange006", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单没有审核。", "005129030001129", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        if (Convert.ToString(reader2["FCancelStatus"]) != "A")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange007", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单已作废。", "005129030001132", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        // fallowclose A lets a closed source order pass; B or an empty value
                        // reports it. Example: org parameter false gives B, so FCloseStatus B
                        // raises SOChange008.
                        if (Convert.ToString(reader2["fallowclose"]) != "A" && Convert.ToString(reader2["FCloseStatus"]) != "A")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange008", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单已关闭。", "005129030001135", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }

                        // Both quantities are compared as absolute values, so negative quantities
                        // are judged by size, and the quantity rules below run only when that size
                        // changes.
                        decimal newqty = Math.Abs(Convert.ToDecimal(reader2["fnewqty"]));
                        decimal foldqty = Math.Abs(Convert.ToDecimal(reader2["foldqty"]));

                        //修改数量，逻辑控制与错误提示与界面UI约束一致
                        if (newqty != foldqty)
                        {
                            //销售订单累计
                            if (rowBillType == "6e4b730a35eb4d0da8298ec1e5cc63f1")
                            {
                                // For this bill type the new quantity may not fall below any
                                // quantity already linked downstream. Example: newqty 8,
                                // delivery-linked 7, invoice-linked 9 gives an error because 8 <
                                // 9. The purchase-linked quantity counts only when the quantity
                                // shrinks and the parameter does not switch that check off.
                                if (newqty < Math.Abs(Convert.ToDecimal(reader2["FDELIVERYJOINQTY"]))
                                    || newqty < Math.Abs(Convert.ToDecimal(reader2["FINVOICEJOINQTY"]))
                                    || (!SOChangeNotValidatePOMOQty && newqty < foldqty && newqty < Math.Abs(Convert.ToDecimal(reader2["FPURJOINQTY"])))
                                    || newqty < Math.Abs(Convert.ToDecimal(reader2["FARQTY"]))
                                    || newqty < Math.Abs(Convert.ToDecimal(reader2["FTRANSJOINQTY"])))
                                {
                                    _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                          "SOChange009", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行新数量小于订单行关联数量。", "005129030001138", SubSystemType.SCM), FBillNo, frowno),
                                          "", ErrorLevel.Error));
                                }
                            }
                            //销售退货
                            if (rowBillType == "3f29921f292b490bbc5775477350ab58")
                            {
                                // RETURN rows compare against the return-linked quantity and SEND
                                // rows against the delivery-linked one; any other return type, and
                                // any bill type other than the two tested here, skips the quantity
                                // rules.
                                if (reurnType == "RETURN")
                                {
                                    if (newqty < Math.Abs(Convert.ToDecimal(reader2["FRETURNDELIJOINQTY"]))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FINVOICEJOINQTY"]))
                                        || (!SOChangeNotValidatePOMOQty && newqty < foldqty && newqty < Math.Abs(Convert.ToDecimal(reader2["FPURJOINQTY"])))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FARQTY"]))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FTRANSJOINQTY"])))
                                    {
                                        _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                              "SOChange009", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行新数量小于订单行关联数量。", "005129030001138", SubSystemType.SCM), FBillNo, frowno),
                                              "", ErrorLevel.Error));
                                    }
                                }

                                if (reurnType == "SEND")
                                {
                                    if (newqty < Math.Abs(Convert.ToDecimal(reader2["FDELIVERYJOINQTY"]))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FINVOICEJOINQTY"]))
                                        || (!SOChangeNotValidatePOMOQty && newqty < foldqty && newqty < Math.Abs(Convert.ToDecimal(reader2["FPURJOINQTY"])))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FARQTY"]))
                                        || newqty < Math.Abs(Convert.ToDecimal(reader2["FTRANSJOINQTY"])))
                                    {
                                        _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                              "SOChange009", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行新数量小于订单行关联数量。", "005129030001138", SubSystemType.SCM), FBillNo, frowno),
                                              "", ErrorLevel.Error));
                                    }
                                }
                            }
                        }
                        

                        // The status checks from here on run for every result row, whether or not
                        // the quantity changed.
                        if (Convert.ToString(reader2["FMRPFreezeStatus"]) != "A")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange010", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录已冻结。", "005129030001141", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        if (Convert.ToString(reader2["fallowclose"]) != "A" && Convert.ToString(reader2["FMRPCloseStatus"]) != "A")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange011", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录已关闭。", "005129030001144", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        if (Convert.ToString(reader2["FMRPTerminateStatus"]) != "A")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange012", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录已终止。", "005129030001147", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        if (Convert.ToString(reader2["FChangeFlag"]) == "I" && Convert.ToInt64(reader2["FSoChangeEntryId"]) <= 0)
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange012", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录变更中。", "005129030001150", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                        // An entry flagged D is reported for every request, with no exception for
                        // open ones.
                        if (Convert.ToString(reader2["FChangeFlag"]) == "D")
                        {
                            _validateContext.AddError(null, new ValidationErrorInfo("", fid, 0, frowno,
                                  "SOChange012", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录已变更取消。", "005129030001153", SubSystemType.SCM), FBillNo, frowno),
                                  "", ErrorLevel.Error));
                        }
                    }
                }
                // Drops the temp table whose name CreateEntryTempTable returned, after the reader
                // has been disposed.
                DBUtils.DropSessionTemplateTable(base.Context, tmpEntryList);
            }
        }

        /// <summary>
        /// 判断订单是否已下推
        /// </summary>
        /// <param name="EntryObj"></param>
        private void CheckOrderWasPushed(List<EntryObj> EntryObj)
        {
            // Source entry ids of the queued rows in list order; if several rows point at the same
            // entry, the id appears more than once.
            List<long> EntryId = GetEntryIdList(EntryObj);

            HaveTagBillValidator SOModifyValidator = new HaveTagBillValidator(_ctx, "SAL_SaleOrder", EntryId);
            // AfterValidatedHavePushed casts its object argument to List<EntryObj>, which matches
            // the list stored here, so the two must stay the same type.
            SOModifyValidator.DelegateSpareObject = EntryObj;

            // Each target bill gives a display name and the header, entry and link tables of one
            // downstream bill; all five share the same callback.
            TarGetBill poOrder = new TarGetBill(ResManager.LoadKDString("采购订单", "005129030001156", SubSystemType.SCM), "t_PUR_POOrder", "t_PUR_POOrderentry", "t_PUR_POOrderentry_lk");
            poOrder.AfterValidatedHavePushed = new TarGetBill.AfterValidatedHavePushedDelegate(AfterValidatedHavePushed);
            SOModifyValidator.AddTargetBill(poOrder);

            TarGetBill PurRequirementOrder = new TarGetBill(ResManager.LoadKDString("采购申请单", "005129030001159", SubSystemType.SCM), "T_PUR_REQUISITION", "T_PUR_REQENTRY", "T_PUR_REQENTRY_LK");
            PurRequirementOrder.AfterValidatedHavePushed = new TarGetBill.AfterValidatedHavePushedDelegate(AfterValidatedHavePushed);
            SOModifyValidator.AddTargetBill(PurRequirementOrder);

            TarGetBill DeliveryNoticeOrder = new TarGetBill(ResManager.LoadKDString("发货通知单", "005129030001162", SubSystemType.SCM), "T_SAL_DELIVERYNOTICE", "T_SAL_DELIVERYNOTICEENTRY", "T_SAL_DELIVERYNOTICEENTRY_LK");
            DeliveryNoticeOrder.AfterValidatedHavePushed = new TarGetBill.AfterValidatedHavePushedDelegate(AfterValidatedHavePushed);
            SOModifyValidator.AddTargetBill(DeliveryNoticeOrder);

            TarGetBill Outstock = new TarGetBill(ResManager.LoadKDString("销售出库单", "005129030001165", SubSystemType.SCM), "T_SAL_OUTSTOCK", "T_SAL_OUTSTOCKENTRY", "T_SAL_OUTSTOCKENTRY_LK");
            Outstock.AfterValidatedHavePushed = new TarGetBill.AfterValidatedHavePushedDelegate(AfterValidatedHavePushed);
            SOModifyValidator.AddTargetBill(Outstock);

            TarGetBill MO = new TarGetBill(ResManager.LoadKDString("生产订单", "005129030001168", SubSystemType.SCM), "T_PRD_MO", "T_PRD_MOENTRY", "T_PRD_MOENTRY_LK");
            MO.AfterValidatedHavePushed = new TarGetBill.AfterValidatedHavePushedDelegate(AfterValidatedHavePushed);
            SOModifyValidator.AddTargetBill(MO);

            SOModifyValidator.Validatate();
        }

        /// <summary>
        /// 下推单据被引用后对错误的回调处理函数
        /// </summary>
        /// <param name="entryId">被下推单据分录Id</param>
        /// <param name="billName">下推单单据名称</param>
        private void AfterValidatedHavePushed(long entryId, string billName, object EntryObj)
        {
            // Scans the whole list, so every queued row that shares the pushed source entry gets
            // its own error.
            List<EntryObj> SOEntryList = (List<EntryObj>)EntryObj;

            foreach (var SOID in SOEntryList)
            {
                if (SOID.Fentryid == entryId)
                {
                    // The request id is the error's data id; the row index passed is Seq minus
                    // one, while the message text shows Seq itself.
                    _validateContext.AddError(null, new ValidationErrorInfo("", SOID.FChangeFid.ToString(), 0, Convert.ToInt32(SOID.Seq) - 1,
                                             "SOChange014", string.Format(ResManager.LoadKDString("销售订单变更单{0}第{1}行源单分录已下推，不能删除。", "005129000014223", SubSystemType.SCM), SOID.FBillNo, Convert.ToInt32(SOID.Seq)),
                                             "", ErrorLevel.Error));
                }

            }
        }

        /// <summary>
        /// Copies each row's source entry id in list order; an empty list gives an empty result.
        /// </summary>
        private List<long> GetEntryIdList(List<EntryObj> cancelEntryObj)
        {
            List<long> entryId = new List<long>();
            foreach (var HVBill in cancelEntryObj)
            {
                entryId.Add(HVBill.Fentryid);
            }
            return entryId;
        }

        /// <summary>
        /// One change row tied to its source order entry: Fid and Fentryid are the source sale
        /// order's ids, FChangeFid and FChangeEntryId the change request's, and FNewQty and FOldQty
        /// the quantities compared in the query.
        /// </summary>
        class EntryObj
        {
            private string seq;
            /// <summary>
            /// The defaults A and B apply only to objects that never set these values; Validate
            /// sets both on each object it creates.
            /// </summary>
            private string fCanUpdateClose = "A";
            private string fChangeType = "B";
            private long fid;
            private long fentryid;
            private string fBillNo;
            private decimal fNewQty;
            private decimal fOldQty;
            private long fChangeFid;
            private long fChangeEntryId;

            public string Seq
            {
                get { return seq; }
                set { seq = value; }
            }
            public long Fid
            {
                get { return fid; }
                set { fid = value; }
            }
            public long Fentryid
            {
                get { return fentryid; }
                set { fentryid = value; }
            }
            public string FBillNo
            {
                get { return fBillNo; }
                set { fBillNo = value; }
            }
            public decimal FNewQty
            {
                get { return fNewQty; }
                set { fNewQty = value; }
            }
            public decimal FOldQty
            {
                get { return fOldQty; }
                set { fOldQty = value; }
            }
            public string FCanUpdateClose
            {
                get { return fCanUpdateClose; }
                set { fCanUpdateClose = value; }
            }
            public string FChangeType
            {
                get { return fChangeType; }
                set { fChangeType = value; }
            }
            public long FChangeFid
            {
                get { return fChangeFid; }
                set { fChangeFid = value; }
            }
            public long FChangeEntryId
            {
                get { return fChangeEntryId; }
                set { fChangeEntryId = value; }
            }
        }

        /// <summary>
        /// Stages the rows in a session temp table and returns the created table's name, which the
        /// caller must join on and later drop. Each EntryObj becomes one DataTable row, and the
        /// column names match both the schema and the insert parameters.
        /// </summary>
        private string CreateEntryTempTable(List<EntryObj> entryList)
        {
            string tableSchema
                = @"   (fid int
                                    ,fentryid int
                                    ,frowno int
                                    ,fbillno nvarchar(30)
                                    ,fnewqty decimal(23,10)
                                    ,foldqty decimal(23,10)
                                    ,fallowclose char(1)
                                    ,fchangetype varchar(20)
                                    ,fchangeentryid int
                                    ,fchangefid int )";
            // All later SQL, including the join and the drop, uses this returned name.
            string tableName = DBUtils.CreateSessionTemplateTable(_ctx, "TM_SAL_SOCHANGE", tableSchema);
            DataTable dtEntry = new DataTable(tableName);
            DataColumn fid = new DataColumn();
            fid.DataType = typeof(Int64);
            fid.ColumnName = "fid";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(Int64);
            fid.ColumnName = "fentryid";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(Int64);
            fid.ColumnName = "frowno";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(string);
            fid.ColumnName = "fbillno";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(decimal);
            fid.ColumnName = "fnewqty";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(decimal);
            fid.ColumnName = "foldqty";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(string);
            fid.ColumnName = "fallowclose";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(string);
            fid.ColumnName = "fchangetype";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(string);
            fid.ColumnName = "fchangeentryid";
            dtEntry.Columns.Add(fid);
            fid = new DataColumn();
            fid.DataType = typeof(string);
            fid.ColumnName = "fchangefid";
            dtEntry.Columns.Add(fid);

            foreach (EntryObj entry in entryList)
            {
                DataRow myDataRow;
                myDataRow = dtEntry.NewRow();
                myDataRow["fid"] = Convert.ToInt64(entry.Fid);
                myDataRow["fentryid"] = Convert.ToInt64(entry.Fentryid);
                // Seq becomes frowno, the row number shown in the error messages; a Seq that is
                // not a number makes this conversion throw.
                myDataRow["frowno"] = Convert.ToInt64(entry.Seq);
                myDataRow["fbillno"] = entry.FBillNo;
                myDataRow["fnewqty"] = entry.FNewQty;
                myDataRow["foldqty"] = entry.FOldQty;
                // Carries A or B from Validate, or an empty value when the request had no sales
                // org, and decides whether closed source orders and entries are tolerated.
                myDataRow["fallowclose"] = entry.FCanUpdateClose;
                myDataRow["fchangetype"] = entry.FChangeType;
                myDataRow["fchangeentryid"] = entry.FChangeEntryId;
                myDataRow["fchangefid"] = entry.FChangeFid;
                dtEntry.Rows.Add(myDataRow);
            }
            {
                string insertSql = String.Format(@"insert into {0} ( fid,fentryid,frowno,fbillno,fnewqty,foldqty,fallowclose,fchangetype,fchangeentryid,fchangefid ) values ( @fid,@fentryid,@frowno,@fbillno,@fnewqty,@foldqty,@fallowclose,@fchangetype,@fchangeentryid,@fchangefid  )", tableName);
                // Inserts every DataTable row through the parameterized statement above, with
                // parameters bound by column name.
                DBUtils.BulkInserts(_ctx, insertSql, "", dtEntry);
                return tableName;
            }
        }

        /// <summary>
        /// Matches the org by comparing its id text with each key's text, e.g. "100001" matches key
        /// 100001 and returns that value as a boolean; an org not in the dictionary, or an empty
        /// dictionary, gives false.
        /// </summary>
        private bool CheckSystemValue(string orgId, Dictionary<long, object> systemValue)
        {
            bool tempValue;
            foreach (KeyValuePair<long, object> item in systemValue)
            {
                if (orgId == Convert.ToString(item.Key))
                {
                    tempValue = Convert.ToBoolean(item.Value);
                    return tempValue;
                }
            }
            return false;
        }
    }
}
