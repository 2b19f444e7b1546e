using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 寄售结算单-退库单的逻辑处理类
    /// </summary>
    public class ConsignToReturnStock : AbstractConvertPlugIn
    {
    }
}
