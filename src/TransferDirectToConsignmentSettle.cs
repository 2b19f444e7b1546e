/*
 * Copies header data from the source documents onto consignment settlement bills created by
 * conversion, and sets each bill's settlement exchange rate. After links are built,
 * OnAfterCreateLink gathers the source entry ids from every selected-bill entry's link rows. It
 * runs one query that resolves those ids to the receiver, settler, payer, location, contact and
 * address of the linked sales order or delivery notice, and passes the matching rows to
 * SetHeadFieldValue for each header. It then fills in a default receiver, delivery location and
 * contact on headers that still lack them. OnAfterFieldMapping, a separate event, sets each
 * header's exchange rate from the bill date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.App.Data;
using Kingdee.K3.SCM.App.Utils;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 直销订单生成委托代销结算单服务插件
    /// </summary>
    [Description("直销订单生成委托代销结算单服务插件")]
    public class TransferDirectToConsignmentSettle : Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.AbstractConvertPlugIn
    {
        //关联生成目标单后，根据源单携带收货方、结算方、付款方等表头信息
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            // SID on each link row holds a source entry id. Ids from all headers are pooled so
            // that one database round trip serves the whole batch; duplicates are kept here and
            // removed in the query method.
            List<long> lstStkEntryIds = new List<long>();
            Kingdee.BOS.Core.ExtendedDataEntity[] selBillEntity = e.TargetExtendedDataEntities.FindByEntityKey("FSelBillEntity");
            foreach (var extSelbill in selBillEntity)
            {
                foreach (DynamicObject dySelBillEntry_link in extSelbill.DataEntity["FSelBillEntity_Link"] as DynamicObjectCollection)
                {
                    lstStkEntryIds.Add(Convert.ToInt64(dySelBillEntry_link["SID"]));
                }
            }
            // Each result row carries FSTKEntryID, the link entry id it was found through, which
            // is how rows are matched back to the entries below.
            var lstSourceInfo = GetStkTransDirectSourceInfo(e.Context, lstStkEntryIds);
            List<DynamicObject> lstSourcelist = null;
            HashSet<int> filledHeads = new HashSet<int>();
            foreach (var item in selBillEntity)
            {
                // Keeps only the rows whose link entry id equals some SID in this entry's own link
                // rows, so each header is filled from its own sources. If an entry's ids found
                // nothing, lstSourcelist is empty and its header is left untouched here.
                lstSourcelist = lstSourceInfo.Where(p => FindInLk(Convert.ToInt64(p["FSTKEntryID"]), item.DataEntity["FSelBillEntity_Link"] as DynamicObjectCollection)).ToList();
                // Each header is written once, by its first selected-bill entry that found
                // sources.
                if (lstSourcelist.Count > 0&&filledHeads.Add(item.DataEntityIndex))
                {
                    // DataEntityIndex is passed through and used in SetHeadFieldValue to index the
                    // FBillHead entities, which selects the header that receives the values.
                    SetHeadFieldValue(e.Context, item.DataEntityIndex, e.TargetExtendedDataEntities, lstSourcelist, e.TargetBusinessInfo);
                }
            }
            //收货方为空时，将客户ID作为收货方ID
            var FBillHead = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            foreach (var item in FBillHead)
            {
                // This runs after the source values were copied, so a receiver taken from the
                // source is kept. Only a header that has a customer but no receiver falls back to
                // the customer.
                long custId = Convert.ToInt64(item.DataEntity["CustId_Id"]);
                long receiveId = Convert.ToInt64(item.DataEntity["ReceiveId_Id"]);
                if (custId > 0 && receiveId <= 0)
                {
                    // The id is written directly and then again through the field helper, the same
                    // pairing that SetHeadFieldValue uses.
                    item.DataEntity["ReceiveId_Id"] = custId;
                    BaseDataField field = e.TargetBusinessInfo.GetField("FReceiveId") as BaseDataField;
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(this.Context, field, item.DataEntity, custId);
                }
                //如果收货地、收货联系人为空，设置默认值
                DynamicObject objReceiver = item.DataEntity["ReceiveId"] as DynamicObject;
                // Read again so that a receiver assigned just above counts as present.
                receiveId = Convert.ToInt64(item.DataEntity["ReceiveId_Id"]);
                // Stays null unless a location is chosen in this pass. The contact step below
                // depends on that: a header that already had a location takes its contact from the
                // customer default, not from a location.
                DynamicObject objHeadLoc = null;
                // A location is given only to a header that has a receiver object loaded and no
                // delivery location yet.
                if (objReceiver != null && receiveId > 0 && Convert.ToInt64(item.DataEntity["HEADLOCID_Id"]) <= 0)
                {
                    //默认取最后一个启用的记录，存在默认收货方的取默认收货方
                    DynamicObjectCollection dyccCustContact = objReceiver["BD_CUSTCONTACT"] as DynamicObjectCollection;
                    // Walking from the end, every used entry replaces the candidate, and the walk
                    // stops at the first used entry flagged as default consignee. Without such a
                    // flag, the pick ends on the used entry with the lowest index: entries [A
                    // used, B used, C unused] with no default yield A; if B were the default, the
                    // walk would stop at B.
                    for (int i = dyccCustContact.Count() - 1; i >= 0; i--)
                    {
                        if (Convert.ToBoolean(dyccCustContact[i]["IsUsed"]))
                        {
                            objHeadLoc = dyccCustContact[i];
                            //存在默认收货方设置为默认收货地
                            if (Convert.ToBoolean(dyccCustContact[i]["IsDefaultConsignee"]))
                            {
                                break;
                            }
                        }
                    }
                    // If there is no used entry, or the chosen one has a non-positive Id, the
                    // location and address stay as they were.
                    long headLocId = objHeadLoc == null ? 0 : Convert.ToInt64(objHeadLoc["Id"]);
                    if (objHeadLoc != null && headLocId > 0)
                    {
                        FieldUtils.SetBaseDataFieldValue(this.Context, e.TargetBusinessInfo.GetField("FHeadLocId") as BaseDataField, item.DataEntity, headLocId);
                        // The address is copied only when the contact entry type has an ADDRESS
                        // property and the header address is blank, so an address already carried
                        // over from the source is not overwritten.
                        if (objHeadLoc.DynamicObjectType.Properties.ContainsKey("ADDRESS")
                            && ObjectUtils.IsNullOrEmptyOrWhiteSpace(item.DataEntity["RECEIVEADDRESS"]))
                        {
                            item.DataEntity["RECEIVEADDRESS"] = objHeadLoc["ADDRESS"];
                        }
                    }
                }
                // A contact set from the source in SetHeadFieldValue is kept; only a missing
                // contact is defaulted.
                if (Convert.ToInt64(item.DataEntity["ReceiveContact_Id"]) <= 0)
                {
                    //存在收货地时，收货联系人取收货地的联系人
                    if (objHeadLoc != null)
                    {
                        // The location's contact id may be zero; it is written as it is.
                        long connact = Convert.ToInt64(objHeadLoc["TContact_Id"]);
                        FieldUtils.SetBaseDataFieldValue(this.Context, e.TargetBusinessInfo.GetField("FReceiveContact") as BaseDataField, item.DataEntity, connact);
                    }
                    else
                    {
                        // Zero is written when the receiver lacks the extension collection, the
                        // collection is empty, or its first row has no default contact.
                        long connact = 0;
                        //取客户->客户地址的默认联系人属性
                        if (objReceiver != null && objReceiver.DynamicObjectType.Properties.Contains("BD_CUSTOMEREXT"))
                        {
                            DynamicObjectCollection dyccCustomExt = objReceiver["BD_CUSTOMEREXT"] as DynamicObjectCollection;
                            if (dyccCustomExt.Count() > 0)
                            {
                                // Only the first extension row is consulted.
                                DynamicObject ccustomExt = dyccCustomExt[0];
                                if (ccustomExt.DynamicObjectType.Properties.Contains("DefaultContact"))
                                {
                                    var defaltContact = ccustomExt["DefaultContact"] as DynamicObject;
                                    connact = defaltContact == null ? 0 : Convert.ToInt64(defaltContact["Id"]);
                                }
                            }
                        }
                        FieldUtils.SetBaseDataFieldValue(this.Context, e.TargetBusinessInfo.GetField("FReceiveContact") as BaseDataField, item.DataEntity, connact);
                    }
                }
            }

        }
        /// <summary>
        /// Computes the settlement exchange rate of every converted header, using the first row of
        /// its settlement finance collection. If the settle and local currencies are equal, the
        /// rate is 1 and no service call is made. Otherwise it fetches the rate of the header's
        /// exchange type from settle to local currency on the bill date and rounds it to the
        /// precision returned with it; for example, Key 6.912345 with Value 4 gives 6.9123.
        /// </summary>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            Kingdee.BOS.Core.ExtendedDataEntity[] extHeadEntities = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            // With no header entities there is nothing to compute.
            if (extHeadEntities == null)
            {
                return;
            }
            DynamicObject dyLocalCurrency = null;
            DynamicObject dyExchangeType = null;
            DynamicObject dySettleCurrency = null;
            DynamicObject dySettleCurrFinance = null;
            //按单据日期计算结算汇率
            foreach (var extHeadEntity in extHeadEntities)
            {
                dySettleCurrFinance = (extHeadEntity.DataEntity["SaleCconsignSettleFinance"]as DynamicObjectCollection)[0];
                dyLocalCurrency = dySettleCurrFinance["LocalCurrId"] as DynamicObject;
                dyExchangeType = dySettleCurrFinance["ExchangeTypeId"] as DynamicObject;
                dySettleCurrency = dySettleCurrFinance["SettleCurrId"] as DynamicObject;
                // A header missing local currency, exchange type or settle currency keeps its rate;
                // the headers after it are still calculated.
                if (dyLocalCurrency == null || dyExchangeType == null || dySettleCurrency == null)
                {
                    continue;
                }
                long localCurId = Convert.ToInt64(dyLocalCurrency["Id"]);
                long exchgType = Convert.ToInt64(dyExchangeType["Id"]);
                long setCurrId = Convert.ToInt64(dySettleCurrency["Id"]);
                // Currencies are compared by id, so "same currency" means an identical id.
                if (localCurId == setCurrId)
                {
                    dySettleCurrFinance["ExchangeRate"] = 1;
                    continue;
                }
                // The bill date is passed as both ends of the date range sent to the service.
                DateTime billDate = Convert.ToDateTime(extHeadEntity.DataEntity["Date"]);
                var commonServ = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
                //按汇率类型取结算币别到本位币的汇率
                var exchgRateSets = commonServ.GetExchangeRateAndDecimal(this.Context, setCurrId, localCurId, exchgType, billDate, billDate);
                //按汇率精度四舍五入
                dySettleCurrFinance["ExchangeRate"] = Math.Round(exchgRateSets.Key, Convert.ToInt16(exchgRateSets.Value));
            }
        }

        /// <summary>
        /// Copies the receiver, settler, payer, contact, location and address from the first source
        /// row onto the FBillHead entity at DataEntityIndex; later rows are ignored. The field
        /// helper is called only for positive ids.
        /// </summary>
        private void SetHeadFieldValue(Context ctx, int DataEntityIndex, Kingdee.BOS.Core.ExtendedDataEntitySet HeadEntitySet, List<DynamicObject> lstSourcelist, Kingdee.BOS.Core.Metadata.BusinessInfo info)
        {
            // A null entity set means there is no header to fill.
            if (HeadEntitySet == null)
            {
                return;
            }
            var ext = HeadEntitySet.FindByEntityKey("FBillHead");
            var extentryEntity = HeadEntitySet.FindByEntityKey("SubHeadEntity");
            DynamicObject head = null;
            // With no FBillHead entities, nothing is written.
            if (ext != null && ext.Count() > 0)
            {
                head = ext[DataEntityIndex].DataEntity;
                BaseDataField field = info.GetField("FReceiveId") as BaseDataField;
                BaseDataField field1 = info.GetField("FSettleId") as BaseDataField;
                BaseDataField field2 = info.GetField("FChargeId") as BaseDataField;
                BaseDataField field3 = info.GetField("FReceiveContact") as BaseDataField;
                BaseDataField field4 = info.GetField("FHeadLocId") as BaseDataField;
                // Each _Id property receives the source value unchanged. For example, FRECEIVERID
                // 0 sets the receiver id to 0 and skips the helper, which leaves the receiver for
                // the customer fallback in OnAfterCreateLink.
                head["ReceiveId_Id"] = lstSourcelist[0]["FRECEIVERID"];
                if (Convert.ToInt64(lstSourcelist[0]["FRECEIVERID"]) > 0)
                {
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(ctx, field, head, Convert.ToInt64(lstSourcelist[0]["FRECEIVERID"]));
                }
                head["SettleId_Id"] = lstSourcelist[0]["FSettleId"];
                if (Convert.ToInt64(lstSourcelist[0]["FSettleId"]) > 0)
                {
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(ctx, field1, head, Convert.ToInt64(lstSourcelist[0]["FSettleId"]));
                }
                head["ChargeId_Id"] = lstSourcelist[0]["FPAYERID"];
                if (Convert.ToInt64(lstSourcelist[0]["FPAYERID"]) > 0)
                {
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(ctx, field2, head, Convert.ToInt64(lstSourcelist[0]["FPAYERID"]));
                }
                //增加收货地，收货地址，收货联系人的取值
                head["ReceiveContact_Id"] = lstSourcelist[0]["FRECCONTACTID"];
                if (Convert.ToInt64(lstSourcelist[0]["FRECCONTACTID"]) > 0)
                {
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(ctx, field3, head, Convert.ToInt64(lstSourcelist[0]["FRECCONTACTID"]));
                }
                head["HeadLocId_Id"] = lstSourcelist[0]["FHEADLOCID"];
                if (Convert.ToInt64(lstSourcelist[0]["FHEADLOCID"]) > 0)
                {
                    Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(ctx, field4, head, Convert.ToInt64(lstSourcelist[0]["FHEADLOCID"]));
                }
                // The address is copied even when empty. OnAfterCreateLink refills it only from a
                // chosen location that has an address, and only while this value is blank.
                head["RECEIVEADDRESS"] = lstSourcelist[0]["FRECEIVEADDRESS"];
            }
        }

        /// <summary>
        /// Returns one row per link row of the given transfer-in entries, each with the entry id as
        /// FSTKEntryId plus header data from its source. The first branch covers links whose source
        /// table is the sales order entry table, and the second covers links from the delivery
        /// notice entry table. Sales order columns are aliased so that both branches share the same
        /// column names. A link to any other table yields no row.
        /// </summary>
        private DynamicObjectCollection GetStkTransDirectSourceInfo(Context ctx, List<long> stkEntryIds)
        {
            //通过实际出库单反写后的来源关系获取到已生成过的销售订单信息
            #region SQL
            string strSQL = @"Select STKLK.FEntryId as FSTKEntryId,SO.FCustId as FCustomerId,SO.FReceiveid as FRECEIVERID,SO.FSettleId,SO.FChargeId as FPAYERID,
                SO.FHEADLOCID,SO.FRECCONTACTID,SO.FRECEIVEADDRESS
                 From T_STK_STKTRANSFERINENTRY_LK STKLK
                Inner Join t_Sal_OrderEntry SOE on SOE.FENTRYID=STKLK.FSid and STKLK.FSTableName='T_SAL_ORDERENTRY'      
                Inner Join t_Sal_Order SO on SO.FID=SOE.Fid    
                Where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B WHERE B.FID=STKLK.FEntryId)
                Union all
                Select STKLK.FEntryId as FSTKEntryId,DNO.FCustomerId,DNO.FRECEIVERID,DNO.FSettleId,DNO.FPAYERID,
                DNO.FHEADLOCID,DNO.FRECCONTACTID,DNO.FRECEIVEADDRESS
                From T_STK_STKTRANSFERINENTRY_LK STKLK
                Inner Join t_Sal_DeliveryNoticeEntry DNE on DNE.FENTRYID=STKLK.FSid and STKLK.FSTableName='T_SAL_DELIVERYNOTICEENTRY'
                Inner Join t_Sal_DeliveryNotice DNO on DNO.FId=DNE.FID
                Where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID1,',',1)) B WHERE B.FID=STKLK.FEntryId)
                ";
            #endregion
            List<SqlParam> pars = new List<SqlParam>();
            // Duplicates are removed before binding. The same array is bound under two names
            // because each branch of the union refers to its own parameter.
            pars.Add(new SqlParam("@FENTRYID", KDDbType.udt_inttable, stkEntryIds.Distinct().ToArray()));
            pars.Add(new SqlParam("@FENTRYID1", KDDbType.udt_inttable, stkEntryIds.Distinct().ToArray()));
            // Rows come back as dynamic objects keyed by the column aliases, which
            // OnAfterCreateLink and SetHeadFieldValue read by name.
            return DBUtils.ExecuteDynamicObject(ctx, strSQL, null, null, System.Data.CommandType.Text, pars.ToArray());
        }

        /// <summary>
        /// Linear scan that returns true when any link row's SID equals p, and false for an empty
        /// collection.
        /// </summary>
        private bool FindInLk(long p, DynamicObjectCollection dylkList)
        {
            foreach (var item in dylkList)
            {
                if (p == Convert.ToInt64(item["SID"]))
                    return true;
            }
            return false;
        }
    }
}
