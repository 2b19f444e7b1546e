/*
 * Sales outbound bill write-back plug-in for CP_BBCOrder source bills that changes the source
 * entry status and the order header status, and keeps the logistics status table in step, when the
 * write-back rule row's operation is Audit. AfterCustomReadFields first makes the framework load
 * the extra source fields that AfterCommitAmount later reads and writes. AfterCommitAmount finds
 * the outbound bill that owns the rule row's entry and skips one bill type. On the Audit operation
 * it inserts logistics rows built from that bill's trace records, and on UnAudit it deletes them.
 * It then sets the entry status and rebuilds the header status from the statuses of all entries.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    [Description("销售出库单反写BBC电商单据的反写规则服务端插件")]
    public class OutStockWriteBackToBBC : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 源单为BBC订单时，通过e.AddFieldKey()添加反写需要额外读取的字段
        /// </summary>
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            base.AfterCustomReadFields(e);
            // The source form Id tells which bill type is being written back; only CP_BBCOrder
            // sources get the extra fields below.
            string sourceBusinessType = e.SourceBusinessInfo.GetForm().Id;
            if (StringUtils.EqualsIgnoreCase("CP_BBCOrder", sourceBusinessType))
            {
                // 源数据字段FStatus
                e.AddFieldKey("FStatus");
                // 源数据原反写后的字段FOrderStatus
                e.AddFieldKey("FOrderStatus");
                // 源数据原反写后的字段FOutNums
                e.AddFieldKey("FBaseOutNums");
                // 源数据原反写后的字段FApproveNums
                e.AddFieldKey("FBaseApproveNums");
                // 源数据BBC订单的出库单关联
                e.AddFieldKey("FOutStockId");
                // 源数据BBC订单中出库单类型
                e.AddFieldKey("FOutStockType");
            }
        }

        /// <summary>
        /// 在写入数据状态更新之前执行，可以重写这个方法:
        /// 告诉使用单据转换的开发人员在转换数据Key与Value以及状态更新完成发后， 
        /// 当前实体的Key与状态触发执行的操作可以有机会在确定要写入目标数据执行的操作之前进一步修改写值。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            base.AfterCommitAmount(e);
            string sourceBusinessType = e.SourceBusinessInfo.GetForm().Id;
            // The rule row's Op is the operation the write-back rule is bound to, while
            // OperationNumber below is the operation running now; both are checked.
            var rule = e.WriteBackRuleRow as WRule<Id>;
            //审核的时候触发
            if (StringUtils.EqualsIgnoreCase("Audit", rule.Op) && StringUtils.EqualsIgnoreCase("CP_BBCOrder", sourceBusinessType))
            {
                // 根据反写规则行的明细id，找到出库单
                long BBCEntryId = rule.Row.Id.EId;
                // 然后用BBCEntryId去获取出库单表头
                FormMetadata outStockForm = (FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(Context, "SAL_OUTSTOCK", true);
                BusinessInfo outStockBusinessInfo = outStockForm.BusinessInfo;
                QueryBuilderParemeter outStockBilderParemeter = new QueryBuilderParemeter();
                outStockBilderParemeter.FormId = "SAL_OUTSTOCK";
                // The entry id is placed straight into the SQL text, so the filter returns the
                // header of the outbound bill whose entry table holds that FENTRYID.
                outStockBilderParemeter.FilterClauseWihtKey = string.Format("FID IN (SELECT FID FROM T_SAL_OUTSTOCKENTRY WHERE FENTRYID = {0})", BBCEntryId);
                DynamicObject[] outStockDynamicObject = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(Context, outStockBusinessInfo.GetDynamicObjectType(), outStockBilderParemeter);
                // With no matching outbound bill, nothing on the BBC order is changed and no
                // logistics rows are touched.
                if (outStockDynamicObject == null || (outStockDynamicObject != null && outStockDynamicObject.Count() < 1))
                {
                    return;
                }
                // Only the first loaded bill is used; its Id keys the logistics inserts and
                // deletes below.
                DynamicObject outStockMain = outStockDynamicObject[0];
                string billTypeId = Convert.ToString(outStockMain["BillTypeID_Id"]);
                // 该单据类型的出库单不反写
                if ("ea4889bc7c004230babdbe8f6ef889b7".Equals(billTypeId))
                {
                    return;
                }
                #region 反写前准备
                // 如果反写那么获取BBC的出库状态为“正常出库（G）”
                string orderStatus = "G";
                // 从反写规则中获取BBC订单分录及表头
                var bbcOrderEntry = e.SourceActiveRow;
                // The entry's Parent is the BBC order header; its other entries are read later to
                // derive the header status.
                var bBCOrder = (DynamicObject)bbcOrderEntry.Parent;
                long bbcId = Convert.ToInt64(bBCOrder["Id"]);
                long outStockMainFFlowId = Convert.ToInt64(outStockMain["Id"]);
                decimal outstockNum;
                decimal dstockNum;
                long entryid;
                // 校验数量：审批数量大于出库数量时出库状态为“超出出库（F）”，否则为“正常出库（G）”
                if (StringUtils.EqualsIgnoreCase(OperationNumber, "Audit"))
                {
                    // BaseOutNums and BaseApproveNums are available only because
                    // AfterCustomReadFields added them; for example approve 10 and out 8 gives F,
                    // while approve 8 and out 10, or both 10, gives G.
                    outstockNum = Convert.ToDecimal(bbcOrderEntry["BaseOutNums"]);
                    dstockNum = Convert.ToDecimal(bbcOrderEntry["BaseApproveNums"]);
                    if (dstockNum > outstockNum)
                    {
                        orderStatus = "F";
                    }
                    else
                    {
                        orderStatus = "G";
                    }
                    //bbc订单分录id
                    entryid = Convert.ToInt64(bbcOrderEntry["Id"]);
                    // 同步物流状态表
                    WriteBackLogisticsInfo(bbcId, entryid, outStockMainFFlowId);
                    // 防止出库单类型反写为空
                    bbcOrderEntry["OutStockType"] = "1";  // 正常出库
                }
                // This is a separate check, not an else branch, so on UnAudit only this block runs
                // and the status becomes E.
                if (StringUtils.EqualsIgnoreCase(OperationNumber, "UnAudit"))
                {
                    // 反写出库状态为未出库（E） 
                    orderStatus = "E";
                    // 删除物流状态
                    RemoveLogistcsInfo(Context, outStockMainFFlowId);
                }
                #endregion
                // The entry status is set before the header status is derived, so the aggregation
                // below already sees this entry's new value.
                bbcOrderEntry["OrderStatus"] = orderStatus;
                // BBC订单单据状态
                string status = string.Empty;
                var bBCOrderEntries = bBCOrder["FEntity"] as DynamicObjectCollection;
                if (bBCOrderEntries == null || (bBCOrderEntries != null && bBCOrderEntries.Count < 1))
                {
                    // With no entries the header status is left as it was, although the entry
                    // status above has already been set.
                    return;
                }
                #region BBC单据状态的条件判断
                // 出库状态
                List<string> bbcOrderEntriesStatus = bBCOrderEntries.Select(p => Convert.ToString(p["OrderStatus"])).ToList();
                // 如果超发，那么单据状态反写为超发
                if (bbcOrderEntriesStatus.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p, "F")) != null)
                {
                    status = "F";
                }
                else
                {
                    // 出库状态不为F，
                    if (bbcOrderEntriesStatus.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p, "E")) != null)
                    {
                        // With an E and no F, any G entry makes the header F and otherwise it is
                        // E; for example [E, G] gives F and [E, C] gives E.
                        int outstockcount = bbcOrderEntriesStatus.Where(p => StringUtils.EqualsIgnoreCase(p, "G")).Count();
                        // 出库明细状态有存在大于0的数量，那么反写为部分出库
                        if (outstockcount > 0)
                        {
                            status = "F";
                        }
                        else  // 出库明细状态都是为0的数量，那么反写为待出库
                        {
                            status = "E";
                        }
                    }
                    else // 出库状态既不含E也不含F
                    {
                        // With neither E nor F, G and C together give F, only G gives G, only C
                        // gives C, and any other mix, such as only empty statuses, gives H.
                        int normalstock = bbcOrderEntriesStatus.Where(p => StringUtils.EqualsIgnoreCase(p, "G")).Count();
                        int part = bbcOrderEntriesStatus.Where(p => StringUtils.EqualsIgnoreCase(p, "C")).Count();
                        if (normalstock > 0)
                        {
                            if (part > 0)
                            {
                                status = "F";
                            }
                            else
                            {
                                status = "G";
                            }
                        }
                        else
                        {
                            if (part > 0)
                            {
                                status = "C";
                            }
                            else
                            {
                                status = "H";
                            }
                        }
                    }
                }
                #endregion
                //BBC单据状态：包括待审核（A）、未出库（E）、部分出库（F）、正常出库（G）、寄售待出库（C）、全部出库（H）
                bBCOrder["Status"] = status;
            }
        }

        /// <summary>
        /// 将出库单信息写入物流状态（快递100）
        /// </summary>
        /// <param name="orderId">BBC订单Id</param>
        /// <param name="entryId">BBC订单分录Id</param>
        /// <param name="outStockId">销售出库单Id</param>
        private void WriteBackLogisticsInfo(long orderId, long entryId, long outStockId)
        {
            // Each trace row yields one logistics row; a bill with no trace rows inserts nothing.
            var objs = GetOutStockTraceByOutStockId(Context, outStockId);
            int count = objs.Count;
            if (count < 1)
            {
                return;
            }
            //调用系统函数获取，为Array格式
            IDBService serviceHelper = ServiceHelper.GetService<IDBService>();
            List<long> pkIds = new List<long>();
            // Reserves exactly count ids from the table's sequence, so pkIds[i] pairs with trace
            // row objs[i].
            pkIds = serviceHelper.GetSequenceInt64(Context, "T_ESS_LOGISTICS_STATUS", count).ToList();
            List<SqlObject> sqlObjs = new List<SqlObject>();
            // One parameterised statement text is reused for every row; only the parameter values
            // differ.
            string insertSql = string.Format(@"INSERT INTO T_ESS_LOGISTICS_STATUS (FLOGISTICSID,FOUTSTOCKID,FLOGCOMID,FCARRYCODE,FCARRYNUM,FODID,FENTERTIME,FORDERID) VALUES (@pkId,@outstockId,@compantyId,@code,@carryBillNo,@entryId,@date,@orderId)");
            for (int i = 0; i < count; i++)
            {
                long pkId = pkIds[i];
                long compantyId = Convert.ToInt64(objs[i]["FLOGCOMID"]);
                // FCODE comes from the left-joined logistics company table and may be null;
                // Convert.ToString then gives an empty string.
                string code = Convert.ToString(objs[i]["FCODE"]).ToString();
                string carryBillNo = Convert.ToString(objs[i]["FCARRYBILLNO"]).ToString();
                List<SqlParam> paras = new List<SqlParam>
                {
                    new SqlParam("@pkId", KDDbType.Int64, pkId),
                    new SqlParam("@outstockId", KDDbType.Int64, outStockId),
                    new SqlParam("@compantyId", KDDbType.Int64, compantyId),
                    new SqlParam("@code", KDDbType.String, code),
                    new SqlParam("@carryBillNo", KDDbType.String, carryBillNo),
                    new SqlParam("@entryId", KDDbType.Int64, entryId),
                    new SqlParam("@date", KDDbType.DateTime, ServiceHelper.GetService<ITimeService>().GetSystemDateTime(Context)),
                    new SqlParam("@orderId", KDDbType.Int64, orderId),
                };
                sqlObjs.Add(new SqlObject(insertSql, paras));
            }
            // All inserts are sent in one batch call after the loop.
            DBUtils.ExecuteBatch(Context, sqlObjs);

        }

        /// <summary>
        /// 出库单跟踪页签包含相关物流服务商信息(快递100)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="outStockId"></param>
        /// <returns></returns>
        private DynamicObjectCollection GetOutStockTraceByOutStockId(Context ctx, long outStockId)
        {
            // The left join keeps trace rows that have no matching logistics company, with FCODE
            // null for them.
            string sql = string.Format(@"SELECT FLOGCOMID,FCARRYBILLNO,FCODE FROM T_SAL_OUTSTOCKTRACE T LEFT JOIN T_BD_KD100LOGISTICSCOM C ON T.FLOGCOMID = C.FID WHERE T.FID = {0} ", outStockId);
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }

        /// <summary>
        /// 对应的销售出库单被反审核之后，反写状态为【未出库】，此时要删除已经写入的物流信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="outStockId"></param>
        private void RemoveLogistcsInfo(Context ctx, long outStockId)
        {
            // Removes every logistics row written for this outbound bill id, matching how
            // WriteBackLogisticsInfo keyed them.
            string sql = string.Format(@"DELETE FROM T_ESS_LOGISTICS_STATUS WHERE FOUTSTOCKID = {0}", outStockId);
            DBUtils.Execute(ctx, sql);
        }
    }
}
