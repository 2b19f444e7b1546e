/*
 * Extends a warning that reports sales orders nearing their delivery date. When the warning
 * condition is parsed, it appends a status filter and a lead-day window to the query. Before
 * messages are built it requests the fields the message rows need, and after they are built it
 * fills the material name, specification and auxiliary property placeholders in each message's
 * content; for mobile messages it also fills the matching styles. Auxiliary property records are
 * fetched in one batch and rendered as label:value pairs.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Warn.Message;
using Kingdee.BOS.Core.Warn.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.Warn
{
    [Description("销售订单交货到期提前提醒插件")]
    public class OrderDeliveryDayAlarmService : Kingdee.BOS.Core.Warn.PlugIn.AbstractWarnServicePlugIn
    {
        public override void AfterWarnConditionParse(AfterWarnConditionParseArgs e)
        {
            // LeadDay from the custom filter sets the width of the window in days.
            int day = Convert.ToInt32(e.WarnCondition.CustomFilterObject["LeadDay"]);

            // The number of days from today to the delivery date must not exceed the lead days, so
            // overdue orders (a negative difference) are included too. With LeadDay 3, a delivery
            // in 2 days (2) and one due yesterday (-1) both match; one in 5 days does not.
            string awhere = @" FDocumentStatus = 'C' and FCancelStatus = 'A'
                                            and FCloseStatus = 'A' and FMRPCloseStatus = 'A' 
                                            and FMrpFreezeStatus = 'A' and FMrpTerminateStatus = 'A'
                                            and datediff(D,GETDATE(),FDELIVERYDATE)<={0} ";
            awhere = string.Format(awhere, day);
            // An existing filter is kept, and the new conditions are joined to it with "and".
            if (string.IsNullOrWhiteSpace(e.Filter))
            {
                e.Filter = awhere;
            }
            else
            {
                e.Filter = e.Filter + " and " + awhere;
            }
            base.AfterWarnConditionParse(e);
        }

        public override void BeforeParseWarnMessage(BeforeParseWarnMessageEventArgs e)
        {
            // Fields added here are loaded into each message row; AfterParseWarnMessage later
            // reads FAuxPropId and the material reference from those rows.
            e.KeyValueFieldNames.Add("FDocumentStatus");
            e.KeyValueFieldNames.Add("FCancelStatus");
            e.KeyValueFieldNames.Add("FCloseStatus");
            e.KeyValueFieldNames.Add("FMRPCloseStatus");
            e.KeyValueFieldNames.Add("FMrpFreezeStatus");
            e.KeyValueFieldNames.Add("FMrpTerminateStatus");
            e.KeyValueFieldNames.Add("FId");
            e.KeyValueFieldNames.Add("FSaleOrgId");
            e.KeyValueFieldNames.Add("FBillNo");
            e.KeyValueFieldNames.Add("FDate");
            e.KeyValueFieldNames.Add("FCustId");
            e.KeyValueFieldNames.Add("FSettleCurrId");
            e.KeyValueFieldNames.Add("FMaterialId");
            e.KeyValueFieldNames.Add("FAuxPropId");
            e.KeyValueFieldNames.Add("FUnitID");
            e.KeyValueFieldNames.Add("FQty");
            e.KeyValueFieldNames.Add("FStockOutQty");
            e.KeyValueFieldNames.Add("FDeliveryDate");
            base.BeforeParseWarnMessage(e);
        }

        public override void AfterParseWarnMessage(AfterParseWarnMessageEventArgs e)
        {
            // Base processing runs first so that the message content exists before its
            // placeholders are replaced.
            base.AfterParseWarnMessage(e);
            // Distinct auxiliary property ids, zero included, are collected so that all records
            // load in one call.
            List<Object> auxptyIds = new List<object>();
            foreach (var item in e.WarnMessage.MessageEntityList)
            {
                DynamicObject dynamic = item.DataRow;
                long auxPropId = Convert.ToInt64(dynamic["FAuxPropId"]);
                if (!auxptyIds.Contains(auxPropId))
                    auxptyIds.Add(auxPropId);
            }
            //辅助属性数据对象
            Kingdee.K3.SCM.Contracts.ICommonService con = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(this.Context);
            DynamicObject[] auxPropObjs = BatchGetFlexData(auxptyIds, "BD_FLEXSITEMDETAILV");
            // Maps each flex key to its display label; getFlexDataName drops the key's first
            // character to find the matching property.
            Dictionary<string, string> dictAuxPty = con.GetFlexValues(this.Context, 1);
            foreach (var item in e.WarnMessage.MessageEntityList)
            {
                DynamicObject dynamic = item.DataRow;
                DynamicObject mataterlObj = dynamic["FMaterialId_Ref"] as DynamicObject;
                long auxPropId = Convert.ToInt64(dynamic["FAuxPropId"]);
                string value = (item.MessageEntity as MessageEntity).Content;
                // A missing material turns the name and model placeholders into empty strings.
                value = value.Replace("{DIY.FMaterialName}", mataterlObj == null ? "" : Convert.ToString(mataterlObj["Name"]));
                value = value.Replace("{DIY.FMaterialModel}", mataterlObj == null ? "" : Convert.ToString(mataterlObj["Specification"]));
                string strauxpty = string.Empty;
                // Ids of zero or below, and ids with no loaded record, leave the auxiliary text
                // empty.
                if (auxPropId > 0)
                {
                    DynamicObject auxObj = getFlexData(auxPropId, auxPropObjs);
                    if (auxObj != null) { strauxpty = getFlexDataName(dictAuxPty, auxObj); }
                }
                if (e.WarnMessage.IsSendMobileMessage)
                {
                    //移动端的竟然不支持对应动态对象属性的绑定。只能单独赋值
                    WarnMobileMessageStyle style = item.MobileMessage.Styles.SingleOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, "{DIY.FMaterialName}"));
                    if (style != null)
                    {
                        string styleVal = mataterlObj == null ? "" : Convert.ToString(mataterlObj["Name"]);
                        style.Value = styleVal;
                        style.DisplayValue = styleVal;
                    }
                    WarnMobileMessageStyle style1 = item.MobileMessage.Styles.SingleOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, "{DIY.FMaterialModel}"));
                    if (style1 != null)
                    {
                        string styleVal = mataterlObj == null ? "" : Convert.ToString(mataterlObj["Specification"]);
                        style1.Value = styleVal;
                        style1.DisplayValue = styleVal;
                    }
                    WarnMobileMessageStyle style2 = item.MobileMessage.Styles.SingleOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, "{DIY.FAuxPropID}"));
                    if (style2 != null)
                    {
                        style2.Value = strauxpty;
                        style2.DisplayValue = strauxpty;
                    }
                }
                // Replaced after the mobile branch, so the same text goes into both the content
                // and the style.
                value = value.Replace("{DIY.FAuxPropID}", strauxpty);
                (item.MessageEntity as MessageEntity).Content = value;
            }
        }

        /// <summary>
        /// Loads the form metadata for formid, then loads every requested id in one view-service
        /// call and returns the objects built with that form's type.
        /// </summary>
        private DynamicObject[] BatchGetFlexData(List<object> lstAuxptyId, string formid)
        {
            IMetaDataService metaSer = Kingdee.BOS.Contracts.ServiceFactory.GetService<IMetaDataService>(this.Context);
            var formMeta = metaSer.Load(this.Context, formid, true) as FormMetadata;
            IViewService view = Kingdee.BOS.Contracts.ServiceFactory.GetService<IViewService>(this.Context);
            var objs = view.Load(this.Context, lstAuxptyId.ToArray(), formMeta.BusinessInfo.GetDynamicObjectType());
            return objs;
        }

        /// <summary>
        /// Linear search by Id; returns null when no object matches.
        /// </summary>
        private DynamicObject getFlexData(long id, DynamicObject[] objects)
        {
            foreach (DynamicObject obj in objects)
            {
                if (Convert.ToInt64(obj["Id"]) == id)
                    return obj;
            }
            return null;
        }



        /// <summary>
        /// Builds text from each key whose stripped name (the key minus its first character, so
        /// XColor gives Color) is a property of auxObj with a non-null value. A referenced object
        /// contributes its Name, or its FDataValue if it has no Name; a bool gives a localized yes
        /// or no; any other value is used when not blank. The pairs follow the dictionary's key
        /// order, as in Color:Red;Size:L.
        /// </summary>
        public string getFlexDataName(Dictionary<string, string> auxPropValues, DynamicObject auxObj)
        {
            List<string> result = new List<string>();
            foreach (string key in auxPropValues.Keys)
            {
                string objkey = key.Substring(1, key.Length - 1);
                if (auxObj.DynamicObjectType.Properties.ContainsKey(objkey) && auxObj[objkey] != null)
                {
                    if (auxObj[objkey] is DynamicObject)
                    {
                        if ((auxObj[objkey] as DynamicObject).DynamicObjectType.Properties.ContainsKey("Name"))
                        {
                            result.Add(auxPropValues[key] + ":" + ((auxObj[objkey] as DynamicObject)["Name"]).ToString());
                        }
                        else
                        {
                            result.Add(auxPropValues[key] + ":" + ((auxObj[objkey] as DynamicObject)["FDataValue"]).ToString());
                        }
                    }
                    else if (auxObj[objkey] is bool)
                    {
                        result.Add(auxPropValues[key] + ":" + (Convert.ToBoolean(auxObj[objkey]) ? ResManager.LoadKDString("是", "004107030005569", Kingdee.BOS.Resource.SubSystemType.SCM) : ResManager.LoadKDString("否", "004107030005572", Kingdee.BOS.Resource.SubSystemType.SCM)));
                    }
                    else if (!string.IsNullOrWhiteSpace((auxObj[objkey]).ToString()))
                    {
                        result.Add(auxPropValues[key] + ":" + (auxObj[objkey]).ToString());
                    }
                }
            }
            //多个属性之间用;分割
            return string.Join(";", result);
        }
    }
}
