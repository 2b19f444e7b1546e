/*
 * Keeps the change flag on sale order entries in step with a sale order change bill. Before the
 * transaction it stores, in beforeSaveEntryIds, the sale order entry ids linked to the bills. At
 * the end of the transaction it marks the currently linked entries Y, reads the links again and
 * resets to N each entry that was linked before but no longer is. The stored ids are instance
 * state, so BeginOperationTransaction must run before EndOperationTransaction for the reset to
 * happen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    [Description("更新销售订单变更")]
    public class UpdateSaleOrderChanging : AbstractSaleOrderChangeOprerationServicePlugIn
    {
        /// <summary>
        /// Null until BeginOperationTransaction sees at least one bill; while it is null or empty,
        /// EndOperationTransaction skips the reset step.
        /// </summary>
        DynamicObjectCollection beforeSaveEntryIds;

        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBILLNO");
            e.FieldKeys.Add("FSaleOrgId");
            e.FieldKeys.Add("FChangeType");
            e.FieldKeys.Add("FNQty");
            e.FieldKeys.Add("FORDERBillNo");
            e.FieldKeys.Add("FORDERBillID");
            base.OnPreparePropertys(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            UpdateSaleOrderChangingValidator validator = new UpdateSaleOrderChangingValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }

        /// <summary>
        /// 操作事务开始前
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                beforeSaveEntryIds = GetNowEntry(e.DataEntitys);
            }
        }
        /// <summary>
        /// 操作后事务处理完成前
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Only the first bill's DocumentStatus is checked; when it is C the method returns
            // before any flag is set.
            if (Convert.ToString(e.DataEntitys[0]["DocumentStatus"]).Equals("C"))
            {
                return;
            }
            // Entries whose link rows were removed by this save are not reached by this update, so
            // they keep their old flag until the reset below sets them to N.
            ChangeOrderBillChangeFlag(e.DataEntitys, PurchaseOrderChangeFlagEnum.ChangeFlag.Y);

            //将已删除分录的单据转换标识还原为N
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0 && beforeSaveEntryIds != null && beforeSaveEntryIds.Count > 0)
            {
                DynamicObjectCollection afterSaveEntryIds = GetNowEntry(e.DataEntitys);

                UpdateHaveBeenDeleteEntryOrderChangeFlag(beforeSaveEntryIds, afterSaveEntryIds);
            }
        }

        /// <summary>
        /// 还原已删除分录对应销售订单表体的变更标识
        /// </summary>
        /// <param name="beforeSaveEntryIds">保存前表体内码</param>
        /// <param name="afterSaveEntryIds">保存后表体内码</param>
        private void UpdateHaveBeenDeleteEntryOrderChangeFlag(DynamicObjectCollection beforeSaveEntryIds, DynamicObjectCollection afterSaveEntryIds)
        {
            List<SqlParam> paraLST = new List<SqlParam>();
            paraLST.Add(new SqlParam("@ChangeFlag", KDDbType.AnsiString
                , PurchaseOrderChangeFlagEnum.ChangeFlag.N));
            paraLST.Add(new SqlParam("@FBeforeSaveID", KDDbType.udt_inttable, beforeSaveEntryIds.Select(p => Convert.ToInt64(p["fsoentryid"])).ToArray()));
            string where = "";
            // With after-save ids, the filter keeps only before-save ids absent from them: before
            // {10, 11, 12} and after {10, 12} resets only entry 11. With no after-save ids the
            // filter is empty, and every before-save entry goes back to N.
            if (afterSaveEntryIds.Count > 0)
            {
                paraLST.Add(new SqlParam("@FAfterSaveID", KDDbType.udt_inttable, afterSaveEntryIds.Select(p => Convert.ToInt64(p["fsoentryid"])).ToArray()));
                where = @" and not exists (select 1 from TABLE(fn_StrSplit(@FAfterSaveID,',',1)) c where b.FID=c.FID )";

            }
            else
            {
                where = "";
            }
            // The MERGE matches T_SAL_ORDERENTRY rows by FENTRYID against the filtered id set and
            // sets FCHANGEFLAG on each match.
            string sql = string.Format(@"MERGE INTO T_SAL_ORDERENTRY TT
                        USING(SELECT SOE.FENTRYID FROM T_SAL_ORDERENTRY SOE
                        where exists (select 1 from T_SAL_ORDERENTRY a
                        inner join TABLE(fn_StrSplit(@FBeforeSaveID,',',1)) b on a.FENTRYID=b.FID
                        where a.FENTRYID=SOE.FENTRYID {0})
                        )UT ON (TT.FENTRYID=UT.FENTRYID)
                        WHEN MATCHED THEN UPDATE SET TT.FCHANGEFLAG=@ChangeFlag", where);
            DBUtils.Execute(this.Context, sql, paraLST);

        }

        /// <summary>
        /// Returns one row for each link from a change entry to a table defined for form
        /// SAL_SaleOrder, with the change bill id as fid and the linked source entry id as
        /// fsoentryid; rows are not deduplicated.
        /// </summary>
        private DynamicObjectCollection GetNowEntry(DynamicObject[] dynamicObject)
        {
            List<long> idlst = new List<long>();
            foreach (DynamicObject it in dynamicObject)
            {
                idlst.Add(Convert.ToInt64(it["Id"]));
            }

            string sql = @" select a.fid,c.fsid as fsoentryid from T_SAL_ORDERCHANGE a 
					                    inner join T_SAL_ORDERCHANGEENTRY b on a.FID=b.FID
					                    inner join T_SAL_ORDERCHANGEENTRY_LK c on b.FENTRYID=c.FENTRYID
					                    inner join t_bf_TableDefine d on c.fstablename=d.ftableNumber 
					                    inner join TABLE(fn_StrSplit(@FID,',',1)) tmp on a.FID=tmp.fid
					                    where d.FFormId='SAL_SaleOrder'";
            SqlParam para = new SqlParam("@FID", KDDbType.udt_inttable, idlst.ToArray());

            return DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, para);
        }
    }
}
