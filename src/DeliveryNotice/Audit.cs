/*
 * Hooks the delivery notice audit operation: it asks the framework to load the customer and
 * planned receiving address fields into the bill data given to the plugin, then registers a
 * frozen-customer validator on the bill head. The validator reads the customer through the
 * CustomerID_Id property, so the customer key must be among the prepared fields.
 */
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// 发货通知单审核操作插件
    /// </summary>
    [Description("发货通知单审核服务端插件")]
    public class Audit : AbstractOperationServicePlugIn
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
            // Without this key the header's customer would be absent from the data package,
            // leaving the validator's custId lookup nothing to read.
            e.FieldKeys.Add("FCustomerID");
            e.FieldKeys.Add("FPlanRecAddress");
        }
        /// <summary>
        /// 添加自定义插件校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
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
}
