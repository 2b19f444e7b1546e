/*
 * Fills in defaults on the sales orders produced by converting need-application bills. After
 * conversion, AfterConvert walks each generated header and sets, in this order, settlement
 * currency, saler, entry stock org, receiver, delivery location and contact, business type and
 * exchange rate. It then sets each entry's lead time, planned delivery date, reserve type, expiry
 * fields and default BOM. The receiver must be set before the location and contact, and
 * SetDefaultHeadLoc hands its result to SetContact, so the call order matters. Every helper that
 * fills a reference field writes the id through RefIDDynamicProperty and then the loaded object
 * through DynamicProperty, so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Contracts;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;
using Kingdee.K3.SCM.App.Service;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 来自于需求申请单的下推销售订单
    /// </summary>
    public class DRPNeedAppToSaleOrder : AbstractConvertPlugIn
    {
        /// <summary>
        /// 下推后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            // Field descriptors are read once from the target form and shared by every generated
            // bill. The helpers use each one to write both the id and the loaded object of a
            // reference field.
            BaseDataField currencyField = e.TargetBusinessInfo.GetField("FSettleCurrId") as BaseDataField;
            BaseDataField salerField = e.TargetBusinessInfo.GetField("FSalerId") as BaseDataField;
            OrgField stockOrgField = e.TargetBusinessInfo.GetField("FStockOrgId") as OrgField;
            BaseDataField bomIdField = e.TargetBusinessInfo.GetField("FBomId") as BaseDataField;
            BaseDataField receiveIdField = e.TargetBusinessInfo.GetField("FReceiveId") as BaseDataField;
            BaseDataField headLocIdField = e.TargetBusinessInfo.GetField("FHEADLOCID") as BaseDataField;
            BaseDataField receiveContactField = e.TargetBusinessInfo.GetField("FReceiveContact") as BaseDataField;

            // One conversion can yield several sales orders; this returns the header entity of
            // each, and every step below runs per header.
            var billdatas = e.Result.FindByEntityKey("FBillHead");
            for (int i = 0; i < billdatas.Count(); i++)
            {
               
                // Currency comes first because SetLocalCurrAndExchangeTypeAndExchangeRate later
                // reads the settlement currency that this call may fill from the customer.
                SetDefaultCurrency(billdatas[i], currencyField);
                //设置默认销售员
                SetDefaultSaler(billdatas[i], salerField);
                //设置库存组织
                SetStockOrg(billdatas[i], stockOrgField);

                //设置默认的收货方
                SetDefaultHeadReceiver(billdatas[i], receiveIdField);
                //设置默认收货地点
                DynamicObject deliveryLoc = SetDefaultHeadLoc(billdatas[i], headLocIdField);
                //设置收货联系人
                SetContact(billdatas[i], receiveContactField, deliveryLoc);

                // A header whose bill type id matches the fixed id below is marked DRPSALE, and
                // any other id, empty included, becomes DRPTRANS. Both branches pass the same rule
                // code to the lead-time lookup.
                string rulecode = "";
                //订单类型:系统设置 DRP贸易订单：DRPSALE DRP转配订单：DRPTRANS
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(billdatas[i]["BillTypeId_Id"]), "abcd6b700d1343b5b60e20b992c84469"))
                {
                    //DRP贸易订单
                    billdatas[i]["BusinessType"] = "DRPSALE";
                    rulecode = "DRP_NeedApplication";
                }
                else
                {
                    //DRP转配订单
                    billdatas[i]["BusinessType"] = "DRPTRANS";
                    rulecode = "DRP_NeedApplication";
                }

                // Both orgs are mapped to channels. SetTransLeadTime receives corChannel as its
                // channelId and saleChannel as its supchannelId.
                long saleOrgId = Convert.ToInt64(billdatas[i]["SaleOrgId_Id"]);
                long corOrgId = Convert.ToInt64(billdatas[i]["CorrespondOrgId_Id"]);
                IDRPBaseService idrpBaseService = ServiceHelper.GetService<IDRPBaseService>();
                long corChannel = idrpBaseService.GetChannelIdByOrgId(e.Context, corOrgId);
                long saleChannel = idrpBaseService.GetChannelIdByOrgId(e.Context, saleOrgId);
                // Runs after SetDefaultCurrency, so the rate is computed against the settlement
                // currency as it stands after the customer fallback.
                SetLocalCurrAndExchangeTypeAndExchangeRate(billdatas[i]);
                foreach (DynamicObject item in billdatas[i]["SaleOrderEntry"] as DynamicObjectCollection)
                {
                    //物流提前期/计划交货日期
                    SetTransLeadTime(e.Context, item, corChannel, saleChannel,rulecode);
                        //从物料取预留类型
                    DynamicObject material = item["MaterialId"] as DynamicObject;
                    // A null material means the reference did not resolve in the target org. The
                    // whole conversion then fails with a localized error instead of producing an
                    // order without material data.
                    if (material == null)
                        throw new KDException("", ResManager.LoadKDString("物料在目标组织不存在，生成销售订单失败", "004103030006205", SubSystemType.SCM));
                    // Only the first row of the material's plan and stock sub-collections is read.
                    // Reserve type, completion unit and shelf life are copied onto the entry.
                    string reserveType = Convert.ToString((material["MaterialPlan"] as DynamicObjectCollection)[0]["ReserveType"]);
                    item["ReserveType"] = reserveType;
                    //从物料取完工入库单位
                    string expUnit = Convert.ToString((material["MaterialStock"] as DynamicObjectCollection)[0]["ExpUnit"]);
                    item["ExpUnit"] = expUnit;
                    //从物料取保质期
                    long expOverlimit = Convert.ToInt64((material["MaterialStock"] as DynamicObjectCollection)[0]["ExpPeriod"]);
                    item["ExpPeriod"] = expOverlimit;

                    
                    //销售订单自动带出默认bom
                    //从物料信息中取
                    long stockOrgId = Convert.ToInt64(item["StockOrgId_Id"]);
                    // The entry's stock org may already have been replaced by SetStockOrg with the
                    // channel default, so the BOM found here depends on that earlier step. A
                    // result of zero or less leaves the converted BOM untouched.
                    long defaultBomId = STKService.GetBomDefaultValueByMaterial(this.Context, material, stockOrgId);
                    if (defaultBomId > 0)
                    {
                        IViewService service = ServiceHelper.GetService<IViewService>(); //引用Kingdee.BOS.Contracts服务
                        // The full BOM object is loaded so the entry carries the object as well as
                        // its id.
                        DynamicObject bomObj = service.LoadSingle(this.Context, defaultBomId, bomIdField.RefFormDynamicObjectType);
                        bomIdField.RefIDDynamicProperty.SetValue(item, defaultBomId);
                        bomIdField.DynamicProperty.SetValue(item, bomObj);
                    }
                    
                }


            }
        }

        /// <summary>
        /// 按渠道取物流提前期，并据此计算计划交货日期
        /// </summary>
        /// <param name="ctx">当前上下文</param>
        /// <param name="item">当前记录</param>
        /// <param name="channelId">发货组织渠道</param>
        /// <param name="supchannelId">销货组织渠道</param>
        /// <param name="srctype">来源单据类型</param>
        private void SetTransLeadTime(Context ctx, DynamicObject item, long channelId, long supchannelId, string srctype)
        {
            // Lead time is looked up by material, both channels and the rule code. Only the first
            // OrderEntryPlan row of the entry is updated.
            long materialId = Convert.ToInt64(item["MaterialId_Id"]);
            //通过业务关系取渠道，通过渠道和物料取提前期
            IDRPBaseService service = ServiceHelper.GetService<IDRPBaseService>();
            long LeadTime = service.GetLeadTimeByChannel(ctx, materialId, channelId, supchannelId, srctype);
            // Both the lead time and the derived delivery date are written to this first plan row.
            DynamicObject planObj = (item["OrderEntryPlan"] as DynamicObjectCollection)[0];
            planObj["TransportLeadTime"] = LeadTime;
            //计划交货日期=计划日期-物流提前期
            DateTime planDate = Convert.ToDateTime(planObj["PlanDate"]);
            // Planned delivery date is the plan date minus the lead time; for example, a lead time
            // of 3 gives a date three days before the plan date, and a lead time of 0 keeps the
            // plan date.
            DateTime time1 = planDate.AddDays(-LeadTime);
            planObj["PlanDeliveryDate"] = time1;

        }

        /// <summary>
        /// 设置默认币别
        /// </summary>
        /// <param name="billdata"></param>
        private void SetDefaultCurrency(ExtendedDataEntity billdata, BaseDataField curfield)
        {
            // Only the first finance row is read and written.
            DynamicObjectCollection saleorderfincances = billdata["SaleOrderfinance"] as DynamicObjectCollection;
            long settleCurrId = Convert.ToInt64(saleorderfincances[0]["SettleCurrId_Id"]);
            DynamicObject customer = (DynamicObject)billdata["CustId"];
            //结算币别为空时，取客户上的交易币别
            if (settleCurrId == 0)
            {
                // Fallback to the customer's trading currency applies only when no settlement
                // currency came over. If the customer has none either, the field stays empty.
                settleCurrId = Convert.ToInt64(customer["TRADINGCURRID_Id"]);
                if (settleCurrId > 0)
                {
                    curfield.RefIDDynamicProperty.SetValue(saleorderfincances[0], settleCurrId);
                    IViewService service = ServiceHelper.GetService<IViewService>();    //引用Kingdee.BOS.Contracts服务
                    DynamicObject currency = service.LoadSingle(this.Context, settleCurrId, curfield.RefFormDynamicObjectType);                    
                    curfield.DynamicProperty.SetValue(saleorderfincances[0], currency);
                }
            }
        }

        /// <summary>
        /// 设置销售员
        /// </summary>
        /// <param name="billdata"></param>
        private void SetDefaultSaler(ExtendedDataEntity billdata, BaseDataField salerfield)
        {
            DynamicObject customer = (DynamicObject)billdata["CustId"];
            // The customer's seller takes priority and overwrites whatever the conversion set.
            // Otherwise the current user's operator of type XSY in the sale org is used.
            long salerId = Convert.ToInt64(customer["SELLER_Id"]);
            if (salerId ==0)
            {
                long saleOrgId = Convert.ToInt64(billdata["SaleOrgId_Id"]);
                ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                salerId = commonService.GetUserOperatorId(this.Context, this.Context.UserId, saleOrgId, "XSY");
            }
            // When both lookups give zero, the saler field is left as converted.
            if (salerId > 0)
            {
                salerfield.RefIDDynamicProperty.SetValue(billdata.DataEntity, salerId);
                IViewService service = ServiceHelper.GetService<IViewService>();    //引用Kingdee.BOS.Contracts服务
                DynamicObject salerObj = service.LoadSingle(this.Context, salerId, salerfield.RefFormDynamicObjectType);
                salerfield.DynamicProperty.SetValue(billdata.DataEntity, salerObj);
            }
        }

        /// <summary>
        /// 设置默认的收货方
        /// </summary>
        /// <param name="billdata"></param>
        private void SetDefaultHeadReceiver(ExtendedDataEntity billdata, BaseDataField receiveIdField)
        {
            DynamicObject customer = (DynamicObject)billdata["CustId"];
            DynamicObject curReceiver = (DynamicObject)billdata["ReceiveId"];
            // The customer becomes its own receiver only when no receiver came over and a customer
            // is present; an existing receiver is kept.
            if (curReceiver == null && customer != null)
            {
                long customerId = Convert.ToInt64(customer["Id"]);
                receiveIdField.RefIDDynamicProperty.SetValue(billdata.DataEntity, customerId);
                IViewService service = ServiceHelper.GetService<IViewService>();    //引用Kingdee.BOS.Contracts服务
                DynamicObject salerObj = service.LoadSingle(this.Context, customerId, receiveIdField.RefFormDynamicObjectType);
                receiveIdField.DynamicProperty.SetValue(billdata.DataEntity, salerObj);
            }
        }

        /// <summary>
        /// 设置默认收货地点
        /// </summary>
        /// <param name="billdata"></param>
        /// <param name="headLocIdField"></param>
        /// <returns>返回收货地点对象</returns>
        private DynamicObject SetDefaultHeadLoc(ExtendedDataEntity billdata, BaseDataField headLocIdField)
        {
            DynamicObject receiver = (DynamicObject)billdata["ReceiveId"];
            // With no receiver the id is 0, no location is chosen and null is returned, so
            // SetContact falls back to the receiver's default contact.
            long receiverId = receiver == null ? 0 : Convert.ToInt64(receiver["Id"]);
            //收货方默认收货地点
            DynamicObject deliveryLoc = null;
            if (receiverId > 0)
            {
                DynamicObjectCollection objeclocs = receiver["BD_CUSTCONTACT"] as DynamicObjectCollection;
                // Rows are scanned from last to first. Each enabled row overwrites the choice, and
                // the scan stops at the first enabled default consignee it meets. Example: rows A
                // enabled, B enabled and default, C enabled gives C and then B, stopping at B.
                // Rows A enabled, B disabled, C enabled with no default give C and then A, ending
                // at A.
                for (int j = objeclocs.Count() - 1; j >= 0; j--)
                {
                    //收货方存在启用的收货地点，取其中一个      
                    if (Convert.ToBoolean(objeclocs[j]["IsUsed"]))
                    {
                        deliveryLoc = objeclocs[j];
                        if (Convert.ToBoolean(objeclocs[j]["IsDefaultConsignee"]))
                        {
                            break;
                        }
                    }
                }

            }
            if (deliveryLoc != null)
            {
                long headLocId = Convert.ToInt64(deliveryLoc["Id"]);
                headLocIdField.RefIDDynamicProperty.SetValue(billdata.DataEntity, headLocId);
                IViewService service = ServiceHelper.GetService<IViewService>();    //引用Kingdee.BOS.Contracts服务
                // The loaded location also supplies the header's receive address.
                DynamicObject headLocObj = service.LoadSingle(this.Context, headLocId, headLocIdField.RefFormDynamicObjectType);
                headLocIdField.DynamicProperty.SetValue(billdata.DataEntity, headLocObj);

                //收货方收货地点
                billdata["ReceiveAddress"] = headLocObj["ADDRESS"];
                
            }
            // The chosen contact row is returned so SetContact can read its delivery contact.
            return deliveryLoc;
        }

        /// <summary>
        /// 设置收货联系人
        /// </summary>
        /// <param name="billdata"></param>
        /// <param name="receiveContactField"></param>
        /// <param name="deliveryLoc"></param>
        private void SetContact(ExtendedDataEntity billdata, BaseDataField receiveContactField, DynamicObject deliveryLoc)
        {
            // The contact comes from the chosen location when there is one. Otherwise it comes
            // from the receiver's default contact. A result of 0 writes nothing.
            long receiverContact = 0;
            if (deliveryLoc != null)
            {
                //收货方送货联系人
                receiverContact = Convert.ToInt64(deliveryLoc["TContact_Id"]);
            }
            else
            {
                //或者找收货方默认联系人
                DynamicObject receiver = (DynamicObject)billdata["ReceiveId"];
                if (receiver == null)
                {
                    return;
                }
                // Property presence is checked before indexing because the receiver's object type
                // may not carry the customer extension collection or its DefaultContact property.
                if (receiver.DynamicObjectType.Properties.Contains("BD_CUSTOMEREXT"))
                {
                    //存在客户扩展属性信息   
                    DynamicObjectCollection custExts = receiver["BD_CUSTOMEREXT"] as DynamicObjectCollection;
                    // Only the first extension row is consulted.
                    if (custExts.Count > 0)
                    {
                        //存在客户扩展属性信息
                        DynamicObject custExt = custExts[0];
                        if (custExt.DynamicObjectType.Properties.Contains("DefaultContact"))
                        {
                            DynamicObject contact = custExt["DefaultContact"] as DynamicObject;
                            receiverContact = contact == null ? 0 : Convert.ToInt64(contact["Id"]);
                        }
                    }
                }
            }
            if (receiverContact > 0)
            {
                receiveContactField.RefIDDynamicProperty.SetValue(billdata.DataEntity, receiverContact);
                IViewService service = ServiceHelper.GetService<IViewService>();    //引用Kingdee.BOS.Contracts服务
                DynamicObject headLocObj = service.LoadSingle(this.Context, receiverContact, receiveContactField.RefFormDynamicObjectType);
                receiveContactField.DynamicProperty.SetValue(billdata.DataEntity, headLocObj);
            }
        }
        /// <summary>
        /// 设置库存组织
        /// </summary>
        /// <param name="billdata"></param>
        private void SetStockOrg(ExtendedDataEntity billdata, OrgField stockorgField)
        {
            long saleOrgId = Convert.ToInt64(billdata["SaleOrgId_Id"]);
            IDRPBaseService idrpBaseService = ServiceHelper.GetService<IDRPBaseService>();
            // The sale org's default channel stock org replaces the stock org on every entry. A
            // result of zero or less keeps the converted values.
            long stockOrgId = idrpBaseService.GetDefaultChannelStockOrgId(this.Context,saleOrgId);
            if (stockOrgId > 0)
            {
                IViewService service = ServiceHelper.GetService<IViewService>(); //引用Kingdee.BOS.Contracts服务
                // One loaded org object is assigned to all entries of the bill.
                DynamicObject balStockOrgObj = service.LoadSingle(this.Context, stockOrgId, stockorgField.RefFormDynamicObjectType);
                foreach (DynamicObject orderentry in billdata["SaleOrderEntry"] as DynamicObjectCollection)
                {
                    stockorgField.RefIDDynamicProperty.SetValue(orderentry, stockOrgId);
                    stockorgField.DynamicProperty.SetValue(orderentry, balStockOrgObj);
                }
            }
        }

        /// <summary>
        /// 设置本位币，汇率类型和汇率
        /// </summary>
        /// <param name="billdata"></param>
        private void SetLocalCurrAndExchangeTypeAndExchangeRate(ExtendedDataEntity billdata)
        {
            // First() throws if the order has no finance row.
            DynamicObject finobj = (billdata["SaleOrderfinance"] as DynamicObjectCollection).First();

            //设置本位币，汇率类型，汇率
            long saleOrgId = Convert.ToInt64(billdata["SaleOrgId_Id"]);
            long settCurrId = Convert.ToInt64(finobj["SettleCurrId_Id"]);
            ICommonService ic = ServiceHelper.GetService<ICommonService>();
            //设置本位币
            finobj["LocalCurrId_Id"] = ic.GetDefaultCurrencyByBizOrgID(Context, saleOrgId);
            finobj["ExchangeTypeId_Id"] = ic.GetDefaultExchangeTypeByBizOrgID(Context, saleOrgId);
            IFINServiceForCommon finservice = Kingdee.K3.BD.Contracts.ServiceFactory.GetService<IFINServiceForCommon>(this.Context);
            try
            {
                DateTime currdate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(Context);
                // The rate is fetched from local currency to settlement currency, using the system
                // date as both date arguments. Key is the rate and Value is the number of
                // decimals.
                KeyValuePair<decimal, int> r1 = finservice.GetExchangeBusRateAndDecimal(this.Context, Convert.ToInt64(finobj["LocalCurrId_Id"]), Convert.ToInt64(finobj["SettleCurrId_Id"]), Convert.ToInt64(finobj["ExchangeTypeId_Id"]), currdate, currdate);
                // Math.Round uses banker's rounding by default: with Value 4, 6.123456 becomes
                // 6.1235 and 6.12345 becomes 6.1234.
                finobj["ExchangeRate"] = Math.Round(r1.Key, r1.Value);
            }
            finally
            {
                // The finally block closes the financial service even when the rate lookup throws.
                Kingdee.K3.BD.Contracts.ServiceFactory.CloseService(finservice);
            }
        }
    }
}
