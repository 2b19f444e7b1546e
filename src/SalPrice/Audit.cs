/*
 * Two server plug-ins for a sales price list. After an audit, Audit passes the audited entities to
 * Submit.UpdatePriceListStatus with "A". It then collects one UPDATE of t_bd_customer for each
 * applicable-customer row marked as default, pointing the customer's FPRICELISTID at this price
 * list for the list's currency. LimitCustomer "1" matches rows by customer id; "2" matches by
 * customer type, and also filters on the use organization when customer base data is not of the
 * administrative type. SalPriceValidator walks a price list's entry rows in SEQ order and compares
 * each row with every earlier one. On the first quantity-range or date-range clash it adds a
 * non-savable error and stops checking that entity.
 */
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Kingdee.BOS;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.BOS.App.Data;
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.Enums;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Core.Metadata.FieldElement;
    using Kingdee.BOS.Core.Validation;
    using Kingdee.BOS.Orm;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Resource;

    /// <summary>
    /// 销售价目表审核转换
    /// </summary>
    public class Audit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 准备字段
        /// </summary>
        /// <param name="e">准备字段的事件</param>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These keys ask the operation to load the fields that EndOperationTransaction reads:
            // the header's LimitCustomer, CurrencyId and CreateOrgId, and the IsDefList, CustID
            // and CustTypeID values of the SAL_APPLYCUSTOMER rows.
            e.FieldKeys.Add("FRowAuditStatus");
            e.FieldKeys.Add("FAuditStatus");
            e.FieldKeys.Add("FCreateOrgId");
            e.FieldKeys.Add("FLimitCustomer");
            e.FieldKeys.Add("FIsDefList");
            e.FieldKeys.Add("FCustID");
            e.FieldKeys.Add("FCustTypeID");
            e.FieldKeys.Add("FCurrencyId");
            // The base call runs after the keys are added, so they join whatever the base class
            // requests.
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 审核完毕后
        /// </summary>
        /// <param name="e">参数</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            //调整价目表相关状态
            Submit.UpdatePriceListStatus(this.Context, e.DataEntitys, "A");

            // The service is used only to learn whether the "BD_Customer" base data type is
            // Administrative. When it is not, the customer-type updates in branch "2" are narrowed
            // to the creating organization.
            IOrganizationService orgService = ServiceFactory.GetService<IOrganizationService>(this.Context);
            bool IsAdmin = orgService.GetBaseDataType(this.Context, "BD_Customer") == BaseDataTypeEnum.Administrative;//是否是行政组织

            // The service is closed right after its single call, because nothing later in the
            // method uses it.
            ServiceFactory.CloseService(orgService);
            // These variables are reused for each audited entity and overwritten before each use.
            DynamicObjectCollection priceListEntity;
            long hBillId, eCurrencyId;

            // Statements from all audited entities are gathered here and run together at the end,
            // so no customer row is touched while the entities are still being scanned.
            List<string> sqlArray = new List<string>();
            //同步到客户资料
            foreach (DynamicObject dy in e.DataEntitys)
            {

                // "1" means the applicable-customer rows name single customers. An entity whose
                // LimitCustomer is neither "1" nor "2" adds no statement.
                if (Convert.ToString(dy["LimitCustomer"]).Equals("1"))
                {
                    // The price list id and currency apply to every statement built for this
                    // entity.
                    hBillId = Convert.ToInt64(dy["Id"]);
                    eCurrencyId = Convert.ToInt64(dy["CurrencyId_Id"]);

                    priceListEntity = dy["SAL_APPLYCUSTOMER"] as DynamicObjectCollection;
                    foreach (DynamicObject billdy in priceListEntity)
                    {
                        // Only rows marked as default produce an update. For example, price list
                        // 1001 in currency 3 with a default row for customer 55 yields "Update
                        // t_bd_customer set FPRICELISTID = 1001 where fcustid = 55 and
                        // FTRADINGCURRID = 3". A customer whose trading currency is not 3 keeps
                        // its current price list.
                        if (Convert.ToBoolean(billdy["IsDefList"]))
                        {
                            sqlArray.Add(
                                string.Format(" Update t_bd_customer set FPRICELISTID =  {0} where fcustid = {1} and FTRADINGCURRID = {2} ",
                                hBillId, Convert.ToInt64(billdy["CustID_Id"]), eCurrencyId));
                        }
                    }
                }
                else if (Convert.ToString(dy["LimitCustomer"]).Equals("2"))
                {
                    // "2" means the rows name customer types, so one statement can update every
                    // customer of that type.
                    hBillId = Convert.ToInt64(dy["Id"]);
                    eCurrencyId = Convert.ToInt64(dy["CurrencyId_Id"]);
                    priceListEntity = dy["SAL_APPLYCUSTOMER"] as DynamicObjectCollection;
                    // The creating organization serves as the use-organization filter below, but
                    // only when IsAdmin is false.
                    var createOgrId = Convert.ToInt64(dy["CreateOrgId_Id"]);

                    foreach (DynamicObject billdy in priceListEntity)
                    {
                        // As in branch "1", rows without the default flag add nothing.
                        if (Convert.ToBoolean(billdy["IsDefList"]))
                        {
                            // The type id is quoted as a string, with single quotes doubled. For
                            // example, type "7", organization 100, currency 3 and IsAdmin false
                            // give "... where FCUSTTYPEID = '7'  and FUseOrgId = 100  and
                            // FTRADINGCURRID = 3". When IsAdmin is true, the organization clause
                            // is an empty string.
                            sqlArray.Add(
                                string.Format(" Update t_bd_customer set FPRICELISTID =  {0} where FCUSTTYPEID = '{1}' {2} and FTRADINGCURRID = {3} ",
                                hBillId, Convert.ToString(billdy["CustTypeID_Id"]).Replace("'", "''"),
                                IsAdmin ? "" : string.Format(" and FUseOrgId = {0} ", createOgrId),
                                eCurrencyId));
                        }
                    }
                }
            }
            // All collected statements go to DBUtils.ExecuteBatch with 100 as the batch-size
            // argument. If no default rows were found, the list holds no statements.
            DBUtils.ExecuteBatch(this.Context, sqlArray, 100);
        }
    }
}

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
    using System;
    using System.Linq;
    using Kingdee.BOS;
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.Metadata.FieldElement;
    using Kingdee.BOS.Core.Validation;
    using Kingdee.BOS.Orm;
    using Kingdee.BOS.Orm.DataEntity;
    using Kingdee.BOS.ServiceHelper;
    using Kingdee.BOS.Resource;

    /// <summary>
    /// 销售价目表中数据的重复性检查
    /// </summary>
    public class SalPriceValidator : AbstractValidator 
    {
        /// <summary>
        /// 销售价格目表服务端校验
        /// </summary>
        /// <param name="dataEntities">验证实体数组</param>
        /// <param name="validateContext">验证上下文</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //定义变量
            string FPriceObject = string.Empty;//FPriceObject  价目表类型 -物料、非物料价目表
            // FNumber is the bill number and goes into every error this validator reports.
            string FNumber = "";
            DynamicObjectCollection FPriceList = null;
            DynamicObject FpriceListData = null;
            DynamicObject nFpriceListData = null;
            ValidationErrorInfo errorInfo;

            // Variables with the F prefix hold the current row and those with the nF prefix hold
            // the earlier row it is compared with. They are declared once and overwritten for each
            // row and each comparison.
            long FMaterialId = 0;
            long FAuxPropId = 0;
            long FUnitId = 0;
            long FMaterialTypeId = 0;
            long FBomId = 0;
            string FLot = string.Empty;
            // The two custom base-data ids start as "0" but are reassigned from each row before
            // any comparison.
            string FDefBaseDataO = "0";
            string FDefBaseDataT = "0";
            string FDefAssistantO = string.Empty;
            string FDefAssistantT = string.Empty;
            string FDefTextO = string.Empty;
            string FDefTextT = string.Empty;
            DateTime FEffectiveDate;
            DateTime FExpiryDate;
            long FMaterialGroupId = 0;

            long nFMaterialId = 0;
            long nFAuxPropId = 0;
            long nFUnitId = 0;
            long nFBomId = 0;
            string nFLot = string.Empty;
            string nFDefBaseDataO = "0";
            string nFDefBaseDataT = "0";
            string nFDefAssistantO = string.Empty;
            string nFDefAssistantT = string.Empty;
            string nFDefTextO = string.Empty;
            string nFDefTextT = string.Empty;
            DateTime nFEffectiveDate;
            DateTime nFExpiryDate;

            long nFMaterialGroupId = 0;

            // ToQty is the upper quantity bound of a row. A stored 0 means no bound and is turned
            // into decimal.MaxValue before comparing.
            decimal ToQty = new decimal(0);//至
            decimal nToQty = new decimal(0);//至


            // A null or empty array means nothing to check.
            if (dataEntities == null || dataEntities.Length <= 0)
            {
                return;
            }
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // This reads the number of the entity being checked so its errors name the right
                // bill.
                FNumber = Convert.ToString(dataEntity.DataEntity["Number"]);
                // FPriceObject is declared outside the loop. An entity whose PriceObject is null
                // therefore keeps the previous entity's value, or the empty string for the first
                // entity, which matches neither branch.
                if (dataEntity.DataEntity["PriceObject"] != null)
                {
                    FPriceObject = Convert.ToString(dataEntity.DataEntity["PriceObject"]);
                }

                // These are the entry rows of the price list.
                FPriceList = dataEntity.DataEntity["SAL_PRICELISTENTRY"] as DynamicObjectCollection;

                //数据按序列表排序
                DynamicObject[] priceList = FPriceList.OrderBy(p => p["SEQ"]).ToArray();

                // The rows are sorted into a new array. The row numbers in messages are positions
                // in this sorted array plus one, not the stored SEQ values.
                int entityRows = priceList.Length;
                for (int i = 0; i < entityRows; i++)
                {
                    FpriceListData = priceList[i];//顺序行
                    // pTindex keeps the row's position, because i is overwritten with entityRows
                    // to end the outer loop after an error.
                    int pTindex = i;
                    FMaterialId = Convert.ToInt64(FpriceListData["MaterialId_Id"]);
                    FAuxPropId = Convert.ToInt64(FpriceListData["AuxPropId_Id"]);
                    FUnitId = Convert.ToInt64(FpriceListData["UnitId_Id"]);
                    FMaterialTypeId = Convert.ToInt64(FpriceListData["MaterialTypeId_Id"]);
                    FBomId = Convert.ToInt64(FpriceListData["BomId_Id"]);
                    // Lot, assistant-data and text values are trimmed, so values that differ only
                    // in surrounding spaces compare equal.
                    FLot = Convert.ToString(FpriceListData["LOT_Text"]).Trim();
                    FDefBaseDataO = Convert.ToString(FpriceListData["DefBaseDataO_Id"]);
                    FDefBaseDataT = Convert.ToString(FpriceListData["DefBaseDataT_Id"]);
                    FDefAssistantO = Convert.ToString(FpriceListData["DefAssistantO_Id"]).Trim();
                    FDefAssistantT = Convert.ToString(FpriceListData["DefAssistantT_Id"]).Trim();
                    FDefTextO = Convert.ToString(FpriceListData["DefTextO"]).Trim();
                    FDefTextT = Convert.ToString(FpriceListData["DefTextT"]).Trim();
                    FEffectiveDate = Convert.ToDateTime(FpriceListData["EffectiveDate"]);
                    FExpiryDate = Convert.ToDateTime(FpriceListData["ExpiryDate"]);
                    // ToQty is converted through its string form, while the earlier row's nToQty
                    // is converted directly.
                    ToQty = Convert.ToDecimal(Convert.ToString(FpriceListData["ToQty"]));
                    FMaterialGroupId = Convert.ToInt64(FpriceListData["MaterialGroupId_Id"]);
                    // Zero means no upper bound, so two open-ended rows both become
                    // decimal.MaxValue and count as equal in the checks below.
                    if (ToQty == 0)
                    {
                        ToQty = decimal.MaxValue;
                    }

                    //内部for循环
                    if (FPriceObject == "A")
                    {
                        // Only earlier rows are compared, so each pair is checked once. Messages
                        // name the later row first.
                        for (int nI = 0; nI < pTindex; nI++)
                        {
                            nFpriceListData = priceList[nI];
                            //若是不是禁用
                            if (Convert.ToString(FpriceListData["ForbidStatus"]) == "A" && Convert.ToString(nFpriceListData["ForbidStatus"]) == "A")
                            {
                                // Material, BOM and lot are read first; the other keys are read
                                // only once the materials match.
                                nFMaterialId = Convert.ToInt64(nFpriceListData["MaterialId_Id"]);
                                nFBomId = Convert.ToInt64(nFpriceListData["BomId_Id"]);
                                nFLot = Convert.ToString(nFpriceListData["LOT_Text"]).Trim();

                                // This material test screens out most pairs before the remaining
                                // fields are read.
                                if (FMaterialId == nFMaterialId)
                                {
                                    nToQty = Convert.ToDecimal(nFpriceListData["ToQty"]);
                                    // The earlier row gets the same zero-to-MaxValue rule as the
                                    // current row.
                                    if (nToQty == 0)
                                    {
                                        nToQty = decimal.MaxValue;
                                    }               
                                    nFAuxPropId = Convert.ToInt64(nFpriceListData["AuxPropId_Id"]);
                                    nFUnitId = Convert.ToInt64(nFpriceListData["UnitId_Id"]);
                                    nFEffectiveDate = Convert.ToDateTime(nFpriceListData["EffectiveDate"]);
                                    nFExpiryDate = Convert.ToDateTime(nFpriceListData["ExpiryDate"]);

                                    nFDefBaseDataO = Convert.ToString(nFpriceListData["DefBaseDataO_Id"]);
                                    nFDefBaseDataT = Convert.ToString(nFpriceListData["DefBaseDataT_Id"]);
                                    nFDefAssistantO = Convert.ToString(nFpriceListData["DefAssistantO_Id"]).Trim();
                                    nFDefAssistantT = Convert.ToString(nFpriceListData["DefAssistantT_Id"]).Trim();
                                    nFDefTextO = Convert.ToString(nFpriceListData["DefTextO"]).Trim();
                                    nFDefTextT = Convert.ToString(nFpriceListData["DefTextT"]).Trim();
                                    // The first rule applies when every key and both dates are
                                    // identical and the current row's bound is not above the
                                    // earlier one. For example, with equal dates, an earlier bound
                                    // of 100 and a current bound of 50, the check gives 50 <= 100
                                    // and reports Pricelist001. A current bound of 150 passes this
                                    // rule.
                                    if (FMaterialId == nFMaterialId && FAuxPropId == nFAuxPropId && FUnitId == nFUnitId && FEffectiveDate == nFEffectiveDate && FExpiryDate == nFExpiryDate
                                        && FBomId == nFBomId && FLot == nFLot
                                        && FDefBaseDataO == nFDefBaseDataO && FDefBaseDataT == nFDefBaseDataT && FDefAssistantO == nFDefAssistantO && FDefAssistantT == nFDefAssistantT && FDefTextO == nFDefTextO && FDefTextT == nFDefTextT
                                        && ToQty <= nToQty)
                                    {
                                        // The error carries the entity id, its DataEntityIndex and
                                        // RowIndex, the code Pricelist001, a message with both row
                                        // numbers, and FNumber, at the NonSavable level.
                                        errorInfo = new ValidationErrorInfo("", Convert.ToString(dataEntity.DataEntity["Id"]),
                                                dataEntity.DataEntityIndex,
                                                dataEntity.RowIndex,
                                                "Pricelist001",
                                                string.Format(ResManager.LoadKDString("分录第{0}行与第{1}行的至不能允许区间交叉，请重新设置", "004015030000013",
                                                    SubSystemType.SCM), Convert.ToString(pTindex + 1), Convert.ToString(nI + 1)),
                                                FNumber, ErrorLevel.NonSavable);

                                        validateContext.AddError(dataEntity.DataEntity, errorInfo);
                                        // Stops this entity at its first error; later entities are
                                        // still checked.
                                        i = entityRows;
                                        // break leaves the inner loop. Because i was set to
                                        // entityRows, the outer loop's i++ then ends it too.
                                        break;
                                    }
                                    // The second rule needs equal bounds but not equal dates. It
                                    // reports an error unless one row's date range lies wholly
                                    // after the other's.
                                    if (FMaterialId == nFMaterialId && FAuxPropId == nFAuxPropId && FUnitId == nFUnitId && FBomId == nFBomId && FLot == nFLot
                                        && FDefBaseDataO == nFDefBaseDataO && FDefBaseDataT == nFDefBaseDataT && FDefAssistantO == nFDefAssistantO && FDefAssistantT == nFDefAssistantT && FDefTextO == nFDefTextO && FDefTextT == nFDefTextT
                                        && ToQty == nToQty)
                                    {
                                        // The first half of the date test passes when the current
                                        // row starts after the earlier row expires and its own
                                        // range is not reversed. For example, an earlier row for
                                        // days 1–10 and a current row for days 11–20 raise no
                                        // error. A current row for days 5–15 fails both halves and
                                        // is reported.
                                        if (!(nFExpiryDate < FEffectiveDate && FEffectiveDate <= FExpiryDate))
                                        {
                                            // The mirror case passes when the earlier row starts
                                            // after the current row expires.
                                            if (!(FExpiryDate < nFEffectiveDate && nFEffectiveDate <= nFExpiryDate))
                                            {
                                                errorInfo = new ValidationErrorInfo("", Convert.ToString(dataEntity.DataEntity["Id"]),
                                                    dataEntity.DataEntityIndex,
                                                    dataEntity.RowIndex,
                                                    "Pricelist002",
                                                    string.Format(ResManager.LoadKDString("物料、辅助属性、BOM版本、批号、单位、至相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "004103000014226",
                                                    SubSystemType.SCM), (pTindex + 1).ToString(), (nI + 1).ToString()),
                                                    FNumber, ErrorLevel.NonSavable);

                                                // Like the check above, this stops the entity at its first error.
                                                validateContext.AddError(dataEntity.DataEntity, errorInfo);
                                                // As in the first rule, ending both loops means at
                                                // most one error per entity.
                                                i = entityRows;
                                                break;
                                            }
                                        }
                                    }

                                }

                            }
                        }
                    }
                    else if (FPriceObject == "B")
                    {
                        // Branch "B" has the same pair walk, but the key is the material group.
                        // Aux property, BOM and lot are not compared.
                        for (int nI = 0; nI < pTindex; nI++)
                        {
                            nFpriceListData = priceList[nI];
                            //若是不是禁用
                            if (Convert.ToString(FpriceListData["ForbidStatus"]) == "A" && Convert.ToString(nFpriceListData["ForbidStatus"]) == "A")
                            {
                                nFMaterialGroupId = Convert.ToInt64(nFpriceListData["MaterialGroupId_Id"]);
                                // Rows in different material groups never clash, whatever their
                                // other fields hold.
                                if (nFMaterialGroupId == FMaterialGroupId)//判断：物料分组相同
                                {
                                    nToQty = Convert.ToDecimal(nFpriceListData["ToQty"]);
                                    // Zero on the earlier row again means no upper bound.
                                    if (nToQty == 0)
                                    {
                                        nToQty = decimal.MaxValue;
                                    }              
                                    nFUnitId = Convert.ToInt64(nFpriceListData["UnitId_Id"]);
                                    nFEffectiveDate = Convert.ToDateTime(nFpriceListData["EffectiveDate"]);
                                    nFExpiryDate = Convert.ToDateTime(nFpriceListData["ExpiryDate"]);

                                    nFDefBaseDataO = Convert.ToString(nFpriceListData["DefBaseDataO_Id"]);
                                    nFDefBaseDataT = Convert.ToString(nFpriceListData["DefBaseDataT_Id"]);
                                    nFDefAssistantO = Convert.ToString(nFpriceListData["DefAssistantO_Id"]).Trim();
                                    nFDefAssistantT = Convert.ToString(nFpriceListData["DefAssistantT_Id"]).Trim();
                                    nFDefTextO = Convert.ToString(nFpriceListData["DefTextO"]).Trim();
                                    nFDefTextT = Convert.ToString(nFpriceListData["DefTextT"]).Trim();

                                    //物料分组下， (单位、至、自定义字段相同，有效期相交报错
                                    if (FUnitId == nFUnitId && FEffectiveDate == nFEffectiveDate && FExpiryDate == nFExpiryDate
                                        && FDefBaseDataO == nFDefBaseDataO && FDefBaseDataT == nFDefBaseDataT && FDefAssistantO == nFDefAssistantO && FDefAssistantT == nFDefAssistantT && FDefTextO == nFDefTextO && FDefTextT == nFDefTextT
                                        && ToQty <= nToQty)
                                    {
                                        // This error uses the same code and message as the first
                                        // rule of branch "A".
                                        errorInfo = new ValidationErrorInfo("", Convert.ToString(dataEntity.DataEntity["Id"]),
                                                dataEntity.DataEntityIndex,
                                                dataEntity.RowIndex,
                                                "Pricelist001",
                                                string.Format(ResManager.LoadKDString("分录第{0}行与第{1}行的至不能允许区间交叉，请重新设置", "004015030000013",
                                                    SubSystemType.SCM), Convert.ToString(pTindex + 1), Convert.ToString(nI + 1)),
                                                FNumber, ErrorLevel.NonSavable);

                                        validateContext.AddError(dataEntity.DataEntity, errorInfo);
                                        i = entityRows;
                                        break;
                                    }
                                    // As in branch "A", equal bounds with overlapping date ranges
                                    // are reported. Unit and the custom fields must also match,
                                    // but material-level keys are not considered.
                                    if (FUnitId == nFUnitId 
                                        && FDefBaseDataO == nFDefBaseDataO && FDefBaseDataT == nFDefBaseDataT && FDefAssistantO == nFDefAssistantO && FDefAssistantT == nFDefAssistantT && FDefTextO == nFDefTextO && FDefTextT == nFDefTextT
                                        && ToQty == nToQty)
                                    {
                                        // The date test is the same as in branch "A": no error
                                        // only when one range starts after the other ends.
                                        if (!(nFExpiryDate < FEffectiveDate && FEffectiveDate <= FExpiryDate))
                                        {
                                            if (!(FExpiryDate < nFEffectiveDate && nFEffectiveDate <= nFExpiryDate))
                                            {
                                                // This uses code Pricelist002 with a message text
                                                // specific to the material-group case.
                                                errorInfo = new ValidationErrorInfo("", Convert.ToString(dataEntity.DataEntity["Id"]),
                                                    dataEntity.DataEntityIndex,
                                                    dataEntity.RowIndex,
                                                    "Pricelist002",
                                                    string.Format(ResManager.LoadKDString("物料分组、单位、至、自定义字段相同情况下，分录第{0}行与第{1}行的至不能允许有效日期交叉，请重新设置", "004103000024990",
                                                    SubSystemType.SCM), (pTindex + 1).ToString(), (nI + 1).ToString()),
                                                    FNumber, ErrorLevel.NonSavable);
                                                // Stops the entity at its first error in this branch too.
                                                validateContext.AddError(dataEntity.DataEntity, errorInfo);
                                                // The loops end the same way as in branch "A", after
                                                // the first error.
                                                i = entityRows;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
