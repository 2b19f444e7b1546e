/*
 * Checks saved sales outbound bills so that suite items ship as whole sets when the sales
 * organisation's parameters require it. Validate sends non-empty batches to CheckOutStockBySuite,
 * which skips the check once the OutStockBySuiteCheckError mark is set as an Option variable or
 * interaction flag. For each bill whose organisation has three parameters on, it collects source
 * entry and bill ids from the links of suite parent and child rows, kept apart for sales orders
 * and delivery notices. ISaleService.GetOtherEntryIdOfSuite is then asked about each group, and
 * any returned row yields a single fatal error for the whole batch.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    public class SaveValidator : AbstractValidator
    {
        /// <summary>
        /// Must be assigned before Validate runs, since CheckOutStockBySuite reads it without a
        /// null check.
        /// </summary>
        public OperateOption Option { get; set; }

        /// <summary>
        /// 外部调用检查销售出库单客户单据合并的其他情况，外部如需使用这里的方法则需要事先检验出库单是否存在重复引用的情况
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="validateContext"></param>
        /// <param name="ctx"></param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty batch adds no errors.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            CheckOutStockBySuite(dataEntities, validateContext, ctx);
        }

        /// <summary>
        /// 根据销售系统参数 销售出库单跟随销售订单限制套装发货，检查引用的销售订单或发货通知单中套装父项对应的子项行数是否一致，不一致时提示错误
        /// </summary>
        private void CheckOutStockBySuite(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            string operationMarkKey = "OutStockBySuiteCheckError";
            bool hasBeenOperated = false;
            // When the variable is absent, hasBeenOperated stays false and only the interaction
            // flag can skip the check.
            Option.TryGetVariableValue(operationMarkKey, out hasBeenOperated);
            if (hasBeenOperated || Option.HasInteractionFlag(operationMarkKey))
            {
                return;
            }

            // The three flags are reassigned for each bill before they are read, so a value from
            // an earlier bill never carries over.
            bool isStartSuiteProduct = false;  // 启用套装生产模式
            bool isOutStockBySuite = false;    // 销售出库单跟随销售订单限制套装发货
            bool isOutStock = false;           // 销售出库单

            var commonService = ServiceHelper.GetService<ICommonService>();
            // These lists and entity names are filled across the whole batch, not per bill, and
            // each id is added at most once.
            List<long> entryIds = new List<long>();
            List<long> ids = new List<long>();
            string outStockEntity = string.Empty;
            List<long> otherIds = new List<long>();
            List<long> otherEntryIds = new List<long>();
            string otherOutStockEntity = string.Empty;
            foreach (var dataEntity in dataEntities)  // 逐张单据校验
            {
                DynamicObject bill = dataEntity.DataEntity;
                if (bill == null) continue;
                // 获取销售组织
                DynamicObject saleOrgObj = bill["SaleOrgId"] as DynamicObject;
                long saleOrgId = saleOrgObj == null ? 0 : Convert.ToInt64(saleOrgObj["Id"]);
                // Bills with no sales organisation, or an organisation id of 0 or less, are not
                // checked.
                if (saleOrgId <= 0) continue;
                // 读取销售系统参数
                isStartSuiteProduct = Convert.ToBoolean(commonService.GetSystemProfile(Context, saleOrgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                if (!isStartSuiteProduct) continue;
                isOutStockBySuite = Convert.ToBoolean(commonService.GetSystemProfile(Context, saleOrgId, "SAL_SystemParameter", "OutStockBySuite", false));
                if (!isOutStockBySuite) continue;
                isOutStock = Convert.ToBoolean(commonService.GetSystemProfile(Context, saleOrgId, "SAL_SystemParameter", "OutStock", false));
                if (!isOutStock) continue;
                // 获取单据明细
                DynamicObjectCollection entrys = dataEntity["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                foreach (var entry in entrys)
                {
                    // Only suite parent and child rows are checked; ordinary rows are ignored.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(entry["RowType"]), "Parent")
                       || StringUtils.EqualsIgnoreCase(Convert.ToString(entry["RowType"]), "Son"))
                    {
                        // Upper-casing the source type lets the plain equality checks below match
                        // in any letter case.
                        string srcType = Convert.ToString(entry["SrcType"]).ToUpperInvariant();
                        if (srcType == "SAL_SALEORDER" || srcType == "SAL_DELIVERYNOTICE")   // 引用销售订单或发货通知单,需要检验
                        {
                            DynamicObjectCollection entry_Links = entry["FEntity_Link"] as DynamicObjectCollection;
                            foreach (var entry_Link in entry_Links)
                            {
                                // SID is the linked source entry id and SBillID its bill id; a
                                // null value becomes 0 and is then not collected.
                                long entryId = entry_Link["SID"] == null ? 0 : Convert.ToInt64(entry_Link["SID"]);
                                long id = entry_Link["SBillID"] == null ? 0 : Convert.ToInt64(entry_Link["SBillID"]);
                                if (srcType == "SAL_SALEORDER")
                                {
                                    if (entryId > 0 && !entryIds.Contains(entryId))
                                    {
                                        entryIds.Add(entryId);
                                    }
                                    if (id > 0 && !ids.Contains(id))
                                    {
                                        ids.Add(id);
                                    }
                                    // The form id is set by the first sales order link even if its
                                    // ids were 0, and its presence later decides whether the
                                    // service is called.
                                    if (string.IsNullOrWhiteSpace(outStockEntity)) outStockEntity = "SAL_SaleOrder";
                                }
                                else if (srcType == "SAL_DELIVERYNOTICE")
                                {
                                    if (entryId > 0 && !otherEntryIds.Contains(entryId))
                                    {
                                        otherEntryIds.Add(entryId);
                                    }
                                    if (id > 0 && !otherIds.Contains(id))
                                    {
                                        otherIds.Add(id);
                                    }
                                    if (string.IsNullOrWhiteSpace(otherOutStockEntity)) otherOutStockEntity = "SAL_DELIVERYNOTICE";
                                }
                            }
                        }
                    }
                }
            }
            //根据套装物料ID获取对应需要检查分录行数
            var saleService = ServiceHelper.GetService<ISaleService>();
            DynamicObjectCollection outStockentrys = null;
            DynamicObjectCollection otherOutStocks = null;
            // Each group is sent to the service only when at least one link of that source type
            // was seen.
            if (!string.IsNullOrWhiteSpace(outStockEntity))
            {
                outStockentrys = saleService.GetOtherEntryIdOfSuite(Context, outStockEntity, entryIds, ids);
            }
            if (!string.IsNullOrWhiteSpace(otherOutStockEntity))
            {
                otherOutStocks = saleService.GetOtherEntryIdOfSuite(Context, otherOutStockEntity, otherEntryIds, otherIds);

            }
            // A non-empty result from either group adds one error not tied to any bill, with
            // FatalError level.
            if ((outStockentrys != null && outStockentrys.Count > 0) || (otherOutStocks != null && otherOutStocks.Count > 0))
            {
                validateContext.AddError(null,
                    new ValidationErrorInfo(
                        "", "0", 0, 0, "OutStockBySuiteCheck01",
                        ResManager.LoadKDString("销售出库单默认限制整套发货（检查销售订单父项对应的子项行数是否一致）。如不需要限制整套发货，请修改销售管理系统参数设置！", "004103000038654", SubSystemType.SCM),
                            "",
                        ErrorLevel.FatalError));
                return;
            }
        }
    }
}
