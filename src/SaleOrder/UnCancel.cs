/*
 * Links the sale-order unaudit and delete operations to receipt-plan handling. The unaudit plug-in
 * loads the receipt, advance and due-date fields. It registers a validator that hands each order
 * to the receipt-plan check, and it writes amounts back once its transaction ends. The delete
 * plug-in only writes back when its transaction ends. All checking and writing goes through
 * WriteBackReceiveBill, and each call creates a new instance of it.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 销售订单 - 审核反审核状态修改相关-存储程序设计书-0042 
    /// </summary>
    public class UnCancel : AbstractOperationServicePlugIn
    {

        /// <summary>
        ///  加载字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These amount, advance-entry and date fields are loaded so that the entities reaching
            // the validator and the write-back carry them.
            e.FieldKeys.Add("FActRecAmount");
            e.FieldKeys.Add("FRemainAmount");
            e.FieldKeys.Add("FADVANCEENTRYID");
            e.FieldKeys.Add("FAdvanceNo");
            e.FieldKeys.Add("FMustDate");
            e.FieldKeys.Add("FBillAllAmount");
            e.FieldKeys.Add("FRecAdvanceAmount");
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Keyed to the bill head, so each order is checked as one entity.
            UnCancelValidator UnCancelValidator = new UnCancelValidator();
            UnCancelValidator.AlwaysValidate = true;//始终执行校验器
            UnCancelValidator.EntityKey = "FBillHead";//单据头
            e.Validators.Add(UnCancelValidator);
        }
        /// <summary>
        /// 反审核成功后，回写实际回款金额和收款计划信息
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Runs when the unaudit transaction ends and calls the save variant of the write-back
            // with the operation arguments and the current context.
            WriteBackReceiveBill bill = new WriteBackReceiveBill();
            bill.WriteBackForSave(e, this.Context);
        }
    }


    /// <summary>
    /// 反审校验器
    /// </summary>
    public class UnCancelValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Empty input returns without adding errors.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                WriteBackReceiveBill bill = new WriteBackReceiveBill();
                // The validate context is passed by reference so the receipt-plan check can add
                // its errors to it.
                bill.SalesReceivePlanValidate(dataEntity, ref validateContext, ctx);
            }
        }
    }
    /// <summary>
    /// 销售订单 - 删除单据相关-存储程序设计书-0042 
    /// </summary>
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 删除事务结束时回写收款计划信息
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Runs when the delete transaction ends and uses the delete variant of the write-back.
            WriteBackReceiveBill bill = new WriteBackReceiveBill();
            bill.WriteBackForDelete(e, this.Context);
        }
    }
}
