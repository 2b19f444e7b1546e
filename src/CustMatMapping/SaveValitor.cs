/*
 * Checks customer-material mapping bills before save so that a customer material number is used
 * only once per sales organization and customer. All existing mapping rows are read from the
 * V_SAL_CustMatMapping view once per call. Each entry row of each bill is then compared against
 * those rows and against earlier rows of the same bill. Every clash adds a fatal error tied to the
 * bill and row index, naming the number, sales organization and customer.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.CustMatMapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.CustMatMapping
{
    internal class SaveValitor : AbstractValidator
    {

        /// <summary>
        /// Does nothing on a null or empty array. Otherwise the view is queried once, and the
        /// result is shared by all bills in the call.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities != null && dataEntities.Count() > 0)
            {
                DynamicObjectCollection custMatData = GetCustMatData(ctx);
                int count = 0;
                DynamicObject salOrgData = null;
                DynamicObject customerData = null;
                long salOrgId = 0;
                long custId = 0;
                string salOrgName = "";
                string custName = "";
                foreach (var item in dataEntities)
                {
                    // The ids come from the _Id properties. The names below come from the loaded
                    // reference objects and fall back to an empty string, so they only affect the
                    // message text.
                    salOrgId = Convert.ToInt64(item.DataEntity["SaleOrgId_Id"]);
                    custId = Convert.ToInt64(item.DataEntity["CustomerId_Id"]);
                    salOrgData = item.DataEntity["SaleOrgId"] as DynamicObject;
                    customerData = item.DataEntity["CustomerId"] as DynamicObject;
                    salOrgName = salOrgData == null ? "" : Convert.ToString(salOrgData["Name"]);
                    custName = customerData == null ? "" : Convert.ToString(customerData["Name"]);
                    DynamicObjectCollection custMatDetail = item.DataEntity["SAL_CustMatMappingEntry"] as DynamicObjectCollection;
                    if (custMatDetail != null && custMatDetail.Count > 0)
                    {
                        // Created once per bill, so it tracks numbers only within the current
                        // bill's entries.
                        HashSet<string> custMatNumbers = new HashSet<string>();
                        foreach (DynamicObject dyItem in custMatDetail)
                        {
                            var custMatNumberTemp = Convert.ToString(dyItem["CustMatNo"]);
                            // A view row counts when the part of FId after its first '&' differs
                            // from this entry's Id, and the org, customer and number (ignoring
                            // case) all match. Example: org 100, customer 200, entry Id 5,
                            // CustMatNo "abc". A row with FId "x&7", org 100, customer 200 and
                            // FNumber "ABC" counts. A row with FId "x&5" is treated as the entry
                            // itself and skipped.
                            count = custMatData.Count(p => Convert.ToInt64(p["FId"].ToString().Split('&')[1]) != Convert.ToInt64(dyItem["Id"]) && Convert.ToInt64(p["FSaleOrgId"]) == salOrgId && Convert.ToInt64(p["FCustomerId"]) == custId && p["FNumber"].ToString().EqualsIgnoreCase(Convert.ToString(dyItem["CustMatNo"])));
                            // The second test catches a repeat of any earlier row's number within
                            // the same bill, and it is case-sensitive.
                            if (count > 0 || custMatNumbers.Contains(custMatNumberTemp))
                            {
                                validateContext.AddError(null, new ValidationErrorInfo("",
                                                           "", item.DataEntityIndex, item.RowIndex,
                                                           "CustMatMappingSaveCheck001",
                                                           string.Format(ResManager.LoadKDString("客户物料编号【{0}】在销售组织【{1}】客户【{2}】中已存在其他物料定义使用！", "004103030003472", SubSystemType.SCM), Convert.ToString(dyItem["CustMatNo"]),salOrgName ,custName),
                                                           "",
                                                           ErrorLevel.FatalError));
                            }
                            // Added after the check, so the first use of a number passes and only
                            // later repeats in the same bill fail.
                            custMatNumbers.Add(custMatNumberTemp);
                        }
                    }
                   
                }
            }
        }

        private DynamicObjectCollection GetCustMatData(Context ctx)
        {
            DynamicObjectCollection retDy = null;
            // FCreateOrgId is aliased to FSaleOrgId because Validate compares it with the bill's
            // sales organization. No filter is applied, so every mapping row in the view is
            // returned.
            string sql = @"SELECT FId,FHeadFId,FCreateOrgId as FSaleOrgId,FCustomerId,FNumber,FMaterialId FROM V_SAL_CustMatMapping V ";
            retDy = DBUtils.ExecuteDynamicObject(ctx, sql);
            return retDy;
        }
    }
}
