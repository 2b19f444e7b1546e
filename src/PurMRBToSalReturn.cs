/*
 * Fills in a sales return bill built by converting source bills. It adds the bill type to the
 * source query, sets the exchange rate and business type after field mapping, and sets the return
 * customer and stock organization and checks materials when links are created. The settlement
 * organization is set last. The billFid list is the state shared between events:
 * OnGetDrawSourceData and OnGetSourceData add the FIDs of source rows that carry one fixed bill
 * type id, and OnAfterCreateLink reads it. Those source events must therefore run before
 * OnAfterCreateLink, or no settlement organization is set.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    public class PurMRBToSalReturn : AbstractConvertPlugIn
    {
        /// <summary>
        /// Holds the FIDs of source bills with the fixed bill type id. The same FID can appear more
        /// than once, but the list is only used through Contains. It lives as long as the plug-in
        /// instance and is not cleared here.
        /// </summary>
        private List<long> billFid = new List<long>();
        /// <summary>
        /// 查询源单时的参数，可在此添加额外的选定的字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e)
        {
            // The bill type is read back as row["FBillTypeId"] in both source-data events, so it
            // has to be part of the source query.
            e.SelectItems.Add(new SelectorItemInfo("FBillTypeID"));
        }

        /// <summary>
        /// 字段映射完成后，可对系统默认映射结果进行整体修改
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {

            DynamicObject returnHead = null;
            #region 设置汇率

            // The head and entry sets are both required; if either lookup returns null, the method
            // stops before any head is changed.
            ExtendedDataEntity[] headExtendeds = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] entryExtendeds = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            //单据头或明细为空，则不继续处理
            if (headExtendeds == null || entryExtendeds == null)
            {
                return;
            }
            foreach (ExtendedDataEntity head in headExtendeds)
            {
                // Only the first row of the finance collection is read and written, so each head
                // is expected to carry one such row.
                returnHead = (head.DataEntity["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection)[0];
                decimal rate = Convert.ToDecimal(returnHead["ExchangeRate"]);
                // A positive mapped rate is kept as it is; only a zero or negative rate is
                // recomputed.
                if (rate <= 0m)
                {
                    var local = returnHead["LocalCurrId"] as DynamicObject;
                    var type = returnHead["ExchangeTypeId"] as DynamicObject;
                    var settle = returnHead["SettleCurrId"] as DynamicObject;
                    // A head without currency or rate type keeps its rate as mapped; the
                    // business type below is still filled.
                    if (local != null && type != null && settle != null)
                    {
                        long localCurrencyID = Convert.ToInt64(local["Id"]);
                        // 汇率类型
                        long exchangeTypeID = Convert.ToInt64(type["Id"]);
                        // 结算币别
                        long settleCurrencyID = Convert.ToInt64(settle["Id"]);
                        // When local and settlement currency are the same, no conversion is
                        // needed, so the rate is 1 and no service call is made.
                        if (localCurrencyID == settleCurrencyID)
                        {
                            returnHead["ExchangeRate"] = 1;
                        }
                        else
                        {
                            var date = Convert.ToDateTime(head.DataEntity["Date"]);
                            var currService = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
                            // Converts from settlement currency to local currency at the bill
                            // date, which is passed as both ends of the range. Key is the rate and
                            // Value is the number of decimals for it.
                            var rateInfo = currService.GetExchangeRateAndDecimal(this.Context, settleCurrencyID, localCurrencyID, exchangeTypeID, date, date);
                            // Example: Key 6.91234 with Value 4 stores 6.9123.
                            returnHead["ExchangeRate"] = Math.Round(rateInfo.Key, Convert.ToInt16(rateInfo.Value));
                        }
                    }
                }

                #region 设置业务类型

                // The business type comes from the parameter settings of the target head's bill
                // type. When no parameter object comes back, the mapped value stays.
                var billTypeID = Convert.ToString(head.DataEntity["BillTypeID_Id"]);
                var dataService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                var parameters = dataService.LoadBillTypePara(this.Context, "Sal_RSrBillTypeParaSetting", billTypeID, true);

                var returnData = head.DataEntity;
                if (parameters != null)
                {
                    returnData["BussinessType"] = parameters["BussinessType"];
                }
                   
                #endregion
            }

            #endregion
        }


        /// <summary>
        /// 下推、选单 生成目标单据下游关联数据前事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnCreateLink(CreateLinkEventArgs e)
        {
            #region 默认值

            //库存组织
            var orgField = e.TargetBusinessInfo.GetField("FStockOrgId") as OrgField;
            var servicie = ServiceHelper.GetService<IViewService>();
            // 销售退货单
            var headExtendeds = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            foreach (var head in headExtendeds)
            {
                // The sale org and the corresponding org pick the return customer. A zero result
                // from GetCustIdByOrgId clears FRetcustId rather than keeping the mapped value.
                var saleOrgId = Convert.ToInt64(head.DataEntity["SaleOrgId_Id"]);
                var corrOrgId = Convert.ToInt64(head.DataEntity["CorrespondOrgId_Id"]);

                //退货客户
                var retCust = this.GetCustIdByOrgId(saleOrgId, corrOrgId);
                this.SetBaseDataValue(e.TargetBusinessInfo, head.DataEntity, "FRetcustId", retCust);
                //默认销售渠道库存组织
                IDRPBaseService drpService = ServiceHelper.GetService<IDRPBaseService>();
                long defaultChanneOrgId = drpService.GetDefaultChannelStockOrgId(Context, saleOrgId);
                // Only a positive default channel stock org overrides FStockOrgId. Both the id and
                // the loaded org object are set, so the reference and its id agree.
                if (defaultChanneOrgId > 0)
                {
                    var stockOrgObj = servicie.LoadSingle(this.Context, defaultChanneOrgId, orgField.RefFormDynamicObjectType);
                    orgField.RefIDDynamicProperty.SetValue(head.DataEntity, defaultChanneOrgId);
                    orgField.DynamicProperty.SetValue(head.DataEntity, stockOrgObj);
                }

                #region 物料不存在，报错

                var returnEntryDatas = head.DataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject data in returnEntryDatas)
                {
                    var material = data["MaterialId"] as DynamicObject;
                    // The first entry with no resolved material throws, which aborts the
                    // conversion for every head. The message says the material does not exist in
                    // the target organization.
                    if (material == null)
                    {
                        throw new KDException(string.Empty, ResManager.LoadKDString("物料在目标组织不存在，生成销售退货单失败", "004103030006213", SubSystemType.SCM));
                    }
                }

                #endregion
            } 
            #endregion  
        }

        public override void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
            #region 锁定价格-退货
            // Records the FIDs of source rows whose bill type equals the fixed id. Matching is
            // exact and case-sensitive; a null bill type becomes an empty string and does not
            // match.
            foreach (var row in e.SourceData){
                String billType = Convert.ToString(row["FBillTypeId"]);
                if (billType.Equals("8f32d0db72e14464a3bd093b0a5e1813"))
                {
                    this.billFid.Add(Convert.ToInt64(row["FID"]));
                }
            }
            #endregion
        }
        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            #region 锁定价格-选单
            // Applies the same filter in the other source-data event, so whichever event supplies
            // the source rows also feeds billFid.
            foreach (var row in e.SourceData)
            {
                String billType = Convert.ToString(row["FBillTypeId"]);
                if (billType.Equals("8f32d0db72e14464a3bd093b0a5e1813"))
                {
                    this.billFid.Add(Convert.ToInt64(row["FID"]));
                }
            }
            #endregion
        }
        public override void OnAfterCreateLink(CreateLinkEventArgs e){
            ISaleService saleService = null;
            var headExtendeds = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            // 筛选源单为指定单据类型的退货单
            var list = headExtendeds.Where(p => {
                // A head qualifies when the first link row of its first return entry points to a
                // source bill in billFid. That single link row decides for the whole head.
                return this.billFid.Contains(Convert.ToInt64(((p.DataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection)[0]["FEntity_Link"] as DynamicObjectCollection)[0]["SBillId"]));
            }).ToList();
            // The sale service is fetched only when at least one head qualifies, and it is used
            // only inside the loop over those heads.
            if (list.Count > 0)
            {
                saleService = ServiceHelper.GetService<ISaleService>();
            }
            long settleid = 0;
            // 销售组织
            long saleOrgId = 0;
            // 结算组织单据体分录字段
            BaseDataField settleField = null;

            foreach (var head in list)
            {
                 // 销售组织
                saleOrgId = Convert.ToInt64(head.DataEntity["SaleOrgId_Id"]);
                // A zero sale org, or a zero result from the business-relationship lookup, leaves
                // the mapped settlement org unchanged.
                if( saleOrgId > 0)
                {
                    settleid = saleService.SetSettleOrgDefValueBySaleOrgBizRelationship(this.Context, saleOrgId);
                    if ( settleid > 0)
                    {
                        settleField = e.TargetBusinessInfo.GetField("FSettleOrgId") as BaseDataField;
                        // The settlement org field sits on the finance row, so the value is
                        // written to the first SAL_RETURNSTOCKFIN row, not to the head.
                        FieldUtils.SetBaseDataFieldValue(this.Context, settleField, (head.DataEntity["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection)[0], settleid);
                    }
                }
            }
        }
        /// <summary>
        /// Sets a base data field by its id and by its loaded data object together. A value of 0
        /// clears both; any other id is loaded through the view service.
        /// </summary>
        private void SetBaseDataValue(BusinessInfo info, DynamicObject data, string key, long value)
        {
            var field = info.GetField(key) as BaseDataField;
            if (value == 0)
            {
                field.RefIDDynamicProperty.SetValue(data, 0);
                field.DynamicProperty.SetValue(data, null);
            }
            else
            {
                field.RefIDDynamicProperty.SetValue(data, value);
                //取数据包
                var viewService = ServiceHelper.GetService<IViewService>();
                var retValue = viewService.LoadSingle(this.Context, value, field.RefFormDynamicObjectType);
                field.DynamicProperty.SetValue(data, retValue);
            }
        }

        /// <summary>
        /// 组织ID获取客户ID
        /// </summary>
        /// <param name="useorgId"></param>
        /// <param name="corresorgId"></param>
        /// <returns></returns>
        private long GetCustIdByOrgId(long useorgId, long corresorgId)
        {
            // When customer data is shared, only the corresponding org has to match; otherwise the
            // using org must match as well. Both ids are longs formatted into the SQL text.
            bool isSharedChild = Kingdee.K3.SCM.App.Core.CommonService.IsBaseDataShare(base.Context, "BD_Customer");
            string fsql = isSharedChild ? string.Format("select fcustId from t_bd_customer where fcorrespondorgid={0}",
                corresorgId.ToString()) : string.Format("select fcustId from t_bd_customer where fuseorgid={0}  and fcorrespondorgid={1}",
                useorgId.ToString(), corresorgId.ToString());
            // When no row is found, the default 0 is returned, and SetBaseDataValue treats 0 as
            // clearing the customer.
            long custId = DBUtils.ExecuteScalar<long>(base.Context, fsql, 0L, new SqlParam[0]);
            return custId;
        }
    }
}
