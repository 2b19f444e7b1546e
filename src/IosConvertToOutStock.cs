/*
 * After header field mapping in a conversion to a sales outbound bill, sets the local currency and
 * exchange rate type on each target bill's finance row from the settlement organization's
 * defaults, then sets the rate from settlement currency to local currency. If the settlement
 * organization id is not positive or the service returns nothing, the currency and rate type both
 * stay 0. Equal currencies give a rate of 1; otherwise the rate for the bill date is fetched and
 * rounded to the number of decimals the service reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售出库单/采购入库单到销售出库单下推插件（内部）
    /// </summary>
    [Description("销售出库单/采购入库单到销售出库单下推插件（内部）")]
    public class IosConvertToOutStock : AbstractConvertPlugIn
    {
        /// <summary>
        /// 字段赋值后事件。在生成目标单单据头后触发，此时仅完成表头的转化，并且转化时遵循插件之前注册的顺序，依次转换。
        /// 当所有表头完成后触发，如果想处理所有表头之后的值，则可以在此事件中处理
        /// </summary>
        /// <param name="e">AfterFieldMappingEventArgs</param>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            // A null result leaves the event without calling the base handler; only the path
            // through the loop reaches base.OnAfterFieldMapping.
            ExtendedDataEntity[] rows = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            if (rows == null)
            {
                return;
            }
            // Each target bill must already carry a finance row, since row 0 is read without a
            // check.
            foreach (var extData in rows)
            {
                // 往已存在的数据包里更新数据
                DynamicObject dataObj = ((DynamicObjectCollection)extData.DataEntity["SAL_OUTSTOCKFIN"])[0];

                //默认结算组织本位币
                long iSettleOrgID = Convert.ToInt64(dataObj["SettleOrgID_Id"]);
                long iCurrID = 0;
                int iType = 0;
                if (iSettleOrgID > 0)
                {
                    ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                    JSONObject iCurrIdInfo = commonService.GetDefCurrencyAndExchangeTypeByBizOrgID(this.Context, iSettleOrgID);
                    if (iCurrIdInfo != null)
                    {
                        if (iCurrIdInfo["FCyForID"] != null)
                        {
                            iCurrID = Convert.ToInt64(iCurrIdInfo["FCyForID"]);
                        }
                        if (iCurrIdInfo["FRateType"] != null)
                        {
                            iType = Convert.ToInt32(iCurrIdInfo["FRateType"]);
                        }

                    }
                }

                dataObj["LocalCurrId_Id"] = iCurrID;
                dataObj["ExchangeTypeID_Id"] = iType;

                //默认结算本币、结算币别一致，汇率为1
                long iCurrId = Convert.ToInt64(dataObj["SettleCurrId_Id"]);

                // The comparison uses the possibly defaulted local currency, so a local currency
                // of 0 differs from any set settlement currency and leads to a rate lookup.
                if(iCurrID == iCurrId)
                {
                    dataObj["ExchangeRate"] = 1;
                }
                else
                {
                    //获取最新汇率
                    DateTime dt = Convert.ToDateTime(extData.DataEntity["Date"]);
                    ICommonService commSvr = ServiceHelper.GetService<ICommonService>();
                    KeyValuePair<decimal, int> rate = commSvr.GetExchangeRateAndDecimal(base.Context, iCurrId, iCurrID, iType, dt, dt);
                    // The service's second value gives the decimal places: a rate of 6.81234 with
                    // 4 decimals is stored as 6.8123.
                    dataObj["ExchangeRate"] = Math.Round(rate.Key, Convert.ToInt16(rate.Value));          
                }

            }
            base.OnAfterFieldMapping(e);
        }

    }
}
