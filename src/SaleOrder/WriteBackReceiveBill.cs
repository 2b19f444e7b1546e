/*
 * Keeps the link table T_AR_ASSSALESORDER in step with a sales order's receipt plan, and validates
 * that plan before saving. On save, WriteBackForSave gathers the advance-receipt entry ids and
 * summed actual amounts from the plan's detail rows. It compares them with the link rows already
 * stored for the order, then deletes and/or inserts link rows. On delete, WriteBackForDelete
 * removes every link row of the order. Each write path appends UpdateSumAmount last, so
 * FASSTOTALAMOUNTFOR on T_AR_RECEIVEBILLENTRY is recomputed in the same batch.
 * SalesReceivePlanValidate chooses, by receipt condition and bill type, which of CheckDate,
 * CheckAmount and CheckAdvanceAmount run; each one adds errors to the shared ValidateContext.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrder
{
    public class WriteBackReceiveBill
    {
        /// <summary>
        /// Set by WriteBackForSave and WriteBackForDelete and read by every private write helper,
        /// so it holds the context passed to the most recent entry-point call.
        /// </summary>
        private Context ctx;

        /// <summary>
        /// For each order, the wanted set (lstEntryId, built from the plan) is compared with the
        /// stored set (recentryids, link rows with FASSBILLID equal to the order id). If both are
        /// empty nothing runs; if only the wanted set has ids they are inserted; if only stored ids
        /// exist they are deleted; if both have ids, stored rows are all deleted and wanted rows
        /// inserted. Example: stored {5,7}, wanted {7,9} deletes this order's rows for 5 and 7,
        /// then inserts 7 and 9 with fresh amounts.
        /// </summary>
        public void WriteBackForSave(EndOperationTransactionArgs e, Context contx)
        {
            ctx = contx;
            if (e.DataEntitys.Count() > 0)
            {
                List<long> lstEntryId;
                List<long> recentryids;
                Dictionary<long, decimal> docAmount;
                foreach (DynamicObject item in e.DataEntitys)
                {
                    // Recreated per order so ids and amounts from one order never carry into the
                    // next.
                    lstEntryId = new List<long>();
                    recentryids = new List<long>();
                    docAmount = new Dictionary<long, decimal>();
                    long billId = Convert.ToInt64(item["Id"]);
                    // Fills the list and dictionary together, so every id in lstEntryId has a key
                    // in docAmount; AddNewAssBill relies on that for payamounts[id].
                    GetJoinData(item, ref lstEntryId, ref docAmount);
                    string billno = Convert.ToString(item["BillNo"]);
                    // Only this order's link rows are read; rows other orders hold for the same
                    // receipt entries are left out of recentryids.
                    string sql = string.Format("SELECT FENTRYID FROM T_AR_ASSSALESORDER WHERE FASSBILLID={0}", billId);
                    DynamicObjectCollection entryids = DBUtils.ExecuteDynamicObject(ctx, sql);

                    if (entryids != null && entryids.Count > 0)
                    {
                        foreach (DynamicObject entry in entryids)
                        {
                            recentryids.Add(Convert.ToInt64(entry["FENTRYID"]));
                        }
                    }

                    if (recentryids.Count != 0 || lstEntryId.Count != 0)
                    {
                        if (recentryids.Count == 0 && lstEntryId.Count != 0)
                        {
                            //add
                            AddNewAssBill(lstEntryId, billId, billno, docAmount);
                        }
                        else if (recentryids.Count != 0 && lstEntryId.Count == 0)
                        {
                            //删除
                            DeleteAssBill(recentryids, billId);
                        }
                        else
                        {
                            //删除后add
                            DeleteAssBill(recentryids, billId);
                            AddNewAssBill(lstEntryId, billId, billno, docAmount);
                        }
                    }
                }
            }
        }

        public void WriteBackForDelete(EndOperationTransactionArgs e, Context contx)
        {
            ctx = contx;
            if (e.DataEntitys.Count() > 0)
            {
                foreach (DynamicObject item in e.DataEntitys)
                {
                    long billId = Convert.ToInt64(item["Id"]);
                    // The single-argument overload finds the entry ids itself, because the deleted
                    // order's plan is not read here.
                    DeleteAssBill(billId);
                }
            }
        }

        /// <summary>
        /// 收款单关联的收款计划的整单收款计划，获取所有关联明细实收金额的行数据
        /// </summary>
        /// <param name="item"></param>
        /// <param name="lstEntryId"></param>
        /// <param name="docAmount"></param>
        private void GetJoinData(DynamicObject item, ref List<long> lstEntryId, ref Dictionary<long, decimal> docAmount)
        {
            DynamicObjectCollection planentrys = (DynamicObjectCollection)item["SaleOrderPlan"];
            foreach (DynamicObject planentry in planentrys)
            {
                DynamicObjectCollection detailentrys = (DynamicObjectCollection)planentry["SAL_ORDERPLANENTRY"];
                foreach (DynamicObject detailentry in detailentrys)
                {
                    //关联的预收单明细id
                    long entryId = Convert.ToInt64(detailentry["ADVANCEENTRYID"]);
                    decimal payAmount = Convert.ToDecimal(detailentry["ActRecAmount"]);
                    if (lstEntryId.Contains(entryId))
                    {
                        docAmount[entryId] += payAmount;
                    }
                    else
                    {
                        lstEntryId.Add(entryId);
                        docAmount.Add(entryId, payAmount);
                    }
                }
            }
        }

        /// <summary>
        /// 新增关联预收单
        /// </summary>
        /// <param name="recentryIds"></param>
        /// <param name="billId"></param>
        /// <param name="billno"></param>
        /// <param name="payamounts"></param>
        private void AddNewAssBill(List<long> recentryIds, long billId, string billno, Dictionary<long, decimal> payamounts)
        {
            IDBService iserv = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>();
            List<string> lst = new List<string>();
            string strentry = string.Join(",", recentryIds);
            //清除可能存在的垃圾数据
            lst.Add(string.Format("DELETE T_AR_ASSSALESORDER  WHERE FENTRYID IN ({0}) AND FASSBILLID = 0", strentry));

            // The bill number is placed inside a quoted SQL literal, so single quotes are doubled;
            // a null number becomes an empty string.
            string safeBillNo = (billno ?? string.Empty).Replace("'", "''");
            foreach (long id in recentryIds)
            {
                // One sequence value is taken per entry, and seqid[0] fills both FDETAILID and
                // FSEQ.
                long[] seqid = iserv.GetSequenceInt64(ctx, "T_AR_ASSSALESORDER", 1).ToArray();
                // payamounts[id] throws KeyNotFoundException for an id with no key; GetJoinData's
                // paired filling keeps the two in step.
                lst.Add(string.Format(@"INSERT INTO T_AR_ASSSALESORDER(FENTRYID,FDETAILID,FSEQ,FASSBILLNO,FASSBILLID,FASSAMOUNTFOR)
                 VALUES({0},{1},{2},'{3}',{4},{5});",
                     id, seqid[0], seqid[0], safeBillNo, billId, Convert.ToDecimal(payamounts[id])));
            }
            UpdateSumAmount(lst, strentry);
            DBUtils.ExecuteBatch(ctx, lst);
        }

        /// <summary>
        /// 删除关联预收单
        /// </summary>
        /// <param name="recentryIds"></param>
        /// <param name="billId"></param>
        private void DeleteAssBill(List<long> recentryIds, long billId)
        {
            List<string> lst = new List<string>();
            string strentry = string.Join(",", recentryIds);
            // strentry must not be empty or the IN list is invalid; WriteBackForSave calls this
            // only when recentryids has items.
            lst.Add(string.Format("DELETE T_AR_ASSSALESORDER WHERE FENTRYID in ({0}) AND FASSBILLID={1}", strentry, billId));
            UpdateSumAmount(lst, strentry);
            DBUtils.ExecuteBatch(ctx, lst);
        }

        /// <summary>
        /// 更新关联预收单
        /// </summary>
        /// <param name="recentryIds"></param>
        /// <param name="billId"></param>
        /// <param name="payamounts"></param>
        private void UpdateAssBill(List<long> recentryIds, long billId, Dictionary<long, decimal> payamounts)
        {
            string strentry = string.Join(",", recentryIds);
            List<string> lst = new List<string>();
            foreach (long id in recentryIds)
            {
                lst.Add(string.Format("UPDATE T_AR_ASSSALESORDER SET FASSAMOUNTFOR= {0} WHERE FENTRYID={1} AND FASSBILLID = {2};",
                    Convert.ToDecimal(payamounts[id]), id, billId));
            }
            UpdateSumAmount(lst, strentry);
            DBUtils.ExecuteBatch(ctx, lst);
        }


        /// <summary>
        /// 删除关联预收单
        /// </summary>
        /// <param name="billId"></param>
        private void DeleteAssBill(long billId)
        {
            List<long> entryids = new List<long>();
            List<string> lst = new List<string>();
            string sql = string.Format("SELECT FENTRYID FROM T_AR_ASSSALESORDER WHERE FASSBILLID={0}", billId);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    entryids.Add(Convert.ToInt64(reader["FENTRYID"]));
                }

                reader.Close();
            }

            // With no linked rows nothing is executed, which also keeps UpdateSumAmount from
            // getting an empty IN list.
            if (entryids.Count > 0)
            {
                // Queued before the recompute so the sums exclude the rows being removed.
                lst.Add(string.Format("DELETE T_AR_ASSSALESORDER WHERE  FASSBILLID={0}", billId));

                string strentry = string.Join(",", entryids);
                UpdateSumAmount(lst, strentry);
                DBUtils.ExecuteBatch(ctx, lst);
            }
        }

        /// <summary>
        /// 更新收款单分录关联合计实收金额
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="strentry"></param>
        private void UpdateSumAmount(List<string> lst, string strentry)
        {
            lst.Add(string.Format("UPDATE  T_AR_RECEIVEBILLENTRY AS T1 SET FASSTOTALAMOUNTFOR =(SELECT isnull(sum(FASSAMOUNTFOR),0) FROM T_AR_ASSSALESORDER T2 WHERE T1.FENTRYID=T2.FENTRYID )  WHERE FENTRYID IN ({0})", strentry));
        }

        /// <summary>
        /// 检查实收金额是否超出关联预收单金额
        /// </summary>
        /// <param name="item">收款计划实体数据</param>
        /// <param name="ctx"></param>
        /// <param name="validateContext"></param>
        public void SalesReceivePlanValidate(ExtendedDataEntity item, ref ValidateContext validateContext, Context ctx)
        {
            //业务类型
            string billTypeId = Convert.ToString(item.DataEntity["BillTypeID_Id"]);
            #region 校验收款计划分录的合法性
            //收款计划分录
            DynamicObjectCollection planentrys = (DynamicObjectCollection)item["SaleOrderPlan"];
            // For SAL_XORDER the id comes from PKIdX; CheckAdvanceAmount excludes this id's own
            // link rows so the order's previous links do not count against it.
            long billId = StringUtils.EqualsIgnoreCase(Convert.ToString(item["FFormId"]), "SAL_XORDER") ? Convert.ToInt64(item["PKIdX"]) : Convert.ToInt64(item["Id"]);

            //无收款计划无需校验
            if (planentrys == null || planentrys.Count <= 0)
            {
                return;
            }

            // Reads the first finance row's condition, so SaleOrderFinance must have at least one
            // row; a null condition turns all three flags false.
            DynamicObject rowCondition = ((DynamicObjectCollection)item["SaleOrderFinance"])[0]["RecConditionId"] as DynamicObject;
            //收款条件  日期类型是 - 收到款日期
            bool dateTypeFlag = rowCondition != null && Convert.ToInt16(rowCondition["AccountTimeJudge"]) == 2;
            //收款条件  付款方式是 - 按计划收款
            bool recStandardFlag = rowCondition != null && Convert.ToInt16(rowCondition["RECMETHOD"]) == 1;
            //收款条件  付款方式是 - 按预收收款
            bool recBeforeFlag = rowCondition != null && Convert.ToInt16(rowCondition["RECMETHOD"]) == 3;

            // The date-order check runs before, and regardless of, the early returns below.
            if (dateTypeFlag)
            {
                //收款条件  日期类型是 - 收到款日期
                if (recStandardFlag)
                {
                    //收款条件  付款方式是 - 按计划收款
                    CheckDate(planentrys, item, ref validateContext);
                }
            }

            // A matching bill type with receipt method 3 skips both amount checks.
            if (StringUtils.EqualsIgnoreCase(billTypeId, "a300e2620037435492aed9842875b451"))
            {
                //付款是预收-收款计划处理正常操作
                if (recBeforeFlag)
                {
                    return;
                }
            }
            // For SAL_XORDER the same skip applies to BillTypeIdX, and a non-blank PARTOFENTRYIDS
            // on the first finance row also skips both amount checks.
            if (StringUtils.EqualsIgnoreCase(Convert.ToString(item.DataEntity["FFormId"]), "SAL_XORDER"))
            {
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(item.DataEntity["BillTypeIdX"]), "a300e2620037435492aed9842875b451"))
                {
                    //付款是预收-收款计划处理正常操作
                    if (recBeforeFlag)
                    {
                        return;
                    }
                }
                DynamicObjectCollection saleOrderFinance = item.DataEntity["SaleOrderFinance"] as DynamicObjectCollection;
                if (saleOrderFinance != null && saleOrderFinance[0]["PARTOFENTRYIDS"] != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(saleOrderFinance[0]["PARTOFENTRYIDS"])))
                {
                    return;
                }
            }

            //校验实收金额
            CheckAmount(planentrys, item, ref validateContext);
            #endregion
            #region 校验可用的预收款额
            //校验可用的预收款额
            CheckAdvanceAmount(planentrys, item, ref validateContext, billId, ctx);
            #endregion
        }

        /// <summary>
        /// 检查可用的预收款额
        /// </summary>
        /// <param name="planentrys">收款计划DynamicObject集合</param>
        /// <param name="item">收款计划实体数据</param>
        /// <param name="ctx"></param>
        /// <param name="validateContext"></param>
        private void CheckAdvanceAmount(DynamicObjectCollection planentrys, ExtendedDataEntity item, ref ValidateContext validateContext, long billId, Context ctx)
        {
            bool flag = false;
            StringBuilder strSql = new StringBuilder();
            //收款计划关联的预收明细
            Dictionary<string, decimal> recAdvanceAmount = new Dictionary<string, decimal>();
            for (int i = 0; i < planentrys.Count; i++)
            {
                DynamicObject entry = planentrys[i];
                #region 1.校验可用的预收款额
                DynamicObjectCollection detailentrys = (DynamicObjectCollection)entry["SAL_ORDERPLANENTRY"];

                for (int j = 0; j < detailentrys.Count; j++)
                {
                    //对比每条关联的预收明细和收款单关联的预收信息
                    DynamicObject detailentry = detailentrys[j];
                    decimal actamount = Convert.ToDecimal(detailentry["ActRecAmount"]);
                    decimal remainamount = Convert.ToDecimal(detailentry["RemainAmount"]);
                    string entryId = Convert.ToString(detailentry["ADVANCEENTRYID"]);
                    string advanceNo = Convert.ToString(detailentry["AdvanceNo"]);
                    if (recAdvanceAmount.ContainsKey(entryId))
                    {
                        decimal oldvalue = Convert.ToDecimal(recAdvanceAmount[entryId]);
                        //之前已经标记过了,和之前的值对比
                        recAdvanceAmount[entryId] = oldvalue - actamount;
                        if (oldvalue < actamount)
                        {
                            validateContext.AddError(null,
                                new ValidationErrorInfo(
                                    "FReceivePlanAmount",
                                    "",
                                    item.DataEntityIndex,
                                    item.RowIndex,
                                    "SaleOrder008",
                                    string.Format(ResManager.LoadKDString("整单收款计划分录行{0}，关联的预收单号{1},实收金额大于未关联金额。请到实收明细中调整", "005129030001072", SubSystemType.SCM), (i + 1).ToString(), advanceNo),
                                    "",
                                    ErrorLevel.Error));
                            flag = true;
                        }
                    }
                    else
                    {
                        recAdvanceAmount.Add(entryId, remainamount - actamount);
                    }

                    // Each SELECT subtracts only this detail's actual amount and the links of
                    // other orders from the receipt entry's FRECTOTALAMOUNTFOR, then is joined to
                    // the next by UNION.
                    strSql.AppendFormat(" SELECT FRECTOTALAMOUNTFOR-({0})-(SELECT isnull(sum(FASSAMOUNTFOR),0) FROM T_AR_ASSSALESORDER WHERE FENTRYID={1} AND FASSBILLID<>{2}) AS FREMAINAMOUNT,FSEQ,'{3}' AS FBILLNO FROM T_AR_RECEIVEBILLENTRY WHERE  FENTRYID={4} ", actamount, entryId, billId, advanceNo.Replace("'", "''"), entryId);
                    strSql.Append(" UNION ");
                }
                #endregion
            }
            #region 再二次检验下数据库中的数据 余下可用于收款计划的不能是负数
            // The database check runs only when the in-memory stage found no error and at least
            // one SELECT was appended.
            if (!flag && strSql.Length > 1)
            {
                // Strips the trailing "UNION " keyword left after the last SELECT.
                strSql.Remove(strSql.Length - 6, 6).ToString();
                using (IDataReader dr = DBUtils.ExecuteReader(ctx, strSql.ToString()))
                {
                    while (dr.Read())
                    {
                        // Any single negative remainder adds error SaleOrder009 with that receipt
                        // bill number and entry sequence.
                        if (Convert.ToDecimal(dr["FREMAINAMOUNT"]) < 0)
                        {
                            //只要有一条数据算出来关联的预收款不正常，就报错
                            validateContext.AddError(null,
                               new ValidationErrorInfo(
                                   "FReceivePlanAmount",
                                   "",
                                   item.DataEntityIndex,
                                   item.RowIndex,
                                   "SaleOrder009",
                                   string.Format(ResManager.LoadKDString("整单收款计划关联的预收单号{0},分录{1},实收金额大于未关联金额。请到实收明细中调整", "005129030001075", SubSystemType.SCM), Convert.ToString(dr["FBILLNO"]), Convert.ToString(dr["FSEQ"])),
                                   "",
                                   ErrorLevel.Error));
                        }
                    }
                    dr.Close();
                }
            }
            #endregion
        }
        /// <summary>
        /// 检查到期日期
        /// </summary>
        /// <param name="planentrys"></param>
        /// <param name="item"></param>
        /// <param name="validateContext"></param>
        private void CheckDate(DynamicObjectCollection planentrys, ExtendedDataEntity item, ref ValidateContext validateContext)
        {
            // Each MustDate is compared with the last date that passed; row 0 seeds prevDate, so
            // it never fails.
            DateTime prevDate = KDTimeZone.MinSystemDateTime;
            for (int i = 0; i < planentrys.Count; i++)
            {
                DynamicObject entry = planentrys[i];
                if (i == 0)
                {
                    prevDate = Convert.ToDateTime(entry["MustDate"]);
                }
                DateTime nowdate = Convert.ToDateTime(entry["MustDate"]);
                // A failing row does not advance prevDate, so later rows are still compared with
                // the last valid date. Example: dates 1st, 10th, 5th, 8th flag rows 3 and 4, since
                // 8th is before 10th.
                if (prevDate > nowdate)
                {
                    //到期日的值必须大于等于上一行分录行到期日
                    validateContext.AddError(null,
                            new ValidationErrorInfo(
                                    "FReceivePlanDate",
                                    "",
                                    item.DataEntityIndex,
                                    item.RowIndex,
                                    "SaleOrder007",
                                    string.Format(ResManager.LoadKDString("整单收款计划分录行{0}，到期日的值必须大于等于上一行分录行到期日。", "005129030001078", SubSystemType.SCM), (i + 1).ToString()),
                                    "",
                                     ErrorLevel.Error));
                }
                else
                {
                    prevDate = nowdate;
                }
            }
        }

        /// <summary>
        /// Runs two checks. First, the sum of absolute RecAdvanceAmount over plan rows must exactly
        /// equal the absolute BillAllAmount of the first finance row. Second, per settlement
        /// organisation, the summed detail actual amounts must have matching sales lines and must
        /// not exceed those lines' AllAmount total.
        /// </summary>
        private void CheckAmount(DynamicObjectCollection planentrys, ExtendedDataEntity item, ref ValidateContext validateContext)
        {
            //(2)收款单【收款计划-应收金额】合计应等于收款单【收款财务方式-销售价税金额合计】；
            //(3)【收款计划-整单收款计划-本单实收】>=明细信息中对应同结算组织的各行价税合计的合计值

            //收款单结算组织字典 存储key-id,value-name
            Dictionary<long, string> settleOrgIdDir = new Dictionary<long, string>();
            //收款计划-整单收款计划-本单实收 key为组织Id
            Dictionary<long, decimal> res = new Dictionary<long, decimal>();
            //收款单销售明细价税合计 key为组织Id
            Dictionary<long, decimal> saleEntryAmountDir = new Dictionary<long, decimal>();

            long key = 0;
            string settleOrgName = "";
            decimal sumRes = 0;
            for (int i = 0; i < planentrys.Count; i++)
            {
                DynamicObject entry = planentrys[i];
                // 整单收款计划预收收款比例合计
                sumRes += Math.Abs(Convert.ToDecimal(entry["RecAdvanceAmount"]));
                var planEntry = entry["SAL_ORDERPLANENTRY"] as DynamicObjectCollection;

                foreach (var dy in planEntry)
                {
                    key = Convert.ToInt64(dy["SettleOrgId_Id"]);

                    // Details without a settlement organisation (id 0) are left out of the
                    // per-organisation sums.
                    if (key != 0)
                    {
                        if (res.Keys.Contains(key))
                        {
                            res[key] += Convert.ToDecimal(dy["ActRecAmount"]);
                        }
                        else
                        {
                            // The name is captured only when an organisation is first seen, so
                            // later error messages can show it; a null organisation reference
                            // gives an empty name.
                            settleOrgName = dy["SettleOrgId"] == null ? "" : Convert.ToString((dy["SettleOrgId"] as DynamicObject)["Name"]);
                            settleOrgIdDir.Add(key, settleOrgName);
                            res.Add(key, Convert.ToDecimal(dy["ActRecAmount"]));
                        }
                    }
                }
            }

            var saleOrderEntry = item.DataEntity["SaleOrderEntry"] as DynamicObjectCollection;
            // Sales lines are summed for every organisation id, including 0, with no filter.
            foreach (var orderEntry in saleOrderEntry)
            {
                key = Convert.ToInt64(orderEntry["SettleOrgId_Id"]);
                if (saleEntryAmountDir.Keys.Contains(key))
                {
                    saleEntryAmountDir[key] += Convert.ToDecimal(orderEntry["AllAmount"]);
                }
                else
                {
                    saleEntryAmountDir.Add(key, Convert.ToDecimal(orderEntry["AllAmount"]));
                }
            }

            var sumAmount = Math.Abs(Convert.ToDecimal((item["SaleOrderFinance"] as DynamicObjectCollection)[0]["BillAllAmount"]));

            //校验(2)-收款计划应收金额合计不等于收款财务方式-销售价税金额合计
            if (sumRes != sumAmount)
            {
                validateContext.AddError(null,
                     new ValidationErrorInfo(
                             "FReceivePlanAmount",
                             "",
                             item.DataEntityIndex,
                             item.RowIndex,
                             "SaleOrder009",
                             ResManager.LoadKDString("整单收款计划应收金额合计不等于整单价税合计，不允许保存。", "005129030001081", SubSystemType.SCM),
                             "",
                             ErrorLevel.Error));
            }

            // With no sales lines or no organisation-bearing details, the per-organisation checks
            // are skipped.
            if (res.Count > 0 && saleEntryAmountDir.Count > 0)
            {
                // 校验(3)-整单收款计划本单实收>明细结算组织各行价税合计
                foreach (var dy in res)
                {
                    // 校验收款计划的结算组织与同一结算组织的本单实收金额和销售明细的价税合计
                    if (dy.Value > 0 && !saleEntryAmountDir.ContainsKey(dy.Key))
                    {
                        validateContext.AddError(null,
                            new ValidationErrorInfo(
                                    "FReceivePlanAmount",
                    "",
                    item.DataEntityIndex,
                    item.RowIndex,
                    "SaleOrder011",
                    string.Format(ResManager.LoadKDString("收款计划关联预收收款单的结算组织与分录结算组织【{0}】不一致，不允许保存。", "005129000039013", SubSystemType.SCM), settleOrgIdDir[dy.Key]),
                    "",
                   ErrorLevel.Error));
                    }
                    else if (dy.Value > 0 && saleEntryAmountDir.ContainsKey(dy.Key) && dy.Value > saleEntryAmountDir[dy.Key])
                    {
                        validateContext.AddError(null,
                            new ValidationErrorInfo(
                                "FReceivePlanAmount",
                                    "",
                                    item.DataEntityIndex,
                                    item.RowIndex,
                                    "SaleOrder010",
                                    string.Format(ResManager.LoadKDString("结算组织【{0}】的收款计划实收金额之和【{1}】大于明细信息中该结算组织下所有行的价税合计之和【{2}】，不允许保存。", "005129000020277", SubSystemType.SCM), settleOrgIdDir[dy.Key], res[dy.Key], saleEntryAmountDir[dy.Key]),
                        "",
                       ErrorLevel.Error));
                    }
                }
            }
        }
    }
}
