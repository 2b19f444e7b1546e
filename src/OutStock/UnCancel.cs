/*
 * Server-side plug-in for the uncancel operation of sales out-stock bills; its only role is to
 * request that the material field be loaded.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 反作废
    /// </summary>
    public class UnCancel : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            //设置服务端需要加载的字段
            e.FieldKeys.Add("FMaterialID");
            // FMaterialID is added before the base call, so the base implementation receives the
            // extended field list.
            base.OnPreparePropertys(e);
        }
    }
}
