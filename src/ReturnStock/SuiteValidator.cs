/*
 * Checks that each sales return pushed down from a sales outbound document or a return notice
 * brings back every child row its upstream suite parent had. Validate first walks all documents,
 * skipping those whose organization has suite products off or whole-suite returns unrestricted.
 * For each document it keeps, it records the parent row ids and a map from parent row id to child
 * row ids, and gathers the upstream entry ids linked from parent rows, split by upstream form. One
 * service call then reads the upstream child rows for the whole batch. CheckParentHasSameSonItem
 * compares each kept document with the upstream children of its own parents, and a mismatch adds
 * one error to that document.
 */
using System;
using System.Collections.Generic; //Dictionary
using System.Linq;

using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// 校验套件商品是否整套退货的实现
    /// 基本逻辑：
    /// 1. 取出下推生成的单据头（一般是普通退货单[销售退货单的【出库类型】=普通退货]，因为直接退货单不能选套件商品）
    /// 2. 组合参数查询上游单据（一般是销售出库单、销售退货通知单）的包含套件商品的行信息
    /// 3. 检查父项商品对应的上游子项是否和当前单据（普通退货）的父项商品的子项一致，如果不一致，自动新增校验错误
    ///     3.1 取出本单据的父项物料的子项的行内码，生成父项行内码+子项行内码集合的字典
    ///     3.2 取出上游单据的父项物料的子项的行内码，以父项行内码为键去上面找有没有对应的，如果没有，自动新增校验错误
    /// </summary>
    class SuiteValidator : AbstractValidator
    {
        /// <summary>
        /// Only this field and sEntryKeyProp are tested before the check runs; sFormId is otherwise
        /// not read here.
        /// </summary>
        public string sFormId = "";                 //单据标识（暂定都是销售退货单）
        public string sEntryKeyProp = "";           //单据体标识 RetailReturnEntry
        /// <summary>
        /// Read from each document header to find the organization whose sales parameters decide
        /// whether the check applies; a missing organization gives id 0.
        /// </summary>
        public string sMainOrgKeyProp = "";         //主组织字段标识 SaleOrgId
        /// <summary>
        /// Read on every return row; its value, matched case-insensitively against SAL_OUTSTOCK and
        /// SAL_RETURNNOTICE, picks the upstream map that receives the row's links.
        /// </summary>
        public string sSRCBillTypeKeyProp = "";     //上游单据(销售出库单/销售退货通知单)的单据体字段

        /// <summary>
        /// 校验销售退货单整套退货
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="validateContext"></param>
        /// <param name="ctx"></param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Without a form id or entry key there is nothing to read, so no error is added for
            // any document.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sFormId) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(sEntryKeyProp))
            {
                return;
            }

            ICommonService commonService = ServiceHelper.GetService<ICommonService>();
            // These maps collect the upstream entry ids of every validated document, so the upstream
            // rows are read once for the whole batch; the check at the end runs for each document.
            Dictionary<long, long> dicUp4XSCK = new Dictionary<long, long>();       //上游销售出库单分录内码+单据内码
            Dictionary<long, long> dicUp4XSTZD = new Dictionary<long, long>();      //上游销售退货通知单分录内码+单据内码
            // Reassigned for each kept document. The tuple stored in lstCheckedBills holds the
            // same reference, so rows added after the Add still reach the stored entry.
            Dictionary<string, List<string>> dicCurrSonRowIds = null;     //参数：销售退货单的套件商品的子项物料的行内码
            List<string> lstCurrParentRowIds = null;      //退货单的父项行内码
            // Item1 is the document, Item2 its parent-to-children map, Item3 its parent row ids.
            List<Tuple<ExtendedDataEntity, Dictionary<string, List<string>>, List<string>>> lstCheckedBills = new List<Tuple<ExtendedDataEntity, Dictionary<string, List<string>>, List<string>>>();   //校验的退货单及其子项、父项行内码

            string sCurrSRCType = "";       //销售出库单
            string sParentRowId = "";
            string sCurRowId = "";
            DynamicObject orgInfo = null;
            long lOrgId = 0;
            bool bUseSuite = false;
            bool bNotNeedReturnSuite = false;
            
            foreach (ExtendedDataEntity extendedDataEntity in dataEntities)
            {
                orgInfo = extendedDataEntity.DataEntity[sMainOrgKeyProp] as DynamicObject;
                lOrgId = orgInfo == null ? 0 : Convert.ToInt64(orgInfo["Id"]);
                // Parameters are read per document, so documents of different organizations in one
                // batch can be treated differently; with the default false, an unset parameter
                // means suites are off.
                bUseSuite = Convert.ToBoolean(commonService.GetSystemProfile(this.Context, lOrgId, "SAL_SystemParameter", "UseSuiteProduct", false));  //启用套件
                if (!bUseSuite) continue;       //不启用套件不需要校验
                // Here the default false means an unset parameter keeps the whole-suite check on.
                bNotNeedReturnSuite = Convert.ToBoolean(commonService.GetSystemProfile(this.Context, lOrgId, "SAL_SystemParameter", "NotNeedReturnSuite", false));  //不限制整套退货
                if (bNotNeedReturnSuite) continue;       //不限制整套退货不需要校验
                dicCurrSonRowIds = new Dictionary<string, List<string>>();
                lstCurrParentRowIds = new List<string>();
                // The document is queued before its rows are read, so a document with no suite
                // rows is still checked and passes.
                lstCheckedBills.Add(Tuple.Create(extendedDataEntity, dicCurrSonRowIds, lstCurrParentRowIds));
                
                DynamicObjectCollection retaileEntry = extendedDataEntity[sEntryKeyProp] as DynamicObjectCollection;  //退货单分录
                foreach (DynamicObject retaileRow in retaileEntry)
                {
                    // Read per row, so a document whose rows come from both upstream forms files
                    // each parent's links under the matching map.
                    sCurrSRCType = Convert.ToString(retaileRow[sSRCBillTypeKeyProp]);

                    // Rows whose RowType is neither Parent nor Son take no part in the check.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(retaileRow["RowType"]), "Parent"))  //令父项行号对应
                    {
                        DynamicObjectCollection linkRowEntry = retaileRow["FEntity_Link"] as DynamicObjectCollection;
                        foreach (DynamicObject linkRow in linkRowEntry)
                        {
                            if (StringUtils.EqualsIgnoreCase(sCurrSRCType, "SAL_OUTSTOCK"))   //根据销售出库单找上游存在套件的单据
                            {
                                // Keyed by the link's SID, so a second link to the same upstream
                                // entry overwrites the value instead of failing.
                                dicUp4XSCK[Convert.ToInt64(linkRow["SID"])] = Convert.ToInt64(linkRow["SBillID"]);
                            }
                            if (StringUtils.EqualsIgnoreCase(sCurrSRCType, "SAL_RETURNNOTICE"))   //根据销售退货通知单找上游存在套件的单据
                            {
                                dicUp4XSTZD[Convert.ToInt64(linkRow["SID"])] = Convert.ToInt64(linkRow["SBillID"]);
                            }
                        }
                        // The return row's own RowId is recorded, not an upstream id.
                        lstCurrParentRowIds.Add(Convert.ToString(retaileRow["RowId"]));
                    }
                    else if (StringUtils.EqualsIgnoreCase(Convert.ToString(retaileRow["RowType"]), "Son"))  //令子项行号归父项
                    {
                        sParentRowId = Convert.ToString(retaileRow["ParentRowId"]);
                        sCurRowId = Convert.ToString(retaileRow["RowId"]);
                        // Example: children c1 and c2, both with ParentRowId p1, give {p1: [c1,
                        // c2]}; a repeated RowId appended in the else branch is kept twice.
                        if (!dicCurrSonRowIds.ContainsKey(sParentRowId))
                        {
                            List<string> lstRowId = new List<string>();
                            if (!lstRowId.Contains(sCurRowId))
                            {
                                lstRowId.Add(sCurRowId);
                            }
                            dicCurrSonRowIds.Add(sParentRowId, lstRowId);
                        }
                        else
                        {
                            dicCurrSonRowIds[sParentRowId].Add(sCurRowId);
                        }
                    }
                }
            }

            ISaleService saleService = ServiceHelper.GetService<ISaleService>();
            // Both maps are passed even when empty; each returned row is read for its FParentRowId
            // and FRowId.
            DynamicObjectCollection upRetailedSonRowInfo = saleService.GetUpSuiteRowInfo(this.Context, dicUp4XSCK, dicUp4XSTZD);
            // Built once for the whole batch and filtered per document below.
            Dictionary<string, List<string>> dicUpSonRowIds = new Dictionary<string, List<string>>();     //父项承载上游单据的子项的行内码
            // A null or empty result leaves this map empty, and then only the second early case in
            // CheckParentHasSameSonItem can fail a document.
            if (upRetailedSonRowInfo != null && upRetailedSonRowInfo.Count>0)
            {
                foreach (DynamicObject tmpObj in upRetailedSonRowInfo)
                {
                    sParentRowId = Convert.ToString(tmpObj["FParentRowId"]);
                    sCurRowId = Convert.ToString(tmpObj["FRowId"]);
                    if (!dicUpSonRowIds.ContainsKey(sParentRowId))
                    {
                        List<string> lstRowId = new List<string>();
                        if (!lstRowId.Contains(sCurRowId))
                        {
                            lstRowId.Add(sCurRowId);
                        }
                        dicUpSonRowIds.Add(sParentRowId, lstRowId);
                    }
                    else
                    {
                        dicUpSonRowIds[sParentRowId].Add(sCurRowId);
                    }
                }
            }
            
            //为后续验证准备好数据：
            //规则一致判断:dicUpSonRowIds 中 key为上游单据的套件父项行内码，value为上游套件父项对应的子项行内码集合
            //规则一致判断:lstCurrParentRowIds 中 记录最新生成（待保存）的销售退货单的所有父项行的行内码
            //规则一致判断:dicCurrSonRowIds 中 key为最新生成（待保存）的销售退货单的父项行内码，value为关联父项行的所有子项
            foreach (Tuple<ExtendedDataEntity, Dictionary<string, List<string>>, List<string>> checkedBill in lstCheckedBills)
            {
                // Each document is held against the upstream children of its own parent rows.
                Dictionary<string, List<string>> dicBillUpSonRowIds = dicUpSonRowIds.Where(p => checkedBill.Item3.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
                // A failing document gets one error carrying its Id, DataEntityIndex and RowIndex
                // under code ReturnSuiteCheck01.
                if (!CheckParentHasSameSonItem(dicBillUpSonRowIds, checkedBill.Item2, checkedBill.Item3))
                {
                    //字段标识写空，错误记在该退货单上
                    validateContext.AddError(null, new ValidationErrorInfo(
                        "",
                        Convert.ToString(checkedBill.Item1.DataEntity["Id"]),
                        checkedBill.Item1.DataEntityIndex,
                        checkedBill.Item1.RowIndex,
                        "ReturnSuiteCheck01",
                        ResManager.LoadKDString("销售退货单默认限制整套退货（检查直接上游单据父项对应的子项行数是否一致）。如不需要限制整套退货，请修改销售管理系统参数设置！", "004103000032210", SubSystemType.SCM, new object[0]),
                        "", ErrorLevel.Error));
                }
            }
        }

        /// <summary>
        /// 规则一致判断:用当前单据的父项行内码与上游单据进行一一对应
        /// 用父项对应的子项行内码与上游单据进行一一对应
        /// </summary>
        /// <param name="dicUpSonRowIds">key为上游单据的套件父项行内码，value为上游套件父项对应的子项行内码集合</param>
        /// <param name="dicCurrSonRowIds">key为最新生成（待保存）的销售退货单的父项行内码，value为关联父项行的所有子项</param>
        /// <param name="lstCurrParentRowIds">记录最新生成（待保存）的销售退货单的所有父项行的行内码</param>
        /// <returns></returns>
        private bool CheckParentHasSameSonItem(Dictionary<string, List<string>> dicUpSonRowIds, Dictionary<string, List<string>> dicCurrSonRowIds, List<string> lstCurrParentRowIds)
        {
            // Starts true and turns false only in the cases below, so two empty maps pass.
            bool bRet = true;
            if (lstCurrParentRowIds.Count > 0 && dicCurrSonRowIds.Count == 0 && dicUpSonRowIds.Count > 0)
            {
                //第一种情况：
                //当前单据无子项，但上游单据有子项时，不能相等
                return false;
            }
            if (lstCurrParentRowIds.Count == 0 && dicCurrSonRowIds.Count > 0)
            {
                //第二种情况：
                //当前单据有子项，但上层父项中无任何行项
                return false;
            }
            List<string> lstRowIdSet = null;
            // A parent with no child rows in the return fails when its upstream parent has children.
            foreach (string sParentId in lstCurrParentRowIds)
            {
                if (!dicCurrSonRowIds.ContainsKey(sParentId) && dicUpSonRowIds.ContainsKey(sParentId) && dicUpSonRowIds[sParentId].Count > 0)
                {
                    return false;
                }
            }
            // Here parents that have child rows in the return are checked, and the keys are
            // return-row RowIds compared with upstream FParentRowId values. A parent whose id
            // is not found upstream passes here.
            foreach (KeyValuePair<string, List<string>> kvp in dicCurrSonRowIds)
            {
                if (dicUpSonRowIds.ContainsKey(kvp.Key))  //是否存在相同的父项
                {
                    // Fewer children than upstream fails at once. More children are allowed if
                    // every upstream child id is present. Example: upstream p1 [a, b, c] against
                    // return p1 [a, b] fails, 2 < 3; return [a, b, d] against upstream [a, b]
                    // passes.
                    if (kvp.Value.Count < dicUpSonRowIds[kvp.Key].Count)
                    {
                        bRet = false;
                        break;
                    }
                    
                    lstRowIdSet = dicUpSonRowIds[kvp.Key];
                    // Each upstream child id must appear among the return's children of the same
                    // parent; the first missing one ends the search.
                    foreach (string item in lstRowIdSet) //是否存在相同的子项
                    {
                        if (!kvp.Value.Contains(item))
                        {
                            bRet = false;
                            break;
                        }
                    }
                    // The first failing parent stops the walk over the remaining parents.
                    if (!bRet)
                    {
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return bRet;
        }
    }
}
