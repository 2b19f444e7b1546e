/*
 * Clears the default carry flag on conflicting customer material mapping rows after a save and
 * then evicts cached view data. After a successful save, a MERGE clears default carry on other
 * entry rows that share sale org, customer and material with a row checked in the saved bills.
 * Then the cached view rows of each saved bill are removed by primary key, using metadata loaded
 * by GetMetaDataType. Last, the quick base data cache entry for the view is cleared whether or not
 * the save succeeded.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.CustMatMapping
{
    /// <summary>
    /// 客户物料保存操作
    /// </summary>
    [Description("客户物料保存操作")]
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 预加载字段集合
        /// </summary>
        /// <param name="e"></param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Loads sale org, customer, material and customer material number onto the bill data
            // the operation works with.
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FCustomerId");
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FCustMatNo");
        }
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            SaveValitor saveValitor = new SaveValitor();
            saveValitor.AlwaysValidate = true;
            saveValitor.EntityKey = "FBillHead";
            e.Validators.Add(saveValitor);
        }
        /// <summary>
        /// 在操作事务以后执行
        /// </summary>
        /// <param name="e"></param>
        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // The database update and the per-key cache removal run only when the save succeeded.
            if (this.OperationResult.IsSuccess)
            {
                List<long> lstfids = new List<long>();
                foreach (var dyData in e.SelectedRows)
                {
                    // Bills with no entry rows, or with no row marked default carry, are left out
                    // of lstfids, so the MERGE below only looks at checked rows.
                    var dyEntry = dyData.DataEntity["Sal_CustMatMappingEntry"] as DynamicObjectCollection;
                    if (dyEntry == null || !dyEntry.Any()) continue;
                    if (dyEntry.Any(entry => Convert.ToBoolean(entry["DefCarry"])))
                    {
                        long fid = Convert.ToInt64(dyData.DataEntity["Id"]);
                        lstfids.Add(fid);
                    }
                }

                if (lstfids.Any())
                {
                    // Builds the MERGE statement. On Oracle the WITH clause goes inside the
                    // USING select, and elsewhere it comes before MERGE. Oracle also gets a closing
                    // ";". The fids are longs, so joining them into the SQL text gives only digits
                    // and commas.
                    string mergeSql = "merge into " + "t_Sal_CustMatMappingEntry" + " cm USING(";
                    string dbSql = string.Format(@"/*dialect*/
{0}
--查询出当前客户物料对应表中勾选【默认携带】的行
with temp_checked 
as (
select tscm.fid,tscm.fsaleorgid,tscm.fcustomerid,tscme.fentryid,tscme.fmaterialid,tscme.fcustmatno 
from t_Sal_CustMatMapping tscm
inner join t_Sal_CustMatMappingEntry tscme on tscme.fid = tscm.fid
where tscme.fdefcarry = 1 AND tscm.fid in ({3})
)
{1}
--查询出排除以上temp_checked结果集中的记录行
select tscme.fentryid from t_Sal_CustMatMappingEntry tscme 
inner join t_Sal_CustMatMapping tscm on tscme.fid = tscm.fid 
inner join temp_checked temp on temp.fsaleorgid = tscm.fsaleorgid and temp.fcustomerid = tscm.fcustomerid and temp.fmaterialid = tscme.fmaterialid
where not exists (select 1 from temp_checked temp where temp.fentryid = tscme.fentryid)
) c on (cm.fentryid = c.fentryid)
when matched then
update set CM.FDEFCARRY='0' {2}", this.Context.DatabaseType == DatabaseType.Oracle ? mergeSql : "",
                                this.Context.DatabaseType == DatabaseType.Oracle ? "" : mergeSql,
                                this.Context.DatabaseType == DatabaseType.Oracle ? ";" : "",
                                string.Join(",", lstfids)); //拼写SQL时的细节差异
                    // Clears default carry on each entry, in any bill, that shares sale org,
                    // customer and material with a checked row of the saved bills, except those
                    // checked rows. Example: bill 100 checks material M for org O and customer C;
                    // an entry of bill 200 with O, C and M is set to 0.
                    DBUtils.Execute(this.Context, dbSql);
                }

                // Collects each distinct saved bill id, with or without a default carry row, so
                // view rows of every saved bill are evicted.
                List<long> CMFID = new List<long>();
                foreach (var dyData in e.SelectedRows)
                {
                    long fid = Convert.ToInt64(dyData["Id"]);
                    if (!CMFID.Contains(fid))
                    {
                        CMFID.Add(fid);
                    }
                }
                string sql = "";
                if (CMFID.Any())
                {
                    sql = @"
select v.fid from V_SAL_CUSTMATMAPPING v
where EXISTS (
SELECT 1 FROM TABLE(fn_StrSplit(@FHeadFId, ',', 1)) B
WHERE B.FID = v.fheadfid) ";
                    // The ids go in as an int table parameter split by fn_StrSplit; the query
                    // returns the fid of each view row whose fheadfid is a saved bill.
                    DynamicObjectCollection dy = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, new SqlParam("@FHeadFId", KDDbType.udt_inttable, CMFID.ToArray()));
                    List<string> oids = (from m in dy select Convert.ToString(m["Fid"])).ToList<string>();

                    // Evicts those view rows from the Sal_CustMatMappingView entity cache, keyed
                    // by the fid text.
                    ClearCacheByPrimaryKey(this.GetMetaDataType("Sal_CustMatMappingView"), oids);
                }
            }
            // Runs even after a failed save, dropping the quick base data cache entry named from
            // this database id and the view form id.
            CacheUtil.ClearCache(this.Context.DBId + "Sal_CustMatMappingView", "BOS_QuickBaseDataCache");
        }

        /// <summary>
        /// 根据主键清除缓存
        /// </summary>
        /// <param name=" dt"></param>
        /// <param name=" oids"></param>
        private void ClearCacheByPrimaryKey(DynamicObjectType dt, List<string> oids)
        {
            // Removes entries one primary key at a time; an empty list removes nothing.
            DataEntityCacheManager dcm = new DataEntityCacheManager(this.Context, dt);
            foreach (string Oid in oids)
            {
                dcm.RemoveCacheByPrimaryKey(Oid);
            }
        }

        /// <summary>
        /// 获取指定FormId业务对象的DynamicObject元数据
        /// </summary>
        /// <param name="formId">业务对象标识</param>
        /// <returns>DynamicObjectType</returns>
        private DynamicObjectType GetMetaDataType(string formId)
        {
            // Loads the form metadata through the metadata service and returns the dynamic object
            // type the cache manager needs.
            IMetaDataService metaDataService = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
            FormMetadata formMetadata = (FormMetadata)metaDataService.Load(this.Context, formId, true);
            DynamicObjectType dt = formMetadata.BusinessInfo.GetDynamicObjectType();
            return dt;
        }
    }
}
