/*
 * Checks and reports on operator entries before they are deleted. For each selected record,
 * SetOperatorInfo maps every entry Id found in the "SelEntryIds" option to its localized staff
 * name and business organization name. The entry Ids are then checked for references in the base
 * data form of the operator type and in customer archives. Referenced Ids are removed from the
 * local selEntryIds list and reported as errors, and the remaining selected entries get success
 * results. One delete call then removes the surviving entries, with every selected record Id
 * passed alongside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.Operator
{
    /// <summary>
    /// 业务员删除
    /// </summary>
    [Description("业务员删除操作")]
    public class Delete : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Loads these fields into the data entities because the rest of the plug-in reads
        /// OperatorType, and SetOperatorInfo reads StaffId and BizOrgId, from the selected rows.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FOperatorType");
            e.FieldKeys.Add("FStaffId");
            e.FieldKeys.Add("FBizOrgId");
            base.OnPreparePropertys(e);
        }
        //删除前数据包准备
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            //选中行记录为空,不执行后续操作
            if (e.SelectedRows == null)
            {
                return;
            }
            //获取选中单据ID
            List<long> selectedIds = new List<long>();
            //获取选中的ID
            List<long> selEntryIds = new List<long>();
            // The entry Ids chosen for deletion come from the option variable. An empty list is
            // given as the fallback, so with nothing supplied no entry matches, no check runs and
            // no delete call is made.
            selEntryIds = this.Option.GetVariableValue<List<long>>("SelEntryIds", selEntryIds);

            OperatorInfo itemInfo = null;

            foreach (ExtendedDataEntity item in e.SelectedRows)
            {
                selectedIds.Add(Convert.ToInt64(item.DataEntity["Id"]));
                // A fresh OperatorInfo is built for each selected row so that one record's entry
                // dictionaries never mix with another's.
                itemInfo = new OperatorInfo();
                var type = item.DataEntity["OperatorType"].ToString();
                // Maps the operator type code to a localized label for messages and to the form id
                // used in the reference lookup. A code not listed leaves OperatorFormId null, so
                // the condition below skips checks and success results for that row.
                switch (type)
                {
                    case "XSY":
                        itemInfo.OperatorType = ResManager.LoadKDString("销售员", "004103000011109", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "BD_Saler";
                        break;
                    case "CGY":
                        itemInfo.OperatorType = ResManager.LoadKDString("采购员", "004103000011110", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "BD_BUYER";
                        break;
                    case "WHY":
                        itemInfo.OperatorType = ResManager.LoadKDString("仓管员", "004103000011111", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "BD_WAREHOUSEWORKERS";
                        break;
                    case "JHY":
                        itemInfo.OperatorType = ResManager.LoadKDString("计划员", "004103000011112", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "BD_PLANNER";
                        break;
                    case "CWRY":
                        itemInfo.OperatorType = ResManager.LoadKDString("财务人员", "004103000011113", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "V_FIN_FINWORKER";
                        break;
                    case "ZJY":
                        itemInfo.OperatorType = ResManager.LoadKDString("质检员", "004103000011114", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "BD_Inspector";
                        break;
                    case "FWRY":
                        itemInfo.OperatorType = ResManager.LoadKDString("服务人员", "004103000033742", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "XXXXXXXX";
                        break;
                    case "JSY":
                        itemInfo.OperatorType = ResManager.LoadKDString("驾驶员", "004103000033743", SubSystemType.SCM, new object[0]);
                        itemInfo.OperatorFormId = "XXXXXXXX";
                        break;
                }
                // Fills DicFIdNames and DicFIdOrgs only for this row's entries that are in the
                // selected list. They stay null when none match.
                SetOperatorInfo(ref itemInfo, item);
                // Runs only when this row has at least one selected entry and a form id is known.
                // Otherwise the row adds no errors or successes.
                if (itemInfo.DicFIdNames != null && itemInfo.DicFIdNames.Count > 0
                        && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(itemInfo.OperatorFormId))
                {
                    IBaseDataService service = ServiceHelper.GetService<IBaseDataService>();
                    // Asks which of the selected entry Ids are referenced from the operator type's
                    // form. Keys are passed as long values.
                    var result = service.GetBaseDataRefInfo(Context, itemInfo.OperatorFormId, itemInfo.DicFIdNames.Keys.ToArray(), typeof(long));
                    if (result != null && result.Count() > 0)
                    {
                        // Holds the Id of the last reported reference so that consecutive results
                        // for the same Id raise one error. For example, result Ids 101, 101, 205
                        // give errors for 101 and 205 only.
                        string tempKey = "0";
                        //加上去重，防止一个人在多个业务中使用(一个人在多个业务组织中使用的是同一个Id)
                        foreach (var sitem in result)
                        {
                            // An Id that differs from the previous one is removed from the delete
                            // list and reported. The message looks up the org and staff names by
                            // the same entry Id, with the referencing form's name.
                            if (!(tempKey.Equals(Convert.ToString(sitem.Id))))
                            {
                                //被引用时，从选择行记录中去除
                                selEntryIds.Remove(Convert.ToInt64(sitem.Id));

                                //被引用提示相关信息
                                this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo(
                                     "",
                                     item.DataEntity["Id"].ToString(),
                                     item.DataEntityIndex,
                                     item.RowIndex,
                                     "OperatorRef001",
                                   string.Format(ResManager.LoadKDString("业务组织【{0}】下{1}【{2}】被{3}引用,不允许删除！", "004103000011115", SubSystemType.SCM, new object[0])
                                     , itemInfo.DicFIdOrgs[Convert.ToInt64(sitem.Id)], itemInfo.OperatorType, itemInfo.DicFIdNames[Convert.ToInt64(sitem.Id)], sitem.FormName),
                                   ResManager.LoadKDString("引用检查", "004103000011117", SubSystemType.SCM, new object[0]),
                                   ErrorLevel.Error));
                                // Remembers this Id so that an immediately repeated result for it
                                // is skipped.
                                tempKey = Convert.ToString(sitem.Id);
                            }
                        }
                    }
                    // Second reference check, against customer archives. Each returned key is a
                    // referenced entry Id and its value is the name placed in the message. These
                    // errors carry code OperatorRef002 rather than OperatorRef001.
                    var saleService = ServiceFactory.GetBDService(this.Context);

                    //检查客户档案处理员是否被引用
                    var custArchivesDic = saleService.GetIsRefByCustArchives(Context, itemInfo.DicFIdNames.Keys.ToArray());
                    if (custArchivesDic != null && custArchivesDic.Count() > 0)
                    {
                        foreach (var citem in custArchivesDic)
                        {
                            //被引用时，从选择行记录中去除
                            selEntryIds.Remove(Convert.ToInt64(citem.Key));

                            //被引用提示相关信息
                            this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo(
                                 "",
                                 item.DataEntity["Id"].ToString(),
                                 item.DataEntityIndex,
                                 item.RowIndex,
                                 "OperatorRef002",
                               string.Format(ResManager.LoadKDString("业务组织【{0}】下{1}【{2}】被{3}引用,不允许删除！", "004103000011115", SubSystemType.SCM, new object[0])
                                 , itemInfo.DicFIdOrgs[Convert.ToInt64(citem.Key)], itemInfo.OperatorType, itemInfo.DicFIdNames[Convert.ToInt64(citem.Key)], citem.Value),
                               ResManager.LoadKDString("引用检查", "004103000011117", SubSystemType.SCM, new object[0]),
                               ErrorLevel.Error));
                        }
                    }

                    //未被引用的分录加入删除成功结果
                    DynamicObjectCollection entrys = item.DataEntity["BD_OPERATORENTRY"] as DynamicObjectCollection;
                    // Only entries that are still in selEntryIds after both checks get a success
                    // result. For example, with entries 11 and 12 selected and 12 referenced, only
                    // 11 is reported as deleted and stays in the list.
                    long fid = 0;
                    foreach (DynamicObject entry in entrys)
                    {
                        fid = Convert.ToInt64(entry["Id"]);
                        if (selEntryIds.Contains(fid))
                        {
                            //单据值校验成功后执行加入单操作结果
                            OperateResult success = new OperateResult();
                            success.SuccessStatus = true;
                            success.Message = string.Format(ResManager.LoadKDString("业务组织【{0}】下{1}【{2}】删除成功！", "004103000011116", SubSystemType.SCM, new object[0]),
                                itemInfo.DicFIdOrgs[fid],
                                itemInfo.OperatorType,
                                itemInfo.DicFIdNames[fid]); 
                            success.MessageType = BOS.Core.DynamicForm.MessageType.InformationOnly;
                            success.Name = ResManager.LoadKDString("删除成功", "004103000011102", SubSystemType.SCM, new object[0]);
                            // The result's key is the entry Id, not the record Id, which matches
                            // how errors and dictionaries are keyed.
                            success.PKValue = fid;
                            this.OperationResult.OperateResult.Add(success);
                        }
                    }
                }
            }
            // The delete runs once, after every row is checked, and only if some selected entry
            // survived. selectedIds still includes records whose entries were all referenced.
            if (selEntryIds.Count > 0)
            {
                ISaleService saleService = ServiceHelper.GetService<ISaleService>();
                saleService.DeleteOperatorOrOperatorGroupById(this.Context, selectedIds, selEntryIds, "Operator");
            }

            // Makes sure the collected errors and success messages are shown to the user.
            this.OperationResult.IsShowMessage = true;
        }

        /// <summary>
        /// Re-reads the selected entry Ids from the option and stores, per matching entry Id, the
        /// staff name and business organization name in the current user's language. The
        /// dictionaries are created lazily, so the caller can test for null to see whether any
        /// entry matched.
        /// </summary>
        private void SetOperatorInfo(ref OperatorInfo itemInfo, ExtendedDataEntity extend)
        {
            List<long> selEntryIds = new List<long>();
            selEntryIds = this.Option.GetVariableValue<List<long>>("SelEntryIds", selEntryIds);

            var type = extend.DataEntity["OperatorType"].ToString();
            //按当前操作人员类型和选中的分录FId 获取对应员工和对应业务组织
            long fid = 0;
            DynamicObjectCollection entrys = extend.DataEntity["BD_OPERATORENTRY"] as DynamicObjectCollection;
            foreach (DynamicObject entry in entrys)
            {
                fid = Convert.ToInt64(entry["Id"]);
                if (selEntryIds.Contains(fid))
                {
                    itemInfo.DicFIdNames = itemInfo.DicFIdNames == null ? new Dictionary<object, string>() : itemInfo.DicFIdNames;
                    // The staff name is a LocaleValue on the referenced staff object, indexed by
                    // the user's locale id.
                    itemInfo.DicFIdNames.Add(fid, ((LocaleValue)((DynamicObject)entry["StaffId"])["Name"])[Context.UserLocale.LCID]);

                    itemInfo.DicFIdOrgs = itemInfo.DicFIdOrgs == null ? new Dictionary<object, string>() : itemInfo.DicFIdOrgs;
                    itemInfo.DicFIdOrgs.Add(fid, ((LocaleValue)((DynamicObject)entry["BizOrgId"])["Name"])[Context.UserLocale.LCID]);
                }
            }
        }
    }

    /// <summary>
    /// Holds one record's operator type label, its form id and two dictionaries keyed by entry Id.
    /// The keys are boxed long values, so lookups with Convert.ToInt64 results match by value.
    /// </summary>
    internal class OperatorInfo
    {
        private string m_OperatorType;

        private string m_OperatorFormId;

        private Dictionary<object, string> m_dicFIdNames;

        private Dictionary<object, string> m_dicFIdOrgs;

        public string OperatorType
        {
            set { m_OperatorType = value; }
            get { return m_OperatorType; }
        }

        public string OperatorFormId
        {
            set { m_OperatorFormId = value; }
            get { return m_OperatorFormId; }
        }

        public Dictionary<object, string> DicFIdNames
        {
            set { m_dicFIdNames = value; }
            get { return m_dicFIdNames; }
        }

        public Dictionary<object, string> DicFIdOrgs
        {
            set { m_dicFIdOrgs = value; }
            get { return m_dicFIdOrgs; }
        }
    }
}
