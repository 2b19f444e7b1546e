/*
 * Keeps, for a sales outbound flow plugin, a cache of bill and entry id lists keyed by an action
 * string. GetDictObject creates each action's holder on first request, and later calls with that
 * key return the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库回写信用冻结额度
    /// </summary>
    public class WriteBackCredit : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 开启信用控制
        /// </summary>
        public bool sysParam_StartCreditCtrl;

        /// <summary>
        /// 取出Items对象
        /// </summary>
        private TempropeUserObject GetDictObject(string action)
        {
            // Adding only when the key is absent avoids Dictionary.Add throwing on a duplicate; a
            // second call with the same action skips the add.
            if (!dictSouceData.Keys.Contains(action))
            {
                dictSouceData.Add(action, new TempropeUserObject());
            }
            TempropeUserObject tempUserObj = dictSouceData[action];

            return tempUserObj;
        }

        /// <summary>
        /// 缓存
        /// </summary>
        Dictionary<string, TempropeUserObject> dictSouceData = new Dictionary<string, TempropeUserObject>();

        private bool firstGet = true;

        private class TempropeUserObject
        {
            /// <summary>
            /// Bill ids are kept as object while entry ids are long.
            /// </summary>
            public List<object> billIdList = new List<object>();
            public List<long> EntryIdList = new List<long>();
        }
    }
}
