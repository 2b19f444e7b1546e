/*
 * Adds the FSettleTypeRow field to the keys loaded with the bill data before this operation runs,
 * and does nothing else.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ConsignSettle
{
    public class Submit : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSettleTypeRow");
        }
    }
}
