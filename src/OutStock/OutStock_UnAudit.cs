/*
 * Server-side plug-in for the unaudit operation of sales out-stock bills. Before the operation
 * runs, it asks for extra fields to be loaded and registers validators: a split-bill check, a
 * return check on linked upstream orders, a downstream-reference check with an exempt form list, a
 * cross-organization bill check, and a stock bill-date check. After the transaction, it blanks the
 * arrival and validate confirmation values on every entry row and saves the bills. It then
 * rewrites the consignment settlement report's cumulative out-stock quantity for the affected
 * entries. ReturnInfoArgs carries each entry's return-check result inside UnAuditValidator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.K3.SCM.App.Validator;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.App.Core.Validator.SCM;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 反审核
    /// </summary>
    public class UnAudit : AbstractOperationServicePlugIn
    {
        //重写OnPreparePropertys
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            //设置服务端需要加载的字段
            e.FieldKeys.Add("FARRIVALSTATUS");
            // The arrival and validate fields are loaded here so that
            // ClearArrivalAndValidateConfirmInfo finds them on the entry rows it resets.
            e.FieldKeys.Add("FARRIVALDATE");
            e.FieldKeys.Add("FARRIVALCONFIRMOR");
            e.FieldKeys.Add("FVALIDATESTATUS");
            e.FieldKeys.Add("FVALIDATEDATE");
            e.FieldKeys.Add("FVALIDATECONFIRMOR");
            e.FieldKeys.Add("FSoorDerno");
            e.FieldKeys.Add("FBillTypeId");
            e.FieldKeys.Add("FStockOrgId");
            e.FieldKeys.Add("FPlanRecAddress");
        }
        /// <summary>
        /// 操作事务结束后清除确认信息并反写寄售计量数量
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            //单据反审核时 清除收货确认信息、验货确认信息
            if (e.DataEntitys.Count() > 0)
            {
                // The confirmation info is cleared and saved first; the consignment write-back
                // runs after it, within the same event.
                ClearArrivalAndValidateConfirmInfo(e.DataEntitys);
            }

            if(e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                //获取寄售计量报表明细主键
                List<long> listSelectBillEntryIds = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context,e.DataEntitys,2);
                //更新寄售计量报表的累计出库数量
                WriteBackCommon.WriteBackConsignmentSettleOutStockQty(this.Context,listSelectBillEntryIds);
            }
        }

        /// <summary>
        /// 清除收货确认验货确认单头和单身字段
        /// </summary>
        /// <param name="dynamicObject"></param>
        private void ClearArrivalAndValidateConfirmInfo(DynamicObject[] dynamicObject)
        {

            DynamicObjectCollection entryDyCol;
            // Every bill in the batch is handled, and every row of its SAL_OUTSTOCKENTRY
            // collection is reset.
            foreach (DynamicObject item in dynamicObject)
            {
                // 单据体
                entryDyCol = item["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject row in entryDyCol)
                {
                    // Statuses become empty strings, dates become null and confirmor references
                    // become 0, so no confirmation survives the unaudit.
                    row["ARRIVALSTATUS"] = "";
                    row["ARRIVALDATE"] = null;
                    row["ARRIVALCONFIRMOR_ID"] = 0;
                    row["VALIDATESTATUS"] = "";
                    row["VALIDATEDATE"] = null;
                    row["VALIDATECONFIRMOR_ID"] = 0;
                }
            }
            //保存当前单据做字段的清空操作
            ISaveService saveService = Kingdee.BOS.Contracts.ServiceFactory.GetSaveService(this.Context);
            // A single save covers the whole batch after all rows are reset; without it the
            // cleared values would stay only in memory.
            saveService.Save(this.Context, dynamicObject);
        }

        // 列表反审核校验器
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {

            // 校验是否存在已拆分的新单
            UnValidator validator = new UnValidator();
            // Each of these validators is keyed to the bill header and has AlwaysValidate set, so
            // it runs once per bill.
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
            UnAuditValidator auditValidator = new UnAuditValidator();
            auditValidator.AlwaysValidate = true;
            auditValidator.EntityKey = "FBillHead";
            e.Validators.Add(auditValidator);

            // 是否被下游单据引用校验器
            List<string> exceptedFormList = new List<string>();
            // Downstream bills of these form ids do not count as references that block the
            // unaudit.
            exceptedFormList.Add("STK_TRANSFERIN");
            exceptedFormList.Add("STK_TRANSFEROUT");
            exceptedFormList.Add("STK_InStock");
            exceptedFormList.Add("SAL_OUTSTOCK");
            IsPushValidator isPushValidator = new IsPushValidator();
            isPushValidator.BillFormId = "SAL_OUTSTOCK";
            isPushValidator.ExceptTargetFormId = exceptedFormList;
            isPushValidator.Info = this.BusinessInfo;
            isPushValidator.AlwaysValidate = true;
            isPushValidator.EntityKey = "FBillHead";
            e.Validators.Add(isPushValidator);

            //检查生成超组织改单
            CheckCreateOverOrgBillValidator checkCreateOverOrgBillValidator = new CheckCreateOverOrgBillValidator
            {
                Info = this.BusinessInfo,
                AlwaysValidate = true,
                EntityKey = "FBillHead"
            };
            e.Validators.Add(checkCreateOverOrgBillValidator);

            // 获取Validator 校验单据涉及到的字段，用于校验账期使用
            var errMsg = "";
            IEnumerable<string> needCommonKeys = null;
            // errMsg starts as the validator's "field not found" message and is cleared only when
            // GetBillCheckFields finds every needed key.
            errMsg = StockBillDateValidatorForSal.NoFetchFieldErrInfo;
            needCommonKeys = StockBillDateValidatorForSal.NeedfieldKeys;
            var entityKey = "";
            var fieldKeyName = new Dictionary<string, Field>();
            this.GetBillCheckFields(needCommonKeys, StockBillDateValidatorForSal.KeyFieldKey, ref errMsg, ref fieldKeyName, ref entityKey);
            if (!string.IsNullOrWhiteSpace(errMsg))
            {
                // Throwing here stops validator registration, so the operation cannot run on a
                // form that lacks a field the bill-date check needs.
                throw new KDException("", errMsg);
            }
            var validatorService = new StockBillDateValidatorForSal();
            validatorService.AlwaysValidate = true;
            // The validator runs on the entity that holds the key field, as located by
            // GetBillCheckFields.
            validatorService.EntityKey = entityKey;
            validatorService.NeedFields = fieldKeyName;
            // The filter comes from an overridable hook, so subclasses can limit which data
            // entities the bill-date check sees.
            validatorService.DataEntitiesFilter = this.GetBillDateValidatorEntityFilter();
            e.Validators.Add(validatorService);
        }

        /// <summary>
        /// 取单据校验字段信息
        /// </summary>
        /// <param name="needCommonKeys">需要取得字段Key</param>
        /// <param name="keyFieldKey">主键字段，其所在实体即为校验实体</param>
        /// <param name="errMsg">输出：错误信息，字段全部取到时清空</param>
        /// <param name="fieldKeyName">输出：取到的字段内容</param>
        /// <param name="entityKey">输出：主键字段所在的实体Key</param>
        List<string> GetBillCheckFields(IEnumerable<string> needCommonKeys, string keyFieldKey, ref string errMsg,
            ref Dictionary<string, Field> fieldKeyName, ref string entityKey)
        {
            // Keys are matched against every field of the current form's business metadata.
            var fields = this.BusinessInfo.GetFieldList();
            Field findField;
            var needFieldKeys = new List<string>();
            fieldKeyName = new Dictionary<string, Field>();
            var loadSuccessed = true;
            // 针对前面取数，后面需要条件使用的情况取数
            foreach (var item in needCommonKeys)
            {
                // 支持大小写处理
                findField = fields.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Key, item));
                // 存在head的时候
                if (findField != null)
                {
                    // The dictionary is keyed by the spelling that was requested, while the list
                    // records the spelling used in the metadata.
                    fieldKeyName[item] = findField;
                    needFieldKeys.Add(findField.Key);
                    // 给实体关键字赋值
                    if (StringUtils.EqualsIgnoreCase(item, keyFieldKey))
                    {
                        // If the key field is never matched, entityKey keeps whatever value the
                        // caller passed in.
                        entityKey = findField.EntityKey;
                    }
                }
                else
                {
                    // 其中一个字段不存在，直接退出
                    loadSuccessed = false;
                    // The loop stops at the first missing key, which leaves errMsg unchanged and
                    // the dictionary partly filled.
                    break;
                }
            }

            if (loadSuccessed)
            {
                errMsg = "";
            }
            return needFieldKeys;
        }

        /// <summary>
        /// 获取账期校验校验器
        /// </summary>
        /// <returns></returns>
        public virtual FiltDataEntities GetBillDateValidatorEntityFilter()
        {
            // The default is null; derived plug-ins may override this to supply a filter.
            return null;
        }
    }

    internal class UnValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // An empty batch adds no errors.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            string strBillNo = "";
            long lFId = 0L;
           
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // 订单id
                lFId = Convert.ToInt64(dataEntity["Id"]);
                // 订单编号
                strBillNo = Convert.ToString(dataEntity["BillNo"]);

                // One query runs per bill, and every bill that is a split original gets its own
                // error.
                if(CheckIsOriginBill(ctx, lFId))
                {
                    string strMsg = string.Format(ResManager.LoadKDString("单据【{0}】存在已经被拆分的新单，不允许反审核！", "004097000022524", SubSystemType.SCM), strBillNo);
                    var err = new ValidationErrorInfo("FBillNo", Convert.ToString(dataEntity["Id"]),
                        dataEntity.DataEntityIndex, dataEntity.RowIndex, "InStockUnAudit001",
                        strMsg, "", ErrorLevel.Error);
                    validateContext.AddError(null, err);
                    continue;
                }
            }
        }

        private bool CheckIsOriginBill(Context ctx, long lFId)
        {
            bool isCreateNewOrder = false;
            // Any row means some delivery entry has a source entry id that begins with this bill's
            // id followed by an underscore; such bills are treated as split
            // originals.
            string sql = string.Format(@"select 1 from t_sal_outstockentry e
                                inner join t_sal_outstock h on e.FID=h.FID  where e.FSRCENTRYID LIKE '{0}!_%' ESCAPE '!' ", lFId);
            // ExecuteScalar is given 0 as its default; a matching row returns 1, which
            // Convert.ToBoolean turns into true.
            object objRet = DBUtils.ExecuteScalar(ctx, sql, 0);

            if (objRet != null)
            {
                isCreateNewOrder = Convert.ToBoolean(objRet);
            }
            return isCreateNewOrder;
        }
    }

    #region 校验是否退货
    internal class UnAuditValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            // Entry ids from all bills are gathered first so the sales service is called only once
            // for the whole batch.
            List<long> allOutEntryids = new List<long>();
            DynamicObjectCollection entryEntitys = null;
            string segBillTypeId = "";

            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                segBillTypeId = Convert.ToString(dataEntity["BillTypeID_Id"]);
                // Bills of these two bill types contribute no entry ids, so their entries are
                // never checked for returns.
                if (!StringUtils.EqualsIgnoreCase(segBillTypeId, "ea4889bc7c004230babdbe8f6ef889b7") && //现销出库单
                    !StringUtils.EqualsIgnoreCase(segBillTypeId, "9BB562A7CB0A4801BA14DF2632FDEF0A")) //特殊销售出库单
                {
                    entryEntitys = dataEntity["SAL_OUTSTOCKEntry"] as DynamicObjectCollection;
                    foreach (DynamicObject item in entryEntitys)
                    {
                        allOutEntryids.Add(Convert.ToInt64(item["Id"]));
                    }
                }
            }

            if (allOutEntryids == null || allOutEntryids.Count < 1)
            {
                return;
            }

            var serviceFactory = Kingdee.K3.SCM.Contracts.ServiceFactory.GetSaleService(this.Context);

            // Each returned row is read through FOutEntryId, FBaseUnitQty, OrderBillNo and
            // FBaseCanReturnQty by GetReturnInfoByOutEntryId.
            var linkOrders = serviceFactory.GetOrderLinkReturnData(ctx, allOutEntryids);

            if (linkOrders == null || linkOrders.Count < 1)
            {
                return;
            }

            long entryId = 0;
            long fid = 0L;
            string status = "";
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // This is the bill's own Id, which is reported as the error's data key.
                entryId = Convert.ToInt64(dataEntity["Id"]);

                status = dataEntity.DataEntity["DocumentStatus"].ToString();
                if (status.Equals("C"))//只有已审核的单据会有错误
                {
                    entryEntitys = dataEntity["SAL_OUTSTOCKEntry"] as DynamicObjectCollection;
                    foreach (DynamicObject item in entryEntitys)
                    {
                        fid = Convert.ToInt64(item["Id"]);
                        // Each entry is checked against the full set of link rows.
                        ReturnInfoArgs returnInfoArgsResult = GetReturnInfoByOutEntryId(fid, linkOrders);
                        if (returnInfoArgsResult != null && returnInfoArgsResult.CheckError)
                        {
                            validateContext.AddError(null, new ValidationErrorInfo("", entryId.ToString(), dataEntity.DataEntityIndex, dataEntity.RowIndex, "SalOutStock003", string.Format(ResManager.LoadKDString("出库单关联的上游订单{0}已有退货业务，不允许反审核！如实际无退货业务发生，则可能是订单的累计出库数量或可退数量存在反写异常！", "005129000032266", SubSystemType.SCM), returnInfoArgsResult.OrderBillNos), "", ErrorLevel.Error));
                            // At most one error is reported per bill; the remaining entries of
                            // that bill are skipped.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the returnable quantity of every link row for one out-stock entry and flags an
        /// error when that sum is below the entry's base out quantity. Example: rows (order A,
        /// returnable 3) and (order A, returnable 1) against base quantity 5 give 4 &lt; 5, so
        /// CheckError is true and OrderBillNos is "A".
        /// </summary>
        private ReturnInfoArgs GetReturnInfoByOutEntryId(long outEntryId, DynamicObjectCollection linkOrders)
        {
            ReturnInfoArgs errorInfo = new ReturnInfoArgs();
            string orderBillNo = "";
            foreach (DynamicObject item in linkOrders)
            {
                if (Convert.ToInt64(item["FOutEntryId"]) == outEntryId)
                {
                    // Each matching row overwrites BaseOutQty, so the value from the last matching
                    // row is the one compared.
                    errorInfo.BaseOutQty = Convert.ToDecimal(item["FBaseUnitQty"]);
                    orderBillNo = Convert.ToString(item["OrderBillNo"]);
                    // Appending a trailing comma lets the check match whole numbers: "" becomes
                    // ",", which lacks ",A,", so ",A" is added; a later "A" finds ",A," in ",A,"
                    // and is skipped.
                    errorInfo.OrderBillNos += (errorInfo.OrderBillNos + ",").Contains("," + orderBillNo + ",") ? "" : "," + orderBillNo;
                    errorInfo.SumCanRetQty += Convert.ToDecimal(item["FBaseCanReturnQty"]);
                }
            }
            // With no matching rows, both values stay 0, so no error is raised.
            if (errorInfo.SumCanRetQty < errorInfo.BaseOutQty)
            {
                errorInfo.CheckError = true;
                // Only the leading comma is removed, so ",A,B" becomes "A,B" for the message.
                errorInfo.OrderBillNos = StringUtils.ReplaceFirst(errorInfo.OrderBillNos, ",", "");
            }
            return errorInfo;
        }
    }
    #endregion

    /// <summary>
    /// Holds one entry's return-check result: the error flag, the comma-joined order numbers, the
    /// summed returnable quantity and the base out quantity.
    /// </summary>
    internal class ReturnInfoArgs
    {
        bool m_checkError = false;
        string m_orderBillNos = "";
        decimal m_sumCanRetQty = 0;
        decimal m_baseOutQty = 0;

        public bool CheckError
        {
            get { return m_checkError; }
            set { m_checkError = value; }
        }

        public string OrderBillNos
        {
            get { return m_orderBillNos; }
            set { m_orderBillNos = value; }
        }

        public decimal SumCanRetQty
        {
            get { return m_sumCanRetQty; }
            set { m_sumCanRetQty = value; }
        }

        public decimal BaseOutQty
        {
            get { return m_baseOutQty; }
            set { m_baseOutQty = value; }
        }
    }
}
