/*
 * Registers the delivery notice save validators on the bill head: a suite-shipping check, a source
 * bill status check and a frozen-customer check. The suite check, SaveValidator, acts only for
 * sale organizations whose sales parameters enable suite BOM sales, whole-suite shipping and
 * delivery notices. For those bills it collects the sales order entry and bill ids linked from
 * parent and child suite rows, asks the sale service for other entries of those suites, and
 * reports one fatal error if any come back. The operation option is handed to the validator so
 * that a flag already recorded in it can skip the work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// 发货通知单保存操作插件
    /// </summary>
    [Description("发货通知单保存操作服务端插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        ///  单据属性值准备事件。当操作事务开始前，引发该事件，通过该事件，可以增加传到当前插件的单据数据包内容。
        ///  如果插件在操作执行过程中需要用到单据上除编码、FID外的属性值， 需要调用该方法将属性值传递到插件。
        /// </summary>
        /// <param name="e">事件参数</param>
        /// <remarks>
        /// 该方法增加的属性是普通的属性，column结构，如果要传入表单体的属性，使用
        /// e.FieldKeys.Add(entityKey + "." + fieldKey); 例如：传入单据分录所有属性
        /// e.FieldKeys.Add("FBillEntry.*");
        /// </remarks>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Loads the customer so the frozen-customer validator below can read CustomerID_Id.
            e.FieldKeys.Add("FCustomerID");
        }
        /// <summary>
        /// 添加自定义插件校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            SaveValidator validator = new SaveValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            // CheckOutStockBySuite dereferences this option, so it must be set before the
            // validator runs.
            validator.Option = this.Option;
            e.Validators.Add(validator);

            SrcBillStatusValidator srcBillStatusValidator = new SrcBillStatusValidator();
            srcBillStatusValidator.EntityKey = "FBillHead";
            srcBillStatusValidator.AlwaysValidate = true;
            srcBillStatusValidator.Info = this.BusinessInfo;

            e.Validators.Add(srcBillStatusValidator);

            //增加冻结客户校验器
            var custFreezeListValidator = new App.Validator.FreezeCustValidator()
            {
                AlwaysValidate = true,
                EntityKey = "FBillHead",
                billHeadOrm = "SAL_DELIVERYNOTICE",
                freezeType = "DeliveryNotice",
                custId = "CustomerID_Id"
            };
            e.Validators.Add(custFreezeListValidator);
        }

    }

    /// <summary>
    /// 发货通知单保存校验器
    /// </summary>
    public class SaveValidator : AbstractValidator
    {
        /// <summary>
        /// Option参数
        /// </summary>
        public OperateOption Option
        {
            get;
            set;
        }

        /// <summary>
        /// Returns at once on a null or empty batch; otherwise it runs the suite check once over
        /// the whole batch rather than once per bill.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            //检查整套发货合格率
            CheckOutStockBySuite(dataEntities, validateContext, ctx);

        }

        /// <summary>
        /// 检查整套发货合格率
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="validateContext"></param>
        /// <param name="ctx"></param>
        private void CheckOutStockBySuite(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // If the option holds this variable as true, or carries an interaction flag of the
            // same name, the whole check is skipped.
            string keyVar = "OutStockBySuiteCheckError";
            bool hasChecked = false;
            Option.TryGetVariableValue<bool>(keyVar, out hasChecked);
            if (hasChecked || this.Option.HasInteractionFlag(keyVar))
            {
                return;
            }
            bool bUseSuiteProduct = false;
            bool bOutStockBySuite = false;
            bool bDeliveryNotice = false;
            ICommonService commService = ServiceHelper.GetService<ICommonService>();
            // Both lists are shared across every bill in the batch and stay free of duplicates
            // through the Contains checks made as they fill.
            List<long> linkEntryIds = new List<long>();
            List<long> linkBillIds = new List<long>();
            foreach (var dataEntity in dataEntities)
            {
                DynamicObject curObj = dataEntity.DataEntity;
                if (curObj == null)
                {
                    continue;
                }                
                // 销售组织信息
                DynamicObject objSaleOrg = curObj["SaleOrgId"] as DynamicObject;
                // A missing sale organization yields 0 and the bill is skipped, as is any bill
                // whose organization has one of the three parameters below switched off.
                long iSaleOrgId = (objSaleOrg == null) ? 0 : Convert.ToInt64(objSaleOrg["Id"]);
                
                if (iSaleOrgId <= 0)
                {
                    continue;
                }
                
                // ZPS00007    销售系统参数/使用套装BOM来维护套装销售
                bUseSuiteProduct = Convert.ToBoolean(commService.GetSystemProfile(this.Context, iSaleOrgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                if (!bUseSuiteProduct)
                {
                    continue;
                }

                //ZPS00008 限制整套发货
                bOutStockBySuite = Convert.ToBoolean(commService.GetSystemProfile(this.Context, iSaleOrgId, "SAL_SystemParameter", "OutStockBySuite", false));
                if (!bOutStockBySuite)
                {
                    continue;
                }

                //启用发货通知
                bDeliveryNotice = Convert.ToBoolean(commService.GetSystemProfile(this.Context, iSaleOrgId, "SAL_SystemParameter", "DeliveryNotice", false));
                if (!bDeliveryNotice)
                {
                    continue;
                }
                //454680 销售组件支持套装后,继续保留的限制
                DynamicObjectCollection detailEntitys = dataEntity["SAL_DELIVERYNOTICEENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject  detail in detailEntitys)
                {
                    // Only Parent and Son rows (compared case-insensitively) that came from a
                    // sales order are examined; other rows add nothing.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(detail["RowType"]), "Parent") ||
                        StringUtils.EqualsIgnoreCase(Convert.ToString(detail["RowType"]), "Son"))
                    {
                        // A null SrcType converts to an empty string, which never matches;
                        // upper-casing makes the sales order comparison ignore case.
                        string sType = Convert.ToString(detail["SrcType"]).ToUpperInvariant();
                        if (sType == "SAL_SALEORDER")
                        {
                            DynamicObjectCollection linkEntitys = detail["FEntity_Link"] as DynamicObjectCollection;
                            foreach (DynamicObject linkentity in linkEntitys)
                            {
                                // Null or non-positive ids are dropped: for example, a link row
                                // with SID 0 and SBillID 5 adds only 5, to the bill id list.
                                long linktEntryId = linkentity["SID"] == null ? 0 : Convert.ToInt64(linkentity["SID"]);
                                long linkbillId =   linkentity["SBillID"] == null ? 0 : Convert.ToInt64(linkentity["SBillID"]);
                                if (linktEntryId > 0 && !linkEntryIds.Contains(linktEntryId))
                                {
                                    linkEntryIds.Add(linktEntryId);
                                }
                                if (linkbillId > 0 && !linkBillIds.Contains(linkbillId))
                                {
                                    linkBillIds.Add(linkbillId);
                                }
                            }
                        }
                    }
                }
            }
            
            {
                // This block runs even when no ids were collected, so the service is then called
                // with empty lists.
                ISaleService saleService = ServiceHelper.GetService<ISaleService>();
                DynamicObjectCollection saleIdsInfo = saleService.GetOtherEntryIdOfSuite(Context, "SAL_SaleOrder", linkEntryIds, linkBillIds);
                if (saleIdsInfo != null && saleIdsInfo.Count > 0)
                {
                    // One fatal error with a null data entity is added no matter how many rows
                    // came back, so it is not tied to a particular bill.
                    validateContext.AddError(null, new ValidationErrorInfo(
                                   string.Empty, "0", 0, 0, "OutStockBySuiteCheck02",
                                   ResManager.LoadKDString("发货通知单默认限制整套发货（检查销售订单父项对应的子项行数是否一致）。如不需要限制整套发货，请修改销售管理系统参数设置！", "004103000038653", SubSystemType.SCM),
                                   string.Empty, ErrorLevel.FatalError));
                    // 发货通知单默认限制整套发货（检查销售订单父项对应的子项行数是否一致）。如不需要限制整套发货，请修改销售管理系统参数设置！
                }
            }
        }
    }
}
