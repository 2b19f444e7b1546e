/*
 * Plugs into the push from sales order to outbound stock bill, adjusting the source filter, the
 * selection, the source data and the generated bills at each conversion hook. OnParseFilter
 * narrows which order entries can be pushed. OnInSelectedRow widens a hand-picked selection to the
 * rest of each suite. OnGetSourceData and OnGetDrawSourceData set m_DeliveryByPlan from the bill
 * type parameter "ControlByPlan". OnBeforeGroupBy and OnAfterCreateLink read that flag afterwards,
 * so it stays false unless one of those two hooks ran first with data. After mapping and linking,
 * the bills get owners, exchange rates, plan-based quantities, delivery locations and logistics
 * trace rows, and AfterConvert makes duplicated suite row ids unique.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.K3.SCM.Contracts;
using ICommonService = Kingdee.K3.SCM.Contracts.ICommonService;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售订单至出库单下推插件
    /// </summary>
    [Description("销售订单至出库单下推插件")]
    public class SaleOrderToOutStock : AbstractConvertPlugIn
    {
        /// <summary>
        /// 参考交货计划执行参数
        /// </summary>
        private bool m_DeliveryByPlan = false;
        /// <summary>
        /// Database service shared by SetResultByDeliveryPlan and TakeTrace; whichever runs first
        /// creates it, and later calls reuse it.
        /// </summary>
        private IDBService service = null;
        /// <summary>
        /// View service used to load base data objects by id; it is created on first need in
        /// SetResultByDeliveryPlan or TakeTrace and then reused.
        /// </summary>
        private IViewService bizservice;
        /// <summary>
        /// 单据类型Id
        /// </summary>
        private string m_BillTypeId = string.Empty;

        /// <summary>
        /// 查询过滤
        /// </summary>
        /// <param name="e"></param>
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            //剔除已完全下推的单据都基本可用数量小于0或者大于0（其他资源可退）
            string strWhere = string.Empty;
            // An entry passes when its base can-out quantity plus its delivery headroom (max base
            // delivery quantity minus base unit quantity) is positive. Example: can-out 0, max 110
            // and ordered 100 gives 10 > 0, so the entry is kept. It also passes with a negative
            // can-out quantity if its material has ErpClsID '6'. Independently, any material whose
            // quality record has FCHECKDELIVERY '1' is excluded for NORMAL or DRPTRANS business
            // types.
            string cusWhere = @" ((FBaseCanOutQty+(FBASEDELIVERYMAXQTY-FBASEUNITQTY) > 0 or (FBaseCanOutQty < 0 and exists (select 1 from T_BD_MaterialBase MB where MB.FErpClsID='6' and MB.FMATERIALID=FMaterialID))) 
            AND Not EXISTS (SELECT 1 FROM T_BD_MATERIALQUALITY B WHERE B.FCHECKDELIVERY = '1' AND B.FMATERIALID=FMaterialID AND (FBUSINESSTYPE='NORMAL' or FBUSINESSTYPE='DRPTRANS')))";
            // The localized description shown to the user explains why rows were filtered out; it
            // is paired with cusWhere below.
            strWhere = ResManager.LoadKDString("1.可出数量（基本单位）必须大于0才允许下推 或 发货需检验物料请走检验路线!", "004103000020363", SubSystemType.SCM);

            //追加上去
            if (string.IsNullOrWhiteSpace(e.FilterPolicySQL))
            {
                // With no existing policy, the custom condition becomes the whole filter.
                e.FilterPolicySQL = cusWhere;
                e.PlugFilterDesc = strWhere;
            }
            else
            {
                // cusWhere carries its own outer parentheses, so joining it with AND cannot merge
                // with OR terms in the existing policy.
                e.FilterPolicySQL = e.FilterPolicySQL + " AND " + cusWhere;
                // The descriptions are concatenated directly, with no separator added.
                e.PlugFilterDesc += strWhere;
            }
        }


        /// <summary>
        /// When the user selects individual entries, this adds the remaining entries of any suite
        /// they touch, but only for bills whose organization enables suite management, suite
        /// outbound and outbound generation.
        /// </summary>
        public override void OnInSelectedRow(InSelectedRowEventArgs e)
        {
            // The base handler runs first; the expanded SQL below replaces InSelectedRowsSQL only
            // when suite entries are found.
            base.OnInSelectedRow(e);
            // stockOrgId is not read again; each bill's organization comes from its selected row.
            long stockOrgId = base.Context.CurrentOrganizationInfo.ID;
            IEnumerable<ListSelectedRow> rows = e.SelectedRows;
            // The primary key name is kept as the left side of the IN clause built at the end.
            string basicSQL = e.PkKey;
            // A primary key of "FID" means whole bills were chosen, and no suite expansion is
            // done.
            bool isSelectedAll = e.PkKey == "FID";
            //是否启用成套业务管理
            bool isUseSuiteProduct = false;
            //是否按成套出库
            bool isOustStockBySuite = false;
            //生成出库单
            bool isOutStock = false;
            // One common service instance serves every parameter lookup in the loop.
            var commonSrv = ServiceHelper.GetService<ICommonService>();

            // Null or empty selections leave the event untouched.
            if (!isSelectedAll && rows != null && rows.Count() > 0)
            {
                // strIDList is not used further.
                string strIDList = string.Empty;
                List<long> entryIDList = new List<long>();
                List<long> fidFilterList = new List<long>();
                List<long> stockOrgIdList = new List<long>();
                List<long> selectedFIDList = new List<long>();
                List<long> suiteEntryIDList = new List<long>();

                foreach (ListSelectedRow eachRow in rows)
                {
                    if (!string.IsNullOrWhiteSpace(eachRow.EntryPrimaryKeyValue))
                    {
                        // Only rows with an entry key count; Convert.ToInt64 throws if the key is
                        // not numeric.
                        long entryID = Convert.ToInt64(eachRow.EntryPrimaryKeyValue);
                        entryIDList.Add(entryID);
                        // A missing bill key becomes 0, and the suite loop skips that bill's
                        // organization check via tempOrgId only if its org is also 0.
                        long fid = string.IsNullOrWhiteSpace(eachRow.PrimaryKeyValue) ? 0 : Convert.ToInt64(eachRow.PrimaryKeyValue);
                        long fStockOrgID = eachRow.MainOrgId;
                        // selectedFIDList and stockOrgIdList grow together, one slot per distinct
                        // bill, so index i in the loop below pairs a bill with the organization of
                        // its first selected row.
                        if (!selectedFIDList.Contains(fid))
                        {
                            selectedFIDList.Add(fid);
                            stockOrgIdList.Add(fStockOrgID);
                        }
                    }
                }

                // Nothing is expanded if no row carried an entry key.
                if (entryIDList.Count > 0)
                {
                    // The three parameters are read in order, and any false value skips the bill;
                    // a later parameter is never fetched when an earlier one is off.
                    for (int i = 0; i < stockOrgIdList.Count; i++)
                    {
                        long tempOrgId = stockOrgIdList[i];
                        // Organization 0 has no parameters to read, so the bill is skipped.
                        if (tempOrgId == 0)
                            continue;
                        //是否启用成套业务管理
                        isUseSuiteProduct = Convert.ToBoolean(commonSrv.GetSystemProfile(base.Context, tempOrgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                        //是否按成套出库
                        if (!isUseSuiteProduct)
                            continue;
                        // This is read only when suite management is on for this organization.
                        isOustStockBySuite = Convert.ToBoolean(commonSrv.GetSystemProfile(base.Context, tempOrgId, "SAL_SystemParameter", "OutStockBySuite", false));
                        //生成出库单
                        if (!isOustStockBySuite)
                            continue;
                        // This is read only when suite outbound is on; all three must be true to
                        // reach the filter below.
                        isOutStock = Convert.ToBoolean(commonSrv.GetSystemProfile(base.Context, tempOrgId, "SAL_SystemParameter", "OutStock", false));
                        if (!isOutStock)
                            continue;
                        // This is the bill id that was paired with tempOrgId at index i.
                        long currentFilter = selectedFIDList[i];
                        if (!fidFilterList.Contains(currentFilter))
                            fidFilterList.Add(currentFilter);

                        // Selected entry ids of this bill are gathered; rows whose bill key is
                        // missing, non-numeric or zero are left out.
                        var currEntryIDs = rows
                            .Where(w =>
                            {
                                long currentFid = 0;
                                return long.TryParse(w.PrimaryKeyValue, out currentFid) && currentFid > 0 && currentFid == currentFilter;
                            })
                            .Select(k => Convert.ToInt64(k.EntryPrimaryKeyValue)).ToList();
                        // A bill's entries are added once because each bill id appears only once
                        // in selectedFIDList.
                        foreach (long eachEntryID in currEntryIDs)
                        {
                            suiteEntryIDList.Add(eachEntryID);
                        }
                    }

                    // The sale service is called only when at least one bill qualified for suite
                    // expansion.
                    if (suiteEntryIDList.Count > 0)
                    {
                        ISaleService sareSrv = ServiceHelper.GetService<ISaleService>();
                        // The service returns rows with FENTRYID for the other entries of the
                        // suites, limited to the qualifying bills.
                        var entityKeyIDList = sareSrv.GetOtherEntryIdOfSuite(base.Context, "SAL_SaleOrder", suiteEntryIDList, fidFilterList);
                        if (entityKeyIDList != null && entityKeyIDList.Count > 0)
                        {
                            // Each returned entry id is merged into the selection without creating
                            // duplicates.
                            foreach (var other in entityKeyIDList)
                            {
                                long otherEntryID = Convert.ToInt64(other["FENTRYID"]);
                                if (!entryIDList.Contains(otherEntryID))
                                {
                                    entryIDList.Add(otherEntryID);
                                }

                                if (entityKeyIDList.Count() > 0)
                                {
                                    // The list is sorted and the SQL rebuilt on every pass, so
                                    // after the loop it lists every original and added entry once
                                    // in ascending order. Example: selected 102 and returned 101
                                    // give " in ('101','102')" appended to the key name.
                                    entryIDList = entryIDList.Distinct().OrderBy(p => p).ToList();
                                    e.InSelectedRowsSQL = basicSQL + string.Format(" in ('{0}')", string.Join("','", entryIDList.ToArray()));
                                }
                            }
                        }
                    }
                }
            }
        }

        public override void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
            // On the draw path, only the delivery-plan flag is read; the source rows keep their
            // order.
            GetDeliveryByPlanParameterValue(e.SourceData, e.Context);
        }

        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            // Source rows are reordered before the flag is read, so the flag comes from the bill
            // type of the entry with the smallest id.
            DynamicObjectCollection dynamicObjects = e.SourceData;
            if (dynamicObjects != null && dynamicObjects.Count > 0)
            {
                List<DynamicObject> tempList = new List<DynamicObject>();
                foreach (var item in dynamicObjects)
                {
                    tempList.Add(item);
                }
                // This is an ascending sort on the order entry id. Example: ids 30, 10, 20 become
                // 10, 20, 30.
                tempList = tempList.OrderBy(p => Convert.ToInt64(p["FSaleOrderEntry_FEntryID"])).ToList();
                // The same collection object is cleared and refilled, so it holds the sorted rows
                // in place.
                dynamicObjects.Clear();
                for (int i = 0; i < tempList.Count; i++)
                {
                    var temp = tempList[i];
                    dynamicObjects.Add(temp);
                }

                e.SourceData = dynamicObjects;
            }

            // The flag read here applies to every bill in this conversion.
            GetDeliveryByPlanParameterValue(e.SourceData, e.Context);
        }

        public override void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e)
        {
            // The bill type field feeds GetDeliveryByPlanParameterValue.
            e.SelectItems.Add(new SelectorItemInfo("FBillTypeID"));
            // The delivery address field is the extra group key added in OnBeforeGroupBy.
            e.SelectItems.Add(new SelectorItemInfo("FDetailLocAddress"));
        }

        /// <summary>
        /// After mapping, each bill head and entry gets its defaults. A missing owner falls back to
        /// the stock organization except for VMI. The exchange rate is derived from the currencies.
        /// The business type comes from the bill type parameter. The organization part of the
        /// customer material id is replaced with the head's stock organization.
        /// </summary>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            long orgIdHead = 0;
            long ownerIdHead = 0;
            long orgId = 0;
            DynamicObject billHead = null;
            ExtendedDataEntity[] headRows = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] entryRows = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            // If either the head or the entry set is missing, nothing is defaulted.
            if (headRows == null || entryRows == null)
            {
                return;
            }
            DynamicObject outStockFin = null;
            DynamicObject localCurrentID = null;
            DynamicObject exchangeTypeID = null;
            DynamicObject settleCurrentID = null;
            foreach (ExtendedDataEntity item in headRows)
            {
                // orgIdHead from the last head processed is overwritten per entry below, so the
                // entry loop does not depend on it.
                orgIdHead = Convert.ToInt64(item.DataEntity["StockOrgId_Id"]);
                ownerIdHead = Convert.ToInt64(item.DataEntity["OwnerIdHead_Id"]);
                // The owner check uses the business type as mapped, because the bill type
                // parameter may change it later in the same pass.
                if (ownerIdHead == 0 && !Convert.ToString(item.DataEntity["BussinessType"]).Equals("VMI"))
                {
                    billHead = item.DataEntity;
                    BaseDataField baseDataField = e.TargetBusinessInfo.GetField("FOwnerIdHead") as BaseDataField;
                    item.DataEntity["OwnerTypeIdHead"] = "BD_OwnerOrg";
                    item.DataEntity["OwnerIdHead_Id"] = orgIdHead;
                    // Both the id property and the referenced base data object are set, so the two
                    // stay consistent.
                    FieldUtils.SetBaseDataFieldValue(base.Context, baseDataField, billHead, orgIdHead);
                }

                // This reads the first row of the finance sub-entity, which the code expects to
                // exist on every head.
                outStockFin = ((DynamicObjectCollection)item.DataEntity["SAL_OUTSTOCKFIN"])[0];

                localCurrentID = outStockFin["LocalCurrId"] as DynamicObject;
                exchangeTypeID = outStockFin["ExchangeTypeId"] as DynamicObject;
                settleCurrentID = outStockFin["SettleCurrId"] as DynamicObject;
                if (localCurrentID == null || exchangeTypeID == null || settleCurrentID == null)
                {
                    // A missing currency or rate type skips this head's rate and business type;
                    // later heads and the entry-level defaults below are still set.
                    continue;
                }
                long localCurrencyId = Convert.ToInt64(localCurrentID["Id"]);
                long exchangeTypeId = Convert.ToInt64(exchangeTypeID["Id"]);
                long settleCurrencyId = Convert.ToInt64(settleCurrentID["Id"]);
                // When the bill is already in local currency, the rate is fixed at 1 and no lookup
                // is done.
                if (localCurrencyId == settleCurrencyId)
                {
                    outStockFin["ExchangeRate"] = 1;
                }
                else
                {
                    DateTime billDate = Convert.ToDateTime(item.DataEntity["Date"]);
                    ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                    // Both dates are the bill date, so the rate in force on that day is used. Key
                    // holds the rate and Value holds its decimal places, which the next line
                    // applies. Example: rate 7.123456 with 4 decimals stores 7.1235.
                    var exchangeRateObject = commonService.GetExchangeRateAndDecimal(base.Context, settleCurrencyId, localCurrencyId, exchangeTypeId, billDate, billDate);
                    outStockFin["ExchangeRate"] = Math.Round(exchangeRateObject.Key, Convert.ToInt16(exchangeRateObject.Value));
                }

                string billTypeId = Convert.ToString(item.DataEntity["BillTypeID_Id"]);
                IBusinessDataService bizdata = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                // This loads the outbound bill type parameters for the head's bill type.
                DynamicObject billTypePara = bizdata.LoadBillTypePara(base.Context, "SAL_OSBillTypeParaSetting", billTypeId, true);
                billHead = item.DataEntity;
                if (billTypePara != null)
                {
                    // The business type from the parameter overrides the mapped value whenever a
                    // parameter record exists.
                    billHead["BussinessType"] = billTypePara["BussinessType"];
                }
            }

            foreach (ExtendedDataEntity entry in entryRows)
            {
                DynamicObject customDynamicObject = null;
                String ownID = "";
                //自动默认分录库存组织
                orgId = Convert.ToInt64(entry.DataEntity["OwnerID_Id"]);
                // DataEntityIndex links an entry to its head, giving both the stock organization
                // and the business type (already updated above).
                orgIdHead = Convert.ToInt64(headRows[entry.DataEntityIndex].DataEntity["StockOrgId_Id"]);
                // 业务类型
                string type = Convert.ToString(headRows[entry.DataEntityIndex].DataEntity["BussinessType"]);
                // Entry owners, like head owners, default to the head's stock organization except
                // under VMI.
                if (orgId == 0 && !type.Equals("VMI"))
                {
                    billHead = entry.DataEntity;
                    BaseDataField baseDataField = e.TargetBusinessInfo.GetField("FOwnerID") as BaseDataField;
                    entry.DataEntity["OwnerTypeId"] = "BD_OwnerOrg";
                    entry.DataEntity["OwnerID_Id"] = orgIdHead;
                    FieldUtils.SetBaseDataFieldValue(base.Context, baseDataField, billHead, orgIdHead);
                }

                //覆盖客户物料ID
                customDynamicObject = entry.DataEntity["CustMatID"] as DynamicObject;
                // The customer material id is handled as '&'-separated parts; it needs at least
                // two parts, or the indexing on the next lines throws.
                ownID = customDynamicObject == null ? "" : Convert.ToString(customDynamicObject["Id"]);
                if (!ownID.IsNullOrEmptyOrWhiteSpace())
                {
                    string[] ownIDarray = ownID.Split('&');
                    // The first two parts are kept and the third is replaced with the stock
                    // organization. Example: "A&B&100" with organization 200 becomes "A&B&200".
                    ownID = ownIDarray[0] + '&' + ownIDarray[1] + '&' + orgIdHead;
                    BaseDataField bizDataField = e.TargetBusinessInfo.GetField("FCustMatID") as BaseDataField;
                    entry.DataEntity["CustMatID_Id"] = ownID;
                    FieldUtils.SetBaseDataFieldValue(base.Context, bizDataField, entry.DataEntity, ownID);
                }
            }
        }

        /// <summary>
        /// 获取动态属性表Token_Left
        /// </summary>
        /// <param name="dicTableAlias"></param>
        /// <param name="joinEntity"></param>
        /// <param name="tableName"></param>
        /// <param name="pkFieldName"></param>
        /// <returns></returns>
        private string GetDicTableAlias(Dictionary<string, string> dicTableAlias, List<string> joinEntity, string tableName, string pkFieldName)
        {
            // Returns the alias already assigned to tableName. Otherwise it assigns "t" followed
            // by the current dictionary count and records a LEFT JOIN on pkFieldName against alias
            // t0. Example: with one table registered, a new table gets "t1".
            string result = "";
            if (!dicTableAlias.TryGetValue(tableName, out result))
            {
                result = string.Format("t{0}", dicTableAlias.Count);
                dicTableAlias.Add(tableName, result);
                //类型处理：
                joinEntity.Add(string.Format("LEFT JOIN {0} {1} ON t0.{2} = {1}.{2} ", tableName, result, pkFieldName));
            }
            return result;
        }

        /// <summary>
        /// 根据交货计划按地点分组，交付地点生成不同订单
        /// </summary>
        /// <param name="e"></param>
        public override void OnBeforeGroupBy(BeforeGroupByEventArgs e)
        {
            //根据订单的交货地点/交货计划中的地点来分组（需求：根据交货计划生成放行单或出库单 之后，如果同一个订单分布在多个放行单或出库单上 则根据交付地点执行）
            if (this.m_DeliveryByPlan)
            {
                // When plan-based delivery is on, bills are split by delivery address. Example:
                // "FCustId" becomes "FCustId,FDetailLocAddress"; an empty key becomes just the
                // address.
                if (e.HeadGroupKey.IsNullOrEmptyOrWhiteSpace())
                {
                    e.HeadGroupKey = "FDetailLocAddress";
                }
                else
                {
                    e.HeadGroupKey += ",FDetailLocAddress";
                }
            }
        }

        /// <summary>
        /// 生成关联数据后
        /// </summary>
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            // sIDList is filled but not read afterwards.
            List<string> sIDList = new List<string>();
            List<long> orderIDList = new List<long>();
            ExtendedDataEntity[] targetRows = e.TargetExtendedDataEntities.FindByEntityKey("FEntity");
            foreach (ExtendedDataEntity eachRow in targetRows)
            {
                DynamicObjectCollection dylkList = (DynamicObjectCollection)eachRow.DataEntity["FEntity_Link"];
                foreach (DynamicObject item in dylkList)
                {
                    // Source order entry ids are taken from every link of every generated entry;
                    // duplicates are removed later in the SQL parameter.
                    orderIDList.Add(Convert.ToInt64(item["SID"]));
                    sIDList.Add(item["SID"].ToString());
                }
            }
            //根据交货计划生成放行单 检查是否是全部下推 全部下推的时候（不需要操作下推的数量 直接可出数量为全部可出数量）
            if (this.m_DeliveryByPlan)
            {
                // Quantities are recomputed from the delivery plan only when the flag was set
                // while reading the source data.
                SetResultByDeliveryPlan(e.Context, e, orderIDList);
            }

            //跨业务组织销售出库单记录物流单信息
            TakeTrace(e);
        }

        /// <summary>
        /// 该行数据是否存在lk中的
        /// </summary>
        /// <param name="p"></param>
        /// <param name="dylkList"></param>
        /// <returns></returns>
        private bool FindInLk(long p, DynamicObjectCollection dylkList)
        {
            foreach (var item in dylkList)
            {
                if (p == Convert.ToInt64(item["SID"]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 根据交货计划控制进行生成 
        /// </summary>
        /// <param name="context"></param>
        private void SetResultByDeliveryPlan(Context context, CreateLinkEventArgs e, List<long> orderEntryIds)
        {
            // Under plan-based delivery, each generated entry's quantities are recomputed from the
            // due, unpushed plan lines that match its head's address. Entries with no due quantity
            // are removed, bills left empty are removed, and the method throws when no bill
            // remains. The head's delivery location and receive address are also set.
            if (service == null)
            {
                service = Kingdee.BOS.Contracts.ServiceFactory.GetDBService(this.Context);
            }
            // Only the date part of the server time reaches the SQL filter.
            DateTime sysDate = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(base.Context);

            // The query keeps plan lines whose planned date is on or before today and whose
            // remaining base quantity is positive. For each it returns the order entry's base and
            // stock quantities along with the line's address and location.
            string sql = string.Format(
                        @" Select P.FEntryId,P.FBasePlanQty ,
                                                 P.FBaseDelicommitQty,
                                                 P.FBaseDeliRemainQty,
                                                 P.FPlanDeliveryDate,
                                                 P.FDetailLocId,
                                                 P.FDetailLocAddress,
                                                 E.FBaseUnitQty,
                                                 E.FSTOCKBASEQTY,
                                                 D.FBaseDeliveryMaxQty,
                                                 R.FBaseCanOutQty,
                                                 R.FBaseReBackQty
                                            From T_SAL_ORDERENTRYDELIPLAN P
                                            inner join table(fn_StrSplit(@FID, ',',1)) C on C.FID = P.FEntryId
                                            inner join T_SAL_ORDERENTRY E on P.FEntryId=E.FEntryId
                                            inner join T_SAL_ORDERENTRY_D D on P.FEntryId=D.FEntryId
                                            inner join T_SAL_ORDERENTRY_R R on P.FEntryId=R.FEntryId                                             
                                            Where DateDiff(DD,P.FPlanDeliveryDate,to_date('{0}','YYYY-MM-DD')) >= 0 and P.FBaseDeliRemainQty>0",
                sysDate.ToShortDateString());

            // All entry ids are passed as a single array parameter, and fn_StrSplit expands it
            // into the joined list.
            SqlParam p1 = new SqlParam("@FID", KDDbType.Int64, orderEntryIds.Distinct().ToArray());

            var dycPlanList = service.ExecuteDynamicObject(context, sql, null, null, CommandType.Text, p1);

            decimal curBaseQty = 0;//销售基本数量
            decimal curProductQty = 0;//生产基本数量
            int lastIndex = 0;
            List<decimal> resultList = null;
            long detailId = 0;
            DynamicObject material = null;
            DynamicObjectCollection matBase = null;
            bool isServiceMat = false;//如果是服务物料就无视检查
            DynamicObject deliveryDetailLoc = null;
            string tempAddress = "";
            List<DynamicObject> dycListSelect = null;

            List<long> entryIdList = new List<long>();
            //能符合下推 但是数量为0
            List<ExtendedDataEntity> noDataRowList = new List<ExtendedDataEntity>();
            //不能符合下推的交货计划明细条件
            List<ExtendedDataEntity> notRows = new List<ExtendedDataEntity>();

            // The location field's referenced type is used to load the location object set on each
            // head.
            BaseDataField baseDataField = e.TargetBusinessInfo.GetField("FHeadLocationId") as BaseDataField;
            DynamicObjectType dynamicObjectType = baseDataField.RefFormDynamicObjectType;

            ExtendedDataEntity[] extendedDataEntities = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            // Each head is processed with only the entries whose DataEntityIndex equals its
            // position.
            for (int i = 0; i < extendedDataEntities.Count(); i++)
            {
                entryIdList.Clear();
                //先清空无数据行
                noDataRowList.Clear();
                ExtendedDataEntity[] rows = e.TargetExtendedDataEntities.FindByEntityKey("FEntity");
                //防止据客户点分组后分录数量与订单体汇总不符
                var temprows = rows.Where(p => p.DataEntityIndex == i);

                ExtendedDataEntity[] materialEntity = temprows.ToArray();
                // lastIndex starts as the head's entry count and drops by one for each removed
                // entry; zero means the bill is empty.
                lastIndex = materialEntity.Count();
                // The head's planned receive address must match a plan line's address for that
                // line to count.
                tempAddress = Convert.ToString(extendedDataEntities[i]["PlanRecAddress"]);
                foreach (ExtendedDataEntity materialItem in materialEntity)
                {
                    curBaseQty = 0;
                    curProductQty = 0;
                    material = materialItem.DataEntity["MaterialId"] as DynamicObject;
                    matBase = material == null ? null : (DynamicObjectCollection)material["MaterialBase"];
                    // This reads the first material base row; ErpClsID '6' turns off the negative
                    // clamp in GetDetailQty.
                    isServiceMat = matBase == null ? false : Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(
                        Convert.ToString(matBase[0]["ErpClsID"]), "6");

                    foreach (DynamicObject itemLink in (DynamicObjectCollection)materialItem.DataEntity["FEntity_Link"])
                    {
                        entryIdList.Add(Convert.ToInt64(itemLink["SId"]));
                        // The result holds [stock base qty, base unit qty, due remaining qty] from
                        // the earliest matching plan line, or is empty when none match.
                        resultList = GetDetailQty(dycPlanList, Convert.ToInt64(itemLink["SId"]), tempAddress, isServiceMat);

                        if (resultList != null && resultList.Count != 0)
                        {
                            decimal linkBaseQty = resultList.ElementAt(2);
                            // The due quantity is converted by the entry's stock-to-base ratio.
                            // Example: due 10, stock base 20 and base unit 40 give 10 × 20 / 40 =
                            // 5. A zero base unit quantity keeps the due quantity unchanged.
                            decimal linkProductQty = resultList.ElementAt(1) == 0 ? linkBaseQty :
                                linkBaseQty * resultList.ElementAt(0) / resultList.ElementAt(1);

                            // Each link row records its share, and the entry totals are the sums
                            // over its links.
                            itemLink["SalBaseQty"] = linkBaseQty;
                            itemLink["BaseUnitQty"] = linkProductQty;

                            curBaseQty += linkBaseQty;
                            curProductQty += linkProductQty;
                        }
                    }

                    // Must quantity equals the computed base quantity, including zero, before the
                    // zero check.
                    materialItem.DataEntity["BaseUnitQty"] = curProductQty;
                    materialItem.DataEntity["BaseMustQty"] = curProductQty;
                    //全部都生成 则无数据行
                    if (curProductQty == 0)
                    {
                        // An entry with nothing due is marked for removal and skips the unit
                        // conversion.
                        noDataRowList.Add(materialItem);
                        continue;
                    }

                    materialItem.DataEntity["SalBaseQty"] = curBaseQty;
                    // This runs only for entries kept with a positive quantity.
                    UpdateStockOutRelQty(base.Context, materialItem.DataEntity);
                }

                //无数据行的时候 分录表会为null
                if (noDataRowList.Count > 0)
                {
                    // Removed entries all belong to the same head, so the first entry's parent
                    // gives the collection to edit.
                    DynamicObject entryParent = noDataRowList[0].DataEntity.Parent as DynamicObject;
                    Entity entryElement = e.TargetBusinessInfo.GetEntity("FEntity");
                    DynamicObjectCollection entryDycs = entryElement.DynamicProperty.GetValue<DynamicObjectCollection>(entryParent);

                    foreach (var item in noDataRowList)
                    {
                        lastIndex--;
                        // Each entry is removed both from the data object and from the extended
                        // set, so later FindByEntityKey calls no longer return it.
                        entryDycs.Remove(item.DataEntity);
                        e.TargetExtendedDataEntities.RemoveExtendedDataEntity("FEntity", item);
                    }
                }

                //如果单据没有了明细数据 那么就删除单据
                if (lastIndex <= 0)
                {
                    // Heads with no remaining entries are collected and removed after the loop, so
                    // indexes stay stable while iterating.
                    notRows.Add(extendedDataEntities[i]);
                }
                else
                {
                    if (bizservice == null)
                    {
                        bizservice = ServiceHelper.GetService<IViewService>();
                    }

                    // The first plan line of this head's entries with the same address and a
                    // positive location id supplies the head location; otherwise the location is
                    // cleared.
                    dycListSelect = dycPlanList.Where(p => entryIdList.Contains(Convert.ToInt64(p["FEntryId"])) && Convert.ToString(p["FDetailLocAddress"]) == tempAddress && Convert.ToInt64(p["FDetailLocId"]) > 0).ToList();
                    if (dycListSelect != null && dycListSelect.Count > 0)
                    {
                        deliveryDetailLoc = dycListSelect.First();
                        detailId = deliveryDetailLoc == null ? 0 : Convert.ToInt64(deliveryDetailLoc["FDetailLocId"]);
                        // The full location object is loaded so that both the reference and its id
                        // are set.
                        deliveryDetailLoc = bizservice.LoadSingle(base.Context, detailId, dynamicObjectType);
                        extendedDataEntities[i]["HeadLocationId"] = deliveryDetailLoc;
                        extendedDataEntities[i]["HeadLocationId_Id"] = detailId;
                    }
                    else
                    {
                        extendedDataEntities[i]["HeadLocationId"] = null;
                        extendedDataEntities[i]["HeadLocationId_Id"] = 0;
                    }
                    // The receive address is set to the head's planned address whether or not a
                    // location was found.
                    extendedDataEntities[i]["ReceiveAddress"] = tempAddress;
                }
            }

            if (notRows.Count > 0)
            {
                // lastIndex is reused as a count of the heads remaining after removal.
                lastIndex = extendedDataEntities.Count();
                foreach (var item in notRows)
                {
                    lastIndex--;
                    e.TargetExtendedDataEntities.RemoveExtendedDataEntity("FBillHead", item);
                }
                //如果订单没有了明细数据 那么订单就不下推
                if (lastIndex <= 0)
                {
                    // Throwing here stops the whole push when every bill was emptied.
                    throw new KDException(
                        "",
                        ResManager.LoadKDString("参考交货计划执行，无可用数据，请检查销售订单交货明细页签！",
                        "004103000022192", SubSystemType.SCM));
                }
            }
        }

        /// <summary>
        /// 取得基本可用数据- 内部计算符合在交货计划明细日期以前的应交数量
        /// </summary>
        /// <param name="dycPlanList">普通查询SQL返回的键值对集合 - 需要的是能符合下推的交货计划明细条件</param>
        /// <param name="SId">分录内码</param>
        /// <param name="tempAddress">地点相同才可以</param>
        /// <returns></returns>
        private List<decimal> GetDetailQty(DynamicObjectCollection dycPlanList, long SId, string tempAddress, bool isServiceMat)
        {
            //符合条件订单焦点第一行库存基本数量，第一行基本生产数量,当前传入订单分录所有计划记录中最小的一个计划时间,订单在这之前的累计应交数量
            //需求：多计划多地点的时候 引单按照交货地点分订单引单 -> 取得传入的订单集合中的第一行下推为第一行订单的超额数据
            List<decimal> result = new List<decimal>();
            //符合条件订单计算出最小时间以前的基本可用数量
            decimal calculationTemp = 0;
            // Lines for this entry at the same address with a positive remaining quantity are
            // ordered by planned date, so the first is the earliest.
            List<DynamicObject> tempList = dycPlanList.Where(p => Convert.ToInt64(p["FEntryId"]) == SId && Convert.ToString(p["FDetailLocAddress"]) == tempAddress && Convert.ToDecimal(p["FBaseDeliRemainQty"]) > 0).OrderBy(p => p["FPlanDeliveryDate"]).ToList();

            if (tempList == null || tempList.Count == 0)
            {
                // An empty list tells the caller to leave the link quantities untouched.
                return result;
            }

            // The quantities of the first, earliest line become elements 0 and 1 of the result.
            int notFirstRow = 0;
            // The current time, including the time of day, is the cutoff, so a line planned for
            // today at midnight already counts.
            DateTime exeDate = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(base.Context);
            foreach (DynamicObject itemlist in tempList)
            {
                //选交货时间最小的作为 下推给加计算第一行需要的数据
                if (notFirstRow == 0)
                {
                    calculationTemp = 0;
                    result.Add(Convert.ToDecimal(itemlist["FSTOCKBASEQTY"]));
                    result.Add(Convert.ToDecimal(itemlist["FBaseUnitQty"]));
                }

                //只计算交货明细默认交货时间在参考交货时间前的未下推数量
                //保存时 保存时的时间比显示时候的时间大
                //已经超期的交货计划明细都默认满足下推条件
                if (Convert.ToDateTime(itemlist["FPlanDeliveryDate"]) < exeDate)
                {
                    calculationTemp += Convert.ToDecimal(itemlist["FBaseDeliRemainQty"]);
                }

                notFirstRow++;
            }

            if (!isServiceMat)
            {
                // Materials with ErpClsID other than '6' never get a negative due quantity.
                calculationTemp = calculationTemp < 0 ? 0 : calculationTemp;
            }

            // The due quantity is always the last element, at index 2.
            result.Add(calculationTemp);

            return result;
        }

        /// <summary>
        /// 更新原相关单据的参考、参考实发、基本参考实发数量
        /// </summary>
        /// <param name="data"></param>
        private void UpdateStockOutRelQty(Context ctx, DynamicObject data)
        {
            //基本单位转换成产品需求数量单位
            decimal baseUnitQty = Convert.ToDecimal(data["BaseUnitQty"]);
            // The entry's sale base quantity is converted separately into the sale unit.
            decimal salBaseQty = Convert.ToDecimal(data["SalBaseQty"]);
            long materialID = Convert.ToInt64(data["MaterialID_Id"]);
            long unitID = Convert.ToInt64(data["UnitID_Id"]);
            long baseUnitID = Convert.ToInt64(data["BaseUnitID_Id"]);
            long saleUnitId = Convert.ToInt64(data["SalUnitID_Id"]);
            // Both conversions start from the base unit and differ only in the target unit.
            IUnitConvertService unitConvertService = ServiceHelper.GetService<IUnitConvertService>();
            // 计算出库数据
            UnitConvert convert = unitConvertService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs()
            {
                MaterialId = materialID,
                SourceUnitId = baseUnitID,
                DestUnitId = unitID
            });
            // The base quantity is converted into the entry's stock unit and written to both must
            // and real quantity.
            decimal saleQty = convert.ConvertQty(Convert.ToDecimal(baseUnitQty), "");
            data["MustQty"] = saleQty;
            data["RealQty"] = saleQty;
            // 计算销售数据
            UnitConvert convert2 = unitConvertService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs()
            {
                MaterialId = materialID,
                SourceUnitId = baseUnitID,
                DestUnitId = saleUnitId
            });
            // The sale base quantity is converted into the sale unit to give the sale unit
            // quantity.
            decimal unitQty = convert2.ConvertQty(Convert.ToDecimal(salBaseQty), "");
            data["SalUnitQty"] = unitQty;
        }

        /// <summary>
        /// 参考交货计划下推参数
        /// </summary>
        /// <param name="dycSourceData"></param>
        /// <param name="ctx"></param>
        private void GetDeliveryByPlanParameterValue(DynamicObjectCollection dycSourceData, Context ctx)
        {
            // Empty or null source data leaves the flag and bill type as they were.
            if (dycSourceData != null && dycSourceData.Count > 0)
            {
                DynamicObject dycRows = dycSourceData[0];
                // Only the first row's bill type is read, and this assumes the column is present
                // and not null.
                m_BillTypeId = dycRows["FBillTypeId"].ToString();
                ICommonService commonService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(ctx);
                // The parameter defaults to "false" when it is not set for the bill type.
                m_DeliveryByPlan = Convert.ToBoolean(commonService.GetBillTypeParamProfile(ctx, m_BillTypeId, "Sal_SaleOrderBillTypeParaSetting", "ControlByPlan", "false"));
            }
        }

        /// <summary>
        /// 跨业务组织销售出库单记录物流单信息
        /// </summary>
        /// <param name="e"></param>
        private void TakeTrace(CreateLinkEventArgs e)
        {
            // For each generated bill, logistics company and carry bill numbers are copied from
            // the trace rows of its source orders, unless the sale organization writes logistics
            // back to the order.
            if (service == null)
            {
                service = Kingdee.BOS.Contracts.ServiceFactory.GetDBService(this.Context);
            }

            ExtendedDataEntity[] targetRows = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            // Without heads there is nothing to trace.
            if (targetRows == null || targetRows.Length == 0)
            {
                return;
            }
            //销售订单分录IDs
            List<long> orderEntryIDs = new List<long>();
            string sql = string.Empty;
            long entryId = 0;
            DynamicObjectCollection trace = null;
            DynamicObjectCollection entityCol = null;
            DynamicObjectCollection targetTextEntities = null;
            SqlParam p1 = null;
            DynamicObjectType dynamicObjectType = null;
            BaseDataField baseDataField = null;
            DynamicObject entityObj = null;
            DynamicObject targetEntityObj = null;
            for (int i = 0; i < targetRows.Length; i++)
            {
                orderEntryIDs.Clear();
                // The setting is read per bill from its sale organization.
                long soOrgId = Convert.ToInt64(targetRows[i].DataEntity["SaleOrgId_Id"]);
                bool isWriteBackLogistics = Convert.ToBoolean(
                    Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(
                        this.Context, soOrgId, 0L, "SAL_SystemParameter",
                        "WriteBackLogisticsInfo", 0L));

                //1.如果启用启用物流单回写销售订单功能则不从销售订单跟踪中copy数据
                if (!isWriteBackLogistics)
                {
                    //1.从目标单行得到销售订单分录ID
                    entityCol = targetRows[i].DataEntity["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                    // Distinct source order entry ids are gathered from every entry link of this
                    // bill.
                    foreach (var itemEntity in entityCol)
                    {
                        foreach (var item in itemEntity["FEntity_Link"] as DynamicObjectCollection)
                        {
                            entryId = Convert.ToInt64(item["SID"]);
                            if (!orderEntryIDs.Contains(entryId))
                            {
                                orderEntryIDs.Add(entryId);
                            }
                        }
                    }

                    // The entry ids are mapped to their order ids, and the distinct logistics
                    // company and carry bill pairs from those orders' trace rows are returned.
                    sql = string.Format(@"Select DISTINCT P.FLogComId,P.FCarryBillNo
                                            From (SELECT DISTINCT SOE.FID FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B INNER JOIN T_SAL_ORDERENTRY SOE ON B.FID = SOE.FENTRYID) A 
                                                 INNER JOIN T_SAL_ORDERTRACE P ON A.FID = P.FID ");

                    p1 = new SqlParam("@FENTRYID", KDDbType.Int64, orderEntryIDs.ToArray());
                    targetTextEntities = service.ExecuteDynamicObject(e.Context, sql, null, null, CommandType.Text, p1);
                    if (targetTextEntities == null || targetTextEntities.Count == 0)
                    {
                        // A bill whose orders have no trace rows gets none added.
                        continue;
                    }

                    trace = targetRows[i].DataEntity["OutStockTrace"] as DynamicObjectCollection;
                    dynamicObjectType = e.TargetBusinessInfo.GetEntity("FOutStockTrace").DynamicObjectType;
                    baseDataField = e.TargetBusinessInfo.GetField("FLogComId") as BaseDataField;

                    if (bizservice == null)
                    {
                        bizservice = ServiceHelper.GetService<IViewService>();
                    }

                    // Sequence numbering starts at 1 for each bill, and the new rows are appended
                    // to any existing trace rows.
                    int index = 1;
                    foreach (DynamicObject item in targetTextEntities)
                    {
                        entityObj = new DynamicObject(dynamicObjectType);
                        // The logistics company object is loaded by id so that both the reference
                        // and its id are set.
                        targetEntityObj = bizservice.LoadSingle(base.Context, Convert.ToInt64(item["FLogComId"]), baseDataField.RefFormDynamicObjectType);
                        entityObj["LogComId"] = targetEntityObj;
                        entityObj["LogComId_Id"] = Convert.ToInt64(item["FLogComId"]);
                        entityObj["CarryBillNo"] = Convert.ToString(item["FCarryBillNo"]);
                        entityObj["Seq"] = index++;
                        trace.Add(entityObj);
                    }
                }
            }
        }

        /// <summary>
        /// 转换后：启用成套业务时，重复的行标识重新生成，子项的父行标识随之更新
        /// </summary>
        /// <param name="e"></param>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            // For bills whose organization uses suite management, any repeated row id is replaced
            // with a new GUID. Son rows that point to a replaced Parent id are then pointed to the
            // new id.
            bool isUseSuiteProduct = false;
            ICommonService commonService = ServiceHelper.GetService<ICommonService>();
            ExtendedDataEntity[] headRows = e.Result.FindByEntityKey("FBillHead");
            DynamicObjectCollection entryRows = null;
            long orgId = 0;
            foreach (ExtendedDataEntity headRow in headRows)
            {
                orgId = Convert.ToInt64(headRow.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                //是否启用成套业务管理
                isUseSuiteProduct = Convert.ToBoolean(commonService.GetSystemProfile(base.Context, orgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                // This is skipped unless suite management is on and the target form has both row
                // id and row type fields.
                if (!isUseSuiteProduct || !e.TargetBusinessInfo.ContainsKey("FRowId") || !e.TargetBusinessInfo.ContainsKey("FRowType"))
                {
                    continue;
                }

                entryRows = headRow.DataEntity["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                if (entryRows == null || entryRows.Count == 0)
                {
                    continue;
                }

                string rowType = "";
                List<string> rowIdList = new List<string>();
                Dictionary<string, string> parentRowIdMap = new Dictionary<string, string>();
                string rowId = "";
                string newRowId = "";
                string parentRowId = "";
                foreach (DynamicObject entry in entryRows)
                {
                    rowType = Convert.ToString(entry["RowType"]);
                    rowId = Convert.ToString(entry["RowId"]);
                    parentRowId = Convert.ToString(entry["ParentRowId"]);
                    // The first occurrence of an id keeps it, and every later duplicate gets a new
                    // GUID.
                    if (!rowIdList.Contains(rowId))
                    {
                        rowIdList.Add(rowId);
                    }
                    else
                    {
                        newRowId = Guid.NewGuid().ToString();
                        entry["RowId"] = newRowId;
                        if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(rowType, "Parent"))
                        {
                            // The mapping is kept only for Parent rows, so children can follow
                            // their parent's new id.
                            parentRowIdMap[rowId] = newRowId;
                        }
                        rowIdList.Add(newRowId);
                    }

                    // Only Son rows after the renamed Parent are remapped. Example: two Parents
                    // with id X, where the second becomes G; Sons of X placed after it now point
                    // to G, while those placed earlier keep X.
                    if (Kingdee.BOS.Util.StringUtils.EqualsIgnoreCase(rowType, "Son") && parentRowIdMap.ContainsKey(parentRowId))
                    {
                        entry["ParentRowId"] = parentRowIdMap[parentRowId];
                    }
                }
            }
        }
    }
}
