/*
 * Scheduled job: each Run builds a fresh PlanBatchAuditMethod and passes the schedule's context,
 * with null as second argument, to its SetEffective.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    public class PlanBatchAudit : IScheduleService
    {
        private static readonly object ExecuteObject = new object();
        public void Run(Kingdee.BOS.Context ctx, Schedule schedule)
        {
            PlanBatchAuditMethod planBatchAuditMethod = new PlanBatchAuditMethod();
            planBatchAuditMethod.SetEffective(ctx, null);
        }
    }
}
