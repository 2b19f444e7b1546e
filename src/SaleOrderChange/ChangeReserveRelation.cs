/*
 * At the start of a sales order change transaction, tells the manufacturing reservation service
 * how each changed sales order entry differs. Only change entries of type "C" become
 * ReserveChangeRow objects. Each row points at its source order entry through the first link row
 * and holds the old and new material, base quantity, BOM and delivery date. The new quantity is
 * then recomputed from the database as the old quantity minus a cancel quantity, and all rows go
 * to OnBizBillChange in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow.ReserveLogic;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using System.Data;
using Kingdee.K3.BD.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange
{
    public class ChangeReserveRelation : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBillNo");
            e.FieldKeys.Add("FSourceBillNo");
            e.FieldKeys.Add("FSBillId");
            e.FieldKeys.Add("FSId");
            e.FieldKeys.Add("FNBaseUnitQty");
            e.FieldKeys.Add("FNBomId");
            e.FieldKeys.Add("FNDeliveryDate");
            e.FieldKeys.Add("FOBaseUnitQty");
            e.FieldKeys.Add("FOBomId");
            e.FieldKeys.Add("FODeliveryDate");
            e.FieldKeys.Add("FChangeType");
            e.FieldKeys.Add("FMaterialId");
            base.OnPreparePropertys(e);
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            var reserveService = ServiceFactory.GetService<Kingdee.K3.BD.Contracts.MFG.IMFGServiceForSCM>(this.Context);
            var args = new ReserveArgs<ReserveChangeRow>();
            var list = new List<ReserveChangeRow>();

            // Maps a source order entry id to the position of its row in list, so query results
            // can find the row to adjust. If two changes point at the same entry, the later index
            // wins.
            Dictionary<string, int> entryIdIndexes = new Dictionary<string, int>();
            int index = 0;
            foreach (var head in e.DataEntitys)
            {
                var entrys = head["SaleOrderChangeEntry"] as DynamicObjectCollection;
                foreach (var entry in entrys)
                {
                    var changeType = Convert.ToString(entry["ChangeType"]);
                    if(changeType.Equals("C"))
                    {
                        var nQty = Convert.ToDecimal(entry["NBaseUnitQty"]);
                        var oQty = Convert.ToDecimal(entry["OBaseUnitQty"]);
                        var entityLinks = entry["FSaleOrderEntry_Link"] as DynamicObjectCollection;
                        ReserveChangeRow reserveRow = new ReserveChangeRow();
                        reserveRow.BillInfo = new OriBillInfo();
                        reserveRow.BillInfo.BillNo = Convert.ToString(head["SourceBillNo"]);
                        // Only the first link row is read, so each change entry is taken to link
                        // to a single source order entry.
                        reserveRow.BillInfo.InterID = Convert.ToString(entityLinks[0]["SBillId"]);
                        reserveRow.BillInfo.EntryID = Convert.ToString(entityLinks[0]["SId"]);
                        reserveRow.BillInfo.FormID = "SAL_SaleOrder";
                        var mId = Convert.ToInt64(Convert.ToInt64(entry["MaterialId_Id"]));
                        reserveRow.NewBillFieldInfo = new DimensionField();
                        reserveRow.NewBillFieldInfo.MaterialId = mId;
                        // This quantity is replaced below whenever the query returns the entry.
                        reserveRow.NewBillFieldInfo.BaseQty = nQty;
                        reserveRow.NewBillFieldInfo.BomId = Convert.ToInt64(entry["NBomId_Id"]);
                        reserveRow.NewBillFieldInfo.BizDate = Convert.ToDateTime(entry["NDeliveryDate"]);

                        reserveRow.OldBillFieldInfo = new DimensionField();
                        reserveRow.OldBillFieldInfo.MaterialId = mId;
                        reserveRow.OldBillFieldInfo.BaseQty = oQty;
                        reserveRow.OldBillFieldInfo.BomId = Convert.ToInt64(entry["OBomId_Id"]);
                        reserveRow.OldBillFieldInfo.BizDate = Convert.ToDateTime(entry["ODeliveryDate"]);
                        list.Add(reserveRow);

                        entryIdIndexes[reserveRow.BillInfo.EntryID] = index;
                        index++;
                    }
                }
            }

            // With no type "C" entries the query is skipped, but OnBizBillChange is still called,
            // with an empty row list.
            if (entryIdIndexes.Keys.Count > 0)
            {
                // Cancel quantity is the base can-out quantity minus the excess of the maximum
                // delivery quantity over the ordered base quantity. Example: FBASECANOUTQTY 30,
                // FBASEDELIVERYMAXQTY 110 and FBASEUNITQTY 100 give 30 - 10 = 20. Keys are parsed
                // to long for the IN list, so only numbers enter the SQL.
                var sql = string.Format(@"SELECT TSOE.FENTRYID AS FENTRYID,
                                                    TSOR.FBASECANOUTQTY -(TSOD.FBASEDELIVERYMAXQTY - TSOE.FBASEUNITQTY)
                                                    AS FCANCELQTY
                                                FROM   T_SAL_ORDERENTRY TSOE
                                                       INNER JOIN T_SAL_ORDERENTRY_D TSOD
                                                            ON  TSOE.FENTRYID = TSOD.FENTRYID
                                                       INNER JOIN T_SAL_ORDERENTRY_R TSOR
                                                            ON  TSOE.FENTRYID = TSOR.FENTRYID
                                                WHERE  TSOE.FENTRYID IN ({0})", string.Join(",", entryIdIndexes.Keys.Select(key => Convert.ToInt64(key))));
                using (IDataReader reader = DBUtils.ExecuteReader(this.Context, sql))
                {
                    while (reader.Read())
                    {
                        String entryId = Convert.ToString(reader["FENTRYID"]);
                        // The entry id is converted to a string to match the keys built from SId.
                        // Example: old quantity 100 and cancel quantity 20 give a new quantity of
                        // 80.
                        int rowIndex = entryIdIndexes[entryId];
                        list[rowIndex].NewBillFieldInfo.BaseQty = list[rowIndex].OldBillFieldInfo.BaseQty - Convert.ToDecimal(reader["FCANCELQTY"]);
                    }
                }
            }
            args.SelectRows = list;
            // Passes the operation's option through to the reservation service; the service is
            // closed after this single call.
            reserveService.OnBizBillChange(this.Context, args, this.Option);
            ServiceFactory.CloseService(reserveService);
        }
    }
}
