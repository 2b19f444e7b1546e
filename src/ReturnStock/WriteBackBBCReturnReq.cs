/*
 * Runs after a write-back rule commits amounts from a sales return to a return request, and acts
 * only for rule SalReturnStock_BBCReturnReq_Stock with source form CP_BBCReturnReq. After
 * confirming that the request entry table exists, it recomputes the linked request entry's process
 * and sign status. It compares the requested base quantity with the returned total adjusted by
 * this row's quantity. It then rolls the statuses of all entries of that request up to the request
 * header. The two MERGE statements must run in this order, because the header roll-up reads the
 * entry statuses the first one writes.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.ReturnStock
{
    /// <summary>
    /// 销售退货单反写BBC退货申请单的反写规则服务端插件
    /// </summary>
    [Description("销售退货单反写BBC退货申请单的反写规则服务端插件")]
    public class WriteBackBBCReturnReq : AbstractBusinessFlowServicePlugIn
    {
        /// <summary>
        /// 提交后触发的事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            base.AfterCommitAmount(e);
            // The rule, source form and active row are only reachable through
            // WriteBackLogicEventArgs, hence the repeated casts.
            Form form = ((WriteBackLogicEventArgs)e).SourceBusinessInfo.GetForm();
            string sourceFormId = form.Id;
            if (!StringUtils.EqualsIgnoreCase("SalReturnStock_BBCReturnReq_Stock", ((WriteBackLogicEventArgs)e).Rule.Id)
                || !StringUtils.EqualsIgnoreCase("CP_BBCReturnReq", sourceFormId))
                return;

            // 判断数据库是否执行了补丁脚本新增了字段
            string sqlStr = "SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = 'T_ESS_RETURNREQENTRY'";
            // The reader only tests whether a row exists; with none, the method returns before any
            // write.
            using (IDataReader reader = DBUtils.ExecuteReader(this.Context, sqlStr))
            {
                if (!reader.Read())     //未升级补丁
                {
                    reader.Close();
                    return;
                }
                reader.Close();
            }
            // The rule row's DataEntity supplies BaseunitQty, the return row's quantity in base
            // units.
            WRule<Id> rule = ((WriteBackLogicEventArgs)e).WriteBackRuleRow as WRule<Id>;

            //审核、保存时累加退货数量，其他操作时扣减
            bool isAudit = StringUtils.EqualsIgnoreCase(base.OperationNumber, "Audit")
                                || StringUtils.EqualsIgnoreCase(base.OperationNumber, "Save");
            // Builds an SQL expression, not a number: returned total 4 with row quantity 3 gives
            // "FTOTALRETURNBASEQTY+3" on save or audit and "FTOTALRETURNBASEQTY-3" otherwise. The
            // stored total itself is not changed here.
            string qty = string.Format("FTOTALRETURNBASEQTY{0}{1}", isAudit ? "+" : "-", Convert.ToDecimal(rule.Row.DataEntity["BaseunitQty"]));

            StringBuilder sql = new StringBuilder();
            // The entry status is H/2 when the requested quantity exceeds the adjusted total and
            // that total is above zero, I/3 when the requested quantity is at most the total, else
            // C/1. Example: requested 10, total 4, row 3 on audit: 10 > 7 > 0 gives H/2; row 6
            // gives 10 <= 10, so I/3.
            sql = new StringBuilder(string.Format(@"MERGE INTO {0} T0 
                                        USING(                                            
                                            SELECT FENTRYID, 
                                                    CASE WHEN FRETURNREQBASEQTY>{1} AND {1}>0 THEN '{2}'
                                                    ELSE
                                                    CASE WHEN FRETURNREQBASEQTY<={1} THEN  '{3}' ELSE  '{4}' END
                                                    END FENTRYPROCESSSTATUS,
                                                    CASE WHEN FRETURNREQBASEQTY>{1} AND {1}>0 THEN '{5}'
                                                    ELSE
                                                    CASE WHEN FRETURNREQBASEQTY<={1} THEN  '{6}'  ELSE  '{7}' END
                                                    END  FENTRYSIGNSTATUS FROM {0} WHERE FENTRYID=@FENTRYID                                                                                                                                                                         
                                        ) TT ON (TT.FENTRYID = T0.FENTRYID )
                                        WHEN MATCHED THEN 
                                            UPDATE SET T0.FENTRYPROCESSSTATUS = TT.FENTRYPROCESSSTATUS,T0.FENTRYSIGNSTATUS=TT.FENTRYSIGNSTATUS"
                , "T_ESS_RETURNREQENTRY"//0
                , qty//1
                , "H" //2
                , "I" //3
                , "C" //4
                , "2" //5
                , "3" //6
                , "1"  //7
                ));
            DynamicObject sourceActiveRow = ((WriteBackLogicEventArgs)e).SourceActiveRow;
            // The source active row is the request entry whose statuses are rewritten.
            SqlParam param = new SqlParam("@FENTRYID", KDDbType.Int64, Convert.ToInt64(sourceActiveRow["Id"]));
            DBUtils.Execute(this.Context, sql.ToString(), param);

            sql = new StringBuilder(string.Format(@"MERGE INTO {0} T0 
                                USING(                                    
                                    SELECT FID, 
                                            CASE WHEN SUM(CASE WHEN FENTRYPROCESSSTATUS='{1}' THEN 1 ELSE  0 END ) >= 1 THEN '{1}'
                                            ELSE
                                            CASE WHEN SUM(CASE WHEN FENTRYPROCESSSTATUS='{2}' THEN 0 ELSE 1 END ) = 0 THEN  '{2}'  ELSE  '{3}' END
                                            END FDOCUMENTSTATUS,
                                            CASE WHEN SUM(CASE WHEN FENTRYSIGNSTATUS='{4}' THEN 1 ELSE  0 END ) >= 1 THEN '{4}'
                                            ELSE
                                            CASE WHEN SUM(CASE WHEN FENTRYSIGNSTATUS='{5}' THEN 0 ELSE 1 END ) = 0 THEN  '{5}'  ELSE  '{6}' END
                                            END FSIGNSTATUS FROM {7} WHERE FID=@FID                                                       
                                    GROUP BY FID                                                                                                                                                              
                                ) TT ON (TT.FID = T0.FID )
                                WHEN MATCHED THEN 
                                    UPDATE SET T0.FDOCUMENTSTATUS = TT.FDOCUMENTSTATUS,T0.FSIGNSTATUS=TT.FSIGNSTATUS"
                , "T_ESS_RETURNREQ"//0
                , "H"//1
                , "I"//2
                , "C"//3
                , "2"//4
                , "3"//5
                , "1"//6
                , "T_ESS_RETURNREQENTRY"));//7
            // The active row's parent is the request header, whose Id selects the entries to roll
            // up.
            param = new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(((DynamicObject)sourceActiveRow.Parent)["Id"]));

            DBUtils.Execute(this.Context, sql.ToString(), param);
        }

    }
}
