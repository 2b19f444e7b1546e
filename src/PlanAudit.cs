/*
 * Scheduled job that, on each run, creates a new PlanAuditMethod and calls SetEffective with the
 * job's context and a null second argument.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.SCM.App.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    public class PlanAudit : IScheduleService
    {
        private static readonly object ExecuteObject = new object();
        public void Run(Context ctx, Schedule schedule)
        {

            PlanAuditMethod op = new PlanAuditMethod();
            // The Schedule argument of Run is not passed on; only the context reaches
            // SetEffective.
            op.SetEffective(ctx, null);
           
        }
    }
}
