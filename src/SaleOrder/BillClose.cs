/*
 * Whole-bill close for sales orders, with two validators. OnAddValidators reads the
 * ReserveLockWhenClose parameter for the first order's sales organization into
 * para_ReserveLockWhenClose. When that parameter is off, LockStockValidator blocks the close for
 * orders with locked rows. When the planning IsEnableReserve parameter is on, ReserveValidator
 * asks for confirmation if reservation links exist. Before the transaction, each selected order is
 * flagged as manually closed and every entry's delivery status is set to 'C'. After the
 * transaction, if the parameter is on, every entry's lock is released through ISaleService. The
 * field is set in OnAddValidators and read afterwards, so both calls must go through the same
 * instance.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 销售订单整体关闭操作
    /// </summary>
    [Description("销售订单整单关闭")]
    public class BillClose : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 保留关闭时不清理预留库存
        /// </summary>
        private bool para_ReserveLockWhenClose = false;

        /// <summary>
        /// 1.设置设置字锁库的字段为计算字段; 2.为整单关闭设置手工关闭的字段和交货状态的计算字段
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // FLOCKFLAG is read per entry by LockStockValidator. FManualClose and FDeliveryStatus
            // are written in BeforeExecuteOperationTransaction.
            e.FieldKeys.Add("FLOCKFLAG");
            e.FieldKeys.Add("FManualClose");
            e.FieldKeys.Add("FDeliveryStatus");
        }

        /// <summary>
        /// 添加校验器
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // 根据参数是否增加锁库校验器
            long orgId = 0;
            // Only the first order's sales organization is consulted, and its parameter applies to
            // every order in the batch. With no entities, orgId stays 0, the profile is not read,
            // and the flag stays false, so the lock validator is added.
            if (e.DataEntities.Length > 0)
            {
                DynamicObject org = e.DataEntities[0]["SaleOrgId"] as DynamicObject;
                orgId = Convert.ToInt64(org["Id"]);
            }
            var commonService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(Context);
            if (orgId > 0)
            {
                // The default is false, and a null result is also treated as false.
                var bClose = commonService.GetSystemProfile(Context, orgId, "SAL_SystemParameter", "ReserveLockWhenClose", false);
                para_ReserveLockWhenClose = bClose == null ? false : Convert.ToBoolean(bClose);
            }

            // With the parameter off, locked rows stop the close. With it on, this validator is
            // skipped and the locks are released after the transaction.
            if (!para_ReserveLockWhenClose)
            {
                // 增加锁库校验器
                var validator = new LockStockValidator();
                validator.EntityKey = "FBillHead";
                validator.AlwaysValidate = true;
                validator.Option = Option;
                e.Validators.Add(validator);
            }
            
            // 增加关闭订单交货时自动开启量基预留参数判断，确认是否需要重新预留
            var para = commonService.GetSystemProfile(Context, 0, "MFG_PLNParam", "IsEnableReserve", false);
            if (Convert.ToBoolean(para))
            {
                ReserveValidator validator = new ReserveValidator();
                validator.EntityKey = "FBillHead";
                validator.Option = Option;
                e.Validators.Add(validator);
            }

            // Closed only after both profile reads, because the second read also uses this
            // service.
            ServiceFactory.CloseService(commonService);
        }

        /// <summary>
        /// 可选，可通过实现该方法，获取业务对象（销售订单）操作执行之前对应的数据包。
        /// 所在事务之外（多用来获取被操作的数据，使用上面OnPreparePropertys方法获取）
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
            //下推类型子账簿进入该逻辑获取不到e.SelectedRows
            if (e.SelectedRows == null)
            {
                return;
            }
            foreach (ExtendedDataEntity row in e.SelectedRows)
            {
                DynamicObject dataObj = row.DataEntity;
                //订单整体关闭
                dataObj["ManualClose"] = true;
                DynamicObjectCollection entryObjs = dataObj["SaleOrderEntry"] as DynamicObjectCollection;
                foreach (var entryObj in entryObjs)
                {
                    // Every entry is marked 'C' whatever its delivered quantities are.
                    entryObj["DeliveryStatus"] = "C";
                }
            }
        }
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            base.AfterExecuteOperationTransaction(e);

            // Runs after the transaction, so the unlock happens only once the close itself has
            // completed.
            if (para_ReserveLockWhenClose)
            {
                List<long> saleOrderEntryIds = new List<long>();
                // Uses e.DataEntitys rather than SelectedRows. Entry ids from all orders are
                // collected, e.g. two orders with 2 and 3 rows give 5 ids.
                int count = e.DataEntitys.Length;
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var dataObj = e.DataEntitys[i];
                        var entryObjs = dataObj["SaleOrderEntry"] as DynamicObjectCollection;
                        foreach (var entryObj in entryObjs)
                        {
                            saleOrderEntryIds.Add(Convert.ToInt64(entryObj["Id"]));
                        }
                    }
                }

                // Skips the service call when no entry ids were collected.
                if(saleOrderEntryIds.Count>0)
                {
                    var salService = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ISaleService>();
                    salService.UnLockDataByEntryIds(Context, saleOrderEntryIds);
                }
            }
        }
    }

    /// <summary>
    /// 校验是否已锁库
    /// </summary>
    public class LockStockValidator : AbstractValidator
    {
        /// <summary>
        /// Validate calls Option.HasInteractionFlag without a null check, so Option must be
        /// assigned before validation. BillClose sets it from its own Option.
        /// </summary>
        public OperateOption Option
        {
            get;
            set;
        }
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // This flag is also raised by ReserveValidator, so once either interaction has been
            // answered, both validators pass.
            if (Option.HasInteractionFlag("SaleOrderReserveLockCheckError"))
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
                return;

            string strOption = string.Empty;
            // Only UNAUDIT and YLBILLCLOSE get an operation name. Any other number leaves
            // strOption empty, and the title is formatted with a blank.
            switch (validateContext.OperationNumber.ToUpperInvariant())
            {
                case "UNAUDIT":
                    strOption = ResManager.LoadKDString("反审核", "004103030005365", SubSystemType.SCM);
                    break;
                case "YLBILLCLOSE":
                    strOption = ResManager.LoadKDString("整单关闭", "004103030005368", SubSystemType.SCM);
                    break;
            }
            string msgTitle = string.Format(ResManager.LoadKDString("销售订单已锁库，不允许执行{0}操作，请先解锁！", "004103030005371", SubSystemType.SCM), strOption);  // 销售订单%1已锁库，不允许执行反审核操作，请先解锁！
            string formatTitlt = ResManager.LoadKDString("订单编号~|~订单行号", "004103030005374", SubSystemType.SCM);
            var displayModel = K3DisplayerModel.Create(ctx, formatTitlt);
            displayModel.Option.SetVariableValue("_FormTitle_", msgTitle);
            // With the OK button hidden, the user can only dismiss the list, so the operation does
            // not go ahead on this pass.
            displayModel.OKButton.Visible = false;
            displayModel.CancelButton.Caption = new LocaleValue(ResManager.LoadKDString("确定", "004103030005377", SubSystemType.SCM), ctx.UserLocale.LCID);

            int iNum = 0;
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                DynamicObjectCollection entryObjs = dataEntity.DataEntity["SaleOrderEntry"] as DynamicObjectCollection;
                foreach (DynamicObject entryObj in entryObjs)
                {
                    // 是否锁库
                    if (Convert.ToBoolean(entryObj["FLOCKFLAG"]))
                    {
                        // Counts locked rows across all orders. One message is added per locked
                        // row, not per order.
                        iNum++;
                        // Order SO001 with a locked row at sequence 3 adds "SO001~|~第3行" (row 3).
                        displayModel.AddMessage(string.Format(ResManager.LoadKDString("{0}~|~第{1}行", "004103030005380", SubSystemType.SCM), dataEntity.BillNo, Convert.ToInt32(entryObj["Seq"])));
                    }
                }
            }
            if (iNum > 0)
            {
                // Raised only when at least one locked row was found. It carries the displayer
                // model and the interaction flag checked at the top of Validate.
                throw new KDInteractionException(Option, "SaleOrderReserveLockCheckError")
                {
                    InteractionContext =
                    {
                        InteractionFormId = "BOS_K3Displayer",
                        K3DisplayerModel = displayModel,
                        IsInteractive = true,
                        SimpleMessage = msgTitle
                    }
                };
            }
        }
    }

    /// <summary>
    /// 校验是否做预留
    /// </summary>
    public class ReserveValidator : AbstractValidator
    {
        public OperateOption Option
        {
            get;
            set;
        }
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Shares its interaction flag with LockStockValidator, so answering either prompt
            // skips both checks on the retry.
            if (Option.HasInteractionFlag("SaleOrderReserveLockCheckError"))
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
                return;
            // Builds one query covering all orders. Reservation links of type '4' are excluded.
            StringBuilder strSqlCount = new StringBuilder();
            Dictionary<string, string> dicBillNo = new Dictionary<string, string>();

            // 查询预留关系表中的源单据号是否有订单列表中的内码
            strSqlCount.Append(@" SELECT DISTINCT t1.FDEMANDINTERID AS ORDERID FROM T_PLN_RESERVELINK t1
                            INNER JOIN T_PLN_RESERVELINKENTRY t2 ON t1.FID = t2.FID
                            WHERE t2.FLINKTYPE <> '4' AND t1.FDEMANDFORMID = 'SAL_SaleOrder' AND t1.FDEMANDINTERID IN ( ");
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // Each order id is written as a quoted literal, so ids 1001 and 1002 give
                // "'1001','1002',".
                strSqlCount.AppendFormat("'{0}',", Convert.ToInt64(dataEntity.DataEntity["Id"]));
                // Maps the id text back to the bill number for the messages. Dictionary.Add throws
                // if the same order id appears twice.
                dicBillNo.Add(Convert.ToString(dataEntity.DataEntity["Id"]), dataEntity.BillNo);
            }
            // The trailing '0' closes the list after the last comma, giving "IN ( '1001','1002',
            // '0' )".
            strSqlCount.Append(" '0' ) ORDER BY ( FDEMANDINTERID ) ");


            string strOption = string.Empty;
            switch (validateContext.OperationNumber.ToUpperInvariant())
            {
                case "UNAUDIT":
                    strOption = ResManager.LoadKDString("反审核", "004103030005365", SubSystemType.SCM);
                    break;
                case "YLBILLCLOSE":
                    strOption = ResManager.LoadKDString("整单关闭", "004103030005368", SubSystemType.SCM);
                    break;
            }
            // Yes/No buttons turn this into a confirmation that reservation links will be deleted,
            // unlike the lock check, which only allows dismissal.
            string msgTitle = string.Format(ResManager.LoadKDString("{0}将会删除预留关系，是否继续？", "004103030005383", SubSystemType.SCM), strOption);
            string formatTitlt = ResManager.LoadKDString("订单编号~|~预留关系", "004103030005386", SubSystemType.SCM);
            // Uses this.Context for the displayer and the query, rather than the ctx parameter.
            var displayModel = K3DisplayerModel.Create(this.Context, formatTitlt);
            displayModel.Option.SetVariableValue("_FormTitle_", msgTitle);
            displayModel.OKButton.Caption = new LocaleValue(ResManager.LoadKDString("是", "004103030005389", SubSystemType.SCM), this.Context.UserLocale.LCID);
            displayModel.CancelButton.Caption = new LocaleValue(ResManager.LoadKDString("否", "004103030005392", SubSystemType.SCM), this.Context.UserLocale.LCID);

            int iNum = 0;
            // DISTINCT makes each order with links come back once, however many link rows it has.
            using (var reader = DBUtils.ExecuteReader(this.Context, strSqlCount.ToString()))
            {
                while (reader.Read())
                {
                    string orderId = Convert.ToString(reader["ORDERID"]);
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        iNum++;
                        // The ORDERID text must match Convert.ToString of the entity's Id for the
                        // lookup to succeed, e.g. "1001" maps to its bill number.
                        displayModel.AddMessage(string.Format(ResManager.LoadKDString("{0}~|~已存在", "004103030005395", SubSystemType.SCM), dicBillNo[orderId]));
                    }
                }
            }
            if (iNum > 0)
            {
                // Thrown only when at least one selected order has reservation links.
                throw new KDInteractionException(Option, "SaleOrderReserveLockCheckError")
                {
                    InteractionContext =
                    {
                        InteractionFormId = "BOS_K3Displayer",
                        K3DisplayerModel = displayModel,
                        IsInteractive = true,
                        SimpleMessage = msgTitle
                    }
                };
            }
        }
    }
}
