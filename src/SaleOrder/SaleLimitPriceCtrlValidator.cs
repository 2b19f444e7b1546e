using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    /// <summary>
    /// 销售类订单现价控制和价格检查校验器
    /// </summary>
    [Description("销售类订单现价控制和价格检查校验器")]
    public class SaleLimitPriceCtrlValidator : AbstractValidator
    {
        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="dataEntities"></param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
        }
    }
}
