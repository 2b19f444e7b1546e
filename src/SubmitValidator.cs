/*
 * Blocks submission of sale orders whose receipt plan does not balance. The validator collects the
 * distinct order ids and remembers each id's entity index. It then runs one query over the
 * receipt-plan table for all of them. For each plan row the query returns, it adds an error tied
 * to that order's entity index and to the receipt plan date field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    namespace SaleOrder
    {
        /// <summary>
        /// 销售订单提交验证插件
        /// </summary>
        public class SubmitValidator : AbstractValidator
        {
            public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
            {
                if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
                {
                    return;
                }
                // The ids are de-duplicated so the IN list holds each order once. The dictionary
                // keeps the index of the first entity seen for an id, and the Contains check
                // prevents a repeated Add, which would throw.
                List<long> ids = new List<long>();
                Dictionary<long, int> dataEntityIndexDict = new Dictionary<long, int>();
                long orderId;
                foreach (ExtendedDataEntity dataEntity in dataEntities)
                {
                    orderId = Convert.ToInt64(dataEntity["Id"]);        //单据头内码
                    if (!ids.Contains(orderId))
                    {
                        ids.Add(orderId);
                        dataEntityIndexDict.Add(orderId, dataEntity.DataEntityIndex);
                    }
                }

                #region 校验金额
                // The self-join sums advance and received amounts over rows at or before each BUY
                // row's sequence, so it yields running totals, e.g. rows with advance 100/50 and
                // received 100/30 give totals 150 and 130. A BUY row is returned when its running
                // totals differ, and one error is raised for each such row.
                string sql = string.Format(@"SELECT A.FSEQ,A.FID FROM T_SAL_ORDERPLAN A INNER JOIN 
                        (SELECT SUM(A.FRECADVANCEAMOUNT) AS FRECADVANCEAMOUNT,SUM(A.FRECAMOUNT) AS FRECAMOUNT,B.FID,B.FSEQ
                        FROM T_SAL_ORDERPLAN A INNER JOIN T_SAL_ORDERPLAN B ON A.FID=B.FID AND A.FSEQ<=B.FSEQ
                        WHERE B.FCONTROLSEND='BUY' AND A.FID=B.FID
                        GROUP BY B.FID,B.FSEQ) B ON A.FID=B.FID AND A.FSEQ=B.FSEQ WHERE B.FRECADVANCEAMOUNT<>B.FRECAMOUNT AND A.FID IN ({0}) AND A.FCONTROLSEND='BUY'", string.Join<long>(",", ids.ToArray()));
                // The IN list is joined from long values only, for example ids 101 and 205 give
                // "101,205". The reader is disposed when the block ends.
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
                {
                    long orderid;
                    while (reader.Read())
                    {
                        // Every returned FID came from the IN list, so the dictionary lookup finds
                        // the entity index recorded for that order.
                        orderid = Convert.ToInt64(reader["FID"]);
                        // One error is added for each unbalanced BUY row, so one order can get
                        // several errors. Each one carries row index 0 and names the failing plan
                        // sequence in its message.
                        validateContext.AddError(null, new ValidationErrorInfo(
                          "FReceivePlanDate",
                          Convert.ToString(orderid),
                          dataEntityIndexDict[orderid],
                          0,
                          "SaleOrder119",
                          string.Format(ResManager.LoadKDString("截止到第{0}行，“实收金额”合计不等于“应收金额”合计，不能提交。", "005129030001441", SubSystemType.SAL), Convert.ToString(reader["FSEQ"])),
                          "",
                          ErrorLevel.Error));
                    }
                }
                #endregion

               
            }
        }
    }


}
