/*
 * Deletes the selected entry rows (operators) of operator groups, but only those no other data
 * references. Before the transaction, the operation builds an OperatorGroupInfo for each selected
 * group, holding the type's display name and the number and org name of each selected entry. It
 * then asks the base-data service which entries are referenced. Each referenced entry is dropped
 * from the deletion list with a fatal validation error, and each remaining one gets a success
 * message. The sale service then deletes what is left. The selection arrives in the option
 * variable SelEntryIds, which is read both here and in SetOperatorGroupInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OperatorGroup
{
    /// <summary>
    /// 业务组删除操作
    /// </summary>
    [Description("业务组删除操作")]
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// These fields are loaded so the data entities carry the group type, number, name and
        /// business org. The type is read below and the org feeds the messages.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            //处理业务组类型、编码、名称、业务组织等必要字段。            
            e.FieldKeys.Add("FOperatorGroupType");
            e.FieldKeys.Add("FNumber");
            e.FieldKeys.Add("FName");
            e.FieldKeys.Add("FBizOrgId");
           
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 交易控制并且是否有引用。
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // With no selected rows, nothing is deleted and the message flag is not set.
            if (e.SelectedRows == null) return;
            string operatorGroupType = "";
            OperatorGroupInfo itemInfo = null;
            List<long> sourceOperatorIds = new List<long>();
            List<long> operatorIds = new List<long>();
            // Returns the given empty list if the variable is absent. This single list is shared
            // by all selected groups and shrinks as references are found.
            operatorIds = this.Option.GetVariableValue<List<long>>("SelEntryIds", operatorIds);
            foreach (ExtendedDataEntity extend in e.SelectedRows)
            {
                //如果该业务组存在库存组明细行被其他业务引用，那么操作模块应该抛出错误提示，提示当前业务组 组织编码 名称 被 XX模块XXXXX单据上XXXX引用,不允许删除
                sourceOperatorIds.Add(Convert.ToInt64(extend.DataEntity["Id"]));
                itemInfo = new OperatorGroupInfo();

                operatorGroupType = extend.DataEntity["OperatorGroupType"].ToString();
                // Unknown type codes map to an empty name, which then shows as empty in the
                // messages.
                itemInfo.OperatorGroupType = SetOperatorGroupTypeName(operatorGroupType);
                itemInfo.OperatorGroupFormId = "BD_OperatorGroup";
                //封装字典信息
                SetOperatorGroupInfo(ref itemInfo, extend);
                // A group with no selected entries skips both the reference check and the success
                // messages.
                if (itemInfo.DicFIdNames != null && itemInfo.DicFIdNames.Count > 0)
                {
                    IBaseDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IBaseDataService>();
                    // The reference check covers only the selected entry ids of this group, looked
                    // up under the form id BD_OperatorGroup.
                    BaseDataRefResult[] jsonResult = service.GetBaseDataRefInfo(this.Context, itemInfo.OperatorGroupFormId, itemInfo.DicFIdNames.Keys.ToArray(), typeof(long));
                    if (jsonResult != null && jsonResult.Count() > 0)
                    {
                        // The same id can come back once per referencing form. Tracking the
                        // previous id collapses only consecutive repeats: results 5,5,7 give
                        // errors for 5 and 7, while 5,7,5 give three errors.
                        string id = "0";
                        foreach (BaseDataRefResult data in jsonResult)
                        {
                            if (!id.Equals(data.Id.ToString()))
                            {
								//被引用的明细行从待删除的明细中移除，使得操作不删除被引用的数据。
                                operatorIds.Remove(Convert.ToInt64(data.Id));	
                                // The dictionaries are keyed by object holding a long, so the
                                // lookup key must be converted to long. A boxed int would not
                                // match.
                                this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo("", extend.DataEntity["Id"].ToString(), extend.DataEntityIndex, extend.RowIndex,
                                        "OperatorGroupRef001", String.Format(ResManager.LoadKDString("业务组织【{0}】下{1}【{2}】被{3}引用,不允许删除！", "004103000011115", SubSystemType.SCM), itemInfo.DicFIdOrgs[Convert.ToInt64(data.Id)],
                                       itemInfo.OperatorGroupType,itemInfo.DicFIdNames[Convert.ToInt64(data.Id)], data.FormName),
                                       ResManager.LoadKDString("引用检查", "004103000011117", SubSystemType.SCM), ErrorLevel.FatalError));
                                id = data.Id.ToString();
                            }
                        }
                    }

                    DynamicObjectCollection entrys = extend.DataEntity["BD_OPERATORGROUPENTRY"] as DynamicObjectCollection;
                    long operatorId = 0;
                    // Success messages are added only for entries of this group that survived the
                    // reference removal.
                    foreach (DynamicObject entry in entrys)
                    {
                        operatorId = Convert.ToInt64(entry["Id"]);

                        //可以删除的业务员/库存组需要进行及时的状态反馈
                        if (operatorIds.Contains(operatorId))
                        {
                            OperateResult operateResult = new OperateResult();
                            operateResult.SuccessStatus = true;
                            operateResult.Message = String.Format(ResManager.LoadKDString("业务组织【{0}】下{1}【{2}】删除成功！", "004103000011116", SubSystemType.SCM), itemInfo.DicFIdOrgs[operatorId],
                                       itemInfo.OperatorGroupType, itemInfo.DicFIdNames[operatorId]);
                            operateResult.MessageType = MessageType.Modal;
                            operateResult.Name = ResManager.LoadKDString("删除成功", "004103000011102", SubSystemType.SCM);
                            operateResult.PKValue = operatorId;
                            this.OperationResult.OperateResult.Add(operateResult);
                        }
                    }
                }
            }

            //如果计算过后没有可以删除的记录，则不进入执行事务:如果不加，则会把引用的业务员依然进行删除，让从操作模块进行过滤吧。
            if (operatorIds.Count > 0)
            {
                // The delete call is made only if some entry id survived. It receives all selected
                // group ids, the surviving entry ids and the mode OperatorGroup.
                ISaleService service = ServiceHelper.GetService<ISaleService>();
                service.DeleteOperatorOrOperatorGroupById(this.Context, sourceOperatorIds, operatorIds, "OperatorGroup");
            }

            // Turns on display of the collected errors and success messages.
            this.OperationResult.IsShowMessage = true;
        }

        /// <summary>
        /// 设置需要操作的业务组类型名称
        /// </summary>
        /// <param name="operatorGroupType"></param>
        /// <returns></returns>
        private string SetOperatorGroupTypeName(string operatorGroupType)
        {
            string operatorGroupTypeName = "";
            // Matching ignores case through ToUpperInvariant. Five codes are recognised and any
            // other returns an empty string.
            switch (operatorGroupType.ToUpperInvariant())
            {
                case "XSZ":
                    operatorGroupTypeName = ResManager.LoadKDString("销售组", "004103000011103", SubSystemType.SCM);
                    break;
                case "KCZ":
                    {
                        operatorGroupTypeName = ResManager.LoadKDString("库存组", "004103000011104", SubSystemType.SCM);
                    }
                    break;
                case "CGZ":
                    {
                        operatorGroupTypeName = ResManager.LoadKDString("采购组", "004103000011105", SubSystemType.SCM);
                    }
                    break;
                case "JHZ":
                    operatorGroupTypeName = ResManager.LoadKDString("计划组", "004103000011106", SubSystemType.SCM);
                    break;
                case "ZJZ":
                    operatorGroupTypeName = ResManager.LoadKDString("质检组", "004103000011107", SubSystemType.SCM);
                    break;
                default:
                    break;
            }
            return operatorGroupTypeName;
        }

        /// <summary>
        /// 封装业务组信息
        /// </summary>
        /// <param name="itemInfo"></param>
        /// <param name="extend"></param>
        private void SetOperatorGroupInfo(ref OperatorGroupInfo itemInfo, ExtendedDataEntity extend)
        {
            List<long> operatorIds = new List<long>();
            //设置业务组明细行字段值
            operatorIds = this.Option.GetVariableValue<List<long>>("SelEntryIds", operatorIds);
            string operatorGroupType = extend.DataEntity["OperatorGroupType"].ToString();
            long operatorId = 0;
            DynamicObjectCollection entrys = extend.DataEntity["BD_OPERATORGROUPENTRY"] as DynamicObjectCollection;
            foreach (DynamicObject entry in entrys)
            {
                operatorId = Convert.ToInt64(entry["Id"]);

                if (operatorIds.Contains(operatorId))
                {
                    // Both dictionaries stay null until the first selected entry is found. The
                    // caller checks DicFIdNames for null before use.
                    itemInfo.DicFIdNames = itemInfo.DicFIdNames == null ? new Dictionary<object, string>() : itemInfo.DicFIdNames;
                    // Add throws if the same entry id occurs twice in a group's entries.
                    itemInfo.DicFIdNames.Add(operatorId, entry["Number"].ToString());
                    itemInfo.DicFIdOrgs = itemInfo.DicFIdOrgs == null ? new Dictionary<object, string>() : itemInfo.DicFIdOrgs;
                    // The org name is taken in the current user's locale from the entry's business
                    // org.
                    itemInfo.DicFIdOrgs.Add(operatorId, (((entry["BizOrgId"] as DynamicObject)["Name"]) as LocaleValue)[this.Context.UserLocale.LCID].ToString());
                }
            }
        }
        
    }

    /// <summary>
    /// Holds, for one operator group, the display name of its type, its form id and dictionaries
    /// keyed by the selected entry ids.
    /// </summary>
    internal class OperatorGroupInfo
    {
        /// <summary>
        /// 业务组类型
        /// </summary>
        private string m_OperatorGroupType;

        /// <summary>
        /// 业务组的FormId
        /// </summary>
        private string m_OperatorGroupFormId;

        
        /// <summary>
        /// Entry id, as a boxed long, to the entry's number.
        /// </summary>
        private Dictionary<object, string> m_dicFIdNames;
        

        /// <summary>
        /// Entry id, as a boxed long, to the name of the entry's business org in the user's locale.
        /// </summary>
        private Dictionary<object, string> m_dicFIdOrgs;

        public string OperatorGroupType
        {
            get { return m_OperatorGroupType; }
            set { m_OperatorGroupType = value; }
        }
        public string OperatorGroupFormId
        {
            get { return m_OperatorGroupFormId; }
            set { m_OperatorGroupFormId = value; }
        }

        public Dictionary<object, string> DicFIdNames
        {
            get { return m_dicFIdNames; }
            set { m_dicFIdNames = value; }
        }
        public Dictionary<object, string> DicFIdOrgs
        {
            get { return m_dicFIdOrgs; }
            set { m_dicFIdOrgs = value; }
        }
    }


}
