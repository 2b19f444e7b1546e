/*
 * Loads the cancel status, source id and source entry id fields with the bills for this operation;
 * the transaction hook adds nothing.
 */
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ConsignSettle
{
    public class Delete : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Cancel status is loaded besides the two source keys.
            e.FieldKeys.Add("FCancelStatus");
            e.FieldKeys.Add("FSrcId");
            e.FieldKeys.Add("FSrcEntryId");
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }

        private List<SqlObject> listSqlObj = new List<SqlObject>();
    }
}
