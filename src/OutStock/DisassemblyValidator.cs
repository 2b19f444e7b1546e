/*
 * Checks a sales outbound split before it is saved. Entity 0 is the new bill and entity 1 is the
 * source bill. For each row of the new bill, the split pricing quantity is compared with what
 * remains after receivable links and after returns. Each limit is converted from the base unit to
 * the pricing unit with the material's conversion rate. Each row that fails adds an error on the
 * new bill, and any failure adds one more error against the source bill.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using System;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    internal class DisassemblyValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Without both bills there is nothing to compare, so validation passes silently.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length < 2)
            {
                return;
            }
            ExtendedDataEntity dyNewBill = dataEntities[0];
            ExtendedDataEntity dyOldBill = dataEntities[1];

            // 校验拆分的新单，不合法直接报错
            bool bRightAR = CheckNewBillRelateQty(ctx, dyNewBill, validateContext);
            // Row-level errors have already been added. This adds a summary error tied to the
            // source bill so its side of the split also fails.
            if (!bRightAR)
            {
                string strInfo = ResManager.LoadKDString("拆分的新单校验失败！被拆分单据拆分操作同步失败！", "004103000033320", SubSystemType.SCM);
                ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo("FDisPriceQty",
                    Convert.ToString(dyOldBill["Id"]), dyOldBill.DataEntityIndex, dyOldBill.RowIndex,
                    "OutStockDisassembly002", strInfo, "", ErrorLevel.Error);
                validateContext.AddError((null), validationErrorInfo);
            }
        }
        /// <summary>
        /// 销售出库拆单校验剩余的明细物料已关联应收数量+已关联退货数量，不能超过旧单剩余的关联了的数量
        /// </summary>
        /// <param name="ctx">Contex</param>
        /// <param name="dyNewBill">拆分生成的新单实体对象</param>
        /// <param name="validateContext"></param>
        /// <returns></returns>
        private bool CheckNewBillRelateQty(Context ctx, ExtendedDataEntity dyNewBill, ValidateContext validateContext)
        {
            // Every row is checked even after a failure, so all offending rows are reported
            // together.
            bool bRes = true;

            // 新单据下所有物料行信息
            DynamicObjectCollection billDetails = dyNewBill["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;

            long lMaterialId = 0;
            long lUnitId = 0;
            long lPriceUnitId = 0;
            string sBillNo = "";
            decimal FNotARJoinQty = 0;
            decimal FDisPriceQty = 0;
            decimal FPriceUnitQty = 0;
            decimal FPriceBaseQty = 0;
            decimal FQty = 0;
            decimal dAllowQtyInTran = 0;
            decimal FBaseQty = 0;
            decimal FBaseARJoinQty = 0;

            string sMsg = "";

            // 服务类
            IUnitConvertService unitService = ServiceHelper.GetService<IUnitConvertService>();

            // 明细物料行
            foreach (var dyBillDetail in billDetails)
            {
                // 当前物料
                DynamicObject oMaterial = dyBillDetail["MaterialId"] as DynamicObject;
                // MsterId and Name are read only when the material reference is loaded. sBillNo
                // holds the material name used in the messages.
                if (oMaterial != null)
                {
                    lMaterialId = Convert.ToInt64(oMaterial["MsterId"]);
                    sBillNo = Convert.ToString(oMaterial["Name"]);
                }
                // 基本单位
                lUnitId = Convert.ToInt64(dyBillDetail["BaseUnitId_Id"]);
                // 计价单位
                lPriceUnitId = Convert.ToInt64(dyBillDetail["PriceUnitId_Id"]);

                // The conversion runs from the row's base unit to its pricing unit, for the
                // material's master id.
                UnitConvert unitConvert = unitService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs
                {
                    MasterId = lMaterialId,
                    SourceUnitId = lUnitId,
                    DestUnitId = lPriceUnitId
                });

                FPriceUnitQty = Convert.ToDecimal(dyBillDetail["PriceUnitQty"]);
                FDisPriceQty = Convert.ToDecimal(dyBillDetail["DisPriceQty"]);
                FPriceBaseQty = Convert.ToDecimal(dyBillDetail["PriceBaseQty"]);
                FBaseQty = Convert.ToDecimal(dyBillDetail["BaseUnitQty"]);

                FBaseARJoinQty = Convert.ToDecimal(dyBillDetail["FBaseARJoinQty"]);
                // The receivable link quantity is stored in base units, so it is converted to
                // pricing units before subtraction. For example, PriceUnitQty 10 and a converted
                // link of 3 allow at most 7.
                dAllowQtyInTran = FPriceUnitQty - unitConvert.ConvertQty(FBaseARJoinQty, "");

                if (FDisPriceQty > dAllowQtyInTran)// 拆分数量超了
                {
                    // Nothing is left to split when the allowance is zero or less, so a different
                    // message is used from the one that states the maximum.
                    if (dAllowQtyInTran <= 0)
                    {
                        sMsg = String.Format(ResManager.LoadKDString("第{0}行分录物料【{1}】拆分数量（计价）【{2}】不合法！此行物料全部数量已关联生成了应收单。", "004103000033321", SubSystemType.SCM)
                                                        , Convert.ToInt64(dyBillDetail["Seq"]), sBillNo, FDisPriceQty);
                    }
                    else
                    {
                        sMsg = String.Format(ResManager.LoadKDString("第{0}行分录物料【{1}】拆分数量（计价）【{2}】不合法！最大拆分数量必须小于等于未关联应收的数量【{3}】！", "004103000033322", SubSystemType.SCM)
                                                        , Convert.ToInt64(dyBillDetail["Seq"]), sBillNo, FDisPriceQty, dAllowQtyInTran);
                    }
                    // The error is tied to the new bill's Id and position, under the FDisPriceQty
                    // field.
                    ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo("FDisPriceQty",
                    Convert.ToString(dyNewBill["Id"]), dyNewBill.DataEntityIndex, dyNewBill.RowIndex,
                        "OutStockDisassembly001", sMsg, "", ErrorLevel.Error);
                    validateContext.AddError((null), validationErrorInfo);

                    bRes = false;
                }

                // 退货关联
                FQty = Convert.ToDecimal(dyBillDetail["StockBaseReturnQty"]);

                // The return check applies only to rows with a positive returned base quantity. It
                // is independent of the receivable check, so one row can report both errors.
                if (FQty > 0)
                {
                    // The returned quantity is scaled by PriceBaseQty over BaseUnitQty. For
                    // example, 2 returned with PriceBaseQty 20 and BaseUnitQty 10 gives 4. When
                    // BaseUnitQty is zero, the quantity is used as it stands.
                    FNotARJoinQty = FBaseQty > 0 ? FPriceBaseQty * FQty / FBaseQty : FQty;

                    // The scaled return quantity is converted to pricing units and subtracted from
                    // PriceUnitQty to get the return-side allowance.
                    dAllowQtyInTran = FPriceUnitQty - unitConvert.ConvertQty(FNotARJoinQty, "");

                    if (FDisPriceQty > dAllowQtyInTran)// 拆分数量超了
                    {
                        if (dAllowQtyInTran <= 0)
                        {
                            sMsg = String.Format(ResManager.LoadKDString("第{0}行分录物料【{1}】拆分数量（计价）【{2}】不合法！此行物料全部数量已关联生成了退货单。", "004103000033323", SubSystemType.SCM)
                                                                        , Convert.ToInt64(dyBillDetail["Seq"]), sBillNo, FDisPriceQty);
                        }
                        else
                        {
                            sMsg = String.Format(ResManager.LoadKDString("第{0}行分录物料【{1}】拆分数量（计价）【{2}】不合法！最大拆分数量必须小于等于未关联退货的数量【{3}】！", "004103000033324", SubSystemType.SCM)
                                                            , Convert.ToInt64(dyBillDetail["Seq"]), sBillNo, FDisPriceQty, dAllowQtyInTran);
                        }
                        ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo("FDisPriceQty",
                        Convert.ToString(dyNewBill["Id"]), dyNewBill.DataEntityIndex, dyNewBill.RowIndex,
                            "OutStockDisassembly001", sMsg, "", ErrorLevel.Error);
                        validateContext.AddError((null), validationErrorInfo);

                        bRes = false;
                    }
                }
            }
            // The result is false when any row failed either check.
            return bRes;
        }
    }
}
