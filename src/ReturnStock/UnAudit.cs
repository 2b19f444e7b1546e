/*
 * Service plugin for the unaudit operation on SAL_RETURNSTOCK bills. It asks for two extra fields
 * to be loaded, registers three validators and, at the end of the transaction, writes back
 * consignment settlement return quantities. OnAddValidators builds the date check's field map
 * through GetBillCheckFields, and it throws if any key that StockBillDateValidatorForSal needs is
 * missing. GetBillDateValidatorEntityFilter is a virtual hook whose result becomes that
 * validator's entity filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;

using Kingdee.BOS.Orm.DataEntity;

using Kingdee.K3.Core.BD;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.K3.BD.App.Core.Validator.SCM;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// 反审核退货通知单服务类
    /// </summary>
    [Description("反审核退货通知单服务类")]
    public class UnAudit : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Both keys are added so the operation loads these fields onto the data entities it
            // hands to later events.
            e.FieldKeys.Add("FReturnType");//退货类型
            e.FieldKeys.Add("FBillTypeId");//单据类型

        }

        /// <summary>
        /// 操作后事务处理完成前
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Runs only when the operation carries at least one bill; entry ids are collected from
            // those bills first and then passed on to the write-back.
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                List<long> selEntryIDs = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, 2);
                WriteBackCommon.WriteBackConsignmentSettleReturnQty(this.Context, selEntryIDs);
            }
        }

        /// <summary>
        /// 添加校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            //校验单据是否已下推
            List<string> fromBillNoList = new List<string>() { "STK_TRANSFERIN", "STK_TRANSFEROUT", "PUR_MRB", "SAL_RETURNSTOCK" };
            // The four form ids above are given to the validator as ExceptTargetFormId; like the
            // cross-org check below, it works on the FBillHead entity with AlwaysValidate set.
            IsPushValidator isPushValidator = new IsPushValidator()
            {
                BillFormId = "SAL_RETURNSTOCK",
                ExceptTargetFormId = fromBillNoList,
                Info = this.BusinessInfo,
                AlwaysValidate = true,
                EntityKey = "FBillHead"
            };
            e.Validators.Add(isPushValidator);

            //反审核跨组织单据检查
            CheckCreateOverOrgBillValidator checkValidator = new CheckCreateOverOrgBillValidator();
            checkValidator.Info = this.BusinessInfo;
            checkValidator.AlwaysValidate = true;
            checkValidator.EntityKey = "FBillHead";
            e.Validators.Add(checkValidator);

            //增加日结检查 
            string errMsg = "";
            IEnumerable<string> needKeys = StockBillDateValidatorForSal.NeedfieldKeys;
            string keyFieldKey = StockBillDateValidatorForSal.KeyFieldKey;
            // errMsg starts as the validator's missing-field message; GetBillCheckFields clears it
            // only when every needed key is found, so a non-empty value afterwards stops
            // registration with a KDException.
            errMsg = StockBillDateValidatorForSal.NoFetchFieldErrInfo;
            Dictionary<string, Field> fieldKeyNames = new Dictionary<string, Field>();
            string entityKey = "";
            GetBillCheckFields(needKeys, keyFieldKey, ref errMsg, ref fieldKeyNames, ref entityKey);
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                throw new KDException("", errMsg);
            }

            StockBillDateValidatorForSal billDateValidator = new StockBillDateValidatorForSal();
            billDateValidator.AlwaysValidate = true;
            // entityKey comes from the field whose key matches KeyFieldKey, and it stays empty if
            // that key is not among NeedfieldKeys.
            billDateValidator.EntityKey = entityKey;
            billDateValidator.NeedFields = fieldKeyNames;
            //获一个表单数据实体过滤器
            billDateValidator.DataEntitiesFilter = GetBillDateValidatorEntityFilter();
            e.Validators.Add(billDateValidator);
        }

        /// <summary>
        /// Looks up each needed key case-insensitively in this bill's field list, stores the Field
        /// under the requested key and records the entity of the key field. The lookup stops at the
        /// first missing key, which leaves errMsg set and the map partly filled: for keys A, B and
        /// C with B missing, only A is mapped. fieldKeyName is always replaced by a new dictionary.
        /// </summary>
        private List<string> GetBillCheckFields(IEnumerable<string> needCommonKeys, string keyFieldKey, ref string errMsg, ref Dictionary<string, Field> fieldKeyName, ref string entityKey)
        {
            var fldList = this.BusinessInfo.GetFieldList();
            Field fld = null;
            List<string> rtnKeys = new List<string>();
            fieldKeyName = new Dictionary<string, Field>();
            bool existsNeedFields = true;
            foreach (var fieldKey in needCommonKeys)
            {
                fld = fldList.FirstOrDefault(p => p.Key.EqualsIgnoreCase(fieldKey));
                if (fld != null)
                {
                    fieldKeyName[fieldKey] = fld;
                    rtnKeys.Add(fld.Key);
                    if (fieldKey.EqualsIgnoreCase(keyFieldKey))
                    {
                        entityKey = fld.EntityKey;
                    }
                }
                else
                {
                    existsNeedFields = false;
                    break;
                }
            }
            if (existsNeedFields)
            {
                errMsg = string.Empty;
            }
            return rtnKeys;
        }
        /// <summary>
        /// 获取界面实体过滤器
        /// </summary>
        /// <returns></returns>
        public virtual FiltDataEntities GetBillDateValidatorEntityFilter()
        {
            // Returns null here; a derived plugin can override it to give the date validator a
            // filter.
            return null;
        }
    }
}
