/*
 * Adds the source id and source entry id fields to the keys read before this operation runs, so
 * they are loaded with the bill data; the transaction hook adds nothing.
 */
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ConsignSettle
{
    public class Cancel : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FSrcId");
            e.FieldKeys.Add("FSrcEntryId");
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }

        private List<SqlObject> listSqlObj = new List<SqlObject>();
    }
}
