/*
 * After a sales discount list is audited, records it as the default discount list on matching
 * customers. A list limited by customer ("1") updates each flagged customer for the list's
 * currency. A list limited by customer type ("2") updates every customer of each flagged type for
 * that currency, restricted to the creating org unless customer data is of type Style1. Statements
 * from all audited lists are collected and run together at the end.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Core.Utils;
using System;
using System.Collections.Generic;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalDiscount
{
    /// <summary>
    /// 销售折扣表审核
    /// </summary>
    public class Audit : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Loads the head and customer-entry fields that the update statements read.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FCreateOrgId");
            e.FieldKeys.Add("FLimitCustomer");
            e.FieldKeys.Add("FIsDefList");
            e.FieldKeys.Add("FCustID");
            e.FieldKeys.Add("FCustTypeID");
            e.FieldKeys.Add("FCurrencyId");


            base.OnPreparePropertys(e);
        }
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            var organizationService = ServiceFactory.GetService<IOrganizationService>(this.Context);
            // The customer base data type is read once for all rows, and the service is closed
            // right after.
            bool isStyle1 = organizationService.GetBaseDataType(this.Context, "BD_Customer") == OrgBaseDataType.Style1;
            ServiceFactory.CloseService(organizationService);
            List<string> sqlList = new List<string>();
            foreach (var row in e.DataEntitys)
            {
                // Any LimitCustomer value other than "1" or "2" produces no statement.
                if (Convert.ToString(row["LimitCustomer"]).Equals("1"))
                {

                    var headId = Convert.ToInt64(row["Id"]);
                    var headCurrId = Convert.ToInt64(row["CurrencyId_Id"]);
                    var entryCollection = row["SAL_DISAPPLYCUSTOMER"] as DynamicObjectCollection;
                    CollecitonUtil.Foreach(entryCollection, entry =>
                    {
                        // Only entries flagged as the default list write the list id; customers on
                        // unflagged entries are left unchanged.
                        if (Convert.ToBoolean(entry["IsDefList"]))
                        {
                            // Example: list 1001 with currency 1 and customer 2002 gives set
                            // FDISCOUNTLISTID = 1001 where fcustid = 2002 and FTRADINGCURRID = 1.
                            sqlList.Add(string.Format(" Update t_bd_customer set FDISCOUNTLISTID =  {0} where fcustid = {1} and FTRADINGCURRID = {2} ",
                                headId, Convert.ToInt64(entry["CustID_Id"]), headCurrId));
                        }
                    });

                }
                else if (Convert.ToString(row["LimitCustomer"]).Equals("2"))
                {
                    var headId = Convert.ToInt64(row["Id"]);
                    var headCurrId = Convert.ToInt64(row["CurrencyId_Id"]);
                    var entryCollection = row["SAL_DISAPPLYCUSTOMER"] as DynamicObjectCollection;
                    var useOrgId = Convert.ToInt64(row["CreateOrgId_Id"]);
                    CollecitonUtil.Foreach(entryCollection, entry =>
                    {
                        if (Convert.ToBoolean(entry["IsDefList"]))
                        {
                            // The type id is a string placed between quotes, so its single quotes
                            // are doubled first. Under Style1 no FUseOrgId filter is added, so
                            // customers in every org are updated.
                            sqlList.Add(string.Format(" Update t_bd_customer set FDISCOUNTLISTID =  {0} where FCUSTTYPEID = '{1}' {2} and FTRADINGCURRID = {3} ",
                                headId, Convert.ToString(entry["CustTypeID_Id"]).Replace("'", "''"), isStyle1 ? "" : string.Format(" and FUseOrgId = {0} ",useOrgId), headCurrId));
                        }
                    });
                }


            }

            // The collected statements run in batches of 100.
            DBUtils.ExecuteBatch(this.Context, sqlList, 100);
        }
    }
}
