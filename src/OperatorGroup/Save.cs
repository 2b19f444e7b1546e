/*
 * After a successful business group save, evicts the affected cached entries. It gathers every
 * entry id of the saved groups, keeps only the ids found in the V_BD_OPERATORGROUP view, and
 * removes each one from the data entity cache built for the BD_OperatorGroup form's object type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OperatorGroup
{
    /// <summary>
    /// 业务组服务端保存操作插件
    /// </summary>
    [Description("业务组服务端保存操作插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            if (this.OperationResult.IsSuccess)
            {
                List<long> entryIds = new List<long>();

                foreach (var dataEntity in e.SelectedRows)
                {
                    DynamicObjectCollection entrys = dataEntity["BD_OPERATORGROUPENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject dataObject in entrys)
                        {
                            entryIds.Add(Convert.ToInt64(dataObject["Id"]));
                        }
                }

                // If the saved groups have no entries, nothing is queried or cleared.
                if (!entryIds.Any()) return;

                // The distinct ids go in as one table-typed parameter matched through fn_StrSplit,
                // so a single query covers them all.
                string operSql2Get = "select FENTRYID from V_BD_OPERATORGROUP v where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FHeadFId, ',', 1)) B WHERE B.FID = v.FENTRYID) ";
                var operatorGroupEntrys = DBUtils.ExecuteDynamicObject(this.Context, operSql2Get, null, null, CommandType.Text,
                    new SqlParam("@FHeadFId", KDDbType.udt_inttable, entryIds.Distinct().ToArray()));

                var entryIdS=operatorGroupEntrys.Select(m => Convert.ToString(m["FENTRYID"])).ToList();

                // The cache keys are the entry ids as strings, exactly as the view returns them.
                ClearCacheByPrimaryKey(GetMetaDataType("BD_OperatorGroup"), entryIdS);
            }

        }


        private void ClearCacheByPrimaryKey(DynamicObjectType dt, List<string> oids)
        {
            DataEntityCacheManager cacheMgr = new DataEntityCacheManager(this.Context, dt);
            foreach (var oid in oids)
            {
                cacheMgr.RemoveCacheByPrimaryKey(oid);
            }

        }

        /// <summary>
        /// Loads the form metadata on each call and returns its dynamic object type, which the
        /// cache manager needs to reach the right cache.
        /// </summary>
        private DynamicObjectType GetMetaDataType(string formId)
        {
            IMetaDataService svr = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
            FormMetadata metaData = (FormMetadata)svr.Load(base.Context, formId, true);
            DynamicObjectType dt = metaData.BusinessInfo.GetDynamicObjectType();
            return dt;
        }

    }
}
