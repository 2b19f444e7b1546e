using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Enums;
using Kingdee.K3.SCM.Contracts;
using Kingdee.K3.SCM.App.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库单提交服务端插件
    /// </summary>
    public class Submit : AbstractOperationServicePlugIn
    {

    }
}
