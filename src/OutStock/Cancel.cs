/*
 * Runs when sales outbound bills are cancelled and, where the stock organization's
 * UpdateStockPoint parameter is "1", recomputes the outbound quantities on the consignment
 * settlement detail rows that the cancelled lines came from. OnPreparePropertys asks for extra
 * fields to be loaded. EndOperationTransaction collects each bill's linked settlement entry ids
 * and reads their detail rows in one query. It subtracts each link's quantity, spreads what is
 * left over the detail rows in order, and queues UPDATE statements that it runs as a batch inside
 * a transaction scope.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    ///<summary>
    ///撤销销售出库单插件
    ///</summary>
    public class Cancel : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Asks the operation to load these fields along with its defaults before the base handling
        /// runs.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FMaterialID");
            e.FieldKeys.Add("FStockOrgId");
            e.FieldKeys.Add("FB2COrderDetailId");
            base.OnPreparePropertys(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // 撤销操作，依次撤销每个出库单
            if (e.DataEntitys != null && e.DataEntitys.Count() > 0)
            {
                foreach (DynamicObject item in e.DataEntitys)
                {
                    List<SqlObject> updateList = new List<SqlObject>();
                    //获取出库单库存组织内部参数
                    long orgid = Convert.ToInt64(item["StockOrgId_Id"]);
                    var varService = ServiceFactory.GetCommonService(this.Context);
                    // The parameter is read per bill from that bill's stock organization, with
                    // false as default; only the string "1" enables the update, so bills in other
                    // organizations are left as they are.
                    var isUserCost = varService.GetSystemProfile(this.Context, orgid, "STK_StockParameter", "UpdateStockPoint", false);
                    string isSet = Convert.ToString(isUserCost);
                    if (isSet == "1")
                    {
                        var outstockentry = item["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                        string srcType = string.Empty;
                        //存储寄售结算单ID
                        SortedSet<long> ids = new SortedSet<long>();
                        for (int i = 0; i < outstockentry.Count(); i++)
                        {
                            DynamicObject outstock = outstockentry[i];
                            srcType = Convert.ToString(outstock["SrcType"]);
                            // The source type is matched case-insensitively here, while the second
                            // pass below compares it with ==.
                            if (StringUtils.EqualsIgnoreCase(srcType, "SAL_ConsignmentSettle"))
                            {
                                DynamicObjectCollection links = outstock["FEntity_Link"] as DynamicObjectCollection;
                                for (int j = 0; j < links.Count(); j++)
                                {
                                    DynamicObject link = links[j];
                                    // SId is used as a settlement entry id (FENTRYID) by the query
                                    // and by the updates below.
                                    long sId = Convert.ToInt64(link["SId"]);
                                    if (!ids.Contains(sId))
                                    {
                                        ids.Add(sId);
                                    }
                                }
                            }
                        }
                        if (ids.Count > 0)
                        {
                            //根据寄售结算单据分录ID去获取单据分录中本次出库（数量）
                            string sql = @"SELECT SC.FENTRYID,SC.FDETAILID,SC.FSETTLEQTY,SC.FBASESETTLEQTY,SC.FBASEOUTQTY 
                                        FROM T_SAL_CONSIGSETTENTRYDEL SC 
                                        INNER JOIN  TABLE(fn_StrSplit(@FORGID,',',1)) BC ON BC.FID=SC.FENTRYID
                                        ORDER BY SC.FENTRYID";
                            List<SqlParam> paramList = new List<SqlParam>();
                            paramList.Add(new SqlParam("@FORGID", KDDbType.udt_inttable, ids.ToArray()));
                            DataSet ds = DBUtils.ExecuteDataSet(this.Context, sql, paramList);
                            DataTable dt = null;
                            if (ds != null && ds.Tables.Count > 0)
                            {
                                dt = ds.Tables[0];
                            }
                            if (dt != null && dt.Rows.Count >= 1)
                            {
                                // Groups detail rows by settlement entry id, keeping the order the
                                // query returned them in, which is the order the remaining
                                // quantity is later spread over.
                                Dictionary<long, List<DataRow>> dicLst = new Dictionary<long, List<DataRow>>();
                                long key = 0;
                                foreach (DataRow row in dt.Rows)
                                {
                                    key = Convert.ToInt64(row["FENTRYID"]);
                                    if (!dicLst.ContainsKey(key))
                                    {
                                        List<DataRow> lst = new List<DataRow>();
                                        lst.Add(row);
                                        dicLst.Add(key, lst);
                                    }
                                    else
                                    {
                                        dicLst[key].Add(row);
                                    }
                                }

                                for (int i = 0; i < outstockentry.Count(); i++)
                                {
                                    DynamicObject outstock = outstockentry[i];
                                    srcType = Convert.ToString(outstock["SrcType"]);
                                    if (srcType == "SAL_ConsignmentSettle")
                                    {
                                        DynamicObjectCollection links = outstock["FEntity_Link"] as DynamicObjectCollection;
                                        for (int j = 0; j < links.Count(); j++)
                                        {
                                            DynamicObject link = links[j];
                                            long sId = Convert.ToInt64(link["SId"]);
                                            //下拉单据中来的出库处理
                                            decimal targetMainQty = Convert.ToDecimal(link["BaseUnitQty"]);
                                            decimal fSettleQty = decimal.Zero;
                                            // Every detail row of the entry is reset to zero
                                            // first, so rows the refill below does not reach end
                                            // up with no outbound quantity.
                                            string sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FOUTQTY = @FQTY WHERE FENTRYID = @FID";
                                            updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, decimal.Zero), new SqlParam("@FID", KDDbType.Int64, sId) }));
                                            sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FBASEOUTQTY = @FQTY WHERE FENTRYID = @FID";
                                            updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, decimal.Zero), new SqlParam("@FID", KDDbType.Int64, sId) }));


                                            List<DataRow> rowData = dicLst[sId];
                                            decimal hasMianQty = decimal.Zero;
                                            foreach (DataRow r in rowData)
                                            {
                                                hasMianQty = hasMianQty + Convert.ToDecimal(r["FBASEOUTQTY"]);
                                            }
                                            // Remaining base outbound quantity once this link is
                                            // cancelled: e.g. detail rows holding 10 and 5 with a
                                            // link of 6 give 15 - 6 = 9.
                                            targetMainQty = hasMianQty - targetMainQty;
                                            // The read rows keep this deduction, so a later line on
                                            // the same settlement entry starts from what is left.
                                            rowData[0]["FBASEOUTQTY"] = Convert.ToDecimal(rowData[0]["FBASEOUTQTY"]) - Convert.ToDecimal(link["BaseUnitQty"]);

                                            // Spreads the remainder over the detail rows in order,
                                            // filling each up to its base settle quantity: a
                                            // remainder of 9 with rows of 6 and 8 writes 6 to the
                                            // first and 3 to the second, then stops. Any amount
                                            // beyond the last row's capacity is not written.
                                            if (targetMainQty > decimal.Zero)
                                            {
                                                for (int o = 0; o < rowData.Count; o++)
                                                {
                                                    DataRow dr = rowData[o];
                                                    decimal fQty = Convert.ToDecimal(dr["FSETTLEQTY"]);
                                                    decimal fBaseQty = Convert.ToDecimal(dr["FBASESETTLEQTY"]);
                                                    decimal realTargetQty = decimal.Zero;
                                                    decimal proportion = decimal.Zero;
                                                    // realTargetQty stays zero, so fSettleQty starts at
                                                    // the whole remainder on the first row and carries
                                                    // the leftover on later rows.
                                                    if (o == 0)
                                                    {
                                                        fSettleQty = targetMainQty + realTargetQty;
                                                    }
                                                    else
                                                    {
                                                        fSettleQty = fSettleQty + realTargetQty;
                                                    }
                                                    // proportion converts base units to settle units as
                                                    // FSETTLEQTY / FBASESETTLEQTY, e.g. 12 / 6 = 2
                                                    // writes FOUTQTY 12 for 6 base; a zero FSETTLEQTY
                                                    // leaves it 0, so FOUTQTY is written as zero.
                                                    if (fQty != decimal.Zero)
                                                    {
                                                        proportion = fQty / fBaseQty;
                                                    }
                                                    if (fSettleQty <= fBaseQty)
                                                    {
                                                        sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FOUTQTY = @FQTY WHERE FDETAILID = @FID";
                                                        updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, fSettleQty * proportion), new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(dr["FDETAILID"])) }));
                                                        sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FBASEOUTQTY = @FQTY WHERE FDETAILID = @FID";
                                                        updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, fSettleQty), new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(dr["FDETAILID"])) }));
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FOUTQTY = @FQTY WHERE FDETAILID = @FID";
                                                        updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, fBaseQty * proportion), new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(dr["FDETAILID"])) }));
                                                        sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FBASEOUTQTY = @FQTY WHERE FDETAILID = @FID";
                                                        updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, fBaseQty), new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(dr["FDETAILID"])) }));
                                                        fSettleQty = fSettleQty - fBaseQty;
                                                    }
                                                }
                                            }
                                            // A remainder of exactly zero queues the zero resets
                                            // once more; a negative remainder, where the link
                                            // holds more than the rows show, gets only the resets
                                            // queued above.
                                            if (targetMainQty == decimal.Zero)
                                            {
                                                sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FOUTQTY = @FQTY WHERE FENTRYID = @FID";
                                                updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, decimal.Zero), new SqlParam("@FID", KDDbType.Int64, sId) }));
                                                sqlmx = @"UPDATE T_SAL_CONSIGSETTENTRYDEL SET FBASEOUTQTY = @FQTY WHERE FENTRYID = @FID";
                                                updateList.Add(new SqlObject(sqlmx, new List<SqlParam> { new SqlParam("@FQTY", KDDbType.Decimal, decimal.Zero), new SqlParam("@FID", KDDbType.Int64, sId) }));
                                            }
                                        }

                                        // updateList belongs to the bill and is never cleared, so
                                        // each batch run replays every statement queued so far for
                                        // the bill in queue order, and later statements overwrite
                                        // earlier ones for the same rows. Required joins an
                                        // ambient transaction if one exists, and Complete lets it
                                        // commit.
                                        using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
                                        {
                                            DBUtils.ExecuteBatch(this.Context, updateList);
                                            scope.Complete();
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
