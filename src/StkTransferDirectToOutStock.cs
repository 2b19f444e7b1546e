/*
 * Fills a sales outbound bill created by pushing down a direct transfer bill with values from the
 * sales order or delivery notice behind each transfer row. OnAfterCreateLink reads the transfer
 * entry ids from each target row's link data and fetches the matching source rows with one query
 * in GetStkTransDirectSourceInfo. For each target row it keeps the source rows whose transfer
 * entry id is among that row's links, fills the bill header and finance sub-header once per bill
 * through SetHeadFieldValue, and fills the row's prices, customer material, tax combination and
 * tax details through SetRowValueBySource. Scalar values always come from the first matched source
 * row; the tax detail list uses every matched row.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("下推调拨直接出库单")]
    public class StkTransferDirectToOutStock : AbstractConvertPlugIn
    {
        /// <summary>
        /// 创建下游单据后，填充下游单据头部关联组织及基础资料字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            // Gathers the SID of every link record on every target row; these are transfer entry
            // ids and become the query filter.
            List<long> FEntryIDs = new List<long>();
            ExtendedDataEntity[] HeadEntitySet = e.TargetExtendedDataEntities.FindByEntityKey("FEntity"); //销售出库
            foreach (ExtendedDataEntity ext in HeadEntitySet)
            {
                foreach (DynamicObject dylk in ext.DataEntity["FEntity_Link"] as DynamicObjectCollection)  //关系
                {
                    FEntryIDs.Add(Convert.ToInt64(dylk["SID"]));
                }
            }
            // The query left joins the source tax table, so one transfer entry can give several
            // rows, one per tax detail row of its source entry, each repeating the same header and
            // price values.
            DynamicObjectCollection dyCollection = GetStkTransDirectSourceInfo(e.Context, FEntryIDs);
            List<DynamicObject> list = null;
            // Holds the DataEntityIndex of each bill whose header has been filled, so later rows
            // of the same bill skip SetHeadFieldValue.
            HashSet<int> filledHeads = new HashSet<int>();

            foreach (ExtendedDataEntity item in HeadEntitySet)
            {
                // Keeps the source rows whose FSTKEntryID equals a SID in this target row's links;
                // a row linked to two transfer entries gets the source rows of both.
                list = dyCollection.Where(p => FindInLk(Convert.ToInt64(p["FSTKEntryID"]), item.DataEntity["FEntity_Link"] as DynamicObjectCollection)).ToList();
                if (list.Count > 0)
                {
                    // Each header is filled once, from its first target row that finds a match.
                    if (filledHeads.Add(item.DataEntityIndex))
                    {
                        SetHeadFieldValue(e.Context, item.DataEntityIndex, e.TargetExtendedDataEntities, list, e.TargetBusinessInfo);
                    }
                    // Row values are set on every target row that found a match, not only the
                    // first of each bill.
                    SetRowValueBySource(e.Context, item, list, e.TargetBusinessInfo);
                }
            }
        }

        /// <summary>
        /// Returns true when any link record's SID equals p; an empty link collection gives false.
        /// </summary>
        private bool FindInLk(long p, DynamicObjectCollection dylkList)
        {
            foreach (DynamicObject dylk in dylkList)
            {
                if (p == Convert.ToInt64(dylk["SID"]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 销售出库头部赋值
        /// 根据调拨单分组后只存在一条发货通知号和订单行ID，在此处赋值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="HeadEntitySet"></param>
        private void SetHeadFieldValue(Context ctx, int DataEntityIndex, ExtendedDataEntitySet HeadEntitySet, List<DynamicObject> lstSourcelist, BusinessInfo info)
        {
            // A null entity set leaves the headers unchanged.
            if (HeadEntitySet == null)
            {
                return;
            }
            // Both header entities are looked up by key and indexed with the same DataEntityIndex,
            // so position i in each array is taken to be the same bill.
            ExtendedDataEntity[] FBillHeads = HeadEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] SubHeadEntitys = HeadEntitySet.FindByEntityKey("SubHeadEntity");
            DynamicObject dyTargetFBillHeads = null;

            if (FBillHeads != null && FBillHeads.Count() > 0)
            {
                dyTargetFBillHeads = FBillHeads[DataEntityIndex].DataEntity;

                BaseDataField customerField = info.GetField("FCustomerID") as BaseDataField;
                BaseDataField saleOrgIdField = info.GetField("FSaleOrgId") as BaseDataField;
                BaseDataField salesManIdField = info.GetField("FSalesManID") as BaseDataField;
                BaseDataField salesGroupIdField = info.GetField("FSalesGroupID") as BaseDataField;
                BaseDataField saleDeptIdField = info.GetField("FSaleDeptID") as BaseDataField;
                BaseDataField receiverIdField = info.GetField("FReceiverID") as BaseDataField;
                BaseDataField settleIdField = info.GetField("FSettleID") as BaseDataField;
                BaseDataField payerIdField = info.GetField("FPayerID") as BaseDataField;

                // Customer and sale org get both the id and the loaded base data object with no
                // check on the value.
                dyTargetFBillHeads["CustomerID_Id"] = lstSourcelist[0]["FCustomerID"];
                FieldUtils.SetBaseDataFieldValue(ctx, customerField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FCustomerID"]));

                dyTargetFBillHeads["SaleOrgId_Id"] = lstSourcelist[0]["FSaleOrgId"];
                FieldUtils.SetBaseDataFieldValue(ctx, saleOrgIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSaleOrgId"]));

                // For salesman and the fields below, the raw id is always copied, but the base
                // data object is loaded only when the id is above 0, so a 0 id leaves only the id
                // set.
                dyTargetFBillHeads["SalesManID_Id"] = lstSourcelist[0]["FSalerID"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FSalerID"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, salesManIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSalerID"]));
                }

                dyTargetFBillHeads["SalesGroupID_Id"] = lstSourcelist[0]["FSaleGroupId"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FSaleGroupId"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, salesGroupIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSaleGroupId"]));
                }

                dyTargetFBillHeads["SaleDeptID_Id"] = lstSourcelist[0]["FSaleDeptID"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FSaleDeptID"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, saleDeptIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSaleDeptID"]));
                }

                dyTargetFBillHeads["ReceiverID_Id"] = lstSourcelist[0]["FReceiverID"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FReceiverID"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, receiverIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FReceiverID"]));
                }

                dyTargetFBillHeads["SettleID_Id"] = lstSourcelist[0]["FSettleID"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FSettleID"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, settleIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSettleID"]));
                }

                dyTargetFBillHeads["PayerID_Id"] = lstSourcelist[0]["FPayerID"];
                if (Convert.ToInt64(Convert.ToInt64(lstSourcelist[0]["FPayerID"])) > 0)
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, payerIdField, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FPayerID"]));
                }
            }
            // The finance sub-header is filled on its own, so it is filled even when no FBillHead
            // entities were found.
            if (SubHeadEntitys != null && SubHeadEntitys.Count() > 0)
            {
                dyTargetFBillHeads = SubHeadEntitys[DataEntityIndex].DataEntity;

                BaseDataField settleCurr = info.GetField("FSettleCurrId") as BaseDataField;
                BaseDataField localCurr = info.GetField("FLocalCurrId") as BaseDataField;
                BaseDataField exchangeTypeId = info.GetField("FExchangeTypeId") as BaseDataField;
                OrgField SettleOrg = info.GetField("FSETTLEORGID") as OrgField; // 结算组织


                // A source value whose text is "1" gives true; any other value gives false.
                dyTargetFBillHeads["IsIncludedTax"] = (lstSourcelist[0]["FIsIncludedTax"]).ToString() == "1" ? true : false;

                dyTargetFBillHeads["SettleCurrId_Id"] = lstSourcelist[0]["FSettleCurrId"];
                FieldUtils.SetBaseDataFieldValue(ctx, settleCurr, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSettleCurrId"]));

                dyTargetFBillHeads["LocalCurrId_Id"] = lstSourcelist[0]["FLocalCurrId"];
                FieldUtils.SetBaseDataFieldValue(ctx, localCurr, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FLocalCurrId"]));

                dyTargetFBillHeads["ExchangeTypeId_Id"] = lstSourcelist[0]["FExchangeTypeId"];
                FieldUtils.SetBaseDataFieldValue(ctx, exchangeTypeId, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FExchangeTypeId"]));

                dyTargetFBillHeads["SETTLEORGID_Id"] = lstSourcelist[0]["FSETTLEORGID"];
                // The settlement org is an org field, not a base data field, but it is filled the
                // same way through FieldUtils.
                FieldUtils.SetBaseDataFieldValue(ctx, SettleOrg, dyTargetFBillHeads, Convert.ToInt64(lstSourcelist[0]["FSETTLEORGID"]));

                // The exchange rate is copied as read, with no conversion.
                dyTargetFBillHeads["ExchangeRate"] = lstSourcelist[0]["FExchangeRate"];
            }
        }

        /// <summary>
        /// 下推销售出库单，携带赋值
        /// 解决源单不同取值字段存在差异的内容
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="item"></param>
        /// <param name="lstSourcelist"></param>
        /// <param name="info"></param>
        private void SetRowValueBySource(Context ctx, ExtendedDataEntity item, List<DynamicObject> lstSourcelist, BusinessInfo info)
        {
            // A null or empty source list leaves the row unchanged.
            if (lstSourcelist != null && lstSourcelist.Count() > 0)
            {
                TaxCombinationField taxCombinationFields = info.GetField("FTaxCombination") as TaxCombinationField;

                BaseDataField priceUnitIdField = info.GetField("FPriceUnitId") as BaseDataField;
                BaseDataField TaxRateField = info.GetField("FTaxRateId") as BaseDataField;
                BaseDataField CustMatIdField = info.GetField("FCustMatId") as BaseDataField; // 客户物料编码;

                DynamicObject dyItem = item.DataEntity;

                // 价格
                dyItem["Price"] = Convert.ToDecimal(lstSourcelist[0]["FPrice"]);
                // Prices, rates and the price coefficient are converted to decimal from the first
                // matched source row.
                dyItem["TaxPrice"] = Convert.ToDecimal(lstSourcelist[0]["FTaxPrice"]);
                dyItem["SysPrice"] = Convert.ToDecimal(lstSourcelist[0]["FSysPrice"]);
                dyItem["LimitDownPrice"] = Convert.ToDecimal(lstSourcelist[0]["FLimitDownPrice"]);
                dyItem["TaxRate"] = Convert.ToDecimal(lstSourcelist[0]["FTaxRate"]);
                dyItem["DiscountRate"] = Convert.ToDecimal(lstSourcelist[0]["FDiscountRate"]);
                dyItem["CustMatId_Id"] = lstSourcelist[0]["FMapId"];
                // The customer material object is loaded, by the FMapId text, only when FMapId is
                // not null, empty or blank; the id itself is always copied.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(lstSourcelist[0]["FMapId"]))
                {
                    FieldUtils.SetBaseDataFieldValue(ctx, CustMatIdField, dyItem, lstSourcelist[0]["FMapId"].ToString());
                }

                // 税组合
                dyItem["TaxCombination_Id"] = lstSourcelist[0]["FTaxCombination"];
                // The tax combination id decides below whether the tax detail rows are rebuilt.
                long taxcomb = Convert.ToInt64(lstSourcelist[0]["FTaxCombination"]);
                FieldUtils.SetBaseDataFieldValue(ctx, taxCombinationFields, dyItem, taxcomb);


                dyItem["PriceCoefficient"] = Convert.ToDecimal(lstSourcelist[0]["FPriceCoefficient"]);
                dyItem["PriceUnitId_Id"] = lstSourcelist[0]["FPriceUnitId"];
                FieldUtils.SetBaseDataFieldValue(ctx, priceUnitIdField, dyItem, Convert.ToInt64(lstSourcelist[0]["FPriceUnitId"]));


                // IsFree follows the same "1" text check as IsIncludedTax.
                dyItem["IsFree"] = (lstSourcelist[0]["FIsFree"]).ToString() == "1" ? true : false;

                DynamicObjectCollection dyTaxInfo = dyItem["SAL_OUTSTOCKENTRYTAX"] as DynamicObjectCollection;
                Entity entity = info.GetEntity("FTaxDetailSubEntity");

                // With a tax combination above 0, the row's existing tax detail rows are cleared
                // and rebuilt from the matched source rows; with 0 they are left as they are.
                if (taxcomb > 0)
                {
                    dyTaxInfo.Clear();
                    foreach (DynamicObject dySubSource in lstSourcelist)
                    {
                        // Source rows whose left joined tax detail has no Ftaxrateid add no tax
                        // row.
                        if (dySubSource["Ftaxrateid"] != null)
                        {
                            // Each new row is created from the FTaxDetailSubEntity type, and then
                            // gets its tax rate base data, rate and cost percent from its own
                            // source row.
                            DynamicObject dyNewRow = new DynamicObject(entity.DynamicObjectType);
                            dyNewRow["taxrateid_Id"] = dySubSource["Ftaxrateid"];
                            FieldUtils.SetBaseDataFieldValue(ctx, TaxRateField, dyNewRow, Convert.ToInt64(dySubSource["Ftaxrateid"]));
                            dyNewRow["taxrate"] = dySubSource["FSubTaxRate"];
                            dyNewRow["costpercent"] = dySubSource["Fcostpercent"];
                            // The three withholding and VAT flags use the "1" text check, so any
                            // other value, including null read as text, gives false.
                            dyNewRow["sellerwithholding"] = (dySubSource["Fsellerwithholding"]).ToString() == "1" ? true : false;
                            dyNewRow["buyerwithholding"] = (dySubSource["Fbuyerwithholding"]).ToString() == "1" ? true : false;
                            dyNewRow["vat"] = (dySubSource["Fvat"]).ToString() == "1" ? true : false;
                            dyTaxInfo.Add(dyNewRow);
                        }
                    }
                }
            }
        }

        #region 私有方法 
        /// <summary> 根据调拨单内码取出下推销售出库单源单（调拨单）信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="stkEntryIds"></param>
        /// <returns></returns>
        private DynamicObjectCollection GetStkTransDirectSourceInfo(Context ctx, List<long> stkEntryIds)
        {
            // Runs one UNION ALL query for the given transfer entry ids, one branch per source
            // type.
            IDBService service = ServiceFactory.GetDBService(ctx);

            // The first branch takes link rows whose source table is the sales order entry and
            // reads customer, org, finance and price values from the order tables; the second
            // branch does the same for delivery notice entries. Column aliases match so both
            // branches give the same field names, such as FSTKEntryId, FMapId and FSubTaxRate,
            // which the callers read.
            var stkSql = @"
                Select STKLK.FEntryId as FSTKEntryId,SO.FCustId as FCustomerId,SO.FReceiveid as FRECEIVERID,SO.FSettleId,SO.FChargeId as FPAYERID,
                SO.FSaleOrgId,SOEF.FSettleOrgId,SO.FSalerId,SO.FSaleGroupId,SO.FSaleDeptId,
                SOFin.FSettleCurrId,SOFin.FLocalCurrId,SOFin.FExchangeTypeId,SOFin.FExchangeRate,SOE.FMapId,
                SOFin.FIsIncludedTax,SOEF.FPRICE as FPrice,SOEF.FTaxPrice as FTaxPrice,SOEF.FSysPrice,SOEF.FLimitDownPrice,
                SOEF.FTaxCombination,SOEF.FTaxRate,SOEF.FDiscountRate,SOEF.FPriceCoefficient,SOEF.FPriceUnitId,SOEF.FIsFree,
                SOETax.Ftaxrateid,SOETax.Ftaxrate as FSubTaxRate,SOETax.Fcostpercent,SOETax.Fsellerwithholding,SoeTax.Fbuyerwithholding,SOETax.Fvat
                 From T_STK_STKTRANSFERINENTRY_LK STKLK
                Inner Join t_Sal_OrderEntry_F SOEF on SOEF.FENTRYID=STKLK.FSid and STKLK.FSTableName='T_SAL_ORDERENTRY'
                Inner Join t_Sal_OrderEntry SOE on SOE.FENTRYID=SOEF.FENTRYID
                Inner Join t_Sal_OrderFin SOFin on SOFin.FID=SOEF.Fid  
                Inner Join t_Sal_Order SO on SO.FID=SOEF.Fid  
                Left Join T_SAL_ORDERENTRYTAX SOETax on SOETax.FEntryid=SOEF.FEntryId
                Where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B WHERE B.FID=STKLK.FEntryId) 
                Union all
                Select STKLK.FEntryId as FSTKEntryId,DNO.FCustomerId,DNO.FRECEIVERID,DNO.FSettleId,DNO.FPAYERID,DNO.FSaleOrgId,DNF.FSettleOrgId,
                DNO.FSalesManID as FSalerId,DNO.FSaleGroupID,DNO.FSaleDeptID,
                DNF.FSettleCurrID,DNF.FLocalCurrID,DNF.FExchangeTypeID,DNF.FExchangeRate,DNE.FCustMatID as FMapId,
                DNF.FIsIncludedTax,DNEF.FPRICE as FPrice,DNEF.FTaxPrice as FTaxPrice,DNEF.FSysPrice,DNEF.FLimitDownPrice,
                DNEF.FTaxCombination, DNEF.FTaxRate,DNEF.FDiscountRate,DNEF.FPriceCoefficient,DNEF.FPriceUnitId,DNEF.FIsFree,
                DNETax.Ftaxrateid,DNETax.Ftaxrate as FSubTaxRate,DNETax.Fcostpercent,DNETax.Fsellerwithholding,DNETax.Fbuyerwithholding,DNETax.Fvat
                From T_STK_STKTRANSFERINENTRY_LK STKLK
                Inner Join t_Sal_DeliveryNoticeEntry_F DNEF on DNEF.FENTRYID=STKLK.FSid and STKLK.FSTableName='T_SAL_DELIVERYNOTICEENTRY'
                Inner Join t_Sal_DeliveryNoticeEntry DNE on DNE.FENTRYID=DNEF.FENTRYID
                Inner Join t_Sal_DeliveryNoticeFin DNF on DNF.FID=DNEF.FId  
                Inner Join t_Sal_DeliveryNotice DNO on DNO.FId=DNF.FID
                Left Join T_SAL_DELIVERYNOTICEENTRYTAX DNETax on DNETax.FEntryid=DNEF.FEntryId
                Where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B WHERE B.FID=STKLK.FEntryId) ";

            List<SqlParam> para = new List<SqlParam>();
            // The entry ids go in as an int table parameter, which fn_StrSplit unpacks on the
            // database side for the EXISTS filter in both branches.
            para.Add(new SqlParam("@FENTRYID", KDDbType.udt_inttable, stkEntryIds.ToArray()));
            return service.ExecuteDynamicObject(ctx, stkSql, null, null, CommandType.Text, para.ToArray());
        }
        #endregion

    }
}
