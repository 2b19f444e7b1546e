/*
 * Adjusts the target bills of a bill conversion at two points of the run. After field mapping,
 * each header's first finance row gets an exchange rate. The rate is 1 when the settlement and
 * local currencies match; otherwise it is a rounded rate looked up by the bill date. The header
 * also takes its business type from the bill-type parameter object when one exists. After
 * conversion, if the suite-product parameter is on for the bill's main organization, repeated
 * entry row ids get new GUIDs and child rows are re-pointed to their parent's new id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Resource;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("销售出库单至退货通知单下推插件")]
    public class OutStockToSalReturnNotice : AbstractConvertPlugIn
    {
        /// <summary>
        /// 字段转换后触发
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            DynamicObject finalEntity = null;
            // Both entity sets must be found; if either is absent the method returns before any
            // header is touched.
            ExtendedDataEntity[] headerEntityExts = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] entryEntityExts = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            if (headerEntityExts == null || entryEntityExts == null)
            {
                return;
            }
            DynamicObject tEntity = null;
            DynamicObject localCurrObj = null;
            DynamicObject exchangeTypeObj = null;
            DynamicObject settleCurrObj = null;
            foreach (var item in headerEntityExts)
            {
                // Only the first row of the finance collection is used, so that collection is
                // expected to hold at least one row.
                tEntity = (item.DataEntity["SAL_RETURNNOTICEFIN"]
                    as DynamicObjectCollection)[0];
                localCurrObj = tEntity["LocalCurrId"] as DynamicObject;
                exchangeTypeObj = tEntity["ExchangeTypeId"] as DynamicObject;
                settleCurrObj = tEntity["SettleCurrId"] as DynamicObject;
                // When any of the three references is empty the loop ends. That header and every
                // header after it keep their mapped exchange rate and business type.
                if (localCurrObj == null
                    || exchangeTypeObj == null
                    || settleCurrObj == null)
                {
                    break;
                }
                long localCurrId = Convert.ToInt64(localCurrObj["Id"]);
                long exchangeTypeId = Convert.ToInt64(exchangeTypeObj["Id"]);
                long settleCurrId = Convert.ToInt64(settleCurrObj["Id"]);
                // Matching currencies need no conversion, so the rate is set to 1 without a
                // service call.
                if (localCurrId == settleCurrId)
                {
                    tEntity["ExchangeRate"] = 1;
                }
                else
                {
                    DateTime convertDate = Convert.ToDateTime(item.DataEntity["Date"]);
                    ICommonService commonSrv = ServiceHelper.GetService<ICommonService>();
                    // The lookup goes from the settlement currency to the local currency for the
                    // given rate type, with the bill date passed as both dates. Key is the rate
                    // and Value the number of decimals. Example: Key 7.123456 with Value 4 stores
                    // 7.1235. Math.Round throws if Value is outside 0 to 28.
                    KeyValuePair<decimal, int> exchangeRateInfo = commonSrv.GetExchangeRateAndDecimal(this.Context, 
                        settleCurrId, localCurrId, exchangeTypeId, convertDate, convertDate);
                    //获取汇率
                    tEntity["ExchangeRate"] = Math.Round(exchangeRateInfo.Key, Convert.ToInt16(exchangeRateInfo.Value));
                }
                // The parameter object is found under the Sal_RNBillTypeParaSetting form by the
                // bill type already mapped onto this target header.
                string sourceBillTypeID = Convert.ToString(item.DataEntity["BillTypeID_Id"]);
                var bdService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                DynamicObject bdParaEntity = bdService.LoadBillTypePara(this.Context,
                    "Sal_RNBillTypeParaSetting", sourceBillTypeID, true);
                finalEntity = item.DataEntity;
                // With no parameter object, the mapped business type is left as it is.
                if (bdParaEntity != null)
                {
                    finalEntity["BussinessType"] = bdParaEntity["BussinessType"];
                }
            }
        }

        /// <summary>
        /// 转换后触发
        /// </summary>
        /// <param name="e"></param>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            //套件分录标识重复处理
            bool useSuiteProduct = false;
            // The service is fetched once and reused for each header's system-profile lookup.
            ICommonService commonSrv = ServiceHelper.GetService<ICommonService>();
            ExtendedDataEntity[] headerEntityExts = e.Result.FindByEntityKey("FBillHead");
            DynamicObjectCollection tEntity = null;
            long orgId = 0;


            string rowtype = "";
            List<string> createRowid = new List<string>();
            Dictionary<string, string> replaceId = new Dictionary<string, string>();
            string rowid = "";
            string newid = "";
            string pid = "";

            foreach (var item in headerEntityExts)
            {
                // The organization id comes from the id property of the target form's main-org
                // field. The suite-product switch is read per organization with false as the
                // default, so bills of different organizations can be treated differently.
                orgId = Convert.ToInt64(item.DataEntity[(e.TargetBusinessInfo.MainOrgField as Field).PropertyName + "_Id"]);
                useSuiteProduct = Convert.ToBoolean(commonSrv.GetSystemProfile(this.Context,
                    orgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                // Entries are only changed when the switch is on and the target form has both the
                // row-id and the row-type fields.
                if (useSuiteProduct
                    && e.TargetBusinessInfo.ContainsKey("FRowId")
                    && e.TargetBusinessInfo.ContainsKey("FRowType"))
                {
                    tEntity = item.DataEntity["SAL_RETURNNOTICEENTRY"]
                        as DynamicObjectCollection;
                    if (tEntity != null && tEntity.Count > 0)
                    {
                        // The seen ids and the parent replacement map are rebuilt for each bill,
                        // so ids are compared only within one bill's entries.
                        rowtype = "";
                        createRowid = new List<string>();
                        replaceId = new Dictionary<string, string>();
                        rowid = "";
                        newid = "";
                        pid = "";
                        foreach (var row in tEntity)
                        {
                            rowtype = Convert.ToString(row["RowType"]);
                            rowid = Convert.ToString(row["RowId"]);
                            pid = Convert.ToString(row["ParentRowId"]);
                            // The first row with a given id keeps it. Every later row with that id
                            // gets a fresh GUID, which is also recorded as seen.
                            if (!createRowid.Contains(rowid))
                            {
                                createRowid.Add(rowid);
                            }
                            else
                            {
                                newid = Guid.NewGuid().ToString();
                                row["RowId"] = newid;
                                // Only Parent rows record their replacement, keyed by the old id.
                                // A later duplicate of the same old id overwrites the entry, so
                                // Son rows that follow point to the newest parent.
                                if (StringUtils.EqualsIgnoreCase(rowtype, "Parent"))
                                {
                                    if (!replaceId.Keys.Contains(rowid))
                                    {
                                        replaceId.Add(rowid, newid);
                                    }
                                    else
                                    {
                                        replaceId[rowid] = newid;
                                    }
                                }
                                createRowid.Add(newid);
                            }
                            // Trace: P1 (Parent, X), S1 (Son of X), P2 (Parent, X), S2 (Son of X).
                            // P1 keeps X and S1 still points to X. P2 gets GUID G and X maps to G,
                            // so S2 is re-pointed to G. A Son row only picks up a replacement made
                            // earlier in the collection.
                            if (StringUtils.EqualsIgnoreCase(rowtype, "Son") && replaceId.Keys.Contains(pid))
                            {
                                row["ParentRowId"] = replaceId[pid];
                            }
                        }
                    }
                }
            }
        }
    }
}
