/*
 * Adjusts target bills during a Kingdee BOS bill conversion in three stages. OnCreateLink makes
 * each target entry's unit match the material's first purchase-info unit. OnAfterFieldMapping sets
 * each purchase order's business type from its bill type parameter, and clears IsIncludedTax on
 * finance rows when tax combination is enabled. AfterConvert runs only for purchase order targets
 * and fills each entry's requiring and receiving organizations from organization business
 * relationships. Lookups are cached in dictionaries shared across every bill in the result, and
 * the tax parameter is cached in a field for the plug-in instance's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    public class SaleOrderPur : AbstractConvertPlugIn
    {
        /// <summary>
        /// Null means the system parameter has not been read yet; IsUseTaxCombination fills it on
        /// first use and every later call reuses it.
        /// </summary>
        private bool? isUseTaxCombination = null;

        /// <summary>
        /// 创建下游字段的联动逻辑
        /// </summary>
        /// <param name="e"></param>
        public override void OnCreateLink(CreateLinkEventArgs e)
        {
            // Purchase orders keep their entries under FPOOrderEntry, and any other target form is
            // assumed to use FEntity.
            String str = (e.TargetBusinessInfo.GetForm().Id == "PUR_PurchaseOrder" ? "FPOOrderEntry" : "FEntity");
            DynamicObject dataItem;
            DynamicObjectCollection materialPurchaseInfos;
            long purchaseUnitId;
            //填充价格需要用商品基本计量单位的汇率，由前端传来的订单经常没有带基本计量单位的值，故后台填充
            foreach (ExtendedDataEntity targetObj in e.TargetExtendedDataEntities.FindByEntityKey(str))
            {
                // Only entries whose material has a purchase-info collection are adjusted; the
                // first row of that collection supplies the purchase unit.
                dataItem = targetObj.DataEntity;
                //取得商品的采购信息dynamicEntity
                materialPurchaseInfos = (dataItem["MaterialId"] as DynamicObject)["MaterialPurchase"] as DynamicObjectCollection;

                // A material with no purchase-info collection leaves the entry's unit exactly as
                // mapped.
                if (null == materialPurchaseInfos)
                {
                    continue;
                }

                //采购基本计量单位
                purchaseUnitId = Convert.ToInt64(materialPurchaseInfos[0]["PurchaseUnitID_Id"]);
                //基本单位id
                BaseDataField unitField = (BaseDataField)e.TargetBusinessInfo.GetField("FUnitId");
                // The current unit id is read from the referenced unit object's Id, not from a
                // separate id property.
                long unitId = Convert.ToInt64((dataItem[unitField.PropertyName] as DynamicObject)["Id"]);

                //基本单位与采购基本计量单位不一样时，需要将基本单位值替换为采购基本计量单位信息
                if (unitId != purchaseUnitId)
                {
                    // Both the referenced object and its RefID property are written so they stay
                    // consistent; each differing row costs one database load through GetUnitInfo.
                    unitField.DynamicProperty.SetValue(dataItem, GetUnitInfo(unitField, purchaseUnitId));
                    unitField.RefIDDynamicProperty.SetValue(dataItem, purchaseUnitId);
                }
            }
        }

        /// <summary>
        /// 取得单位基础资料
        /// </summary>
        /// <param name="unitfield">[单位字段，不是Bizfield]</param>
        /// <param name="unitId">[单位Id]</param>
        /// <returns></returns>
        private DynamicObject GetUnitInfo(BaseDataField unitfield, long unitId)
        {
            // The load type comes from the field's complex property, so LoadSingle returns an
            // object with the shape the unit field stores.
            DynamicObjectType type = (unitfield.DynamicProperty as IComplexProperty).ComplexPropertyType as DynamicObjectType;
            IViewService service = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
            //查找单位数据
            return service.LoadSingle(Context, unitId, type);
        }

        /// <summary>
        /// 继承此方法处理字段赋值逻辑
        /// </summary>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            // Each head row is checked on its own FFormId, so only purchase order heads get a
            // business type.
            ExtendedDataEntity[] billHeadEntitys = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            if (billHeadEntitys == null)
                return;
            foreach (ExtendedDataEntity dataEntity in billHeadEntitys)
            {
                //销售订单转采购订单时，需要按单据类型参数设置业务类型
                String formId = Convert.ToString(dataEntity.DataEntity["FFormId"]);
                if (formId == "PUR_PurchaseOrder")
                {
                    String billTypeId = Convert.ToString(dataEntity.DataEntity["BillTypeId_Id"]);
                    IBusinessDataService service = ServiceFactory.GetBusinessDataService(this.Context);
                    // If no parameter record exists for the bill type, BusinessType keeps whatever
                    // field mapping assigned.
                    DynamicObject billParam = service.LoadBillTypePara(this.Context, "PUR_OrderParam", billTypeId, true);
                    if (billParam != null)
                    {
                        dataEntity.DataEntity["BusinessType"] = billParam["BusinessType"];
                    }
                }
            }
            //供应商财务字段处理--合并计税参数设置时增加默认值款到价款标识设为否
            //目标单据供应商财务字段
            ExtendedDataEntity[] finances = e.TargetExtendDataEntitySet.FindByEntityKey("FPOOrderFinance");
            if (finances != null && finances.Length > 0)
            {
                foreach (var finance in finances)
                {
                    // Called once per finance row, but the parameter service is only hit on the
                    // first call of the instance.
                    if (IsUseTaxCombination())
                    {
                        finance.DataEntity["IsIncludedTax"] = false;
                    }
                }
            }
        }
        /// <summary>
        /// 转换后要执行的操作，这种需要修改最终转换结果时使用此方法
        /// </summary>
        /// <param name="e"></param>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            BusinessInfo targetInfo = e.TargetBusinessInfo;
            String targetFormId = targetInfo.GetForm().Id;
            // Case-insensitive check: everything below applies only when the target form is
            // PUR_PurchaseOrder.
            if (!targetFormId.Equals("PUR_PurchaseOrder", StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            #region 转订单后 “需求组织= 收料组织= 采购组织”

            // Caches shared across all bills: requirePurchaseOrgIdDict maps purchase org id to
            // requiring org object, receiveIdDict maps requiring org id to receiving org id (0 for
            // none), orgDict maps receiving org id to its loaded object, and orgInfoDict holds
            // organization info by id.
            ExtendedDataEntity[] billHeadEntitys = e.Result.FindByEntityKey("FBillHead");
            // requireOrgId, receiveOrgId and receiveOrgObj are passed by value to the helpers, so
            // assignments inside them never come back here.
            long requireOrgId = 0;
            DynamicObject requireOrgObj = null;
            long receiveOrgId = 0;
            Dictionary<long, long> receiveIdDict = new Dictionary<long, long>();
            Dictionary<long, DynamicObject> orgDict = new Dictionary<long, DynamicObject>();
            Dictionary<long, DynamicObject> requirePurchaseOrgIdDict = new Dictionary<long, DynamicObject>();
            IOrganizationService orgService = ServiceFactory.GetService<IOrganizationService>(e.Context);
            OrgField receiveOrgField = e.TargetBusinessInfo.GetField("FReceiveOrgId") as OrgField;
            OrgField requireOrgField = e.TargetBusinessInfo.GetField("FRequireOrgId") as OrgField;
            DynamicObject receiveOrgObj = null;
            DynamicObject dataObj = null;
            Dictionary<long, Organization> orgInfoDict = new Dictionary<long, Organization>();
            long orgId;
            bool contains;
            foreach (ExtendedDataEntity headBill in billHeadEntitys)
            {
                // Reset for each bill so only a cached result for this bill's own purchase org is
                // passed on.
                requireOrgObj = null;
                dataObj = headBill["PurchaseOrgId"] as DynamicObject;
                // A bill without a purchase organization uses 0 as its cache key.
                orgId = dataObj == null ? 0 : Convert.ToInt64(dataObj["Id"]);
                // Computed once per bill before the entry loop, so later entries of an uncached
                // purchase org repeat the relationship lookup; the ContainsKey guard in
                // SetRequireOrg keeps the first result.
                contains = requirePurchaseOrgIdDict.ContainsKey(orgId);
                if (contains)
                {
                    requireOrgObj = requirePurchaseOrgIdDict[orgId];
                }

                DynamicObjectCollection billEntrys = headBill["POOrderEntry"] as DynamicObjectCollection;
                if (billEntrys == null || billEntrys.Count == 0)
                {
                    continue;
                }
                //取字段主业务组织默认值
                foreach (DynamicObject entryData in billEntrys)
                {
                    // SetRequireOrg must run first, because SetRecOrg derives the receiving org
                    // from the RequireOrgId value just written to the entry.
                    SetRequireOrg(entryData, requireOrgObj, e, requirePurchaseOrgIdDict, requireOrgField, contains, orgService, requireOrgId, dataObj, orgId);
                    SetRecOrg(entryData, requireOrgObj, e, receiveIdDict, receiveOrgField, orgService, requireOrgId, receiveOrgObj, receiveOrgId, orgInfoDict, orgDict);
                }
            }
            #endregion
        }

        private void SetRequireOrg(DynamicObject entryItem, DynamicObject requireOrgObj, AfterConvertEventArgs e, Dictionary<long, DynamicObject> requirePurchaseOrgIdDict, OrgField requireOrgField, bool containsRequireOrg, IOrganizationService orgService, long requireOrgId, DynamicObject purchaseOrgObj, long purchaseOrgId)
        {
            // An entry that already has a requiring organization keeps it.
            if (entryItem["RequireOrgId"] is DynamicObject)
            {
                return;
            }
            // A cached requiring org object is assigned directly, without another load.
            if (requireOrgObj != null)
            {
                entryItem["RequireOrgId"] = requireOrgObj;
                return;
            }
            object[] list = null;
            if (!containsRequireOrg)
            {
                // Asks for organizations related to the purchase org by relationship type 104;
                // when the key is already cached, list stays null and the id becomes 0.
                list = orgService.GetOrgByBizRelationship(e.Context, purchaseOrgId, 104L, false, true);
            }
            // For example, a result of {200, 300} gives 200; a null or empty result gives 0.
            requireOrgId = list != null && list.Length > 0 ? Convert.ToInt64(list[0]) : 0;
            if (requireOrgId != 0)
            {
                requireOrgObj = SetSingleOrg(requireOrgField, requireOrgId, entryItem);
            }
            else
            {
                // With no related organization, the purchase organization itself becomes the
                // requiring organization, which is null when the bill has none.
                requireOrgObj = purchaseOrgObj;
                entryItem["RequireOrgId"] = requireOrgObj;
            }
            // The result, including the fallback, is cached under the purchase org id for the
            // following bills.
            if (!requirePurchaseOrgIdDict.ContainsKey(purchaseOrgId))
            {
                requirePurchaseOrgIdDict.Add(purchaseOrgId, requireOrgObj);
            }
        }

        private void SetRecOrg(DynamicObject entryItem, DynamicObject requireOrgObj, AfterConvertEventArgs e, Dictionary<long, long> receiveIdDict, OrgField receiveOrgField, IOrganizationService orgService, long requireOrgId, DynamicObject receiveOrgObj, long receiveOrgId, Dictionary<long, Organization> orgInfoDict, Dictionary<long, DynamicObject> orgDict)
        {
            // An entry that already has a receiving organization keeps it, and one without a
            // requiring organization is left unset.
            if (entryItem["ReceiveOrgId"] is DynamicObject)
            {
                return;
            }
            requireOrgObj = (entryItem["RequireOrgId"] as DynamicObject);
            if (requireOrgObj != null)
            {
                requireOrgId = Convert.ToInt64(requireOrgObj["Id"]);
                if (!receiveIdDict.ContainsKey(requireOrgId))
                {
                    // Relationship type 112 is queried from the requiring org, and the first
                    // returned id wins.
                    object[] list = orgService.GetOrgByBizRelationship(e.Context, requireOrgId, 112L, true, true);
                    if (list != null && list.Length > 0)
                    {
                        receiveOrgId = Convert.ToInt64(list[0]);
                        receiveIdDict.Add(requireOrgId, receiveOrgId);
                    }
                    else
                    {
                        // Without a related org, the requiring org is its own receiver only if its
                        // OrgFunctions contains the numeric code of Enu_OrgFuncs.IK as text; e.g.
                        // org 200 with that function gives 200, without it gives 0.
                        bool contains = orgInfoDict.ContainsKey(requireOrgId);
                        Organization orgInfo = !contains ? orgService.ReadOrgInfoByOrgId(e.Context, requireOrgId) : orgInfoDict[requireOrgId];
                        if (!contains)
                        {
                            orgInfoDict.Add(requireOrgId, orgInfo);
                        }
                        receiveOrgId = orgInfo.OrgFunctions.Contains(Convert.ToInt32(BOSEnums.Enu_OrgFuncs.IK).ToString()) ? requireOrgId : 0;
                        receiveIdDict.Add(requireOrgId, receiveOrgId);
                    }
                }
                else
                {
                    receiveOrgId = receiveIdDict[requireOrgId];
                }
                // A cached receiving org object, which is null for id 0, is reused without
                // reloading.
                if (orgDict.ContainsKey(receiveOrgId))
                {
                    entryItem["ReceiveOrgId"] = orgDict[receiveOrgId];
                    return;
                }
                // Ids below 1 are cached as null without loading; otherwise SetSingleOrg loads the
                // org and writes it onto the entry.
                receiveOrgObj = receiveOrgId < 1 ? null : SetSingleOrg(receiveOrgField, receiveOrgId, entryItem);
                orgDict.Add(receiveOrgId, receiveOrgObj);
            }
        }

        /// <summary>
        /// 以主业务组织为例
        /// </summary>
        /// <param name="orgField"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        private DynamicObject SetSingleOrg(OrgField orgField, long orgId, DynamicObject dataitem)
        {
            // The loaded object's type comes from the field's complex property; the RefID and the
            // object are both written, and the object is returned so callers can cache it.
            DynamicObjectType type = (orgField.DynamicProperty as IComplexProperty).ComplexPropertyType as DynamicObjectType;
            IViewService service = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
            DynamicObject org = service.LoadSingle(Context, orgId, type);
            orgField.RefIDDynamicProperty.SetValue(dataitem, orgId);
            orgField.DynamicProperty.SetValue(dataitem, org);
            return org;
        }

        /// <summary>
        /// 是否启用合并计税
        /// </summary>
        /// <returns></returns>
        private bool IsUseTaxCombination()
        {
            if (!isUseTaxCombination.HasValue)
            {
                ISystemParameterService service = ServiceFactory.GetSystemParameterService(Context);
                // Reads ENABLEDTAXMIX from EnalbeTaxMixSystemParameter; a null value counts as
                // disabled.
                object useTaxMixValue = service.GetParamter(Context, -1, -1, "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0);
                isUseTaxCombination = (useTaxMixValue != null) ? Convert.ToBoolean(useTaxMixValue) : false;
            }
            return isUseTaxCombination.Value;
        }

    }
}
