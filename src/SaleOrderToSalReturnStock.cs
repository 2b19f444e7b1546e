/*
 * Adjusts the return stock bills produced when sale orders are pushed down to returns. The
 * parse-filter hook limits which source rows may be pushed. The field-mapping hook fills a missing
 * exchange rate, the business type from the bill type parameters and the stock-org part of each
 * row's MapId. The after-convert hook gives duplicate row ids fresh GUIDs and repoints son rows to
 * their renamed parent when the suite-product parameter is on. The hooks share no state through
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售订单至退货单下推插件
    /// </summary>
    [Description("销售订单至退货单下推插件")]
    public class SaleOrderToSalReturnStock : AbstractConvertPlugIn
    {
        /// <summary>
        /// 重载：下推后，字段值映射完成后事件
        /// </summary>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            DynamicObject obj_Master = null; //单据主对象
            long ObjMaster_MainOrgID = 0;
            // Heads and entries are looked up separately; each entry later finds its head through
            // DataEntityIndex, so both arrays come from the same target set.
            ExtendedDataEntity[] obj = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] objEntry = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            if (obj == null || objEntry == null)
            {
                return;
            }
            DynamicObject dyn_LocalCurr = null; //本位币
            DynamicObject dyn_ExchangeType = null; //汇率类型
            DynamicObject dyn_SettleCurrency = null; //结算币别
            Decimal decExchangeRate = 0M; //汇率
            foreach (ExtendedDataEntity drx in obj)
            {
                // Only the first row of the SAL_RETURNSTOCKFIN collection is read and written for
                // the rate and currencies.
                DynamicObject dy = ((DynamicObjectCollection)drx.DataEntity["SAL_RETURNSTOCKFIN"])[0];
                decExchangeRate = Convert.ToDecimal(dy["ExchangeRate"]);
                // A positive mapped rate is kept; a zero or negative rate is worked out here.
                if (decExchangeRate <= 0M)
                {
                    dyn_LocalCurr = dy["LocalCurrId"] as DynamicObject;
                    dyn_ExchangeType = dy["ExchangeTypeId"] as DynamicObject;
                    dyn_SettleCurrency = dy["SettleCurrId"] as DynamicObject;
                    if (dyn_LocalCurr == null || dyn_ExchangeType == null || dyn_SettleCurrency == null)
                    {
                        // A missing currency or rate type skips this bill's rate and business type;
                        // later bills and the mapping ids are still filled.
                        continue;
                    }
                    long currencyId = Convert.ToInt64(dyn_LocalCurr["Id"]),
                          exchangeTypeId = Convert.ToInt64(dyn_ExchangeType["Id"]),
                          settleCurrencyId = Convert.ToInt64(dyn_SettleCurrency["Id"]);
                    // When the local and settlement currencies are the same, no lookup is needed
                    // and the rate is 1.
                    if (currencyId == settleCurrencyId)
                    {
                        dy["ExchangeRate"] = 1;
                    }
                    else
                    {
                        DateTime date = Convert.ToDateTime(drx.DataEntity["Date"]);
                        ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                        // The bill date is passed as both start and end date, along with the
                        // settlement currency, local currency and rate type; Value is the number
                        // of decimals, e.g. Key 6.123456 with Value 4 is stored as 6.1235.
                        KeyValuePair<decimal, int> keyValuePair = commonService.GetExchangeRateAndDecimal(this.Context, settleCurrencyId, currencyId, exchangeTypeId, date, date);
                        dy["ExchangeRate"] = Math.Round(keyValuePair.Key, (int)Convert.ToInt16(keyValuePair.Value));
                    }
                }
                string strBillTypeId = Convert.ToString(drx.DataEntity["BillTypeID_Id"]);
                //单据类型参数取值
                IBusinessDataService iBusinessDataService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                // This runs for every head not skipped above, including heads whose rate was
                // already positive; BussinessType is copied only when a parameter row exists for
                // the bill type.
                DynamicObject drBillTypePara = iBusinessDataService.LoadBillTypePara(Context, "Sal_RSrBillTypeParaSetting", strBillTypeId, true);
                obj_Master = drx.DataEntity;

                if (drBillTypePara != null)
                {
                    obj_Master["BussinessType"] = drBillTypePara["BussinessType"];
                }
            }
            DynamicObject obj_MapDataSource = null;
            string obj_MapDataSourcePName = "";
            foreach (ExtendedDataEntity dre in objEntry)
            {
                // The entry's DataEntityIndex is used as the index into obj to find its head,
                // whose stock organization goes into MapId.
                ObjMaster_MainOrgID = Convert.ToInt64(obj[dre.DataEntityIndex].DataEntity["StockOrgId_Id"]);
                obj_MapDataSource = dre.DataEntity["MapId"] as DynamicObject;
                obj_MapDataSourcePName = obj_MapDataSource == null ? "" : Convert.ToString(obj_MapDataSource["Id"]);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj_MapDataSourcePName))
                {
                    // The id keeps its first two '&' parts and takes the head's stock org as the
                    // third, e.g. "A&B&100" with stock org 200 becomes "A&B&200"; any further
                    // parts are dropped.
                    var ss = obj_MapDataSourcePName.Split('&');
                    obj_MapDataSourcePName = ss[0] + "&" + ss[1] + "&" + ObjMaster_MainOrgID.ToString();
                    BaseDataField baseDataField = e.TargetBusinessInfo.GetField("FMapId") as BaseDataField;
                    // Both the raw _Id property and the base-data field are set, so the MapId
                    // reference matches the rebuilt id.
                    dre.DataEntity["MapId_Id"] = obj_MapDataSourcePName;
                    FieldUtils.SetBaseDataFieldValue(this.Context, baseDataField, dre.DataEntity, obj_MapDataSourcePName);
                }
            }
        }

        /// <summary>
        /// 重载：下推过滤策略语句后拼接附加的SQL语句文本内容
        /// </summary>
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            string plugFilterDesc = ""; //描述信息
            // Because of abs, rows with a negative returnable base quantity still pass; rows where
            // it is exactly zero are filtered out.
            string strFiterResult = " abs(FBaseCanReturnQty) > 0 ";
            plugFilterDesc = ResManager.LoadKDString("可退数量（基本单位）必须大于0才允许下推！", "004103000018456", Kingdee.BOS.Resource.SubSystemType.SCM);
            // An existing policy filter is kept and ANDed with this condition; the description is
            // replaced in either case.
            if (string.IsNullOrWhiteSpace(e.FilterPolicySQL))
            {
                e.FilterPolicySQL = strFiterResult;
                e.PlugFilterDesc = plugFilterDesc;
            }
            else
            {
                e.FilterPolicySQL = e.FilterPolicySQL + " AND " + strFiterResult;
                e.PlugFilterDesc = plugFilterDesc;
            }
        }

        /// <summary>
        /// 重载：转换执行后
        /// </summary>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            bool IsSuiteHead = false;
            ICommonService commonService = ServiceHelper.GetService<ICommonService>();
            ExtendedDataEntity[] billHeadArr = e.Result.FindByEntityKey("FBillHead");
            DynamicObjectCollection entityCollection = null;
            long mainOrgId = 0;
            foreach (ExtendedDataEntity eBillHead in billHeadArr)
            {
                mainOrgId = Convert.ToInt64(eBillHead.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                // The suite-product switch is read per head from the sales system parameters of
                // that bill's main organization, defaulting to false.
                IsSuiteHead = Convert.ToBoolean(commonService.GetSystemProfile(this.Context, mainOrgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                if (IsSuiteHead && e.TargetBusinessInfo.ContainsKey("FRowId") && e.TargetBusinessInfo.ContainsKey("FRowType"))
                {
                    entityCollection = eBillHead.DataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                    if (entityCollection != null && entityCollection.Count > 0)
                    {
                        // 更新子件的行号、父行号
                        string strRowType = "";
                        List<string> rowIds = new List<string>();
                        Dictionary<string, string> parentSonRows = new Dictionary<string, string>();
                        string strRowId = "", strNewRowId = "", strParentRowId = "";
                        foreach (DynamicObject rowData in entityCollection)
                        {
                            strRowType = Convert.ToString(rowData["RowType"]);
                            strRowId = Convert.ToString(rowData["RowId"]);
                            strParentRowId = Convert.ToString(rowData["ParentRowId"]);
                            // The first row carrying a RowId keeps it and each later duplicate
                            // gets a new GUID, so sons met before a duplicate parent keep the old
                            // parent id.
                            if (!rowIds.Contains(strRowId))
                            {
                                rowIds.Add(strRowId);
                            }
                            else
                            {
                                // 有重复则逐行赋值唯一行号
                                strNewRowId = Guid.NewGuid().ToString();
                                rowData["RowId"] = strNewRowId;
                                // Only a duplicated Parent row is recorded as old id to new id; a
                                // further duplicate of the same id overwrites the mapping, so sons
                                // after it point to the newest copy.
                                if (StringUtils.EqualsIgnoreCase(strRowType, "Parent"))
                                {
                                    if (parentSonRows.Keys.Contains(strRowId))
                                    {
                                        parentSonRows[strRowId] = strNewRowId;
                                    }
                                    else
                                    {
                                        parentSonRows.Add(strRowId, strNewRowId);
                                    }
                                }
                                rowIds.Add(strNewRowId);
                            }
                            // Example: with rows P (parent), S1 (son of P), P (parent), S2 (son of
                            // P), the second P becomes G, S1 stays on P and S2 is repointed to G.
                            if (StringUtils.EqualsIgnoreCase(strRowType, "Son")
                                && parentSonRows.Keys.Contains(strParentRowId))
                            {
                                rowData["ParentRowId"] = parentSonRows[strParentRowId];
                            }
                        }
                    }
                }
            }

        }
    }
}
