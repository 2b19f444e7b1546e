/*
 * Runs during audit of sales outbound bills. Validators are added for the audit check and for
 * frozen customers. Before the transaction, each entry's pick department is copied from the sales
 * department or the delivery department. After the transaction, bills of one bill type whose stock
 * organization has AutoCreateInStockByOut set are converted together into transfer receipts.
 * Consignment settlement quantities are then written back, and sales orders linked to the audited
 * entries, either directly or through delivery notices, get sign status B.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    public class Audit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 单据头
        /// </summary>
        const string FBillHead = "FBillHead";

        /// <summary>
        /// 货主
        /// </summary>
        const string FOwnerIdHead = "FOwnerIdHead";

        /// <summary>
        /// 所有者类型
        /// </summary>
        const string FOwnerTypeId = "FOwnerTypeIdHead";

        /// <summary>
        /// 收货地址
        /// </summary>
        const string FPlanRecAddress = "FPlanRecAddress";

        /// <summary>
        /// 实发数量
        /// </summary>
        const string FRealQty = "FRealQty";

        /// <summary>
        /// 基本单位实发数量
        /// </summary>
        const string FBaseRealQty = "FBaseUnitQty";

        /// <summary>
        /// 辅助单位实发数量
        /// </summary>
        const string FAuxRealQty = "FAuxUnitQty";

        /// <summary>
        /// 销售部门ID
        /// </summary>
        const string FSaleDeptId = "FSaleDeptID";

        /// <summary>
        /// 销售员ID
        /// </summary>
        const string FSalesManId = "FSalesManID";

        /// <summary>
        /// 提货部门ID
        /// </summary>
        const string FPickDeptId = "FPickDeptId";

        /// <summary>
        /// 生成调拨入库单时的提货部门ID字段
        /// </summary>
        const string InStockFPickDeptId = "FDeliveryDeptID";

        /// <summary>
        /// 销售订单编号
        /// </summary>
        const string FSoorDerno = "FSoorDerno";

        /// <summary>
        /// The keys added here have these fields loaded for the operation.
        /// BeforeExecuteOperationTransaction reads DeliveryDeptID, SaleDeptID and SoorDerno, which
        /// come from InStockFPickDeptId, FSaleDeptId and FSoorDerno.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBillTypeID");
            e.FieldKeys.Add("FStockOrgId");
            e.FieldKeys.Add("FSettleOrgId");
            e.FieldKeys.Add(FOwnerIdHead);
            e.FieldKeys.Add(FOwnerTypeId);
            e.FieldKeys.Add(FPlanRecAddress);
            e.FieldKeys.Add(FRealQty);
            e.FieldKeys.Add(FBaseRealQty);
            e.FieldKeys.Add(FAuxRealQty);
            e.FieldKeys.Add(FSoorDerno);
            e.FieldKeys.Add(FPickDeptId);
            e.FieldKeys.Add(FSaleDeptId);
            e.FieldKeys.Add(InStockFPickDeptId);
            e.FieldKeys.Add(FSoorDerno);
            e.FieldKeys.Add(FSalesManId);
            e.FieldKeys.Add("FPrice");
            e.FieldKeys.Add("FTaxPrice");
            e.FieldKeys.Add("FPriceUnitId");
            e.FieldKeys.Add("FTaxNetPrice");
            e.FieldKeys.Add("FLimitDownPrice");
            e.FieldKeys.Add("FIsIncludedTax");
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FUnitId");
            e.FieldKeys.Add("FSettleCurrId");
            e.FieldKeys.Add("FIsFree"); //赠品   
            e.FieldKeys.Add("FPriceCoefficient"); //价格系数
            e.FieldKeys.Add("FSysPrice"); //系统价格
            e.FieldKeys.Add("FCustomerID");
        }

        /// <summary>
        /// Makes three passes over the audited bills, and each pass is skipped when DataEntitys is
        /// null or empty. The passes are automatic transfer receipts, consignment write-back, then
        /// sales order sign status.
        /// </summary>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            var commonService = ServiceHelper.GetService<ICommonService>();
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                ListSelectedRowCollection listSrowCollection = new ListSelectedRowCollection();
                foreach (var dyItem in e.DataEntitys)
                {
                    // BillTypeID and StockOrgId are read as loaded reference objects, so their Id
                    // properties give the bill type id and the stock organization id.
                    string billId = dyItem["Id"].ToString();
                    var billTypeObj = dyItem["BillTypeID"] as DynamicObject; ;
                    string billTypeID = Convert.ToString(billTypeObj["Id"]);

                    DynamicObject stockOrgObj = (DynamicObject)dyItem["StockOrgId"];
                    long stockOrgId = Convert.ToInt64(stockOrgObj["Id"]);
                    // The DRP parameter is read per bill for that bill's stock organization, so
                    // bills in the same audit can be treated differently.
                    bool isAutoIs = Convert.ToBoolean(commonService.GetSystemProfile(Context, stockOrgId, "DRP_SysParameter", "AutoCreateInStockByOut", "true"));
                    
                    //（1）如果单据类型为“销售出库单(委托代销)”，生成调拨入库单
                    if (billTypeID.EqualsIgnoreCase("f9744c3493db410cbe2ef85a5a1290c3"))//委托代销类型
                    {
                        if (isAutoIs)
                        {
                            // Each qualifying bill is added as a selected row of form
                            // SAL_OUTSTOCK, with its bill id and an empty entry key.
                            ListSelectedRow selectedRow = new ListSelectedRow(billId, string.Empty, 0, "SAL_OUTSTOCK");
                            listSrowCollection.Add(selectedRow);
                        }
                    }
                }

                if (listSrowCollection.Count > 0)
                {
                    // All gathered bills go through one conversion call with the given destination
                    // bill type. Nothing is called when no bill qualifies.
                    this.CreateInStockByOutStock(this.Context, listSrowCollection, "503b2f425825455ea0a9c545a8045b01");
                }

            }
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                // Entry ids chosen by the WriteBackCommon helper are passed straight to the
                // consignment outbound-quantity write-back.
                var itemEntryIds = WriteBackCommon.GetConsignmentSettleSelBillEntryIds(this.Context, e.DataEntitys, 2);
                WriteBackCommon.WriteBackConsignmentSettleOutStockQty(Context, itemEntryIds);
            }
            // 更新销售订单的签收状态
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                // Outbound entry Ids from every audited bill are collected once each. For example,
                // bills with entries [1,2] and [2,3] give [1,2,3].
                List<long> orderEntryIds = new List<long>();
                long entryId = 0;
                DynamicObjectCollection entryDynamic = null;
                // 拿出物料下的关联单据，找到关联的销售订单数据
                foreach (DynamicObject dyItem in e.DataEntitys)
                {
                    entryDynamic = dyItem["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject dyEntryItem in entryDynamic)
                    {
                        entryId = Convert.ToInt64(dyEntryItem["Id"]);

                        if (!orderEntryIds.Contains(entryId))
                        {
                            orderEntryIds.Add(entryId);
                        }
                    }
                }
                if (orderEntryIds.Count > 0)
                {
                    // 这里要写长点的sql，对不同类型源单下的销售订单都需要更新签收状态
                    string sql = @"Merge into t_sal_order TT
                    using (
                    select Distinct FID  from 
                    (select OE.FID,OE.FENTRYID
                    from T_SAL_OUTSTOCKENTRY OSE 
                    inner join T_SAL_OUTSTOCKENTRY_R OSER on OSER.FENTRYID=OSE.FENTRYID
                    inner join T_SAL_OUTSTOCKENTRY_LK OSELK on OSELK.FENTRYID=OSE.FENTRYID
                    inner join T_SAL_DELIVERYNOTICEENTRY_LK DNELK on DNELK.FENTRYID=OSELK.FSID
                    inner join T_SAL_ORDERENTRY OE on DNELK.FSID=OE.FENTRYID
                    inner join TABLE(fn_StrSplit(@FID, ',',1)) T on T.FId=OSE.FEntryId
                    where DNELK.Fstablename='T_SAL_ORDERENTRY' and OSELK.Fstablename='T_SAL_DELIVERYNOTICEENTRY'
                    Union All
                    select OE.FID,OE.FENTRYID
                    from T_SAL_OUTSTOCKENTRY OSE 
                    inner join T_SAL_OUTSTOCKENTRY_R OSER on OSER.FENTRYID=OSE.FENTRYID
                    inner join T_SAL_OUTSTOCKENTRY_LK OSELK on OSELK.FENTRYID=OSE.FENTRYID
                    inner join T_SAL_ORDERENTRY OE on OSELK.FSID=OE.FENTRYID 
                    inner join TABLE(fn_StrSplit(@FID, ',',1)) T on T.FId=OSE.FEntryId
                    where OSELK.FStablename='T_SAL_ORDERENTRY'
                    ) OT ) UT on UT.FID=TT.FID
                    when matched then update set TT.FSignStatus='B'";

                    // The id list is bound as an integer table and split by fn_StrSplit inside the
                    // MERGE. Its two branches find sales orders linked to the outbound entries in
                    // two ways. One goes through a delivery notice entry: the outbound link points
                    // to T_SAL_DELIVERYNOTICEENTRY, and that entry's link points to
                    // T_SAL_ORDERENTRY. The other is direct, with the outbound link pointing to
                    // T_SAL_ORDERENTRY. The distinct order FIDs from both branches get FSignStatus
                    // 'B'. Entries with neither link change no order.
                    SqlParam[] paramList = new SqlParam[] {
                                new SqlParam("@FID", KDDbType.udt_inttable, orderEntryIds.Distinct().ToArray()) };

                    // Runs in the end-of-transaction step, after the conversion and the write-back
                    // above.
                    DBUtils.Execute(this.Context, sql, paramList);
                }

            }
        }
        
        /// <summary>
        /// 审核前校验
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // AuditValidator is checked against the bill head.
            AuditValidator validator = new AuditValidator();
            // 始终执行
            validator.AlwaysValidate = true;
            validator.EntityKey = FBillHead;
            e.Validators.Add(validator);
            // 审核时校验客户冻结
            Kingdee.K3.SCM.App.Validator.FreezeCustValidator custvalidator = new Kingdee.K3.SCM.App.Validator.FreezeCustValidator();
            // The frozen-customer check reads the customer from CustomerID_Id on SAL_OUTSTOCK
            // bills with freeze type OutStock, also against the bill head.
            custvalidator.AlwaysValidate = true;
            custvalidator.EntityKey = FBillHead;
            custvalidator.billHeadOrm = "SAL_OUTSTOCK";
            custvalidator.freezeType = "OutStock";
            custvalidator.custId = "CustomerID_Id";
            e.Validators.Add(custvalidator);
        }
        
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // A null selection returns early, so the base method is not called in that case.
            if (e.SelectedRows == null)
            {
                return;
            }
            foreach (var dyItem in e.SelectedRows)
            {
                DynamicObjectCollection entryDynamic = dyItem.DataEntity["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                foreach (DynamicObject dyEntryItem in entryDynamic)
                {
                    // An entry with a non-blank sales order number takes the bill's sales
                    // department as its pick department. A null, empty or whitespace-only number
                    // takes the delivery department instead. For example, SoorDerno "SO1" gives
                    // SaleDeptID, while "  " gives DeliveryDeptID. Both the _Id value and the
                    // reference object are set so the two stay consistent.
                    if (!Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dyEntryItem["SoorDerno"])))
                    {
                        dyEntryItem["PickDeptId_Id"] = dyItem.DataEntity["SaleDeptID_Id"];
                        dyEntryItem["PickDeptId"] = dyItem.DataEntity["SaleDeptID"];
                    }
                    else
                    {
                        dyEntryItem["PickDeptId_Id"] = dyItem.DataEntity["DeliveryDeptID_Id"];
                        dyEntryItem["PickDeptId"] = dyItem.DataEntity["DeliveryDeptID"];
                    }
                }
            }
            // The base method runs only after every entry's pick department has been set.
            base.BeforeExecuteOperationTransaction(e);     
            
        }
        /// <summary>
        /// 自动生成调拨入库单服务
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="selectRows"></param>
        /// <param name="billTypeId"></param>
        private DynamicObject[] CreateInStockByOutStock(Context ctx, ListSelectedRowCollection selectRows, string billTypeId)
        {
            // IDRPBaseService performs the conversion at the end. The metadata and user parameter
            // loads before it only decide the new receipt's status.
            IDRPBaseService service = ServiceHelper.GetService<IDRPBaseService>();

            //为获取自动触发粗选服务需要自动生成的入库单元数据对象
            IMetaDataService metaDataService = Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(this.Context);
            FormMetadata InStockfmd = (FormMetadata)metaDataService.Load(this.Context, "STK_InStock");
            // The user parameters for STK_InStock are stored under the form named by its
            // ParameterObjectId, so that form's metadata is needed to load them for the current
            // user.
            FormMetadata fileConfigMetadata = (FormMetadata)metaDataService.Load(this.Context, InStockfmd.BusinessInfo.GetForm().ParameterObjectId);

            IUserParameterService userParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetUserParameterService(this.Context);
            DynamicObject userParameter = userParameterService.Load(this.Context, fileConfigMetadata.BusinessInfo, Context.UserId, "STK_InStock", "UserParameter");
            bool SaveByConvert = false;
            bool AuditByConvert = false;
            // FSaveAndSubmit is read only when the parameter exists, has that property and is not
            // blank. FSubmitAndAudit is read only when the save flag came out true, so
            // AuditByConvert can be true only together with SaveByConvert.
            if (null != userParameter && userParameter.DynamicObjectType.Properties.ContainsKey("FSaveAndSubmit") && null != userParameter["FSaveAndSubmit"]
                && !string.IsNullOrWhiteSpace(userParameter["FSaveAndSubmit"].ToString()))
            {
                SaveByConvert = Convert.ToBoolean(userParameter["FSaveAndSubmit"]);
                if (SaveByConvert && userParameter != null
                && userParameter.DynamicObjectType.Properties.ContainsKey("FSubmitAndAudit")
                && null != userParameter["FSubmitAndAudit"]
                && !string.IsNullOrWhiteSpace(userParameter["FSubmitAndAudit"].ToString()))
                {
                    AuditByConvert = Convert.ToBoolean(userParameter["FSubmitAndAudit"]);
                }
            }

            ConvertArgs args = new ConvertArgs();
            args.SrcFormId = "SAL_OUTSTOCK";
            args.DestFormId = "STK_InStock";
            // A new receipt starts in status "A", "B" is used when the save-and-submit option holds,
            // and "C" is used only when the audit-on-convert option holds.
            args.DestDocumentStatus = "A";
            if (SaveByConvert)
            {
                args.DestDocumentStatus = "B";
            }
            if (AuditByConvert)
            {
                args.DestDocumentStatus = "C";
            }
            // The conversion runs from SAL_OUTSTOCK to STK_InStock over the selected rows. The
            // method returns whatever AutoCreateBillByConvertRule gives back.
            args.DestBillTypeId = billTypeId;
            var returnValue = service.AutoCreateBillByConvertRule(ctx, args, selectRows);
            return returnValue;
        }


    }
}
