/*
 * Applies audited sale order change bills to their source sale orders and then marks the change
 * bills as in effect. EndOperationTransaction decides from a per-organization system parameter or
 * the EffectiveAfterAudit option whether changes take effect, reloads the change bills and passes
 * each to AddChangeList. AddChangeList opens the source order in an edit-mode bill view through
 * GetSOOrderModel and rewrites its header, entry rows, delivery plans, close status and collection
 * plan. DoActivation then saves every order data object, records flow tracking and saves the
 * change bills as active, and DisposeNetworkControl closes the views. _dictSOChange and
 * _dictSaleOrder, both keyed by change bill ID, carry the processed change bills and their open
 * order views between these steps.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    /// <summary>
    /// Operation service plug-in for the audit of sale order change bills; its work happens in
    /// EndOperationTransaction, inside the audit transaction.
    /// </summary>
    [Description("销售订单变更单审核服务端插件")]
    public class Audit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Copies one change bill onto its source sale order through a bill view, entry by entry.
        /// With onlyCheck set to true it still opens the order and reads every entry, but writes
        /// nothing. A change bill is handled at most once per plug-in instance, because its ID is
        /// recorded in _dictSOChange before any other work.
        /// </summary>
        internal void AddChangeList(DynamicObject changeObj, bool onlyCheck = false, bool fromBill = true)
        {
            // The change bill's primary key; it is the key for both _dictSOChange and
            // _dictSaleOrder.
            long changeId = Convert.ToInt64(changeObj["Id"]);
            DynamicObject orderChange = null;
            //已经处理过的变更单不再处理
            if (_dictSOChange.ContainsKey(changeId))
            {
                return;
            }
            // Registered before the SourceBillId check, so a change bill without a source order
            // still ends up in ChangeObj, and DoActivation still marks it active.
            _dictSOChange.Add(changeId, changeObj);
            orderChange = changeObj;

            DateTime changeDate = Convert.ToDateTime(orderChange["Date"]);
            string changeReason = Convert.ToString(orderChange["ChangeReason"]);
            // The current user is recorded as the changer of the order header, not the user who
            // created the change bill.
            long changerId = Context.UserId;
            long hearlocationId = Convert.ToInt64(orderChange["HeadLocId_Id"]);
            // ID of the sale order this change bill was created from; zero means there is nothing
            // to apply.
            long pkid = Convert.ToInt64(orderChange["SourceBillId"]);
            if (pkid == 0)
            {
                return;
            }
            long orgId = Convert.ToInt64(orderChange["SaleOrgId_Id"]);
            //修改订单的表头
            //获取本地绑定的订单
            object currentView = GetSOOrderModel(changeId, pkid);

            // The object returned by GetSOOrderModel is used through two interfaces: IBillView for
            // direct model reads and writes, and IBillViewService for UpdateValue and
            // SetItemValueByID calls on entry fields.
            IBillView orderView = currentView as IBillView;
            IBillViewService orderViewService = currentView as IBillViewService;

            IBillModel orderModel = orderView.Model;
            //修改订单的表体
            DynamicObjectCollection fEntryRows = orderView.Model.DataObject["SaleOrderEntry"] as DynamicObjectCollection;

            Kingdee.K3.SCM.Contracts.ICommonService billType = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
            // Bill type of the source order. It is only used to add an extra reason to the failure
            // message when a new material row cannot be created.
            string sBillTypeID = billType.GetBillTypeIDByFID(Context, pkid);

            DynamicObjectCollection orderEntrys = orderChange["SaleOrderChangeEntry"] as DynamicObjectCollection;
            // intAllRows is the number of change entries. intActiveRows counts modified rows whose
            // MRP close status is "B" after the change, and intMrpClosedRows counts rows closed by
            // this change; both feed the whole-order close check after the loop.
            int intAllRows = orderEntrys.Count;
            int intActiveRows = 0, intMrpClosedRows = 0;
            //判断是否为含税价
            bool taxInclusive = (bool)orderView.Model.GetValue("FIsIncludedTax");
            foreach (DynamicObject orderChangeEntry in orderEntrys)
            {
                // Delivery plan rows of this change entry, later merged into the matching order
                // entry's OrderEntryPlan.
                DynamicObjectCollection changeDeliverPlans = orderChangeEntry["SaleOrderChangeDeliPlan"] as DynamicObjectCollection;
                long fSaleOrderEntryLinkId = 0;
                string strChangeType = Convert.ToString(orderChangeEntry["ChangeType"]);  //A 新增 B修改 C终止 D删除
                // Every change type except an added row must point back to an existing order entry
                // through its link table.
                if (strChangeType != "A")
                {

                    // 修改
                    DynamicObjectCollection fLinkEntrys = orderChangeEntry["FSaleOrderEntry_Link"] as DynamicObjectCollection;
                    if (fLinkEntrys.Count > 0)
                    {
                        DynamicObject fLinkEntry = fLinkEntrys[0];
                        // Only the first link row is used; its SId is the order entry ID that
                        // GetModelEntryRow searches for.
                        fSaleOrderEntryLinkId = Convert.ToInt64(fLinkEntry["SId"]);
                    }
                    else
                    {
                        throw new Exception(ResManager.LoadKDString("在原单分录表中找不到数据", "004103000019784", SubSystemType.SCM, new object[0]));
                    }
                }
                int fSeq = Convert.ToInt32(orderChangeEntry["Seq"]);
                string fReturnType = Convert.ToString(orderChangeEntry["ReturnType"]);
                // Old and new quantities are taken as magnitudes, so return rows entered as
                // negative quantities compare the same way as ordinary rows. For example, OQty -10
                // and NQty -6 give fOQty 10 and fNQty 6, which takes the reduction branch.
                decimal fOQty = Math.Abs(Convert.ToDecimal(orderChangeEntry["OQty"]));
                decimal fNQty = Math.Abs(Convert.ToDecimal(orderChangeEntry["NQty"]));
                // New stock-unit and price-unit quantities; in the modify case they are only
                // written when the unit conversion is of the multiple type.
                decimal fNStockQty = Convert.ToDecimal(orderChangeEntry["Nstockqty"]);
                decimal fNStockAssistQty = Convert.ToDecimal(orderChangeEntry["Npriceqty"]);
                decimal fNStockBaseQty = Convert.ToDecimal(orderChangeEntry["NSTOCKBASEQTY"]);
                // Magnitude of the quantity already shipped, compared with the reduction amount to
                // decide whether the row is MRP-closed.
                decimal fSumOutQty = Math.Abs(Convert.ToDecimal(orderChangeEntry["SumOutQty"]));
                bool fIsFree = Convert.ToBoolean(orderChangeEntry["IsFree"]);
                decimal fLimitDownPrice = Convert.ToDecimal(orderChangeEntry["LimitDownPrice"]);
                decimal fNPrice = Convert.ToDecimal(orderChangeEntry["NPrice"]);
                decimal fNTaxPrice = Convert.ToDecimal(orderChangeEntry["NTaxPrice"]);
                DateTime fNDeliveryDate = Convert.ToDateTime(orderChangeEntry["NDeliveryDate"]);
                long fNLocationId = Convert.ToInt64(orderChangeEntry["NLocationId_Id"]);
                DynamicObject fNBomId = orderChangeEntry["NBomId"] as DynamicObject;
                DynamicObject dyMaterial = orderChangeEntry["MaterialId"] as DynamicObject;
                DynamicObject dyUnit = orderChangeEntry["UnitId"] as DynamicObject;
                DynamicObject dyPriceUnit = orderChangeEntry["PriceUnitId"] as DynamicObject;
                DynamicObject dyStockUnit = orderChangeEntry["StockUnitId"] as DynamicObject;
                // A missing material or unit yields an ID of 0, which is then passed on to the
                // unit conversion lookups.
                long materialId = dyMaterial == null ? 0 : Convert.ToInt64(dyMaterial["Id"]);
                long materialMasterId = dyMaterial == null ? 0 : Convert.ToInt64(dyMaterial["msterId"]);
                long unitId = dyUnit == null ? 0 : Convert.ToInt64(dyUnit["Id"]);
                long stockId = dyStockUnit == null ? 0 : Convert.ToInt64(dyStockUnit["Id"]);
                long priceId = dyPriceUnit == null ? 0 : Convert.ToInt64(dyPriceUnit["Id"]);
                if (orderChange["SettleCurrId"] != null)
                {
                    int digits = Convert.ToInt32(((DynamicObject)orderChange["SettleCurrId"])["PriceDigits"]);
                }
                long fAuxPropId = Convert.ToInt64(orderChangeEntry["AuxPropId_Id"]);
                DynamicObject fAuxPropIds = orderChangeEntry["AuxPropId"] as DynamicObject;
                DynamicObjectCollection fMaterialSale = dyMaterial["MaterialSale"] as DynamicObjectCollection;
                foreach (DynamicObject materialSale in fMaterialSale)
                {
                    decimal fOutStockLmtH = Convert.ToDecimal(materialSale["OutStockLmtH"]);
                }

                // 修改保存后的值
                if (!onlyCheck)
                {
                    // Header change date, reason and changer are written for every change entry,
                    // each time with the same values.
                    orderView.Model.SetValue("FChangeDate", changeDate);
                    orderView.Model.SetValue("FChangeReason", changeReason);
                    orderView.Model.SetValue("FChangerId", changerId);
                    bool isNeedUpdateSOChangeVerNo = true;
                    if (isNeedUpdateSOChangeVerNo)
                    {
                        // 版本号在原有的基础上+1
                        int changeHisVersion = Convert.ToInt32(orderView.Model.GetValue("FVersionNo")); //当前数据中存在的版本号
                        changeHisVersion += 1; //每次修改心版本号都在原来的基础上+1
                        // The number is padded to three digits: 9 plus 1 gives "010". A value of
                        // 1000 or more keeps all its digits, because PadLeft never truncates.
                        string sChangeHisVersion = changeHisVersion.ToString().PadLeft(3, '0'); //不足3位，在前面补0，构成新版本号
                        orderView.Model.SetValue("FVersionNo", sChangeHisVersion); //设置版本号
                    }

                    int fSaleOrderEntryRow = 0;
                    decimal UnitRatio = 0, oldRetrunQty = 0, oldStockQty = 0, oldStockBaseQty;
                    switch (strChangeType)
                    {
                        case "A":  //新增                 
                            // A new row goes to the end of the entry table, so its index is the
                            // count before insertion.
                            fSaleOrderEntryRow = fEntryRows.Count;
                            Entity dynaSaleOrderEntryInfo = new Entity();
                            dynaSaleOrderEntryInfo = orderModel.BusinessInfo.GetEntity("FSaleOrderEntry");
                            orderModel.CreateNewEntryRow(dynaSaleOrderEntryInfo, fSaleOrderEntryRow);
                            orderView.Model.SetEntryCurrentRowIndex("FSaleOrderEntry", fSaleOrderEntryRow);
                            // The material is set by its number through the view service, so the
                            // order form resolves it against its own material lookup.
                            orderViewService.UpdateValue("FMaterialId", fSaleOrderEntryRow, dyMaterial["Number"]);
                            
                            // If the order form rejected the material, the field reads back as
                            // null and the new row is removed before the error is raised.
                            DynamicObject dynaMaterial = orderView.Model.GetValue("FMaterialId", fSaleOrderEntryRow) as DynamicObject;
                            if (dynaMaterial == null)
                            {
                                orderView.Model.DeleteEntryRow("FSaleOrderEntry",fSaleOrderEntryRow);
                                // The message lists the conditions the material may have failed.
                                // The sale-range reason is always included; the others depend on
                                // the source order's bill type and business type.
                                var msg = string.Format(ResManager.LoadKDString(
                                        "新增行失败。失败原因：存在物料【{0}{1}】不符合以下条件：\r\n\r\n",
                                        "004103000019785", SubSystemType.SCM), dyMaterial["Name"], dyMaterial["Number"]);

                                msg += ResManager.LoadKDString("不符合可销范围控制；\r\n", "004103000019786",
                                    SubSystemType.SCM);
                                if (sBillTypeID == "a300e2620037435492aed9842875b451")
                                {
                                    msg += ResManager.LoadKDString("单据类型为退货订单时，物料必须允许退货；\r\n", "004103000019787",
                                        SubSystemType.SCM);
                                }
                                string BusinessType = "";
                                var businessObj = orderView.Model.GetValue("FBusinessType");
                                if (businessObj != null) {
                                    BusinessType = Convert.ToString(businessObj);
                                }
                                // Any business type other than "NORMAL", including an empty one,
                                // adds the service-material reason.
                                if (BusinessType != "NORMAL")
                                {
                                    msg += ResManager.LoadKDString("业务类型为普遍销售时，才能选到服务属性的物料；\r\n", "004103000019788",
                                        SubSystemType.SCM);
                                }

                                if (StringUtils.EqualsIgnoreCase(BusinessType, "VMI"))
                                {
                                    msg += ResManager.LoadKDString("业务类型为VMI销售时，才能选到VMI的物料；\r\n", "004103000019789",
                                        SubSystemType.SCM);
                                }
                                // The exception aborts the audit operation, and with it the
                                // changes made so far in this call.
                                throw new KDException("", msg);
                            }

                            if (!String.IsNullOrWhiteSpace(fReturnType))
                            {
                                orderViewService.UpdateValue("FReturnType", fSaleOrderEntryRow, fReturnType);
                            }
                            orderViewService.UpdateValue("FIsFree", fSaleOrderEntryRow, fIsFree);
                            // FQty takes the signed NQty from the change entry, while the can-out
                            // and can-return figures below use the magnitude fNQty.
                            decimal FQty = Convert.ToDecimal(orderChangeEntry["NQty"]);
                            decimal FBaseUnitQty = Convert.ToDecimal(orderChangeEntry["NBaseUnitQty"]);
                            orderViewService.UpdateValue("FUnitId", fSaleOrderEntryRow, dyUnit["Number"]);
                            orderViewService.UpdateValue("FQty", fSaleOrderEntryRow, FQty);

                            orderViewService.UpdateValue("FStockQty", fSaleOrderEntryRow, fNStockQty);
                            orderViewService.UpdateValue("FPriceUnitQty", fSaleOrderEntryRow, fNStockAssistQty);

                            // Base units per order unit, taken from the change entry. For example,
                            // NQty 5 and NBaseUnitQty 60 give UnitRatio 12. A zero quantity leaves
                            // the ratio at 0, so every base quantity derived from it becomes 0.
                            if (FQty != 0)
                            {
                                UnitRatio = FBaseUnitQty / FQty;
                            }
                            // A return row can only be returned, not shipped. With fNQty 5 and
                            // UnitRatio 12: can-return 5, base can-return 60, remain-out -5, base
                            // remain-out -60.
                            if (fReturnType == "RETURN")
                            {
                                orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, 0);
                                orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, 0);
                                orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, 0);
                                orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, fNQty);
                                orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, fNQty * UnitRatio);
                                orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, 0-Math.Abs(fNQty));
                                orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, (0-Math.Abs(fNQty)) * UnitRatio);
                            }
                            else if (fReturnType == "SEND")
                            {
                                orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, fNQty);
                                orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, fNQty * UnitRatio);
                                orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, fNStockBaseQty);
                                orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, 0);
                                orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, 0);
                                orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, fNQty);
                                orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, fNQty * UnitRatio);
                            }
                            else
                            {
                                orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, fNQty);
                                orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, fNQty * UnitRatio);
                                orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, fNStockBaseQty);
                            }
                            orderViewService.UpdateValue("FDeliveryDate", fSaleOrderEntryRow, fNDeliveryDate);
                            orderViewService.UpdateValue("FAuxPropId_Id", fSaleOrderEntryRow, fAuxPropId);
                            orderViewService.UpdateValue("FAuxPropId", fSaleOrderEntryRow, fAuxPropIds);
                            if (fNBomId != null)
                            {
                               
                                // On a new row the BOM is set by number; the modify case sets it
                                // by ID instead.
                                orderViewService.UpdateValue("FBomId", fSaleOrderEntryRow, fNBomId["Number"]);
                            }
                            if (taxInclusive)
                            {
                                orderViewService.UpdateValue("FTaxPrice", fSaleOrderEntryRow, fNTaxPrice); //订单明细含税单价
                            }
                            else
                            {
                                orderViewService.UpdateValue("FPrice", fSaleOrderEntryRow, fNPrice);            //订单明细 不含税单价
                            }

                            // A new row always starts open ("A") for the business close status.
                            orderViewService.UpdateValue("FCloseStatus", fSaleOrderEntryRow, "A");
                            break;
                        case "B": //修改
                            // The row index comes from the linked order entry ID; GetModelEntryRow
                            // returns -1 when the ID is not in the entry table.
                            fSaleOrderEntryRow = GetModelEntryRow(fEntryRows, fSaleOrderEntryLinkId);
                            orderView.Model.SetEntryCurrentRowIndex("FSaleOrderEntry", fSaleOrderEntryRow);

                            // These values are read before FQty is overwritten further down, so
                            // UnitRatio is the row's ratio from before the change. For example,
                            // FQty 10 and FBaseUnitQty 120 give 12.
                            oldRetrunQty = Convert.ToDecimal(orderView.Model.GetValue("FQty", fSaleOrderEntryRow));

                            oldStockQty = Convert.ToDecimal(orderView.Model.GetValue("FBaseUnitQty", fSaleOrderEntryRow));
                            oldStockBaseQty = Convert.ToDecimal(orderView.Model.GetValue("FStockBaseQty", fSaleOrderEntryRow));

                            IUnitConvertService iUnitConvertService = ServiceHelper.GetService<IUnitConvertService>();
                            UnitConvert result = null;

                            if (oldRetrunQty != 0)
                            {
                                UnitRatio = oldStockQty / oldRetrunQty;
                            }
                            //关闭按钮的状态
                            if (fNQty > fOQty)
                            {
                                orderViewService.UpdateValue("FCloseStatus", fSaleOrderEntryRow, "A");
                                orderViewService.UpdateValue("FMrpCloseStatus", fSaleOrderEntryRow, "A");
                                if (fReturnType == "RETURN")
                                {
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, 0);
                                    // Can-return grows by the increase. For example, FCanReturnQty
                                    // 4 with fOQty 10 and fNQty 12 becomes 6, and its base figure
                                    // is 6 times UnitRatio.
                                    var iCanReturnQty = Convert.ToDecimal(orderView.Model.GetValue("FCanReturnQty", fSaleOrderEntryRow));
                                    orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, iCanReturnQty + (fNQty - fOQty));
                                    orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, (iCanReturnQty + (fNQty - fOQty)) * UnitRatio);

                                    var iStockOutQty = Convert.ToDecimal(orderView.Model.GetValue("FStockOutQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)    
                                    var iReBackQty = Convert.ToDecimal(orderView.Model.GetValue("FReBackQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)     
                                    // Remaining-out for a return row is negative: minus the new
                                    // quantity, minus what has been shipped (FStockOutQty), plus
                                    // what came back (FReBackQty). With fNQty 12, 3 shipped and 1
                                    // returned this gives -14.
                                    orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, 0-Math.Abs(fNQty) - iStockOutQty + iReBackQty);
                                    orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, (0-Math.Abs(fNQty) -iStockOutQty + iReBackQty) * UnitRatio);
                                }
                                else if (fReturnType == "SEND")
                                {
                                    var iCanOutQty = Convert.ToDecimal(orderView.Model.GetValue("FCanOutQty", fSaleOrderEntryRow));
                                    // Can-out grows by the increase. For example, 4 with fOQty 10
                                    // and fNQty 12 becomes 6, and with UnitRatio 12 the base
                                    // can-out becomes 72.
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, iCanOutQty + (fNQty - fOQty));
                                    decimal quantity = (iCanOutQty + (fNQty - fOQty)) * UnitRatio;
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, quantity);
                                    // The stock-base can-out is the base can-out scaled by
                                    // FBaseUnitQty over FStockBaseQty, both read before the
                                    // change.
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, quantity * oldStockQty / oldStockBaseQty);
                                    orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, 0);
                                    var iStockOutQty = Convert.ToDecimal(orderView.Model.GetValue("FStockOutQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)    
                                    var iReBackQty = Convert.ToDecimal(orderView.Model.GetValue("FReBackQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)                                 
                                    // Remaining-out for a send row is the new quantity minus
                                    // shipped plus returned. With fNQty 12, 5 shipped and 1
                                    // returned it is 8.
                                    orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, (fNQty - iStockOutQty + iReBackQty));
                                    orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, (fNQty - iStockOutQty + iReBackQty) * UnitRatio);
                                }
                                else
                                {                     
                                    var iCanOutQty = Convert.ToDecimal(orderView.Model.GetValue("FCanOutQty", fSaleOrderEntryRow));
                                    // Without a return type only the three can-out figures move.
                                    // The adjustment is relative to the current can-out, so
                                    // quantities already consumed stay subtracted.
                                    decimal iCanOutQty1 = iCanOutQty + (fNQty - fOQty);
                                    decimal iCanOutQty2 = iCanOutQty1 * UnitRatio;
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, iCanOutQty1);
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, iCanOutQty2);
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, (iCanOutQty2) * oldStockQty / oldStockBaseQty);                                
                                }
                            }
                            // A lower quantity subtracts the reduction (fOQty - fNQty) from the
                            // same fields the increase branch added to; the row's close status is
                            // left as it is.
                            if (fNQty < fOQty)
                            {
                                if (fReturnType == "RETURN")
                                {
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, 0);
                                    var iCanReturnQty = Convert.ToDecimal(orderView.Model.GetValue("FCanReturnQty", fSaleOrderEntryRow));
                                    // For example, can-return 8 with fOQty 10 and fNQty 7 becomes
                                    // 5, and its base figure is 5 times UnitRatio.
                                    orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, iCanReturnQty - (fOQty - fNQty));
                                    orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, (iCanReturnQty - (fOQty - fNQty)) * UnitRatio);

                                    var iStockOutQty = Convert.ToDecimal(orderView.Model.GetValue("FStockOutQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)                        
                                    var iReBackQty = Convert.ToDecimal(orderView.Model.GetValue("FReBackQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)                      
                                    orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, 0-Math.Abs(fNQty)- iStockOutQty + iReBackQty);
                                    orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, (0-Math.Abs(fNQty)- iStockOutQty + iReBackQty) * UnitRatio);
                                }
                                else if (fReturnType == "SEND")
                                {
                                    var iCanOutQty = Convert.ToDecimal(orderView.Model.GetValue("FCanOutQty", fSaleOrderEntryRow));

                                    // For example, can-out 8 with fOQty 10 and fNQty 7 becomes 5,
                                    // and the base and stock-base values are derived from 5 as in
                                    // the increase branch.
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, iCanOutQty - (fOQty - fNQty));
                                    decimal quantity = (iCanOutQty - (fOQty - fNQty)) * UnitRatio;
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, quantity);
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, quantity * oldStockQty / oldStockBaseQty);
                                    orderViewService.UpdateValue("FCanReturnQty", fSaleOrderEntryRow, 0);
                                    orderViewService.UpdateValue("FBaseCanReturnQty", fSaleOrderEntryRow, 0);
                                    var iStockOutQty = Convert.ToDecimal(orderView.Model.GetValue("FStockOutQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)                        
                                    var iReBackQty = Convert.ToDecimal(orderView.Model.GetValue("FReBackQty", fSaleOrderEntryRow));//累计发货数量  (基本单位)                    
                                    orderViewService.UpdateValue("FRemainOutQty", fSaleOrderEntryRow, fNQty - iStockOutQty + iReBackQty);
                                    orderViewService.UpdateValue("FBaseRemainOutQty", fSaleOrderEntryRow, (fNQty - iStockOutQty + iReBackQty) * UnitRatio);
                                }
                                else
                                {
                                    //订单明细 可发货数量                          
                                    var iCanOutQty = Convert.ToDecimal(orderView.Model.GetValue("FCanOutQty", fSaleOrderEntryRow));
                                    // The result can become negative when the reduction is larger
                                    // than the current can-out; nothing here clamps it.
                                    decimal iCanOutQty1 = iCanOutQty - (fOQty - fNQty);
                                    decimal iCanOutQty2 = iCanOutQty1 * UnitRatio;
                                    orderViewService.UpdateValue("FCanOutQty", fSaleOrderEntryRow, iCanOutQty1);
                                    orderViewService.UpdateValue("FBaseCanOutQty", fSaleOrderEntryRow, iCanOutQty2);
                                    orderViewService.UpdateValue("FStockBaseCanOutQty", fSaleOrderEntryRow, (iCanOutQty2) * oldStockQty / oldStockBaseQty);                                    
                                }
                            }

                            // The row is MRP-closed when the reduction exactly equals the quantity
                            // already shipped. For example, fOQty 10, fNQty 7 and fSumOutQty 3
                            // close it; fSumOutQty 2 does not.
                            if ((fNQty < fOQty) && (fOQty - fNQty) == fSumOutQty)
                            {
                                //修改数量小于之前且已经没有可用了,则关闭
                                orderViewService.UpdateValue("FMrpCloseStatus", fSaleOrderEntryRow, "B");
                                intMrpClosedRows++;
                            }
                            //计算整单关闭状态
                            string mrpCloseStatus = Convert.ToString(orderView.Model.GetValue("FMrpCloseStatus", fSaleOrderEntryRow));
                            if (mrpCloseStatus == "B")
                            {
                                intActiveRows++;
                            }

                            orderViewService.UpdateValue("FIsFree", fSaleOrderEntryRow, fIsFree);
                            // The new quantity is written only after all quantities that depend on
                            // the old FQty have been derived.
                            orderViewService.UpdateValue("FQty", fSaleOrderEntryRow, fNQty);

                            // Stock quantity is only overwritten when the conversion from the
                            // entry unit to the stock unit is reported as ConvertTypeMultiple;
                            // otherwise the value the order model derives from FQty is kept.
                            result = iUnitConvertService.GetUnitConvertRate(base.Context, new GetUnitConvertRateArgs()
                            {
                                MaterialId = materialId,
                                MasterId = materialMasterId,
                                SourceUnitId = unitId,
                                DestUnitId = stockId
                            });
                            if (result.ConvertType == UnitConvert.EnumConvertType.ConvertTypeMultiple)
                            {
                                orderViewService.UpdateValue("FStockQty", fSaleOrderEntryRow, fNStockQty);
                            }

                            // The same rule applies to the price-unit quantity, using the entry
                            // unit to price unit conversion.
                            result = iUnitConvertService.GetUnitConvertRate(base.Context, new GetUnitConvertRateArgs()
                            {
                                MaterialId = materialId,
                                MasterId = materialMasterId,
                                SourceUnitId = unitId,
                                DestUnitId = priceId
                            });
                            if (result.ConvertType == UnitConvert.EnumConvertType.ConvertTypeMultiple)
                            {
                                orderViewService.UpdateValue("FPriceUnitQty", fSaleOrderEntryRow, fNStockAssistQty);

                            }
                            if (fNBomId != null)
                            {
                                orderViewService.SetItemValueByID("FBomId", Convert.ToInt64(fNBomId["Id"]), fSaleOrderEntryRow);
                            }
                            if (taxInclusive)
                            {
                                orderViewService.UpdateValue("FTaxPrice", fSaleOrderEntryRow, fNTaxPrice); //订单明细含税单价
                            }
                            else
                            {
                                orderViewService.UpdateValue("FPrice", fSaleOrderEntryRow, fNPrice);            //订单明细 不含税单价
                            }
                            orderViewService.UpdateValue("FDeliveryDate", fSaleOrderEntryRow, fNDeliveryDate);
                            break;
                        case "C": //终止
                            // Termination keeps the row, writes the new quantity and price, and
                            // stamps the change bill's date and the current user as the
                            // termination data.
                            fSaleOrderEntryRow = GetModelEntryRow(fEntryRows, fSaleOrderEntryLinkId);
                            orderView.Model.SetEntryCurrentRowIndex("FSaleOrderEntry", fSaleOrderEntryRow);
                            orderViewService.UpdateValue("FIsFree", fSaleOrderEntryRow, fIsFree);
                            orderViewService.UpdateValue("FQty", fSaleOrderEntryRow, fNQty);
                            if (taxInclusive)
                            {
                                orderViewService.UpdateValue("FTaxPrice", fSaleOrderEntryRow, fNTaxPrice);
                            }
                            else
                            {
                                orderViewService.UpdateValue("FPrice", fSaleOrderEntryRow, fNPrice);
                            }
                            DateTime terminateDate = Convert.ToDateTime(orderChange["Date"]);
                            long terminaterId = Context.UserId;
                            orderViewService.UpdateValue("FTerminateDate", fSaleOrderEntryRow, terminateDate);
                            // Marks the row's MRP terminate status as "B".
                            orderViewService.UpdateValue("FMRPTerminateStatus", fSaleOrderEntryRow, "B");
                            orderView.Model.SetValue("FTerminaterId", terminaterId, fSaleOrderEntryRow);
                            break;
                        case "D": //删除行
                            // A deleted row is removed from the order model; the delivery plan
                            // step below is skipped for it because the row no longer exists.
                            fSaleOrderEntryRow = GetModelEntryRow(fEntryRows, fSaleOrderEntryLinkId);
                            orderView.Model.DeleteEntryRow("FSaleOrderEntry", fSaleOrderEntryRow);
                            break;
                    }
                    // For added, modified and terminated rows the order entry's delivery plan is
                    // made to match the change entry's plan. fSaleOrderEntryRow still points at
                    // the row handled by the switch.
                    if (strChangeType != "D")
                    {
                        //O 订单交货执行计划 变更之前的值
                        DynamicObjectCollection OSODeliEntry = (DynamicObjectCollection)orderModel.DataObject["SaleOrderEntry"];
                        DynamicObject dy = (DynamicObject)OSODeliEntry[fSaleOrderEntryRow];
                        DynamicObjectCollection SODeliEntry = dy["OrderEntryPlan"] as DynamicObjectCollection;
                        if (strChangeType == "A")
                        {
                            // A newly created row may already carry plan rows from the order form,
                            // so they are cleared and the change entry's plan is used alone.
                            SODeliEntry.Clear();
                        }
                        //修改行时，订单交货计划可能会增加，或者减少，要删除减少的部分，修改修改的部分
                        DeleteSoDeliEntry(changeDeliverPlans, SODeliEntry);

                        SetNewDeliPlan(dyUnit, fSaleOrderEntryLinkId, changeDeliverPlans, SODeliEntry, orderModel.BusinessInfo);
                    }
                }
            }
            // The whole-order close status is worked out once, after all change entries have been
            // applied.
            if (!onlyCheck)
            {
                //如果关闭的行数等于变更单总行数，订单整单关闭
                if (intAllRows == intActiveRows || intAllRows == intMrpClosedRows)
                {
                    orderViewService.UpdateValue("FCloseStatus", 0,"B"); //订单全部设为整单关闭
                }

                // Scans every row of the updated order, not just the changed ones; the
                // FCloseStatus, FCloserId and FCloseDate written here follow this scan. An order
                // with no rows counts as fully closed, because 0 equals 0.
                DynamicObjectCollection lstEntity = (DynamicObjectCollection)orderView.Model.DataObject["SaleOrderEntry"];
                int count = lstEntity.Count();
                int closedRow = 0;
                string strClose = string.Empty;
                for (var j = 0; j < count; j++)
                {
                    strClose = Convert.ToString(orderView.Model.GetValue("FMrpCloseStatus", j));
                    if (strClose == "B")
                    {
                        closedRow++;
                    }
                }

                // All rows MRP-closed: close the order and stamp the closer and the server's
                // system time.
                if (count == closedRow)
                {
                    Kingdee.BOS.Contracts.ITimeService timeService = ServiceFactory.GetTimeService(this.Context);
                    orderViewService.UpdateValue("FCloseStatus", 0, "B"); //订单全部设为整单关闭
                    orderView.Model.SetValue("FCloserId", Context.UserId);
                    orderViewService.UpdateValue("FCloseDate", 0, timeService.GetSystemDateTime(this.Context));
                }
                else
                {
                    orderViewService.UpdateValue("FCloseStatus", 0,"A");
                    orderView.Model.SetValue("FCloserId", 0);
                    orderViewService.UpdateValue("FCloseDate", 0,"");
                }

                // 收款计划重新计算
                DynamicObject billTypeId = orderView.Model.GetValue("FBillTypeID") as DynamicObject;
                string billTypeNumber = "";
                if (billTypeId != null)
                {
                    billTypeNumber = Convert.ToString(billTypeId["Id"]);
                }
                DynamicObjectCollection planEntrys = orderView.Model.DataObject["SaleOrderPlan"] as DynamicObjectCollection;
                // The collection plan is only recalculated when the order has plan rows;
                // SetCollectionPlanData reads the last plan row and needs at least one.
                if (planEntrys != null && planEntrys.Count > 0)
                {
                    SetCollectionPlanData(orderView, billTypeNumber);
                }
            }
        }
        #region 启用变更单功能
        //关闭原有订单打开的所有表单
        private void DisposeNetworkControl()
        {
            // Each cached order view has its DataChanged flag cleared before it is closed.
            // _dictSaleOrder itself is not emptied.
            foreach (var item in _dictSaleOrder.Values)
            {
                (item as IBillView).Model.DataChanged = false;
                (item as IDynamicFormView).Close();
            }
        }
        /// <summary>
        /// Returns the order view for one change bill, opening it on first use. The cache key is
        /// the change bill ID, not the order ID, so two change bills on the same order each get
        /// their own view and their own copy of the order data.
        /// </summary>
        private object GetSOOrderModel(long orderChangePkId, long orderPkId)
        {
            if (this._dictSaleOrder.ContainsKey(orderChangePkId))//判断本次变更单是否已经修改生效
            {
                return this._dictSaleOrder[orderChangePkId];
            }
            // Sale order metadata is loaded on every call that misses the cache; the form's
            // service provider supplies the view instance below.
            FormMetadata _SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "SAL_SaleOrder", true);
            BusinessInfo _SOOrderBusinessInfo = _SOOrderMetadata.BusinessInfo;

            Form form = _SOOrderBusinessInfo.GetForm();
            IResourceServiceProvider _SOResourceServiceProvider = form.GetFormServiceProvider(false);
            if (this.isFirst)
            {
                this.isFirst = false;
            }
            // Open parameters for editing the order with primary key orderPkId, using the form's
            // own plug-ins and default layout.
            BillOpenParameter billOpenParameter = new BillOpenParameter("SAL_SaleOrder", null);
            billOpenParameter.SetCustomParameter("formID", "SAL_SaleOrder");
            billOpenParameter.SetCustomParameter("pk", orderPkId);
            billOpenParameter.SetCustomParameter("status", "EDIT");
            billOpenParameter.SetCustomParameter("PlugIns", _SOOrderBusinessInfo.GetForm().CreateFormPlugIns());
            billOpenParameter.Context = this.Context;
            billOpenParameter.FormMetaData = _SOOrderMetadata;
            billOpenParameter.LayoutId = billOpenParameter.FormMetaData.GetLayoutInfo().Id;
            billOpenParameter.PkValue = orderPkId;
            billOpenParameter.Status = OperationStatus.EDIT;
            // The view is created headless from the service provider; Initialize must run before
            // LoadData, and LoadData before the model can be read.
            object _SOOrderDynamicView = _SOResourceServiceProvider.GetService(typeof(IDynamicFormView));
            ((IBillViewService)(_SOOrderDynamicView as IBillViewService)).Initialize(billOpenParameter, _SOResourceServiceProvider);
            (_SOOrderDynamicView as IBillView).OpenParameter.Status = OperationStatus.EDIT;
            ((IBillViewService)(_SOOrderDynamicView as IBillViewService)).LoadData();//会触发各种事件
            (_SOOrderDynamicView as IBillView).CommitNetworkCtrl();
            // The view is cached only after it has loaded successfully, so SOOrderObj and
            // DisposeNetworkControl see only fully opened orders.
            _dictSaleOrder.Add(orderChangePkId, _SOOrderDynamicView);
            return _SOOrderDynamicView;
        }
        /// <summary>
        /// 生效
        /// </summary>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Nothing to apply when the audit carries no data.
            if (e.DataEntitys == null || e.DataEntitys.Count() < 1)
            {
                return;
            }

            // Collects the distinct sales organizations so the effect-after-audit parameter is
            // read once per organization.
            List<long> orgIds = new List<long>();
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                long orgId = Convert.ToInt64(dataEntity["SaleOrgId_Id"]);
                orgIds.Add(orgId);
            }
            orgIds = orgIds.Select(p => p).Distinct().ToList();

            //审核后变更单是否立即生效
            Dictionary<long, object> paramList = SystemParameterServiceHelper.GetParamter(
                this.Context, orgIds, 0, "SAL_SystemParameter",
                "SOChangeEffectiveAfterAudit");

            List<long> fIds = new List<long>();
            foreach (var obj in e.DataEntitys)
            {
                var id = Convert.ToInt64(obj["Id"]);
                fIds.Add(id);
            }
            // Defensive stop; with a non-empty DataEntitys the list always has at least one ID.
            if (fIds.Count() <= 0) return;

            // unchangedNum counts bills whose organization does not make changes take effect on
            // audit. The ID check is always true, because fIds was built from the same entities.
            int changeCount = e.DataEntitys.Count();
            int unchangedNum = 0;
            var fids=new List<object>();
            foreach (DynamicObject obj in e.DataEntitys)
            {
                fids.Add(obj["Id"]);
                var orgId = Convert.ToInt64(obj["SaleOrgId_Id"]);
                if (!(Convert.ToBoolean(paramList[orgId])) || !fIds.Contains(Convert.ToInt64(obj["Id"])))
                {
                    unchangedNum++;
                }
            }

            string isSyncChange = "";
            // The caller can also force the changes to take effect by passing "1" in the
            // EffectiveAfterAudit option variable.
            base.Option.TryGetVariableValue("EffectiveAfterAudit", out isSyncChange);

            // If at least one bill's organization allows it, or the option forces it, every
            // audited bill is applied. For example, with 3 bills of which 2 belong to
            // organizations with the parameter off, unchangedNum is 2, which is less than 3, so
            // all 3 are applied.
            if (unchangedNum < changeCount || isSyncChange == "1")
            {

                // The change bills are reloaded from storage with the full change bill metadata
                // instead of the audit's own data entities.
                this.dynamicobj = GetDynamicObjectCollection(fids.ToArray());
                foreach (var item in dynamicobj)
                {
                    // If any reloaded bill is already active ("B"), none of them is applied. No
                    // order view has been opened yet at this point, so returning here leaves
                    // nothing to close.
                    if (item["IsActive"].ToString() == "B") 
                    {
                        return;
                    }
                }
                foreach (DynamicObject obj in this.dynamicobj)
                {
                    // Full apply (onlyCheck false); every order view opened here stays cached
                    // until DisposeNetworkControl runs.
                    AddChangeList(obj, false, false);
                }
                DoActivation(base.Option);
            }
            // This closes the order views held in _dictSaleOrder.
            DisposeNetworkControl();
        }

        /// <summary>
        /// Saves all modified orders in one call, records flow tracking, then saves the change
        /// bills as active. A failure at either save raises an exception, which aborts the
        /// surrounding audit transaction.
        /// </summary>
        private void DoActivation(OperateOption Option)
        {
            ISaveService serviceHelper = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            ILogService logService = ServiceHelper.GetService<ILogService>();
            // The sale order metadata is loaded again here; the _SOOrderMetadata field holds the
            // change bill metadata and is not reused.
            FormMetadata _SOOrderMetadata = (FormMetadata)metaDataService.Load(this.Context, "SAL_SaleOrder", true);
            BusinessInfo _SOOrderBusinessInfo = _SOOrderMetadata.BusinessInfo;

            //保存销售订单
            Option.SetVariableValue("REWRITE", true);//在Save方法中加入参数 如果为true则表示单据是通过变更单生效触发的
            // SOOrderObj builds its array from the cached views, so every order touched by
            // AddChangeList is saved here.
            IOperationResult result = serviceHelper.Save(this.Context, _SOOrderBusinessInfo,SOOrderObj,
                Option, "");
            if (!result.IsSuccess)
            {
                IInteractionResult interactionResult = result as IInteractionResult;
                KDInteractionException exception;
                // When the save stopped for user interaction, the interaction context is carried
                // over to the exception so the client can show the same prompt.
                if (interactionResult.InteractionContext != null && interactionResult.Sponsor != null)
                {
                    exception = new KDInteractionException(interactionResult.InteractionContext.Option,
                                                          interactionResult.Sponsor);
                    exception.InteractionContext.Context = interactionResult.InteractionContext.Context;
                    exception.InteractionContext.InteractionFormId = interactionResult.InteractionContext.InteractionFormId;
                    exception.InteractionContext.FormShowParameter = interactionResult.InteractionContext.FormShowParameter;
                    exception.InteractionContext.IsInteractive = interactionResult.InteractionContext.IsInteractive;
                    exception.InteractionContext.SimpleMessage = interactionResult.InteractionContext.SimpleMessage;
                }
                else
                {
                    // Otherwise one message is built from the save failure text, every validation
                    // error and every operation result message, each on its own line.
                    exception = new KDInteractionException(string.Empty);
                    exception.InteractionContext.SimpleMessage = ResManager.LoadKDString("销售订单变更失败。失败原因：", "005116030001402", SubSystemType.SCM) + "\r\n";

                    StringBuilder sb = new StringBuilder();
                    foreach (ValidationErrorInfo validationError in result.ValidationErrors)
                    {
                        sb.Append(validationError.Message);
                        sb.Append("\r\n");
                    }

                    if (result.OperateResult.Count > 0)
                    {
                        for (int i = 0; i < result.OperateResult.Count; i++)
                        {
                            sb.Append(result.OperateResult[i].Message);
                            sb.Append("\r\n");
                        }
                    }
                    exception.InteractionContext.SimpleMessage += sb.ToString();
                }
                throw exception;
            }

            //系统追踪
            IBusinessFlowTrackerService tracker = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowTrackerService>();
            // Flow tracking is recorded with a fresh default option, not the option passed into
            // this method.
            tracker.Audit(this.Context, this.SOOrderObj, _SOOrderBusinessInfo, OperateOption.Create());

            //修改完销售订单之后去修改订单变更单的IsActive字段，将它设为生效状态，将日期设置
            for (var i = 0; i < this.ChangeObj.Length; i++)
            {
                this.ChangeObj[i]["IsActive"] = "B";
                // The activation time comes from the server's system time, fetched once per change
                // bill.
                this.ChangeObj[i]["ActiveDate"] = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(this.Context);
                this.ChangeObj[i]["ActiverId_Id"] = Context.UserId;
            }

            try
            {
                serviceHelper.Save(this.Context, this.ChangeObj);
            }
            catch 
            {
                // If saving the change bills throws, their in-memory status goes back to "A" and a
                // generic activation failure is raised in place of the original exception.
                for (var i = 0; i < this.ChangeObj.Length; i++)
                {
                    this.ChangeObj[i]["IsActive"] = "A";
                }
                throw new KDException("",
                        ResManager.LoadKDString("生效失败", "004103000019783", SubSystemType.SCM));
            }
        }

        //销售订单变更单元数据
        private FormMetadata _SOOrderMetadata;
        /// <summary>
        /// Change bill ID to its open order view; filled by GetSOOrderModel and read by SOOrderObj
        /// and DisposeNetworkControl.
        /// </summary>
        private Dictionary<long, object> _dictSaleOrder = new Dictionary<long, object>();

        /// <summary>
        /// The change bills reloaded in EndOperationTransaction.
        /// </summary>
        private DynamicObject[] dynamicobj;
        private DynamicObject[] _SOOrderObj;
        private DynamicObject[] _ChangeObj;
        private Dictionary<long, DynamicObject> _dictPOChange = new Dictionary<long, DynamicObject>();
        /// <summary>
        /// Change bill ID to change bill object; filled by AddChangeList and read by ChangeObj.
        /// </summary>
        private Dictionary<long, DynamicObject> _dictSOChange = new Dictionary<long, DynamicObject>();

        //原销售订单对象集合
        public DynamicObject[] SOOrderObj
        {
            get
            {
                // Builds a new array from the current data object of every cached view on each
                // access, so it reflects every edit made through the views.
                List<DynamicObject> objSOOrderInperream = new List<DynamicObject>();
                foreach (var item in this._dictSaleOrder.Values)
                {
                    objSOOrderInperream.Add((item as IBillView).Model.DataObject);
                }
                this._SOOrderObj = objSOOrderInperream.ToArray();
                return this._SOOrderObj;
            }
        }

        //变更单对象集合
        public DynamicObject[] ChangeObj
        {
            get
            {
                // Each access returns a new array of the registered change bills, in the
                // dictionary's enumeration order.
                this._ChangeObj = this._dictSOChange.Values.ToArray();
                return this._ChangeObj;
            }
        }
        #endregion
        #region   方法

        private bool isFirst = true;

        /// <summary>
        /// Loads change bills by primary key; the metadata is loaded on the first call and kept in
        /// _SOOrderMetadata.
        /// </summary>
        private DynamicObject[] GetDynamicObjectCollection(object[] fid)
        {
            if (this._SOOrderMetadata == null)
            {
                this._SOOrderMetadata = (FormMetadata)MetaDataServiceHelper.Load(Context, "SAL_SaleOrderChange", true);
            }

            var orders = BusinessDataServiceHelper.Load(Context, fid, this._SOOrderMetadata.BusinessInfo.GetDynamicObjectType());
            return orders;
        }

        /// <summary>
        /// Linear search for the first entry whose Id equals entryid; returns its index, or -1 when
        /// no entry matches.
        /// </summary>
        private int GetModelEntryRow(DynamicObjectCollection entity, long entryid)
        {
            int result = -1;
            for (int i = 0; i < entity.Count; i++)
            {
                DynamicObject entryObj = entity[i]; //订单的明细
                long fid = Convert.ToInt64(entryObj["Id"]);
                if (fid == entryid)
                {
                    result = i;
                    return result;
                }
            }
            return result;
        }


        /// <summary>
        /// 订单交货计划可能会增加，或者减少，要删除减少的部分
        /// </summary>
        /// <param name="deliveryObj"></param>
        /// <param name="SODeliEntry"></param>
        private void DeleteSoDeliEntry(DynamicObjectCollection deliveryObj, DynamicObjectCollection SODeliEntry)
        {
            // Plan rows to remove are collected first and removed afterwards, so the collection is
            // not changed while it is being enumerated.
            List<DynamicObject> deleteEntry = new List<DynamicObject>();
            if (SODeliEntry != null)
            {
                //要删除的明细对象 
                //变更后的交货计划里不存在变更前的数据      
                foreach (DynamicObject oldObj in SODeliEntry)
                {
                    bool isMember = false;
                    // An order plan row survives only if some change plan row names its Id in
                    // OrderFDetailId. For example, order plan rows 11, 12 and 13 with change plan
                    // rows pointing to 11 and 13 leave 11 and 13.
                    long oldSalId = Convert.ToInt64(oldObj["Id"]);
                    foreach (DynamicObject newObj in deliveryObj)
                    {
                        long newSalId = Convert.ToInt64(newObj["OrderFDetailId"]);
                        if (newSalId == oldSalId)
                        {
                            isMember = true;
                        }
                    }
                    if (!isMember)
                    {
                        //删掉明细        
                        deleteEntry.Add(oldObj);
                    }
                }
                foreach (DynamicObject obj in deleteEntry)
                {
                    //删除变更时删掉的变更分录
                    SODeliEntry.Remove(obj);
                }
            }
        }
        //在原订单中增加或修改订单交货计划
        private void SetNewDeliPlan(DynamicObject unitObj, long entryid, DynamicObjectCollection deliveryObj, DynamicObjectCollection SODeliEntry, BusinessInfo SODeliEntryInfo)
        {
            // Updates the order plan row each change plan row points to, or appends a new one when
            // OrderFDetailId is 0 or less.
            foreach (DynamicObject deliveryObject in deliveryObj)
            {
                long fEntryFid = Convert.ToInt64(deliveryObject["OrderFDetailId"]);
                DynamicObject odeliveryObj = null;//订单的交货计划 用来存放变更的交货计划         
                //赋值
                if (fEntryFid > 0)//如果为0，变为新增   主键    
                {
                    //取得相同主键的原交货计划
                    if (SODeliEntry != null)
                    {
                        // If more than one order plan row has the same Id, the last one found is
                        // used.
                        foreach (DynamicObject SODeliOldEntry in SODeliEntry)
                        {
                            long fOldEntryFid = Convert.ToInt64(SODeliOldEntry["Id"]);
                            if (fEntryFid == fOldEntryFid)
                            {
                                odeliveryObj = SODeliOldEntry;
                            }
                        }
                    }
                }
                else//新增
                {
                    // New plan rows use the dynamic type of the entity at index 3 of the order's
                    // business info, and their Seq is the row count after adding, stored as text.
                    odeliveryObj = new DynamicObject(SODeliEntryInfo.Entrys[3].DynamicObjectType);
                    SODeliEntry.Add(odeliveryObj);
                    odeliveryObj["Seq"] = SODeliEntry.Count().ToString();
                }
                odeliveryObj["PlanDate"] = deliveryObject["NDeliveryDate"];
                // Every plan row takes the unit of the change entry, not a unit stored on the
                // change plan row.
                odeliveryObj["PlanUnitId_Id"] = Convert.ToInt64(unitObj["Id"]);
                odeliveryObj["TransportLeadTime"] = deliveryObject["NTransportLeadTime"];
                // When the change plan has no planned delivery date, the delivery date is used for
                // both fields.
                odeliveryObj["PlanDeliveryDate"] = deliveryObject["NPlanDeliveryDate"] == null ? deliveryObject["NDeliveryDate"] : deliveryObject["NPlanDeliveryDate"];
                odeliveryObj["PlanQty"] = deliveryObject["NPlanQty"];
                // Remaining delivery quantity is the new plan quantity minus the quantity already
                // committed; for example, PlanQty 100 with DeliCommitQty 30 gives 70.
                odeliveryObj["DeliRemainQty"] = Convert.ToDecimal(odeliveryObj["PlanQty"]) - Convert.ToDecimal(odeliveryObj["DeliCommitQty"]);
            }
        }

        /// <summary>
        /// 设置计划数据明细
        /// </summary>
        /// <param name="view"></param>
        /// <param name="billTypeId"></param>
        private void SetCollectionPlanData(IBillView view, string billTypeId)
        {
            // Brings the collection plan in line with the changed order total. In order: it cuts
            // plan detail amounts for settlement organizations whose entries now total less; adds
            // a row for any uncovered order amount or trims advance amounts for an excess; then
            // removes plan details whose organization no longer appears on the order and caps each
            // advance row's RecAmount.
            DynamicObjectCollection entryCollection = view.Model.DataObject["SaleOrderEntry"] as DynamicObjectCollection;
            DynamicObjectCollection planObjCollection = view.Model.DataObject["SaleOrderPlan"] as DynamicObjectCollection;
            decimal saleOrderAllAmount = Convert.ToDecimal(view.Model.GetValue("FBillAllAmount"));

            //获取字典集合：结算组织=>订单分录.价税合计
            Dictionary<long, decimal> dicSetAllAmount = GetDictionarySettleOrgAmount(entryCollection, "AllAmount");
            //获取字典集合：结算组织=>款项计划.款项金额
            Dictionary<long, decimal> dicBillRecAmount = GetDictionarySettleOrgAmount(planObjCollection, "RecAmount");
            //获取款项计划表.预收比例.预收金额的合计数（表头预收金额）
            decimal sumSaleRecAmount = GetSaleOrderPlanRecTotalAmount(planObjCollection, "RecAdvanceAmount");

            #region 情况一：订单分录.价税合计 < 款项计划.款项金额(减款)
            // Phase one compares, per settlement organization, the entries' tax-inclusive total
            // with the ActRecAmount total in the plan details; organizations absent from the plan
            // details are skipped.
            foreach (var dicSetOrg in dicSetAllAmount)
            {
                if (!dicBillRecAmount.Keys.Contains(dicSetOrg.Key)) continue;

                if (Math.Abs(dicSetOrg.Value) < Math.Abs(dicBillRecAmount[dicSetOrg.Key]))
                {
                    // For example, entries of 800 against plan details of 1000 give a reduction of
                    // 200, taken from the advance rows starting with the last one.
                    decimal rowReducedQty = Math.Abs(dicBillRecAmount[dicSetOrg.Key]) - Math.Abs(dicSetOrg.Value);
                    decimal reduceQtySave = rowReducedQty;
                    for (int i = planObjCollection.Count - 1; i >= 0; i--)  //从款项计划行倒序循环
                    {
                        DynamicObject rowPlan = planObjCollection[i];
                        bool isNeedRecAdvance = Convert.ToBoolean(rowPlan["NeedRecAdvance"]);
                        //这里只循环需要处理预收的段
                        if (!isNeedRecAdvance) continue;

                        DynamicObjectCollection dyRowPlanDetail = planObjCollection[i]["SAL_ORDERPLANENTRY"] as DynamicObjectCollection;

                        //当前行的款项金额
                        decimal rowRecQty = Convert.ToDecimal(rowPlan["RecAmount"]);
                        // The row's RecAmount absorbs as much of the reduction as it can. With
                        // RecAmount 150 and a reduction of 200, the row drops to 0 and 50 is
                        // carried to the previous advance row.
                        if (rowRecQty >= rowReducedQty)
                        {
                            rowPlan["RecAmount"] = rowRecQty - rowReducedQty;
                            //更新款项计划明细中的明细行
                            this.SetDetailRecPlanChangedBySetttleOrg(rowReducedQty, dyRowPlanDetail, dicSetOrg.Key);
                            break;
                        }
                        else
                        {
                            rowPlan["RecAmount"] = 0;
                            this.SetDetailRecPlanChangedBySetttleOrg(rowReducedQty, dyRowPlanDetail, dicSetOrg.Key);
                            rowReducedQty = rowReducedQty - rowRecQty;
                        }
                    }
                }
            }
            #endregion

            #region 更新款项计划表表头.预收金额
            // Phase two: if the order total exceeds the sum of advance amounts, a non-advance row
            // is appended for the difference. For example, a total of 1000 against 900 adds a row
            // with RecAdvanceAmount 100.
            if (Math.Abs(saleOrderAllAmount) > Math.Abs(sumSaleRecAmount))
            {

                DynamicObject newRow = new DynamicObject(planObjCollection.DynamicCollectionItemPropertyType);
                newRow["Seq"] = planObjCollection.Count + 1;
                newRow["NeedRecAdvance"] = false;
                newRow["RecAdvanceRate"] = 0;
                newRow["RecAdvanceAmount"] = saleOrderAllAmount - (decimal)sumSaleRecAmount;
                //计划日期修改时可能导致计划日期小于审核日期，最简单去处理的方式就是加一天
                newRow["MustDate"] = Convert.ToDateTime(planObjCollection[planObjCollection.Count - 1]["MustDate"]).AddDays(1);
                newRow["RecAmount"] = 0;
                newRow["RelBillNo"] = "";
                newRow["ControlSend"] = false;
                newRow["ReMark"] = "";
                //只修改表头，明细额由单据的改变会自动控制
                planObjCollection.Add(newRow);
            }
            #endregion
            // Phase three: if the advance amounts exceed the order total, the excess is taken back
            // from rows whose advance amount is larger than their RecAmount, last row first.
            if (Math.Abs(saleOrderAllAmount) < Math.Abs(sumSaleRecAmount))
            {
                #region 预收金额大于订单合计
                decimal addQty = Math.Abs(sumSaleRecAmount) - Math.Abs(saleOrderAllAmount);

                for (int i = planObjCollection.Count - 1; i >= 0 && addQty > 0; i--)
                {
                    DynamicObject currentRow = planObjCollection[i];
                    decimal recAmount = Convert.ToDecimal(currentRow["RecAmount"]);
                    decimal recAdvanceAmount = Convert.ToDecimal(currentRow["RecAdvanceAmount"]);
                    // Only the part of a row not yet matched by RecAmount can be cut. For example,
                    // an excess of 50 with advance 300 and RecAmount 200 gives a gap of 100, so
                    // the advance becomes 250 and the loop ends.
                    decimal recAmountGap = Math.Abs(recAdvanceAmount) - Math.Abs(recAmount);
                    if (recAmountGap > 0)
                    {
                        if ((addQty - recAmountGap) > 0)
                        {
                            // For the bill type with this ID the advance amount is stored as a
                            // negative number; the same magnitude is used for every other bill
                            // type.
                            if (billTypeId == "a300e2620037435492aed9842875b451")
                            {
                                currentRow["recAdvanceAmount"] = -(Math.Abs(recAdvanceAmount) - Math.Abs(recAmountGap));
                            }
                            else
                            {
                                currentRow["recAdvanceAmount"] = Math.Abs(recAdvanceAmount) - Math.Abs(recAmountGap);
                            }
                        }
                        else
                        {
                            if (billTypeId == "a300e2620037435492aed9842875b451")
                            {
                                currentRow["recAdvanceAmount"] = -(Math.Abs(recAdvanceAmount) - Math.Abs(addQty));
                            }
                            else
                            {
                                currentRow["recAdvanceAmount"] = Math.Abs(recAdvanceAmount) - Math.Abs(addQty);
                            }
                        }
                        addQty = addQty - recAmountGap;
                    }
                }
                #endregion
            }
            // Phase four works only on advance rows and their detail rows split by settlement
            // organization.
            foreach (DynamicObject row in planObjCollection)
            {
                //付款条件-结算组织(以付款条件-结算组织为准，如果没有则更新，如果有则按分录更新) 
                bool needRecAdvance = Convert.ToBoolean(row["NeedRecAdvance"]);
                if (!needRecAdvance)
                    continue;

                DynamicObjectCollection dyRowPlanDetail = row["SAL_ORDERPLANENTRY"] as DynamicObjectCollection;
                //当前行订单分摊款
                decimal currentRecAmount = Convert.ToDecimal(row["RecAdvanceAmount"]);

                //对应的结算组织在订单分录中已经不存在的情况
                List<DynamicObject> onlyPlanSettleOrgRows = new List<DynamicObject>();
                //存在的这些结算组织的实际预收总和
                decimal planRecSettleOrgSumRec = 0;
                foreach (DynamicObject planRow in dyRowPlanDetail)
                {
                    long planSettleOrgID = Convert.ToInt64(planRow["SettleOrgId_Id"]);
                    // Detail rows whose settlement organization no longer occurs on any order
                    // entry are removed, and their ActRecAmount total comes off the row's
                    // RecAmount.
                    if (planSettleOrgID > 0 && !dicSetAllAmount.Keys.Contains(planSettleOrgID))
                    {
                        onlyPlanSettleOrgRows.Add(planRow);
                        //该结算组织下的预收金额合计
                        planRecSettleOrgSumRec += Convert.ToDecimal(planRow["ActRecAmount"]);
                    }
                }
                foreach (DynamicObject onlyPlanSettleOrgRow in onlyPlanSettleOrgRows)
                {
                    dyRowPlanDetail.Remove(onlyPlanSettleOrgRow);
                }

                row["RecAmount"] = Convert.ToDecimal(row["RecAmount"]) - planRecSettleOrgSumRec;
                //预收金额
                decimal rowRecAmount = Convert.ToDecimal(row["RecAmount"]);
                // RecAmount may not exceed the row's advance amount; any excess is spread back
                // over the remaining detail rows. For example, RecAmount 500 against an advance of
                // 450 removes 50 from the details.
                if (rowRecAmount > currentRecAmount)
                {
                    row["RecAmount"] = currentRecAmount;
                    this.SetDetailRecPlanChanged(rowRecAmount - currentRecAmount, dyRowPlanDetail, dicBillRecAmount, dicSetAllAmount);
                }
            }
        }

        /// <summary>
        /// 根据明细行的减少量,划分款项计划明细
        /// </summary>
        /// <param name="rowReducedQty">变化的数量(唯一正值)</param>
        /// <param name="dyRowPlanDetail">款项计划.计划预收比例明细</param>
        /// <param name="lSettleOrgId">结算组织</param> 
        private void SetDetailRecPlanChangedBySetttleOrg(decimal rowReducedQty, DynamicObjectCollection dyRowPlanDetail, long lSettleOrgId)
        {
            // Spreads a reduction over the detail rows of one settlement organization, last row
            // first, stopping once it is covered. For example, rows of 50 and 80 with a reduction
            // of 100: the 80 goes to 0, leaving 20, and the 50 becomes 30.
            if (dyRowPlanDetail == null || dyRowPlanDetail.Count == 0) return;

            decimal reducedQty = rowReducedQty;

            for (int i = dyRowPlanDetail.Count - 1; i >= 0; i--)
            {
                if (Convert.ToInt64(dyRowPlanDetail[i]["SettleOrgId_Id"]) == lSettleOrgId)
                {
                    DynamicObject fDetDynObj = dyRowPlanDetail[i];
                    decimal planQty = Convert.ToDecimal(fDetDynObj["ActRecAmount"]);
                    if (planQty >= reducedQty)
                    {
                        fDetDynObj["ActRecAmount"] = planQty - reducedQty;
                        break;
                    }
                    else
                    {
                        fDetDynObj["ActRecAmount"] = 0;
                        reducedQty -= planQty;
                    }
                }
            }
        }

        /// <summary>
        /// 根据修改数量与原数量的差值, 及款项规则中结算组织的金额对比, 设置款项计划明细行
        /// </summary>
        /// <param name="rowReducedQty">变化的数量(唯一正值)</param>
        /// <param name="dyRowPlanDetail">款项计划.计划预收比例明细</param>
        /// <param name="dicBillRecAmount">修改的款项计划统计字典</param>
        /// <param name="dicSetAllAmount">修改的结算组织统计字典</param>        
        private void SetDetailRecPlanChanged(decimal rowReducedQty, DynamicObjectCollection dyRowPlanDetail,
                                             Dictionary<long, decimal> dicBillRecAmount, Dictionary<long, decimal> dicSetAllAmount)
        {
            // Walks all detail rows from the last one and lowers ActRecAmount. Every detail row's
            // settlement organization must be a key of both dictionaries, otherwise the indexer
            // throws; phase four first removes rows whose organization is missing from the order
            // entries.
            if (dyRowPlanDetail == null || dyRowPlanDetail.Count == 0) return;

            decimal reducedQty = rowReducedQty;
            long lOldSetId = 0;
            decimal Flag = 0;
            for (int i = dyRowPlanDetail.Count - 1; i >= 0; i--)
            {
                DynamicObject fDetDynObj = dyRowPlanDetail[i];
                long lSettleOrgId = Convert.ToInt64(fDetDynObj["SettleOrgId_Id"]);
                decimal planQty = Convert.ToDecimal(fDetDynObj["ActRecAmount"]);

                // When the organization's plan total minus the reduction would still be above its
                // order total, the reduction is recalculated: on the first row of an organization
                // it becomes the plan total minus the order total, on a following row of the same
                // organization it becomes Flag.
                if (dicBillRecAmount[lSettleOrgId] - reducedQty > dicSetAllAmount[lSettleOrgId])
                {
                    Flag = reducedQty - dicBillRecAmount[lSettleOrgId] - dicSetAllAmount[lSettleOrgId];
                    if (lOldSetId == lSettleOrgId)
                    {
                        reducedQty = Flag;
                    }
                    else
                    {
                        reducedQty = dicBillRecAmount[lSettleOrgId] - dicSetAllAmount[lSettleOrgId];
                    }
                }

                // A row that can cover the reduction is lowered by it; otherwise the row goes to 0
                // and its amount comes off the reduction still to apply.
                if (planQty >= reducedQty)
                {
                    fDetDynObj["ActRecAmount"] = planQty - reducedQty;
                }
                else
                {
                    fDetDynObj["ActRecAmount"] = 0;
                    reducedQty -= planQty;
                }

                // Remembers the organization so the next row can tell whether it continues the
                // same organization.
                lOldSetId = lSettleOrgId;
            }
        }

        /// <summary>
        /// 获得款项计划表.预收比例.预收金额的合计数（表头预收金额）
        /// </summary>
        /// <param name="saleOrderPlanObjCollection">款项计划表</param>
        /// <param name="amountKey">要合计的字段</param>
        /// <returns></returns>
        private decimal GetSaleOrderPlanRecTotalAmount(DynamicObjectCollection saleOrderPlanObjCollection, string amountKey)
        {
            // Plain sum of the given field over all plan rows; an empty collection gives 0.
            decimal totalRecAmount = 0;
            foreach (DynamicObject rowPlan in saleOrderPlanObjCollection)
            {
                totalRecAmount += Convert.ToDecimal(rowPlan[amountKey]);
            }
            return totalRecAmount;
        }

        /// <summary>
        /// 根据传入的参数明细集合, 获取金额与结算组织的字典集合
        /// </summary>
        /// <param name="entryCollection">对象数据包</param>
        /// <param name="amountKey">用于判断对象包的用途, 仅允许为"RecAmount", "AllAmount"两种情况</param>
        /// <returns></returns>
        private Dictionary<long, decimal> GetDictionarySettleOrgAmount(DynamicObjectCollection
                                 entryCollection, string amountKey)
        {
            // Groups an amount by settlement organization; entries with organization 0 are
            // skipped. For example, entries (org 1, 100), (org 2, 50) and (org 1, 30) give {1:
            // 130, 2: 50}.
            Dictionary<long, decimal> dicSettleOrgAmount = new Dictionary<long, decimal>();
            long lSettleOrgId = 0;

            // The key is compared case-insensitively; any key other than these two returns an
            // empty dictionary.
            switch (amountKey.ToUpperInvariant())
            {
                case "RECAMOUNT":
                    //计算款项计划的款项金额结算组织字典数据
                    foreach (DynamicObject fDetailObj in entryCollection)
                    {
                        // Plan amounts are read from the detail rows under each plan row, so one
                        // organization's ActRecAmount is summed across all plan rows.
                        DynamicObjectCollection saleOrderPlanEntry = fDetailObj["SAL_ORDERPLANENTRY"] as DynamicObjectCollection;
                        foreach (DynamicObject rowPlanEntryObj in saleOrderPlanEntry)
                        {
                            lSettleOrgId = Convert.ToInt64(rowPlanEntryObj["SettleOrgId_Id"]);
                            if (lSettleOrgId != 0)
                            {
                                if (dicSettleOrgAmount.Keys.Contains(lSettleOrgId))
                                    dicSettleOrgAmount[lSettleOrgId] += Convert.ToDecimal(rowPlanEntryObj["ActRecAmount"]);
                                else
                                    dicSettleOrgAmount.Add(lSettleOrgId, Convert.ToDecimal(rowPlanEntryObj["ActRecAmount"]));
                            }
                        }
                    }
                    break;
                case "ALLAMOUNT":
                    //计算订单分录的价税合计结算组织字典数据
                    foreach (DynamicObject fDetailObj in entryCollection)
                    {
                        // Order amounts come straight from each entry's own settlement
                        // organization and AllAmount.
                        lSettleOrgId = Convert.ToInt64(fDetailObj["SettleOrgId_Id"]);
                        if (lSettleOrgId != 0)
                        {
                            if (dicSettleOrgAmount.Keys.Contains(lSettleOrgId))
                                dicSettleOrgAmount[lSettleOrgId] += Convert.ToDecimal(fDetailObj["AllAmount"]);
                            else
                                dicSettleOrgAmount.Add(lSettleOrgId, Convert.ToDecimal(fDetailObj["AllAmount"]));
                        }
                    }
                    break;
            }
            return dicSettleOrgAmount;
        }
        #endregion
    }
}
