/*
 * Converts selected sales order rows into a sales order change bill. The source query also reads
 * the tax-included flag, price and tax price. Source rows are narrowed to lines that are open for
 * both MRP and close status, or that belong to a sales org with the "closed orders can change
 * material" parameter on. Rows chosen by the user are recorded in OnInSelectedRow and checked
 * again in OnCreateDrawTarget. Creating the target fails when any chosen row comes from an order
 * other than the target's source bill. Field mapping events are switched on for the conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售订单下推变更单插件，逻辑使用字段映射
    /// </summary>
    [Description("销售订单下推变更单插件，逻辑使用字段映射"), HotUpdate]
    public class SaleOrderToChangeService : AbstractConvertPlugIn
    {
        /// <summary>
        /// Filled in OnInSelectedRow and read in OnCreateDrawTarget; if selection never arrives,
        /// the list stays empty and the different-order check passes.
        /// </summary>
        private List<ListSelectedRow> selectRows = new List<ListSelectedRow>();
        
        /// <summary>
        /// 选择字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e)
        {
            base.OnQueryBuilderParemeter(e);
            // Extra source fields read alongside the mapped ones, so price and tax handling can
            // use them.
            e.SelectItems.Add(new SelectorItemInfo("FIsIncludedTax"));
            e.SelectItems.Add(new SelectorItemInfo("FPrice"));
            e.SelectItems.Add(new SelectorItemInfo("FTaxPrice"));
        }

        /// <summary>
        /// 源单过滤
        /// </summary>
        /// <param name="e"></param>
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            //根据启用参数设置过滤方案
            string sql = GetSystemActivationCloseEntryCanAlterFilterSql();
            // The new condition narrows any existing filter, because it is joined with AND rather
            // than replacing it.
            e.FilterPolicySQL = AddFilterConditionToSql(e.FilterPolicySQL, sql);
            e.PlugFilterDesc = ResManager.LoadKDString("销售组织启用参数“已关闭订单可以变更物料”时，关闭的订单行才能下推", "005129000013789", SubSystemType.SCM);

            base.OnParseFilter(e);
        }

        /// <summary>
        /// 获取销售订单启用参数“已关闭订单可以变更物料”时的过滤SQL
        /// 过滤条件=（订单行MRP/生产关闭状态为打开 and 订单行状态为打开） 或（销售组织启用了参数“已关闭订单可以变更物料”）
        /// </summary>
        /// <returns>返回新的过滤条件</returns>
        private string GetSystemActivationCloseEntryCanAlterFilterSql()
        {
            // The parameter value is read per sales organization, keyed by org id.
            ICommonService commonService = ServiceFactory.GetCommonService(Context);
            //SAL_SystemParameter销售订单系统参数，CloseSOAlterMaterial已关闭订单可以变更物料
            Dictionary<long, object> systemProfile = commonService.GetSystemProfile(Context, "SAL_SystemParameter", "CloseSOAlterMaterial");
            List<long> orgIds = new List<long>();
            // Seeding 0 keeps the IN list valid SQL when no org has the parameter on.
            orgIds.Add(0);//保证IN条件不为空
            // Only values that convert to true add their org, e.g. {101:true, 102:false} yields
            // "0,101".
            foreach (KeyValuePair<long, object> item in systemProfile)
            {
                if (Convert.ToBoolean(item.Value))
                {
                    orgIds.Add(item.Key);
                }
            }
            string orgIdsStr = string.Join(",", orgIds);
            // With "0,101" this becomes ((FMrpCloseStatus ='A' and FCLOSESTATUS = 'A') or
            // FSALEORGID IN (0,101)); the outer parentheses keep the OR contained when it is ANDed
            // onto another filter.
            string sql = "(" +
                    " (FMrpCloseStatus ='A' and FCLOSESTATUS = 'A') or " +
                    " FSALEORGID IN  ({0})" +
                " )";

            sql = string.Format(sql, orgIdsStr);
            return sql;
        }
        
        /// <summary>
        /// 添加过滤条件到语句
        /// </summary>
        /// <param name="filterPolicySQL">原先的过滤</param>
        /// <param name="sql">新增加的过滤条件</param>
        /// <returns></returns>
        private string AddFilterConditionToSql(string filterPolicySQL,string sql)
        {
            // An empty incoming filter takes the new condition alone; a non-empty one gets " and "
            // plus the condition.
            if (string.IsNullOrEmpty(filterPolicySQL))
            {
                filterPolicySQL += sql;
            }
            else
            {
                filterPolicySQL = filterPolicySQL + " and " + sql;
            }
            return filterPolicySQL;
        }

        /// <summary>
        /// 记录选中的行
        /// </summary>
        public override void OnInSelectedRow(InSelectedRowEventArgs e)
        {
            // A copy of the selection is kept for the check made when the target bill is drawn.
            this.selectRows = e.SelectedRows.ToList();
            base.OnInSelectedRow(e);
        }
        /// <summary>
        /// 检查来自不同的订单行(的验证)，添加一条错误信息
        /// </summary>
        public override void OnCreateDrawTarget(CreateDrawTargetEventArgs e)
        {
            string errInfo = this.CheckIsDiffBill(e.TargetData, this.selectRows);
            // Any non-empty message aborts the draw with a KDException carrying every collected
            // message.
            if (errInfo.Length > 1)
            {
                throw new KDException("", errInfo);
            }
            base.OnCreateDrawTarget(e);
        }
        /// <summary>
        /// 前台过滤可以下推的行（那些已经存在于当前变更单的行不可下推）
        /// </summary>
        /// <param name="targetData"></param>
        /// <param name="ListSelectRows"></param>
        /// <returns></returns>
        private string CheckDuplicInCurrencyBill(DynamicObject targetData, List<ListSelectedRow> ListSelectRows)
        {
            StringBuilder result = new StringBuilder();
            // Compares each link row of each target entry against every selected row, matching
            // both bill id and entry id; each match appends one message naming the bill number and
            // row key.
            DynamicObjectCollection targetEntry = targetData["SaleOrderChangeEntry"] as DynamicObjectCollection;
            foreach (var item in targetEntry)
            {
                DynamicObjectCollection saleOrderEntryLinks = item["FSaleOrderEntry_Link"] as DynamicObjectCollection;
                foreach (var saleOrderEntryLink in saleOrderEntryLinks)
                {
                    long sBillId = Convert.ToInt64(saleOrderEntryLink["SBillId"]);
                    long sId = Convert.ToInt64(saleOrderEntryLink["SId"]);
                    foreach (var listSelectRow in ListSelectRows)
                    {
                        if (sBillId == Convert.ToInt64(listSelectRow.PrimaryKeyValue) && sId == Convert.ToInt64(listSelectRow.EntryPrimaryKeyValue))
                        {
                            var tips = string.Format(ResManager.LoadKDString("销售订单{0}行数据已经存在于当前变更单中，请不要重复选择.\r\n",
                                        "005129030001303", SubSystemType.SCM),
                                        listSelectRow.BillNo, listSelectRow.RowKey);
                            result.Append(tips);
                        }
                    }
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// 检查来自不同的订单(的验证)，添加一条错误信息
        /// </summary>
        /// <param name="targetData"></param>
        /// <param name="ListSelectRows"></param>
        /// <returns></returns>
        private string CheckIsDiffBill(DynamicObject targetData, List<ListSelectedRow> ListSelectRows)
        {
            StringBuilder result = new StringBuilder();
            // A SourceBillId of zero or less means no source order is fixed, so no check is made;
            // otherwise each selected row from another order adds a message, e.g. with source
            // 5001, a row from 5002 is reported.
            long sBillId = Convert.ToInt64(targetData["SourceBillId"]);//设置了允许变更同一张订单
            if (sBillId > 0)
            {
                foreach (var listSelectRow in ListSelectRows)
                {
                    if (sBillId != Convert.ToInt64(listSelectRow.PrimaryKeyValue))
                    {
                        string tips = string.Format(ResManager.LoadKDString("销售订单{0}与变更单中源订单不同，变更单只允许变更同一张单据的记录，请选择同一张销售订单行记录.\r\n",
                                    "005129030001306", SubSystemType.SCM),
                                    listSelectRow.BillNo);
                        result.Append(tips);
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// 建立版本设置字段映射事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnBeforeFieldMapping(BeforeFieldMappingEventArgs e)
        {
            // Makes the platform raise the per-field mapping events during conversion, which are
            // otherwise not fired.
            e.FireFieldMappingEvent = true;
            base.OnBeforeFieldMapping(e);
        }
    }
}
