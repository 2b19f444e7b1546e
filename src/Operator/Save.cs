/*
 * Server save plug-in for operator records. It registers SaveValidator, and after a successful
 * save it gathers the entry row Ids of the saved bills, grouped by operator type. Each type known
 * to the switch maps to a view and a form id. The view rows whose FID is among those Ids are
 * selected. Their cache entries are then removed under the entity type taken from that form's
 * metadata, so later reads of those records do not come from stale cache.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.List;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.Operator
{
    [Description("业务员服务端保存操作插件 V1.0正式版添加")]
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 操作校验
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            SaveValidator saveValidator = new SaveValidator();
            // 始终执行
            saveValidator.AlwaysValidate = true;
            // EntityKey makes the validator run against the FEntity entry rather than the bill
            // head.
            saveValidator.EntityKey = "FEntity";
            e.Validators.Add(saveValidator);
        }

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            // Cache clearing runs only when the operation as a whole succeeded. On failure nothing
            // is touched.
            if (this.OperationResult.IsSuccess)
            {
                // 获取保存的业务员类型，ID
                Dictionary<string, List<long>> operatorDic = new Dictionary<string, List<long>>();
                
                // Bills of the same operator type are merged. For example, two saved bills of type
                // XSY with entry Ids 11,12 and 13 give the dictionary entry XSY -> [11, 12, 13].
                foreach (var extendedDataEntity in e.SelectedRows)
                {
                    var  operatorTypeStr = Convert.ToString(extendedDataEntity["OperatorType"]);
                    var detailDataEntry = extendedDataEntity["BD_OPERATORENTRY"] as DynamicObjectCollection;
                    if (!operatorDic.ContainsKey(operatorTypeStr))
                    {
                        List<long> ids = new List<long>();
                        foreach (var detailDataRow in detailDataEntry)
                        {
                            ids.Add(Convert.ToInt64(detailDataRow["Id"]));
                        }

                        operatorDic.Add(operatorTypeStr, ids);
                    }
                    else
                    {
                        var ids= operatorDic[operatorTypeStr];
                        if (ids is null)
                        {
                            ids = new List<long>();
                        }

                        foreach (var detailDataRow in detailDataEntry)
                        {
                            ids.Add(Convert.ToInt64(detailDataRow["Id"]));
                        }
                        operatorDic[operatorTypeStr] = ids;
                    }
                }
                if (operatorDic.Any())
                {
                    foreach (var item in operatorDic)
                    {                        
                        var operatorType = item.Key;
                        var operatorBillIds = item.Value;
                        
                        string tableName = string.Empty;
                        string fromId = string.Empty;
                        // Each operator type maps to a view to query and a form id whose metadata
                        // gives the cache type; a type without a view (FWRY, JSY) is skipped.
                        switch (operatorType)
                        {
                            case "XSY": // 销售员
                                tableName = "V_BD_SALESMAN";
                                fromId = "BD_Saler";
                                break;
                            case "CGY": // 采购员
                                tableName = "V_BD_BUYER";
                                fromId = "BD_BUYER";
                                break;
                            case "WHY": // 仓库员     
                                tableName = "V_BD_WAREHOUSEWORKERS";
                                fromId = "BD_WAREHOUSEWORKERS";
                                break;
                            case "ZJY": // 质检员 
                                tableName = "V_BD_INSPECTOR";
                                fromId = "BD_Inspector";
                                break;
                            case "JHY": // 计划员    
                                tableName = "V_BD_PLANNER";
                                fromId = "BD_PLANNER";
                                break;
                            case "CWRY": //财务人员     
                                tableName = "V_FIN_FINWORKER";
                                fromId = "V_FIN_FINWORKER";
                                break;
                            default:
                                continue;
                        }

                        // fn_StrSplit turns the @FHeadFId table parameter into rows. The EXISTS
                        // keeps only view rows whose fid is one of the collected entry Ids, and
                        // Distinct drops repeated Ids before the array is bound.
                        string updateSql = string.Format(@"select FID from {0} v where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FHeadFId, ',', 1)) B WHERE B.FID = v.fid) ", tableName);
                        var updateData = DBUtils.ExecuteDynamicObject(this.Context, updateSql,null,null,CommandType.Text,new SqlParam[] {
                                            new SqlParam("@FHeadFId", KDDbType.udt_inttable, operatorBillIds.Distinct().ToArray())
                                            });
                        // FID values are turned into strings because ClearCacheByPrimaryKey takes
                        // string keys. An empty result clears nothing.
                        var fidList = updateData.Select(m => Convert.ToString(m["FID"])).ToList();
                        // Form metadata is loaded once per operator type to get the entity type
                        // whose cache holds these records.
                        this.ClearCacheByPrimaryKey(this.GetMetaDataType(fromId), fidList);
                    }
                }
            }
            
        }

        /// <summary>
        /// 根据主键值清除缓存
        /// </summary>
        /// <param name="dt">数据实体类型</param>
        /// <param name="oids">主键值列表</param>
        private void ClearCacheByPrimaryKey(DynamicObjectType dt, List<string> oids)
        {
            // One cache manager is created for the given entity type, and each primary key is
            // removed from it separately.
            DataEntityCacheManager manager = new DataEntityCacheManager(this.Context, dt);
            foreach (string oid in oids)
            {
                manager.RemoveCacheByPrimaryKey(oid);
            }
        }
        /// <summary>
        /// 获取元数据类型
        /// </summary>
        /// <param name="formId">表单id</param>
        /// <returns></returns>
        private DynamicObjectType GetMetaDataType(string formId)
        {
            // Loads the form's metadata through IMetaDataService and returns the dynamic object
            // type of its business info. The loaded result is cast to FormMetadata.
            IMetaDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>();
            FormMetadata metaData = (FormMetadata)service.Load(this.Context, formId);
            DynamicObjectType dataObjType = metaData.BusinessInfo.GetDynamicObjectType();
            return dataObjType;
        }

    }

}
