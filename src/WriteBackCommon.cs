/*
 * Static helpers used by sales service plug-ins to write quantities and logistics data back to
 * source documents. One group recomputes a sales order row's remaining outbound quantity, in base
 * units and then in the row's own unit, using the unit conversion service. A second group picks
 * consignment settlement link IDs out of outbound and return bills and then prorates the settled
 * stock-out and return quantities down to detail rows and back up to settlement entries with MERGE
 * statements inside transactions. A third group expands outbound trace rows into logistics records
 * for delivery notices and sales orders, removes duplicates, stages them in a session temp table
 * and merges them into the two trace tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Data;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;

using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// Has no instance state; every member is static and gets its context and data from its
    /// arguments.
    /// </summary>
    public class WriteBackCommon
    {
        /// <summary>
        /// 回写销售订单单据体执行情况中出库未执行/退货未执行数量 
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="dySrcRow">源单行对象</param>
        /// <param name="strBillType">单据类型</param>
        public static void WriteBackSORemainQty(Context ctx, DynamicObject dySrcRow,string strBillType)
        {
            #region 变量定义
            // Stays empty when the material or its base collection is missing, so the non-"6"
            // branch below clamps the result at zero.
            string strErpClsID = "";
            #endregion

            #region 获取产品的业务类型

            // Reads the material's ERP class from the first MaterialBase row, when the row object
            // carries one.
            DynamicObject dyMaterial = dySrcRow["MaterialId"] as DynamicObject;
            DynamicObjectCollection colsMaterialBase = null == dyMaterial ? null : dyMaterial["MaterialBase"] as DynamicObjectCollection;
            if (colsMaterialBase != null && colsMaterialBase.Count > 0)
            {
                strErpClsID = Convert.ToString(colsMaterialBase[0]["ErpClsID"]);
            }


            #endregion

            #region 初始化
            // Convert.ToString turns a null value into an empty string, so the ToUpperInvariant
            // call below does not fail on rows with no return type.
            string sReturnType = Convert.ToString(dySrcRow["ReturnType"]);
            decimal decBaseRemainOutQty = 0.0m;
            #endregion

            #region 回写 可执行数量

            // Plain outbound case: remaining = ordered − shipped + already returned. For example,
            // 10 − 7 + 2 = 5, and 10 − 13 + 0 = −3 before the clamp below.
            decBaseRemainOutQty = Convert.ToDecimal(dySrcRow["BaseUnitQty"])
                                       - Convert.ToDecimal(dySrcRow["BaseStockOutQty"])
                                       + Convert.ToDecimal(dySrcRow["BaseReBackQty"]);

            //BaseUnitQty：基本单位数量
            //BaseReturnQty ：退货数量
            //BaseReBackQty ： 已退数量
            if (sReturnType.ToUpperInvariant() == "RETURN" && strBillType == "a300e2620037435492aed9842875b451")   //退货计算 
            {
                // Return case, only for that one bill type: the result is the negated outstanding
                // return amount. For example, BaseUnitQty −10, BaseReturnQty 4 and BaseReBackQty 1
                // give −(10 − 4 + 1) = −7. This branch skips the clamping in the else branch.
                decBaseRemainOutQty = 0 -
                     (Math.Abs(Convert.ToDecimal(dySrcRow["BaseUnitQty"])) - Convert.ToDecimal(dySrcRow["BaseReturnQty"])
                      + Convert.ToDecimal(dySrcRow["BaseReBackQty"]));
            }
            else
            {
                // For a negative result such as −3, other materials get 0, while class "6"
                // materials get −1, and anything from −1 upward is kept as it is.
                if (strErpClsID != "6") //物料的来源不是虚拟件
                    //可执行数量为负数，则将其置为0
                    decBaseRemainOutQty = decBaseRemainOutQty < 0.0m ? 0.0m : decBaseRemainOutQty;
                else
                    decBaseRemainOutQty = decBaseRemainOutQty < -1.0m ? -1.0m : decBaseRemainOutQty; //物料的来源为虚拟件时可出库数量为-1时则不控制累计值
            }

            // The base-unit value is stored first, and the row-unit value is then derived from it.
            dySrcRow["BaseRemainOutQty"] = decBaseRemainOutQty;

            // The converter goes from the base unit to the row's unit, so RemainOutQty is
            // expressed in the unit the row was entered in.
            UnitConvert unitConvert = GetUnitConvertRate(ctx, dySrcRow);
            dySrcRow["RemainOutQty"] = unitConvert.ConvertQty(decBaseRemainOutQty,"");
            #endregion
        }

        /// <summary>
        /// 获取单位换算率对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dySrcRow"></param>
        /// <returns></returns>
        public static UnitConvert GetUnitConvertRate(Context ctx, DynamicObject dySrcRow)
        {
            // Missing IDs become 0 and are passed to the conversion service unchanged.
            long herMaterialId = (dySrcRow["MaterialId_Id"] == null) ? 0 : Convert.ToInt64(dySrcRow["MaterialId_Id"]);
            // This checks that the property exists on the row type, not whether its value is null,
            // because some row types have no UnitId field at all.
            long herSrcUnitId = (dySrcRow.DynamicObjectType.Properties.Contains("UnitId_Id")) ? Convert.ToInt64(dySrcRow["UnitId_Id"]) : 0;
            long herdetsUnitId = (dySrcRow["BaseUnitId_Id"] == null) ? 0 : Convert.ToInt64(dySrcRow["BaseUnitId_Id"]);

            // The base unit is the source and the row unit is the destination, which is the
            // reverse of the variable names. WriteBackSORemainQty relies on this order.
            IUnitConvertService unitConvertService = ServiceHelper.GetUnitConvertService();
            UnitConvert _unitConvert = unitConvertService.GetUnitConvertRate(ctx,
                new GetUnitConvertRateArgs
                {
                    MaterialId = herMaterialId,
                    SourceUnitId = herdetsUnitId,
                    DestUnitId = herSrcUnitId
                });

            return _unitConvert;
        }


        /// <summary>
        /// 获取多计量单位的单位换算率对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="matMasterId"></param>
        /// <param name="sourceUnitId"></param>
        /// <param name="destUnitId"></param>
        /// <returns></returns>
        public static UnitConvert GetMutiUnitConvertRate(Context ctx, long matMasterId, long sourceUnitId, long destUnitId)
        {

            // This variant keys the lookup by the material master ID (MasterId) rather than by the
            // organisation-level MaterialId, for callers that already hold a master ID and both
            // unit IDs.
            IUnitConvertService unitConvertService = ServiceHelper.GetUnitConvertService();
            UnitConvert _unitConvert = unitConvertService.GetUnitConvertRate(ctx,
                new GetUnitConvertRateArgs
                {
                    MasterId = matMasterId,
                    SourceUnitId = sourceUnitId,
                    DestUnitId = destUnitId
                });

            return _unitConvert;
        }

        /// <summary>
        /// 获取寄售代销结算选单单据体内码列表//20200428  出入库控制已发、已退数量回写寄售结算单
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="DataEntitys"></param>
        /// <param name="OperateType"></param>
        /// <returns></returns>
        public static List<long> GetConsignmentSettleSelBillEntryIds(Context ctx, DynamicObject[] DataEntitys, int OperateType)
        {
            // Null or empty input gives null rather than an empty list; the two write-back methods
            // below accept either.
            if (DataEntitys == null || DataEntitys.Count() < 1)
            {
                return null;
            }
            // Collects link source IDs (SId), which are consignment settlement selection row entry
            // IDs. Duplicates are possible and are removed later with Distinct.
            List<long> lstSettleSelRowFIds = new List<long>();
            DynamicObjectCollection dyEntryCol = null;
            DynamicObjectCollection dyRowCol = null;
            foreach (var dyItem in DataEntitys)
            {
                // Only bills of the two listed bill types are considered; every other bill is
                // skipped before any service call.
                string strBillTypeID = dyItem["BillTypeID_Id"] != null ? Convert.ToString(dyItem["BillTypeID_Id"]) : "";
                if (!StringUtils.EqualsIgnoreCase(strBillTypeID, "ea4889bc7c004230babdbe8f6ef889b7")
                    && !StringUtils.EqualsIgnoreCase(strBillTypeID, "0dda70fa0c55451ab1d40d3f78400a4f"))
                    continue;

                //20210607 寄售结算回写出庫未出库数量控制受参数 [库存参数-保存时需更新库存现存量] 控制，代销销售出库单（0dda70fa0c55451ab1d40d3f78400a4f）赞不考虑
                #region 20210607 寄售结算回写出庫未出库数量控制受参数 [库存参数-保存时需更新库存现存量] 控制，代销销售出库单（0dda70fa0c55451ab1d40d3f78400a4f）赞不考虑
                long stockOrgID = dyItem["StockOrgId_Id"] != null ? Convert.ToInt64(dyItem["StockOrgId_Id"]) : 0;
                // The stock parameter is read once per bill for that bill's stock organisation,
                // and the common service is closed right after each read.
                var comService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(ctx);
                var parameterObj = comService.GetSystemProfile(ctx, stockOrgID, "STK_StockParameter", "UpdateStockPoint", false);
                string strUpdateStockMethod = Convert.ToString(parameterObj);
                Kingdee.K3.SCM.Contracts.ServiceFactory.CloseService(comService);

                // A bill counts only when the parameter value matches OperateType, that is "1"
                // with 1 or "2" with 2. Any other value, including an empty one, skips the bill.
                if (!(strUpdateStockMethod == "2" && OperateType == 2
                     || strUpdateStockMethod == "1" && OperateType == 1))
                    continue;
                #endregion

                // The entry collection is chosen by form ID, outbound or return, because the two
                // forms name their entry collections differently.
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(dyItem["FFormId"]), "SAL_OUTSTOCK"))
                {
                    dyEntryCol = dyItem["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                }
                else if (StringUtils.EqualsIgnoreCase(Convert.ToString(dyItem["FFormId"]), "SAL_RETURNSTOCK"))
                {
                    dyEntryCol = dyItem["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                }

                if (dyEntryCol == null || dyEntryCol.Count < 1)
                    continue;
                string strSrcBillTypeID = "";
                foreach (var itemEntry in dyEntryCol)
                {
                    // Outbound entries keep the source form in SrcType and return entries keep it
                    // in SrcBillTypeID. Only entries sourced from SAL_ConsignmentSettle
                    // contribute.
                    strSrcBillTypeID = StringUtils.EqualsIgnoreCase(Convert.ToString(dyItem["FFormId"]), "SAL_OUTSTOCK") ?
                        Convert.ToString(itemEntry["SrcType"]) : Convert.ToString(itemEntry["SrcBillTypeID"]);
                    if (!StringUtils.EqualsIgnoreCase(strSrcBillTypeID, "SAL_ConsignmentSettle"))
                        continue;
                    // Each link row of a qualifying entry adds its SId, so an entry linked to two
                    // settlement rows adds two IDs.
                    dyRowCol = itemEntry["FEntity_Link"] as DynamicObjectCollection;
                    foreach (var itemRow in dyRowCol)
                    {
                        lstSettleSelRowFIds.Add(Convert.ToInt64(itemRow["SId"]));//寄售结算单选单分录内码
                    }
                }
            }
            // May be empty even when bills were passed, if none passed the filters.
            return lstSettleSelRowFIds;
        }

        /// <summary>
        /// 更新寄售代销结算单已出库数量
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstSettleSelRowFIds"></param>
        public static void WriteBackConsignmentSettleOutStockQty(Context ctx, List<long> lstSettleSelRowFIds)
        {
            //20200428  出入库控制已发数量回写寄售结算单
            if (lstSettleSelRowFIds == null || lstSettleSelRowFIds.Count < 1)
            {
                return;
            }
            // Both statements are collected first and then run as one batch in one transaction, so
            // the detail update and the entry totals change together.
            List<SqlParam> para = new List<SqlParam>();
            List<SqlObject> sqlList = new List<SqlObject>();

            //更新已出库数量关系表
            if (lstSettleSelRowFIds.Count > 0)
            {
                // Step one prorates each settlement row's stock-out quantity onto its detail rows
                // by settle-quantity share. For example, row stock-out 30, row base settle qty 60
                // and detail base settle qty 20 give 30 × 20 / 60 = 10. A zero row settle quantity
                // uses a factor of 1. Only rows whose entry ID appears in @FID are touched.
                string strSql = "";

                #region
                //0418 回写已发数量应按照出库单/退货单对结算单的关联数量分子比结算单结算数量（出库成比例关系） T_SAL_CONSIGSETTLEENTRY.FBASESTOCKOUTQTY  T_SAL_CONSIGSETTLEENTRY_R.FOUTQTY
//回写已退数量应按照退货单对结算单的关联数量分子比结算单结算数量（退货成比例关系）T_SAL_CONSIGSETTLEENTRY.FBASERETURNQTY	T_SAL_CONSIGSETTLEENTRY_R.FRETURNQTY
//顺序是，契约更新T_SAL_CONSIGSETTENTRYDEL的FBASEOUTQTY（出库时）、FOUTQTY（出库时），再根据更新后的T_SAL_CONSIGSETTENTRYDEL的FBASEOUTQTY（退货时）、FOUTQTY（退货时）
//再回写到T_SAL_CONSIGSETTLEENTRY.FBASESTOCKOUTQTY、T_SAL_CONSIGSETTLEENTRY.FSTOCKOUTQTY。
                #endregion
                strSql = @"MERGE INTO T_SAL_CONSIGSETTENTRYDEL TT Using                        
                        (SELECT D.FDetailId
                            ,SR.FBASESTOCKOUTQTY*(CASE WHEN S.FBaseSettleQty=0 THEN 1 ELSE D.FBaseSettleQty/S.FBaseSettleQty END) as FBASESTOCKOUTQTY
                            ,SR.FSTOCKOUTQTY*(CASE WHEN S.FSettleQty=0 THEN 1 ELSE D.FSettleQty/S.FSettleQty END) as FSTOCKOUTQTY                       
                            from T_SAL_CONSIGSETTENTRYDEL D
                            inner join T_SAL_CONSIGSETTENTRYROW S on D.FROWID=S.FROWID
                            inner join T_SAL_CONSIGSETTENTRYROW_R SR on S.FENTRYID=SR.FENTRYID 
                            inner join TABLE(fn_StrSplit(@FID, ',',1)) T on T.FId=S.FEntryId
                        ) ST ON (TT.FDetailId=ST.FDetailId)
                        WHEN MATCHED THEN UPDATE SET TT.FBASEOUTQTY=ST.FBASESTOCKOUTQTY,TT.FOutQty=ST.FSTOCKOUTQTY";

                // Distinct removes repeated IDs before they are sent as the @FID list that
                // fn_StrSplit turns into rows.
                para.Clear();
                para.Add(new SqlParam("@FID", KDDbType.String, lstSettleSelRowFIds.Distinct().ToArray()));
                sqlList.Add(new SqlObject(strSql, para));

                // Step two sums the detail quantities per settlement entry. It must run after step
                // one because it reads the FBASEOUTQTY and FOUTQTY values written there. Its
                // grouping covers every detail row of each entry, not only the rows from this
                // call.
                strSql = @"MERGE INTO T_SAL_CONSIGSETTLEENTRY_R TT Using 
                        (SELECT D.FENTRYID, sum(D.FBASEOUTQTY) as FBASESTOCKOUTQTY,sum(D.FOUTQTY) as FSTOCKOUTQTY
	                        FROM T_SAL_CONSIGSETTENTRYDEL D	 Group by D.FENTRYID
                        ) ST ON (TT.FENTRYID=ST.FENTRYID)
                    WHEN MATCHED THEN UPDATE SET TT.FBASESTOCKOUTQTY=ST.FBASESTOCKOUTQTY,TT.FSTOCKOUTQTY=ST.FSTOCKOUTQTY";
                para.Clear();
                para.Add(new SqlParam("@FID", KDDbType.String, lstSettleSelRowFIds.Distinct().ToArray()));
                sqlList.Add(new SqlObject(strSql, para));
            }



            // The Required option joins any ambient transaction. Without Complete the batch would
            // roll back with it.
            using (var tx = new KDTransactionScope(TransactionScopeOption.Required))
            {
                DBUtils.ExecuteBatch(ctx, sqlList);

                tx.Complete();
            }
        }

        /// <summary>
        /// 更新寄售代销结算单已退数量
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstSettleSelRowFIds"></param>
        public static void WriteBackConsignmentSettleReturnQty(Context ctx, List<long> lstSettleSelRowFIds)
        {
            //20200511 控制已退数量回写寄售结算单
            if (lstSettleSelRowFIds == null || lstSettleSelRowFIds.Count < 1)
            {
                return;
            }

            if (lstSettleSelRowFIds.Count > 0)
            {
                string strSql = "";
                // Finds every settlement entry that has at least one detail row tied to a passed
                // row entry ID, then recomputes that entry's return totals over all of its detail
                // rows. Each detail row contributes its row's return quantity times its
                // settle-quantity share. For example, return 12 with shares 20/60 and 40/60 gives
                // 4 + 8 = 12.
                strSql = @"MERGE INTO T_SAL_CONSIGSETTLEENTRY_R TT USING 
                        (SELECT D.FENTRYID
                        ,sum(SR.FBASERETURNQTY*(CASE WHEN S.FBaseSettleQty=0 THEN 1 ELSE D.FBaseSettleQty/S.FBaseSettleQty END)) as FBASERETURNQTY
                        ,sum(SR.FRETURNQTY*(CASE WHEN S.FSettleQty=0 THEN 1 ELSE D.FSettleQty/S.FSettleQty END)) as FRETURNQTY
	                    FROM T_SAL_CONSIGSETTENTRYDEL D	                
	                    inner join T_SAL_CONSIGSETTENTRYROW S on D.FROWID=S.FROWID
	                    inner join T_SAL_CONSIGSETTENTRYROW_R SR on S.FENTRYID=SR.FENTRYID 
                        inner join (SELECT Distinct DEL.FENTRYID FROM T_SAL_CONSIGSETTENTRYDEL DEL
	                    inner join T_SAL_CONSIGSETTENTRYROW SEL on DEL.FROWID=SEL.FROWID
	                    inner join TABLE(fn_StrSplit(@FID, ',',1)) T on T.FId=SEL.FEntryId) SubTab on SubTab.FENTRYID=D.FENTRYID 
	                    Group by D.FENTRYID
                        ) ST ON (TT.FENTRYID=ST.FENTRYID)
                    WHEN MATCHED THEN UPDATE SET TT.FBASERETURNQTY=ST.FBASERETURNQTY,TT.FRETURNQTY=ST.FRETURNQTY";
                // Runs as one statement in its own transaction scope, which joins any ambient
                // transaction.
                using (var tx = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    DBUtils.Execute(ctx, strSql, new SqlParam("@FID", KDDbType.String, lstSettleSelRowFIds.Distinct().ToArray()));
                    tx.Complete();
                }
            }
        }

        public static void WriteBackLogisticsInfo(Context ctx,DynamicObject[] DataEntitys)
        {
            // Each dictionary is one pending trace record: source bill ID, carrier, waybill,
            // outbound trace row ID, target trace table and delivery time.
            List<Dictionary<string, string>> lstDic = new List<Dictionary<string, string>>();
            // Gathers outbound trace row IDs; existing trace rows with these IDs are deleted
            // before the new rows are merged in.
            List<long> lstOutTraceEntryId = new List<long>();

            // These counters size the sequence key requests below. They count records before
            // duplicates are removed, so they can be larger than the number of rows inserted.
            int saltracecount = 0;
            int deltracecount = 0;
            Dictionary<string, string> dic;

            foreach (var dy in DataEntitys)
            {
                var dySaleOrg = dy["SaleOrgId"] as DynamicObject;
                long saleOrgId = null == dySaleOrg ? 0 : Convert.ToInt64(dySaleOrg["Id"]);
                // The parameter is read per bill for that bill's sales organisation; a missing
                // organisation uses ID 0.
                bool isNew = Convert.ToBoolean(Kingdee.BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(ctx, saleOrgId, 0, "SAL_SystemParameter", "WriteBackLogisticsInfo", 0));
                if (isNew) //关闭开关不再在此处新增物流表，改到出库单保存时新增
                {
                    List<long> lstDelNoticeId = new List<long>();
                    DynamicObjectCollection dycTraceInfo = dy["OutStockTrace"] as DynamicObjectCollection;
                    DynamicObjectCollection dycEntry = dy["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                    // Each entry link is paired with every trace row. For example, 2 links and 3
                    // trace rows give 6 records when both links point to one of the two handled
                    // tables.
                    foreach (DynamicObject dyEntry in dycEntry)
                    {
                        DynamicObjectCollection dycLink = dyEntry["FEntity_Link"] as DynamicObjectCollection;
                        for (int i = 0; i < dycLink.Count; i++)  //销售出库分录存在多条关联信息需要循环保存
                         
                        {
                            for (int j = 0; j < dycTraceInfo.Count; j++) //多行物流信息需要循环保存
                            {
                                dic = new Dictionary<string, string>();
                                var aa = dycLink[i]["STableName"].ToString();

                                //每次循环都需要产生物流单明细表的单据头内码
                                lstOutTraceEntryId.Add(Convert.ToInt64(dycTraceInfo[j]["Id"]));
                                // Delivery notice links also store the notice entry ID, so the
                                // sales orders behind the notice can be looked up afterwards.
                                // Links to any other table add no record, but their trace IDs are
                                // still queued for deletion.
                                switch (aa.ToUpperInvariant())
                                {
                                    case "T_SAL_DELIVERYNOTICEENTRY":
                                        dic.Add("SBillId", dycLink[i]["SBillId"].ToString());
                                        dic.Add("LogComId", dycTraceInfo[j]["LogComId_Id"].ToString());
                                        dic.Add("CarryBillNo", dycTraceInfo[j]["CarryBillNo"].ToString());
                                        dic.Add("OutTraceEntryId", dycTraceInfo[j]["Id"].ToString());
                                        dic.Add("STableName", "T_SAL_DELIVERYNOTICETRACE");
                                        dic.Add("DelTime", dycTraceInfo[j]["DelTime"].ToString());
                                        lstDelNoticeId.Add(Convert.ToInt64(dycLink[i]["SId"]));
                                        lstDic.Add(dic);
                                        deltracecount++;
                                        break;
                                    case "T_SAL_ORDERENTRY":
                                        dic.Add("SBillId", dycLink[i]["SBillId"].ToString());
                                        dic.Add("TraceTable", "T_SAL_ORDERTRACE");
                                        dic.Add("LogComId", dycTraceInfo[j]["LogComId_Id"].ToString());
                                        dic.Add("CarryBillNo", dycTraceInfo[j]["CarryBillNo"].ToString());
                                        dic.Add("OutTraceEntryId", dycTraceInfo[j]["Id"].ToString());
                                        dic.Add("STableName", "T_SAL_ORDERTRACE");
                                        dic.Add("DelTime", dycTraceInfo[j]["DelTime"].ToString());
                                        saltracecount++;
                                        lstDic.Add(dic);
                                        break;
                                    default:
                                        break;

                                }
                            }
                        }
                    }
                    // Runs per bill, so each bill's delivery notices are resolved on their own.
                    if (lstDelNoticeId.Distinct().ToList().Count() > 0)
                    {
                        // Every sales order found behind the notices gets one order-trace record
                        // per trace row, so an order reached only through a notice is traced too.
                        DynamicObjectCollection dycOrder = GetSrcOrderByDelEntryId(ctx, lstDelNoticeId);
                        foreach (DynamicObject dyOrder in dycOrder)
                        {


                            for (int j = 0; j < dycTraceInfo.Count; j++) //多行物流信息需要循环保存
                            {
                                dic = new Dictionary<string, string>();
                                dic.Add("SBillId", dyOrder["FSBILLID"].ToString());
                                dic.Add("LogComId", dycTraceInfo[j]["LogComId_Id"].ToString());
                                dic.Add("CarryBillNo", dycTraceInfo[j]["CarryBillNo"].ToString());
                                dic.Add("OutTraceEntryId", dycTraceInfo[j]["Id"].ToString());
                                dic.Add("STableName", "T_SAL_ORDERTRACE");
                                dic.Add("DelTime", dycTraceInfo[j]["DelTime"].ToString());
                                lstDic.Add(dic);
                                saltracecount++;

                            }
                        }
                    }
                }
            }

            // A key array stays null when no record targets that table. InsertLogisticsInfo only
            // indexes an array for rows of its own table, so a null array is never read.
            long[] delTracePkKey = null;
            long[] salTracePkKey = null;
            var dbService = Kingdee.BOS.Contracts.ServiceFactory.GetDBService(ctx);
            if (deltracecount > 0)
            {
                 // Requests one new primary key per record counted for each trace table.
                 delTracePkKey = dbService.GetSequenceInt64(ctx, "T_SAL_DELIVERYNOTICETRACE", deltracecount).ToArray();//需要循环的次数
            }
            if(saltracecount>0)
            {
                 salTracePkKey = dbService.GetSequenceInt64(ctx, "T_SAL_ORDERTRACE", saltracecount).ToArray();//需要循环的次数
            }
            // Deletion IDs are de-duplicated here; duplicate records are removed inside
            // InsertLogisticsInfo.
            InsertLogisticsInfo(ctx, delTracePkKey, salTracePkKey, lstDic, lstOutTraceEntryId.Distinct().ToList());
        }

        /// <summary>
        /// Maps delivery notice entry IDs to their distinct sales order bill IDs by reading the
        /// notice link table, keeping only links whose source table is T_SAL_ORDERENTRY.
        /// </summary>
        private static DynamicObjectCollection GetSrcOrderByDelEntryId(Context ctx, List<long> lstId)
        {
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FID", KDDbType.String, lstId.Distinct().ToArray()));

            // fn_StrSplit turns the @FID list into rows that are joined on FENTRYID. Distinct
            // returns each order once even when several notice entries link to it.
            string strSql = @"SELECT distinct T1.FSBILLID,T1.FSTABLENAME FROM T_SAL_DELIVERYNOTICEENTRY_LK T1
INNER JOIN TABLE(fn_StrSplit(@FID, ',', 1)) TD on T1.FENTRYID=TD.FID
WHERE T1.FSTABLENAME='T_SAL_ORDERENTRY'";
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, paras.ToArray());
        }

        /// <summary>
        /// Does nothing, not even the deletes, when no records remain after duplicates are removed.
        /// </summary>
        private static void InsertLogisticsInfo(Context ctx,long[] delTracePkKey, long[] salTracePkKey, List<Dictionary<string, string>> lstDic, List<long> lstOutTraceEntryId)
        {
            // Records with the same bill, carrier, waybill and target table are reduced to the
            // first one, regardless of their trace row ID or delivery time.
            List<Dictionary<string, string>> lst = Remove(lstDic);
            if (lst.Count > 0)
            {
                // The temp table is created and used inside this session scope.
                using (var scope = new SessionScope())
                {
                    string strTablePK = "(FID int,\r\nFENTRYID int,\r\nFSEQ int,\r\nFLOGCOMID int,\r\nFCARRYBILLNO VARCHAR(30),\r\nFOUTTRACEENTRYID int,\r\nFSTABLENAME VARCHAR(30),\r\nFDELTIME DATETIME\r\n) ";

                    // Returns the real temp table name, which the DataTable, the bulk insert and
                    // both MERGE statements must all use.
                    string tableName = DBUtils.CreateSessionTemplateTable(ctx, "TM_SAL_INSERTLOGISTICSINFOTMP", strTablePK);
                    DataTable dt = new DataTable(tableName);
                    dt.Columns.Add(new DataColumn() { ColumnName = "FID", DataType = typeof(Int32), AllowDBNull = false, DefaultValue = 0 });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FENTRYID", DataType = typeof(string), AllowDBNull = false, DefaultValue = 0 });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FSEQ", DataType = typeof(Int32), AllowDBNull = true });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FLOGCOMID", DataType = typeof(Int32), AllowDBNull = true });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FCARRYBILLNO", DataType = typeof(string), AllowDBNull = false, DefaultValue = "" });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FOUTTRACEENTRYID", DataType = typeof(Int32), AllowDBNull = false, DefaultValue = 0 });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FSTABLENAME", DataType = typeof(string), AllowDBNull = false, DefaultValue = "" });
                    dt.Columns.Add(new DataColumn() { ColumnName = "FDELTIME", DataType = typeof(DateTime), AllowDBNull = true });

                    int deltracecount = 0;
                    int saltracecount = 0;

                    // Column positions 0 to 7 follow the order in which the columns were added
                    // above, so the indexed assignments depend on that order.
                    foreach (var dic in lst)
                    {
                        DataRow dr = dt.NewRow();
                        dr.BeginEdit();
                        dr[0] = dic["SBillId"];
                        // Each target table uses its own key array and counter, so FSEQ runs 1, 2,
                        // 3 … separately for notice traces and for order traces in this call.
                        if (StringUtils.EqualsIgnoreCase(dic["STableName"], "T_SAL_DELIVERYNOTICETRACE"))
                        {
                            dr[1] = delTracePkKey[deltracecount];//物流单表的主键
                            dr[2] = deltracecount + 1;
                            deltracecount++;
                        }
                        else
                        {
                            dr[1] = salTracePkKey[saltracecount];
                            dr[2] = saltracecount + 1;
                            saltracecount++;
                        }
                        dr[3] = dic["LogComId"];
                        dr[4] = dic["CarryBillNo"];
                        dr[5] = Convert.ToInt64(dic["OutTraceEntryId"]);
                        dr[6] = dic["STableName"];
                        dr[7] = Convert.ToDateTime(dic["DelTime"]);
                        dr.EndEdit();
                        dt.Rows.Add(dr);
                    }

                    // The staged rows must be in the temp table before the batch below reads them.
                    DBUtils.BulkInserts(ctx, dt);

                    List<SqlObject> lstSql = new List<SqlObject>();
                    string strSql = "";
                    // Old trace rows for these outbound trace IDs are removed from both tables
                    // first, so the merges then insert fresh rows for them.
                    if (lstOutTraceEntryId.Count > 0)
                    {
                        strSql = string.Format("DELETE T_SAL_ORDERTRACE WHERE FOUTTRACEENTRYID IN ({0})", string.Join<long>(",", lstOutTraceEntryId));
                        lstSql.Add(new SqlObject(strSql, new List<SqlParam>()));
                        strSql = string.Format("DELETE T_SAL_DELIVERYNOTICETRACE WHERE FOUTTRACEENTRYID IN ({0})", string.Join<long>(",", lstOutTraceEntryId));
                        lstSql.Add(new SqlObject(strSql, new List<SqlParam>()));
                    }

                    // Each merge takes only the temp rows tagged with its own table name.
                    lstSql.Add(GetMergeSql("T_SAL_DELIVERYNOTICETRACE", tableName));
                    lstSql.Add(GetMergeSql("T_SAL_ORDERTRACE", tableName));

                    // The deletes run before the merges because they come first in the list.
                    DBUtils.ExecuteBatch(ctx, lstSql);
                    lstSql.Clear();
                }

                
            }
        }


        /// <summary>
        /// Changes the passed list in place and also returns it. For each position, every later
        /// record matching on SBillId, LogComId, CarryBillNo and STableName is removed.
        /// </summary>
        private static List<Dictionary<string, string>> Remove(List<Dictionary<string, string>> listDic)
        {

            // The count is read again on each pass, so removals shrink the loop. Earlier
            // duplicates are already gone, so the first match for record i is record i itself and
            // later ones are the ones removed.
            for (int i = 0; i < listDic.Count; i++)
            {
                
                Dictionary<string, string> RemoveDic = listDic[i];

                List<int> intslist = new List<int>();
                int index = 0;
                foreach (Dictionary<string, string> dic in listDic)
                {
                    if (dic["SBillId"] == RemoveDic["SBillId"] && dic["LogComId"] == RemoveDic["LogComId"] && dic["CarryBillNo"] == RemoveDic["CarryBillNo"] && dic["STableName"] == RemoveDic["STableName"])
                    {
                        intslist.Add(index);
                    }
                    index++;
                }
                // Stops before index 0 to keep the first occurrence, and works backwards so that
                // the stored positions stay valid as items are removed.
                for (int j = intslist.Count - 1; j > 0; j--)
                {
         
                    listDic.Remove(listDic[intslist[j]]);
                }               
            }
            return listDic;
            
        }



        /// <summary>
        /// Builds an insert-only MERGE from the staged temp table into the given trace table.
        /// </summary>
        private static SqlObject GetMergeSql(string sTableName, string tableName)
        {
            // A staged row is inserted only when the target has no row with the same FID, carrier
            // and waybill. Table names are formatted into the SQL text, and no parameters are
            // passed.
            string sqlTemplate = string.Format(@"
Merge into {0} LT
USING (
SELECT
FID,
FENTRYID ,
FSEQ, 
FLOGCOMID,
FCARRYBILLNO,
FOUTTRACEENTRYID,
FDELTIME
FROM {1} TMP WHERE TMP.FSTABLENAME='{0}'
) IT
ON (LT.FID = IT.FID AND  LT.FLOGCOMID = IT.FLOGCOMID AND LT.FCARRYBILLNO = IT.FCARRYBILLNO)
WHEN NOT MATCHED THEN
INSERT(FID,FENTRYID,FSEQ,FLOGCOMID,FCARRYBILLNO,FOUTTRACEENTRYID,FDELTIME)
VALUES(IT.FID,IT.FENTRYID,IT.FSEQ,IT.FLOGCOMID,IT.FCARRYBILLNO,IT.FOUTTRACEENTRYID,IT.FDELTIME)
", sTableName, tableName);

            return new SqlObject(sqlTemplate, new List<SqlParam>());
        }


    }
}
