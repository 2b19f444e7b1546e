/*
 * Customizes lot picking for sales bills. Every scanned row's pick filter is extended to exclude
 * stock whose status is marked not-for-sale, and after each pick, entry rows that repeat the row
 * id of the row before them get fresh ids.
 */
using System;
using System.ComponentModel;
using Kingdee.K3.SCM.App.Core.ConvertBusinessService.LotPickArgs;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售出库、发货通知的条码打开扩拨。此出库和发货通知的库存状态中的 “不可销售的” 不参与开单（默认销售库存为可用，不可销售库存为限制使用）
    /// </summary>
    [Description("按库存状态是否勾选‘不可销售’出库")]
    public class LotPickingExtendForSale : AbstractLotPickPlugIn
    {
        /// <summary>
        /// 获取扫描行附加过滤条件
        /// </summary>
        /// <param name="e"></param>
        /// <returns>过滤条件</returns>
        public override string RegexCurRowPickFilterString(RegexCurRowPickFilterStringArgs e)
        {
            base.RegexCurRowPickFilterString(e);
            //过滤掉库存状态为不可销售的库存
            if (string.IsNullOrWhiteSpace(e.FilterString))
            {
                // An empty or whitespace filter is replaced rather than appended to, so no filter
                // starts with a stray AND.
                e.FilterString = " FSTKSTATUSNOTSALE = '0' ";
            }
            else
            {
                e.FilterString += " AND FSTKSTATUSNOTSALE = '0' ";
            }
            
            return e.FilterString;
        }

        /// <summary>
        /// 每一次拾取后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterPicking(AfterPickingArgs e)
        {
            base.AfterPicking(e);
            if (e.DatEntitySet == null)
            {
                return;
            }
            string entityKey = string.Empty;
            // Both listed forms and every other form resolve to FEntity, so the entity key is the
            // same in all cases.
            switch (this.BillInfo.GetForm().Id.ToUpperInvariant())
            {
                case "SAL_OUTSTOCK":
                case"SAL_DELIVERYNOTICE":
                    entityKey = "FEntity";
                    break;
                default:
                    entityKey = "FEntity";
                    break;
            }

            var rows = e.DatEntitySet.FindByEntityKey(entityKey);
            if (rows == null || rows.Length < 1)
            {
                return;
            }
            string lastStrange = "";
            string curStrange = "";
            // Renumbering is skipped when the bill has no FRowId field.
            if (!this.BillInfo.ContainsKey("FRowId"))
            {
                return;
            }
            for (int index = 0; index < rows.Length; index++)
            {
                var entity = rows[index];
                curStrange = Convert.ToString(entity["RowId"]);

                // Only adjacent duplicates are caught, and lastStrange keeps the old id: ids A, A,
                // A become A, new, new, while A, B, A stays unchanged.
                if (StringUtils.EqualsIgnoreCase(lastStrange, curStrange))
                {
                    entity["RowId"] = Guid.NewGuid().ToString();
                }
                lastStrange = curStrange;
            }
        }
    }
}
