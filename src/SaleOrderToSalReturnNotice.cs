/*
 * Adjusts the target bills of a bill conversion at three points of the run. The parsed filter gets
 * an extra condition that only source rows with a nonzero returnable base quantity are converted.
 * After field mapping, each header's first finance row gets an exchange rate, 1 for matching
 * currencies or a rounded rate looked up by the bill date. The header also takes its business type
 * from the bill-type parameter object. Then each entry's mapping id has its last part replaced by
 * its header's return organization. After conversion, if the suite-product parameter is on for the
 * bill's main organization, repeated entry row ids get new GUIDs and child rows follow their
 * parent's new id.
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
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("销售订单至退货通知单下推插件")]
    public class SaleOrderToSalReturnNotice : AbstractConvertPlugIn
    {
        /// <summary>
        /// 字段转换后触发
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            DynamicObject finalEntity = null;
            ExtendedDataEntity[] headerEntityExts = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] entryEntityExts = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            // The entry set is needed for the mapping pass below, so the method returns at once if
            // either set is absent.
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
                // A missing currency or exchange type skips this bill's rate and business type;
                // later headers and the mapping re-point below are still handled.
                if (localCurrObj == null
                    || exchangeTypeObj == null
                    || settleCurrObj == null)
                {
                    continue;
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
                    // rate type, with the bill date passed as both dates. Key is the rate and
                    // Value the decimal count. Example: Key 0.145678 with Value 4 stores 0.1457.
                    // Math.Round throws if Value is outside 0 to 28.
                    KeyValuePair<decimal, int> exchangeRateInfo = commonSrv.GetExchangeRateAndDecimal(this.Context,
                        settleCurrId, localCurrId, exchangeTypeId, convertDate, convertDate);
                    //获取汇率
                    tEntity["ExchangeRate"] = Math.Round(exchangeRateInfo.Key, Convert.ToInt16(exchangeRateInfo.Value));
                }
                // The parameter object is found by the bill type already on this target header.
                // Without one, the mapped business type is kept.
                string sourceBillTypeID = Convert.ToString(item.DataEntity["BillTypeID_Id"]);
                var bdService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                DynamicObject bdParaEntity = bdService.LoadBillTypePara(this.Context,
                    "Sal_RNBillTypeParaSetting", sourceBillTypeID, true);
                finalEntity = item.DataEntity;
                if (bdParaEntity != null)
                {
                    finalEntity["BussinessType"] = bdParaEntity["BussinessType"];
                }
            }


            //映射关系按退货组织重新设置
            for (int i = 0; i < entryEntityExts.Length; i++)
            {
                // Each entry reaches its header through DataEntityIndex, used as a position in the
                // header array, and reads that header's return organization id.
                long retOrgId = 0;
                DynamicObject mapObj = null; string mapId = "";
                retOrgId = Convert.ToInt64(headerEntityExts[entryEntityExts[i].DataEntityIndex].DataEntity["RetOrgId_Id"]);
                mapObj = entryEntityExts[i].DataEntity["MapId"] as DynamicObject;
                // An entry without a mapping object gets an empty id and is skipped.
                mapId = mapObj == null ? "" : Convert.ToString(mapObj["Id"]);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(mapId))
                {
                    // The id is split on '&'. The first two parts are kept and the third becomes
                    // the return organization. Example: "A&B&100" with return organization 200
                    // becomes "A&B&200". An id without '&' throws an index error, and any parts
                    // after the third are dropped.
                    string[] mapIdParts = mapId.Split('&');
                    mapId = mapIdParts[0] + "&" + mapIdParts[1] + "&" + retOrgId.ToString();
                    // The field is looked up for each entry with a mapping. The new id is written
                    // to the id property and then passed to FieldUtils together with that field.
                    BaseDataField bdField_FMapId = e.TargetBusinessInfo.GetField("FMapId") as BaseDataField;
                    entryEntityExts[i].DataEntity["MapId_Id"] = mapId;
                    FieldUtils.SetBaseDataFieldValue(this.Context, bdField_FMapId, entryEntityExts[i].DataEntity, mapId);
                }
            }
        }

        /// <summary>
        /// 过滤条件解析后
        /// 解析简易过滤条件，生成转换结果过滤条件
        /// 插件过滤条件优先级较低
        /// </summary>
        /// <param name="e"></param>
        /// <remarks>
        /// 1、SQl的格式为：" 子句1 【AND 子句2】"；下推引擎会自动在SQL的前面添加WHERE;
        /// 2、两个子句必需同时满足，才能为下推的数据。例：上游FDocStatus='C'，子句1可以设置为：FDocStatus='B'。
        /// </remarks>
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            string pulFiterDesc = "";
            // Because of abs, a quantity of -3 or 5 passes while 0 is filtered out.
            string pulFilterSQL = " abs(FBaseCanReturnQty) > 0 ";
            pulFiterDesc = ResManager.LoadKDString("可退数量（基本单位）必须大于0才允许下推！",
                "004103000018456",
                SubSystemType.SCM, new object[0]);
            // An empty policy takes this clause alone; otherwise both are joined with AND so both
            // must hold. In either case the plug-in description is replaced with the localized
            // message.
            if (string.IsNullOrWhiteSpace(e.FilterPolicySQL))
            {
                e.FilterPolicySQL = pulFilterSQL;
                e.PlugFilterDesc = pulFiterDesc;
            }
            else
            {
                e.FilterPolicySQL = String.Format("{0} AND {1}", e.FilterPolicySQL, pulFilterSQL);
                e.PlugFilterDesc = pulFiterDesc;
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
                // field, and the suite-product switch defaults to false for each organization.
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
                        // Tracking starts fresh for each bill, so duplicates are only detected
                        // within one bill's entries.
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
                            // The first row with an id keeps it, and each later repeat gets a new
                            // GUID that is also recorded as seen.
                            if (!createRowid.Contains(rowid))
                            {
                                createRowid.Add(rowid);
                            }
                            else
                            {
                                newid = Guid.NewGuid().ToString();
                                row["RowId"] = newid;
                                // Only Parent rows store old-to-new ids; a repeated old id
                                // overwrites its entry with the newest GUID.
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
                            // Example: Parent X, Son of X, Parent X, Son of X. The second parent
                            // becomes G, so only the second son is re-pointed to G. A Son row only
                            // sees replacements made by Parent rows earlier in the collection.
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
