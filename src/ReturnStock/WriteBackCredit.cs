/*
 * Declares a business-flow plugin for sales returns that holds state only: a credit-control
 * switch, a string-keyed map of per-key selection data, and a first-fetch flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// 销售退货单反写信用冻结单
    /// </summary>
    [Description("销售退货单反写信用冻结单")]
    public class WriteBackCredit : AbstractBusinessFlowServicePlugIn
    {
        // 临时存储选中单据的数据
        class TempropeUserObject {
            /// <summary>
            /// Per key, a close flag plus the bill ids and entry ids collected for it, both
            /// starting empty.
            /// </summary>
            public bool isClose = false;
            public List<long> billIdList = new List<long>();
            public List<long> EntryIdList = new List<long>();
        }
        public bool sysParam_StartCreditCtrl = false;
        /// <summary>
        /// Maps each distinct string key to one holder; a repeated key shares the same holder.
        /// </summary>
        Dictionary<string, TempropeUserObject> dictSouceData = new Dictionary<string, TempropeUserObject>();
        private bool firstGet = true;
    }
}
