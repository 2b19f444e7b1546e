/*
 * Prepares sales price lists for saving: it loads a few extra fields, registers SalPriceValidator
 * on the bill head and, before the save transaction starts, tidies each selected bill in memory.
 * The tidy-up clears the customer and salesman limit texts when their collections are empty and
 * writes "0" into blank custom base-data ids. It also compares every pair of price rows for the
 * same material, moving the start of an overlapped quantity range to the other row's end. All
 * changes are made on the DataEntity objects the operation then saves.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalPrice
{
    /// <summary>
    /// 销售价目表保存操作服务插件
    /// </summary>
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 平台定义：属性定义：填充哪些属性
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
           
            // Keys added here are loaded into the entities passed to the later events of this
            // operation, on top of the platform's own set.
            e.FieldKeys.Add("FMaterialId");
            e.FieldKeys.Add("FAuxPropId");
            e.FieldKeys.Add("FCreateOrgId");
            e.FieldKeys.Add("FPriceObject");
            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 平台定义：添加校验器
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // 校验器:SalPriceValidator
            SalPriceValidator validator = new SalPriceValidator();
            // 每次清除原来产生的校验提示
            validator.AlwaysValidate = true;
            // 校验哪些字段：单据头
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }

        /// <summary>
        /// 平台重载：操作事务开始前事件
        /// </summary>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            foreach (ExtendedDataEntity row in e.SelectedRows)
            {
                DynamicObject billObje = row.DataEntity;
                //如果是从其他表单上复制过来，明细的公司、客户、经办人等可能不存在，不存在则清空TEXT的值
                var limitCustomer = billObje["SAL_APPLYCUSTOMER"] as DynamicObjectCollection;
                // Null and empty collections are handled alike, and the text is set to an empty
                // string rather than null.
                if (limitCustomer == null || limitCustomer.Count() <= 0)
                {
                    billObje["LimitCustomer"] = "";
                }
                var limitSalesMan = billObje["SAL_APPLYSALESMAN"] as DynamicObjectCollection;
                if (limitSalesMan == null || limitSalesMan.Count() <= 0)
                {
                    billObje["LimitSalesMan"] = "";
                }

                DynamicObjectCollection priceList = billObje["SAL_PRICELISTENTRY"] as DynamicObjectCollection;
                DynamicObject drPriceRow = null;
                long priceMaterialId = 0;
                decimal priceFromQty = 0;
                decimal priceToQty = 0;
                string strPriceLotText;
                int priceRowCount;
                DynamicObject drPriceNewRow = null;
                long priceNewMaterialId = 0;
                decimal priceNewFromQty = 0;
                decimal priceNewToQty = 0;
                string strNewPriceLotText;

                // Rows are compared only forward (j > i), so each pair is visited once; row j's
                // FromQty can be moved during row i's pass, and the moved value is read again when
                // j becomes the outer row.
                priceRowCount = priceList.Count;

                for (int i = 0; i < priceRowCount; i++)
                {
                    drPriceRow = priceList[i];
                    priceMaterialId = Convert.ToInt64(drPriceRow["MaterialId_Id"]);
                    // Row i's range is read once per outer pass, so a FromQty change made to it in
                    // the inner loop does not affect later comparisons in the same pass; its ToQty
                    // is used as stored, even when zero.
                    priceFromQty = Convert.ToDecimal(drPriceRow["FromQty"]);
                    priceToQty = Convert.ToDecimal(drPriceRow["ToQty"]);
                    Convert.ToInt64(drPriceRow["BomId_Id"]);
                    strPriceLotText = Convert.ToString(drPriceRow["LOT_Text"]);

                    // A blank or whitespace id is stored as the string "0", so these fields are
                    // never saved empty.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(drPriceRow["DefBaseDataO_Id"]).Trim()))
                    {
                        drPriceRow["DefBaseDataO_Id"] = "0";
                    }
                    if (string.IsNullOrWhiteSpace(Convert.ToString(drPriceRow["DefBaseDataT_Id"]).Trim()))
                    {
                        drPriceRow["DefBaseDataT_Id"] = "0";
                    }

                    for (int j = ((i + 1)); j < priceRowCount; j++)
                    {
                        drPriceNewRow = priceList[j];
                        priceNewMaterialId = Convert.ToInt64(drPriceNewRow["MaterialId_Id"]);
                        Convert.ToInt64(drPriceNewRow["BomId_Id"]);
                        strNewPriceLotText = Convert.ToString(drPriceNewRow["LOT_Text"]);

                        //假设行1数量区间1-100，行2数量区间是1000-10000，如果将行1区间改为1-5000，那么行2区间被覆盖，此时需要更改行2的区间起始值为5000
                        if (priceMaterialId == priceNewMaterialId)
                        {
                            priceNewFromQty = Convert.ToDecimal(drPriceNewRow["FromQty"]);
                            priceNewToQty = Convert.ToDecimal(drPriceNewRow["ToQty"]);

                            //销售数量至空，设为999999999
                            if (priceNewToQty == 0)
                            {
                                priceNewToQty = 999999999M;
                            }
                            //行1的终止数量落在行2区间内，此时行2的起始数量改为行1的终止数量，自动修改：1000-10000 → 5000-10000
                            if (priceMaterialId == priceNewMaterialId
                                && priceToQty > priceNewFromQty
                                && priceToQty < priceNewToQty)
                            {
                                drPriceNewRow["FromQty"] = priceToQty;
                            }

                            //行2的终止数量落在行1区间内，此时行1的起始数量改为行2的终止数量
                            if (priceMaterialId == priceNewMaterialId
                               && priceNewToQty > priceFromQty
                               && priceNewToQty < priceToQty)
                            {
                                drPriceRow["FromQty"] = priceNewToQty;
                            }
                        }
                    }
                }
            }

        }
    }
}
