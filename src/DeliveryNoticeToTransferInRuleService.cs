/*
 * Conversion plug-in described as pushing delivery notices down to transfer receipts. It overrides
 * nothing, so every conversion event keeps the AbstractConvertPlugIn base behavior.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("发货通知单下推调拨入库单")]
    public class DeliveryNoticeToTransferInRuleService:AbstractConvertPlugIn
    {
    }
}
