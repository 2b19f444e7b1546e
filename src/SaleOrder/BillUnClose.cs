/*
 * Reopens whole sale orders. The field list loads the manual-close flag, each entry's close
 * status, its delivery status and its base stock-out quantity onto the entities. The nested
 * validator rejects any order that has no entry row with close status "A". The pre-transaction
 * step then clears the head's manual-close flag and works out each entry's delivery status again
 * from its stock-out quantity and close status.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 订单整单反关闭插件
    /// </summary>
    public class BillUnClose : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 重写属性
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // The validator and the transaction step read these entry fields, and fields not added
            // here are not loaded onto the entities this operation receives.
            e.FieldKeys.Add("FManualClose");
            e.FieldKeys.Add("FMrpCloseStatus");
            e.FieldKeys.Add("FDeliveryStatus");
            e.FieldKeys.Add("FBaseStockOutQty");
        }

        /// <summary>
        /// 添加操作校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Keyed to the bill head, so Validate gets one entity per order rather than one per
            // entry row.
            UnCloseValidator UnCloseValidator = new UnCloseValidator();
            UnCloseValidator.AlwaysValidate = true;//始终执行校验器
            UnCloseValidator.EntityKey = "FBillHead";//单据头
            e.Validators.Add(UnCloseValidator);
        }

        /// <summary>
        /// 进行数据反关闭，只进行字段赋值
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
            // With nothing selected there is nothing to reopen, so no field is changed.
            if (e.SelectedRows == null)
            {
                return;
            }
            foreach (var item in  e.SelectedRows)
            {
                // Clearing this head flag reopens the order. Each entry row then gets a delivery
                // status worked out from its own quantity and close status.
                item.DataEntity["ManualClose"] = false;
                var entryRows = item.DataEntity["SaleOrderEntry"] as Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection;
                foreach (var row in entryRows)
                {
                    // The checks run in order, so quantity wins. A row with zero stock-out becomes
                    // "A" whatever its close status. Otherwise, close status "A" (compared
                    // ignoring case) gives "B", and anything else gives "C". Example: stock-out 5
                    // with status "A" gives "B", stock-out 5 with status "B" gives "C", and
                    // stock-out 0 gives "A".
                    if (Convert.ToDecimal(row["BaseStockOutQty"]) == 0)
                    {
                        row["DeliveryStatus"] = "A";
                    }
                    else if (StringUtils.EqualsIgnoreCase(Convert.ToString(row["MrpCloseStatus"]), "A"))
                    {
                        row["DeliveryStatus"] = "B";
                    }
                    else
                    {
                        row["DeliveryStatus"] = "C";
                    }

                }
                
            }
        }

        /// <summary>
        /// 整单反关闭检查器
        /// </summary>
        private class UnCloseValidator : AbstractValidator
        {
            /// <summary>
            /// 整单反关闭校验逻辑
            /// </summary>
            /// <param name="dataEntities"></param>
            /// <param name="validateContext"></param>
            /// <param name="ctx"></param>
            public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
            {
                // Empty input returns without adding errors.
                if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
                {
                    return;
                }
                foreach (ExtendedDataEntity dataEntity in dataEntities)
                {
                    long orderId = Convert.ToInt64(dataEntity["Id"]);// 内码
                    string billNo = dataEntity["BillNo"].ToString();// 单据编号
                    var entryRows = (DynamicObjectCollection)dataEntity["SaleOrderEntry"];
                    // An order passes if at least one entry row has close status exactly "A". If
                    // the count is zero, one error is added for that order, carrying its id and
                    // bill number.
                    if (entryRows.Count(p => p["MrpCloseStatus"].ToString() == "A") == 0)
                    {
                        validateContext.AddError(null, new ValidationErrorInfo(
                             "",
                             orderId.ToString(),
                             dataEntity.DataEntityIndex,
                             dataEntity.RowIndex,
                             "SaleOrder100",
                             string.Format(ResManager.LoadKDString("销售订单【{0}】所有明细行已业务关闭，不允许整单反关闭！", "004103030003490", SubSystemType.SAL), billNo),
                             "",
                             ErrorLevel.Error));
                    }
                }
            }
        }
    }
}
