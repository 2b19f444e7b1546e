/*
 * Base class for sale order change operation plugins. It gives them one shared way to set the
 * change flag on the sale order entries that change bills link to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    [Description("销售订单变更单操作服务基类")]
    public class AbstractSaleOrderChangeOprerationServicePlugIn : AbstractOperationServicePlugIn 
    {
        /// <summary>
        /// 更新销售订单分录的变更标识
        /// </summary>
        /// <param name="billObject"></param>
        /// <param name="changeFlag"></param>
        public void ChangeOrderBillChangeFlag(DynamicObject[] billObject,
            PurchaseOrderChangeFlagEnum.ChangeFlag changeFlag)
        {//变更单Id
            // Gathers the Id of every change bill; they are sent as one integer-table parameter,
            // and fn_StrSplit turns it back into rows for the join.
            List<long> idlst = new List<long>();
            foreach (DynamicObject it in billObject)
            {
                idlst.Add(Convert.ToInt64(it["Id"]));
            }
            // A T_SAL_ORDERENTRY row gets the flag when its entry id appears as FSID in a link row
            // with source table T_SAL_ORDERENTRY under an entry of one of the given change bills;
            // rows with no such link keep their flag.
            string sql = string.Format(@"update T_SAL_ORDERENTRY 
                                    set FCHANGEFLAG=@ChangeFlag
                                     where exists ( 
                                    select 1 from T_SAL_ORDERCHANGE a 
		                            inner join T_SAL_ORDERCHANGEENTRY b on a.FID=b.FID
		                            inner join T_SAL_ORDERCHANGEENTRY_LK c on b.FENTRYID=c.FENTRYID
		                            inner join TABLE(fn_StrSplit(@FID,',',1)) tmp on a.FID=tmp.fid
	                                where c.FSTABLENAME='T_SAL_ORDERENTRY'
		                            and T_SAL_ORDERENTRY.fentryid=c.FSID
		                            )", changeFlag.ToString());
            List<SqlParam> paraLST = new List<SqlParam>();
            // The flag is written as its enum name, so ChangeFlag.Y stores the text Y.
            paraLST.Add(new SqlParam("@ChangeFlag", KDDbType.AnsiString, changeFlag.ToString()));
            paraLST.Add(new SqlParam("@FID", KDDbType.udt_inttable, idlst.ToArray()));
            DBUtils.Execute(this.Context, sql, paraLST);
        }
    }
}
