/*
 * Writes sales outbound bills back into their source bills: it asks for extra fields on sales
 * orders and delivery notices, adjusts or checks each committed quantity, and runs batched
 * database updates. BeforeTrackBusinessFlow can add three rule ids to the RunByAuditRules option.
 * RuleFirstRunning changes the value some listed rules will commit. AfterCommitAmount does the
 * per-row work: delivery-plan spreading, incremental inspection and stock-convert updates,
 * delivery-notice closing and remaining-quantity refresh. Instance fields carry state across these
 * events (cached bill-type parameters, closed notice ids and status, sales-order entry ids), which
 * FinishWriteBack consumes at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.OutStock
{
    /// <summary>
    /// 销售出库单的反写插件 V1.0正式版添加
    /// </summary>
    [System.ComponentModel.Description("销售出库单的反写插件 V1.0正式版添加")]
    public class WriteBackNew : AbstractBusinessFlowServicePlugIn
    {

        /// <summary>
        /// Compared with each sales order's BillTypeId_Id in AfterCommitAmount; m_DeliveryByPlan
        /// always holds the ControlByPlan parameter read for the id stored here.
        /// </summary>
        private string m_SOBillTypeId = "";  // 销售订单单据类型
        /// <summary>
        /// Compared with each delivery notice's BillTypeId_Id in AfterCommitAmount;
        /// m_OutStockCloseDNotice holds the DeliverBillOutStockClose parameter read for the id
        /// stored here.
        /// </summary>
        private string m_DNBillTypeId = "";  // 发货通知单单据类型
        /// <summary>
        /// When true, AfterCommitAmount spreads the quantity written back to a sales-order row over
        /// that row's delivery plan entries.
        /// </summary>
        private bool m_DeliveryByPlan = false;  //销售订单交货计划相关参数
        /// <summary>
        /// DeliverBillOutStockClose value of the delivery-notice bill type last read;
        /// BeforeCloseRow uses whatever value was loaded last.
        /// </summary>
        private bool m_OutStockCloseDNotice = false;
        /// <summary>
        /// CLOSESTATUS of the most recently handled delivery notice, captured before this plugin
        /// closes it; each new notice overwrites it. FinishWriteBack reads it to pick a MERGE.
        /// </summary>
        private string noticeBillStatus = "";
        /// <summary>
        /// IsSysClose of the same notice, captured before SetDeliveryNoticeStatusByParam sets it to
        /// true.
        /// </summary>
        private bool isSysCloseStatus = false;
        /// <summary>
        /// Ids of delivery notices closed during this write-back, each added once. It stays null
        /// until the first matching commit and is emptied after a MERGE in FinishWriteBack uses it.
        /// </summary>
        private List<long> lstOutCloseDNFIds = null;
        //单据预占的行ID。生单转换完成后，释放这些单据的预占数。
        private List<long> lockEntryIds = new List<long>();
        //审核中：单据明细行可用量到0时，调用该接口，将单据明细行关闭
        private List<long> closeEntryIds = new List<long>();

        /// <summary>
        /// Runs before source bills are loaded. Each added key makes that property available on the
        /// source data objects that later events read, such as CLOSESTATUS, ManualClose and the
        /// plan quantities. Form ids match case-insensitively; other source forms get no extra
        /// fields.
        /// </summary>
        public override void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
            string id = e.SourceBusinessInfo.GetForm().Id;
            // 发货通知单需要增加的字段
            if (StringUtils.EqualsIgnoreCase(id, "SAL_DELIVERYNOTICE"))
            {
                AddDeliveryNoticeField(e);
            }

            // 销售订单需要增加的字段
            if (StringUtils.EqualsIgnoreCase(id, "SAL_SaleOrder"))
            {
                AddSaleOrderField(e);
            }
        }

        /// <summary>
        /// 是否关闭反写【发货通知单】
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeCloseRow(BeforeCloseRowEventArgs e)
        {
            // Cancelling here stops the framework's own row close or reopen for that source row,
            // so a status this plugin set, or one set by hand, is kept.
            string id = e.SourceBusinessInfo.GetForm().Id;
            // 当参数【出库单下推生成发货通知单时关闭此发货通知单】被勾选时，取消反向关闭发货通知单的操作
            if (StringUtils.EqualsIgnoreCase(id, "SAL_DELIVERYNOTICE") && m_OutStockCloseDNotice
                && StringUtils.EqualsIgnoreCase(e.SourceDataObject["CLOSESTATUS"].ToString(), "B"))
            {
                // Only a notice whose header already shows CLOSESTATUS "B" is skipped; an open
                // notice ("A") still goes through normal row closing.
                e.Cancel = true;
            }

            // Manual closing takes precedence: once ManualClose is true, quantity write-back never
            // reopens or recloses the order row.
            if (StringUtils.EqualsIgnoreCase(id, "SAL_SaleOrder"))
            {
                // 被手工关闭的销售订单，反写出库单时，取消反写行关闭
                if (Convert.ToBoolean(e.SourceDataObject["ManualClose"]))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// 预占库存只有一个时间规则，销售订单明细，在该时间下根据规则ID来预占，再取消预占
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeTrackBusinessFlow(BeforeTrackBusinessFlowEventArgs e)
        {
            // With no outbound bills loaded there is no stock organization to read the parameter
            // for, so nothing is registered.
            if (this.DynamicObjects == null || this.DynamicObjects.Count() == 0)
            {
                return;
            }

            // Any rule ids already stored under RunByAuditRules are read first so they stay in the
            // set; a missing variable leaves hsRuleIds null and an empty set is created.
            HashSet<string> hsRuleIds = null;
            this.OperateOption.TryGetVariableValue("RunByAuditRules", out hsRuleIds);
            if (null == hsRuleIds)
            {
                hsRuleIds = new HashSet<string>();
            }
            // The stock organization of the first bill only is used, so every bill in the batch
            // follows that organization's UpdateStockPoint parameter.
            long org = Convert.ToInt64(DynamicObjects[0]["StockOrgId_Id"]);
            ICommonService service = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(this.Context);
            // The profile value is compared as text below; only the value "2" leads to rule
            // registration.
            object profileValue = service.GetSystemProfile(base.Context, org, "STK_StockParameter", "UpdateStockPoint", "2");
            string intype = Convert.ToString(profileValue);
            //根据参数【是否一次或者下推时预占库存、非下推预占库存】，如果选择2【仅下推时预占库存、非下推修改库存定额】调用该接口
            foreach (var item in DynamicObjects)
            {
                if (StringUtils.EqualsIgnoreCase(intype, "2"))//下推预占库存
                {
                    AddStockTimeRules("a5ed8ce5-e578-4a21-83cf-aba780838697", hsRuleIds);
                    AddStockTimeRules("8c14e5eb-6e2a-4568-bbba-d9e6b82bf71f", hsRuleIds);
                    AddStockTimeRules("2ac20b0a-555a-4636-b09d-caacddfa5e2e", hsRuleIds);
                    // The extended set is written back under the same variable name, so later
                    // steps reading RunByAuditRules see these three rule ids along with any
                    // earlier ones.
                    this.OperateOption.SetVariableValue("RunByAuditRules", hsRuleIds);
                }
            }
        }

        /// <summary>
        /// Adds ruleId only when absent and returns the same set instance it was given, so the
        /// caller's set is changed in place.
        /// </summary>
        private HashSet<string> AddStockTimeRules(string ruleId, HashSet<string> hsRuleIds)
        {
            if (!hsRuleIds.Contains(ruleId))
            {
                hsRuleIds.Add(ruleId);
            }

            return hsRuleIds;
        }

        /// <summary>
        /// For sales-order rows, sets DeliveryStatus from the close result the framework just
        /// computed. A closed row ("B") becomes "C" and its entry id is queued for unlocking in
        /// FinishWriteBack. An open row becomes "A" when nothing has been shipped and "B"
        /// otherwise.
        /// </summary>
        public override void AfterCloseRow(AfterCloseRowEventArgs e)
        {
            base.AfterCloseRow(e);
            string formId = e.SourceBusinessInfo.GetForm().Id;
            if (formId == "SAL_SaleOrder")
            {
                //如果订单关闭，订单的交货状态也更改为交货完成
                if (StringUtils.EqualsIgnoreCase(e.EntryCloseFieldStatus, "B"))
                {
                    //加入关闭集合
                    e.SourceActiveRow["DeliveryStatus"] = "C";
                    // A missing Id is recorded as 0 rather than skipped, so the unlock list may
                    // contain 0.
                    long entryId = e.SourceActiveRow["Id"] == null ? 0 : Convert.ToInt64(e.SourceActiveRow["Id"]);
                    // The same entry can be added more than once over a run; FinishWriteBack
                    // applies Distinct before unlocking.
                    this.closeEntryIds.Add(entryId);
                }
                else
                {
                    // BaseStockOutQty为0时仅为开始交货
                    if (Convert.ToDecimal(e.SourceActiveRow["BaseStockOutQty"]) == 0)
                    {
                        // Example: BaseStockOutQty 0 gives "A"; 5 gives "B". A row reopened after
                        // all its stock was returned can therefore go back to "A".
                        e.SourceActiveRow["DeliveryStatus"] = "A";
                    }
                    else
                    {
                        e.SourceActiveRow["DeliveryStatus"] = "B";
                    }
                }

            }
        }

        /// <summary>
        /// 自动关闭发货通知单的条件
        /// </summary>
        /// <param name="srcformId"></param>
        /// <returns></returns>
        private bool AutoCloseDeliveryCondtion(string srcformId)
        {
            // Upper-cases with the invariant culture, so any casing of SAL_DELIVERYNOTICE returns
            // true and every other id returns false. A null srcformId throws.
            bool ret = false;
            if (srcformId.ToUpperInvariant() == "SAL_DELIVERYNOTICE")
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 反写出库单修改库存请检单可销售数量、出库数量；修改库存请检单可销售数量、出库数量
        /// </summary>
        /// <param name="e"></param>
        public override void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
            // For the seven listed rules, rewrites the value about to be committed to the source
            // row. It reads the FBaseQtyUp already recorded on the outbound link row and either
            // subtracts it or adds it, depending on the rule id. Other rules pass through
            // unchanged.
            DynamicObject srcRow = e.SourceActiveRow;//当前行
            Field fieldToCommit = e.SourceCommitField;
            WriteBackRuleElement rule = e.Rule;
            // For the listed rules the write-back row is expected to be a WRule<Id>; the as-cast
            // gives null otherwise, and the Row access below would then throw.
            WRule<Id> targetRule = e.WriteBackRuleRow as WRule<Id>;
            //库存请检、库存请检、直接调拨单
            if (rule.Id == "67012d13-f593-4eb5-8355-2f7a475b14ff" || rule.Id == "a5ed8ce5-e578-4a21-83cf-aba780838697" || rule.Id == "8c14e5eb-6e2a-4568-bbba-d9e6b82bf71f" || rule.Id == "2ac20b0a-555a-4636-b09d-caacddfa5e2e" || rule.Id == "4d896132-c4fb-4b37-bb96-3979a64c1085" || rule.Id == "73455b4e-f14e-4763-a33c-aa06481aee25" || rule.Id == "a007f9e7-76ac-44bb-9f2f-b18e03495c06")
            {
                // Id.EId is the outbound entry and SId.EId is the linked source entry; together
                // they select the link row for this pair.
                long entryId = targetRule.Row.Id.EId;//出库单的FEntryID
                long sid = targetRule.Row.SId.EId;//出库单的FSID
                // TOP 1 takes a single link row even if several match; with no match, the default
                // 0M is returned and the value below stays as computed.
                decimal outStockQty = DBUtils.ExecuteScalar(Context,
                    string.Format("SELECT TOP 1 FBaseQtyUp FROM T_SAL_OUTSTOCKENTRY_LK WHERE FENTRYID ={0} AND FSID={1} ", entryId, sid), 0M);
                decimal entryValue = Convert.ToDecimal(fieldToCommit.DynamicProperty.GetValue(srcRow));//这次下推的出库数量
                if (rule.Id == "67012d13-f593-4eb5-8355-2f7a475b14ff" || rule.Id == "a5ed8ce5-e578-4a21-83cf-aba780838697" || rule.Id == "8c14e5eb-6e2a-4568-bbba-d9e6b82bf71f" || rule.Id == "2ac20b0a-555a-4636-b09d-caacddfa5e2e" || rule.Id == "4d896132-c4fb-4b37-bb96-3979a64c1085")
                {
                    // Example: the field holds 10 and the link row holds 3, so 7 is committed, the
                    // net change against what was written back earlier.
                    fieldToCommit.DynamicProperty.SetValue(srcRow, (entryValue - outStockQty));//则源单单据体基本数量=这次下推的出库数量-出库单上回写的出库数量
                }

                if (rule.Id == "73455b4e-f14e-4763-a33c-aa06481aee25" || rule.Id == "a007f9e7-76ac-44bb-9f2f-b18e03495c06")//反写直接转库单不做合格量、不合格量回写，但是出库单红冲时需要回写
                {
                    // Example: the field holds 10 and the link row holds 3, so 13 is committed for
                    // these two rules.
                    fieldToCommit.DynamicProperty.SetValue(srcRow, (entryValue + outStockQty));
                }
            }
        }

        /// <summary>
        /// Called after each field quantity is committed to a source row. Up to five independent
        /// branches run in order: delivery-plan spreading for sales orders, incremental inspection
        /// and stock-convert updates for two rules, delivery-notice closing and remaining quantity,
        /// sales-order remaining quantity, and recording sales-order rows to re-lock on UnAudit.
        /// </summary>
        public override void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
            string id = e.SourceBusinessInfo.GetForm().Id;
            string curbilltype = this.BusinessInfo.GetForm().Id;
            // Skipped when the bill being processed is SAL_INITOUTSTOCK, and only for the
            // sales-order base outbound quantity field.
            if (!StringUtils.EqualsIgnoreCase(curbilltype, "SAL_INITOUTSTOCK")
                && StringUtils.EqualsIgnoreCase(id, "SAL_SaleOrder")
                && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseStockOutQty"))
            {
                // Bill-type parameters are cached per bill type and read again whenever a sales
                // order of a different bill type is met.
                if (!m_SOBillTypeId.Equals(e.SourceDataObject["BillTypeId_Id"].ToString()))
                {
                    m_SOBillTypeId = e.SourceDataObject["BillTypeId_Id"].ToString();
                    ICommonService commonService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(this.Context);
                    m_DeliveryByPlan = Convert.ToBoolean(commonService.GetBillTypeParamProfile(this.Context, m_SOBillTypeId,
                        "Sal_SaleOrderBillTypeParaSetting", "ControlByPlan", "false"));
                }

                if (m_DeliveryByPlan)
                {
                    // wsRow.Val is the quantity written back to this source row in the current
                    // pass; it can be negative on reversals.
                    var wsRow = e.WriteBackSourceRow as WSRow<Id>;
                    decimal BackValue = wsRow.Val;
                    var wr = e.WriteBackRuleRow as WRule<Id>;
                    // Id of the outbound entry being processed; AssignDeliveryQtyForPlan uses it
                    // to find the outbound bill that holds it and reads that bill's
                    // PlanRecAddress.
                    long entryId = Convert.ToInt64(wr.TargetDataEntity["Id"]);
                    AssignDeliveryQtyForPlan(e.SourceActiveRow, BackValue, entryId);
                }
            }

            // 反写到源单的合格数量合计数量和不合格量合计数量修改为与上次反写的合格数量和不合格量差值反写
            // 原为反写到源单的合格数量和不合格数量始终为覆盖更新源单数量合计值，存在并发更新和过账过程中反写和审核过程中反写存在覆盖可能
            if ((e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseJoinQualifiedQty"))
                || (e.Rule.Id.Equals("19172c5f-5c1b-4305-ac96-3856b9925442") && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseJoinUnqualifiedQty")))
            {
                WRule<Id> targetRule = e.WriteBackRuleRow as WRule<Id>;
                // Nothing is calculated or written when the rule row has no data entity.
                if (targetRule.Row.DataEntity != null)
                {
                    string qmEntryId = String.Empty;//检验单明细行ID
                    string strQualityInspectionId = string.Empty;
                    string strQmEntryId = string.Empty;
                    string strQmId, strQmSrcType;
                    string strSql = string.Empty;
                    decimal itemQty;//这次下推数量
                    decimal convertUnitQty = 0.0M;
                    decimal notDeliQty = 0.0M;
                    WSRow<Id> wsRow = e.WriteBackSourceRow as WSRow<Id>;
                    // The outbound base unit is the source unit for every conversion below; the
                    // material's master id selects the conversion rate.
                    long OutsBaseUnitId = Convert.ToInt64(e.SourceActiveRow["BaseUnitID_Id"]);
                    long qmBaseUnitId = 0;
                    long dmid = Convert.ToInt64(((DynamicObject)e.SourceActiveRow["MaterialId"])["msterID"]);
                    IUnitConvertService _unitConvertService = ServiceHelper.GetService<IUnitConvertService>();//单位换算服务
                    UnitConvert unitConvert = new UnitConvert();

                    // 这次下推的数量
                    itemQty = wsRow.Val;
                    // Collects every UPDATE built below so they run in one batch inside a single
                    // transaction scope at the end.
                    List<SqlObject> parameters = new List<SqlObject>();

                    // 根据规则将对应的度量信息写入相应的源单上
                    // FBASESELOUTSTKQTY         FBASEUNQUASOSTKQTY
                    string qm_entity_unit_qty_key = e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") ? "FSELOUTSTKQTY" : "FUNQUASELOUTSTKQTY";
                    string qm_entity_unit_base_qty_key = e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") ? "FBASESELOUTSTKQTY" : "FBASEUNQUASOSTKQTY";

                    // 根据规则类型确定对应的度量信息的合格和不合格类型
                    // 合格     不合格
                    string qm_a_a_field_unit_key = e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") ? "FDeliChkTranOutQty" : "FDeliChkTranOutUQQty";
                    // Transfer-out columns, used only when the rule row's SrcType is
                    // STK_TransferDirect.
                    string qm_a_a_field_unit_base_key = e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") ? "FBaseDeliChkTranOutQty" : "FBaseDeliChkTranOutUQQty";

                    DynamicObjectCollection qmEntrys = null;
                    List<DynamicObject> qmEntrys_sel = new List<DynamicObject>();
                    int notSaleType = 0;

                    decimal sumAvailableNumber;
                    decimal sumAvailableNumberItem, effectiveOutStockQty;
                    decimal sumOutUnQualifiedQty = 0.0M;
                    string strqml = String.Empty;
                    // With a QmEntryID property, the inspection entry id is used directly, but
                    // only when it is above 0. Otherwise qmEntryId becomes a subquery text that
                    // finds the inspection entry through T_SAL_OUTSTOCKENTRY_R, and the SQL below
                    // uses it in "= (...)". Convert.ToUInt64 throws on negative or non-numeric
                    // text.
                    if (targetRule.Row.DataEntity.DynamicObjectType.Properties.Contains("QmEntryID"))
                    {
                        strQmEntryId = Convert.ToString(targetRule.Row.DataEntity["QmEntryID"]);
                        if (Convert.ToUInt64(strQmEntryId) > 0)
                        {
                            qmEntryId = strQmEntryId;
                        }
                    }
                    else
                    {
                        // 保存或者预占时会走到这里
                        strQualityInspectionId = Convert.ToString(targetRule.Row.DataEntity["Id"]);
                        qmEntryId = string.Format(
                            @" (SELECT DISTINCT FQMENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {0}) ", strQualityInspectionId);
                    }

                    // Availability on the inspection is checked only for rows whose SrcType is
                    // SAL_DELIVERYNOTICE; other sources go straight to the unit conversion and
                    // UPDATEs.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(targetRule.Row.DataEntity["SrcType"]), "SAL_DELIVERYNOTICE"))
                    {
                        if (!qmEntryId.Equals(string.Empty))
                        {
                            // The query returns one row per stock-convert entry linked to the
                            // inspection entry, or one row with empty convert columns if none is
                            // linked. The inspection must be audited and not cancelled, and either
                            // the inspection's status or the convert entry's status must be
                            // sellable. FOUTSTOCKQTY is rescaled to base units by FBaseQty /
                            // FConvertQty.
                            strqml = string.Format(@"
                        SELECT BSS1.FNOTSALE AS QME_FNOTSALE,
                        QMA.FBaseQuaQty,QMA.FBaseSelOutStkQty,QMA.FBaseQuaTranDirQty,QMA.FBaseUnQuaSalQty,QMA.FBaseUnQuaSOStkQty,QMA.FBaseUnQuaTranDirQty,QMA.FBaseFailQty,  
                        QMA.FBaseDeliChkTranOutQty AS QMA_TranOutQty,QMA.FBaseDeliChkTranOutUQQty AS QMA_TranOutUQQty,
                        BSS2.FNOTSALE AS STKE_FNOTSALE,
                        STKE.FBaseQty,STKE.FOUTSTOCKQTY * STKE.FBaseQty / ISNULL(STKE.FConvertQty,1) AS FOUTSTOCKQTY,
                        STKR.FQCFLAG
                        FROM 
				        T_QM_STKAPPINSPECTENTRY QME
                        INNER JOIN T_QM_STKAPPINSPECT QM ON QME.FID = QM.FID
                        INNER JOIN T_QM_STKAPPINSPECTENTRY_A QMA ON QME.FENTRYID = QMA.FENTRYID
                        LEFT JOIN T_BD_STOCKSTATUS BSS1 ON BSS1.FSTOCKSTATUSID = (CASE WHEN ISNULL(QME.FSTKFREEZESTATUS,0) <> 0 THEN QME.FSTKFREEZESTATUS ELSE QME.FSTOCKSTATUSID END) AND BSS1.FDOCUMENTSTATUS = 'C' AND BSS1.FFORBIDSTATUS = 'A'
                        LEFT JOIN T_STK_StockConvertEntry_lk STLK ON QME.FENTRYID = STLK.FSID AND STLK.FRULEID ='StkAppInspect_Check_StockConvert'
                        LEFT JOIN T_STK_StockConvertEntry STKE ON STLK.FENTRYID = STKE.FENTRYID AND STKE.FCONVERTTYPE= 'B'
                        LEFT JOIN T_STK_StockConvert STKC ON STKC.FID = STKE.FID AND STKC.FDOCUMENTSTATUS = 'C' AND STKC.FCANCELSTATUS = 'A' 
                        LEFT JOIN T_BD_STOCKSTATUS BSS2 ON STKE.FSTOCKSTATUSID = BSS2.FSTOCKSTATUSID AND BSS2.FDOCUMENTSTATUS = 'C' AND BSS2.FFORBIDSTATUS = 'A'
                        LEFT JOIN T_STK_StockConvertEntry_r STKR ON STKE.FENTRYID = STKR.FENTRYID AND STKR.FQCFLAG IN ('1','2')
                        WHERE (BSS1.FNOTSALE = '0' OR BSS2.FNOTSALE = '0') 
                        AND QM.FDOCUMENTSTATUS = 'C' 
				        AND QM.FCANCELSTATUS = 'A' 
				        AND QME.FENTRYID = {0}", qmEntryId);

                            qmEntrys = DBUtils.ExecuteDynamicObject(this.Context, strqml);
                        }

                        // Reached when no qualifying inspection row exists, including when
                        // QmEntryID was 0 and no query was run; the whole write-back is then
                        // aborted.
                        if (qmEntrys == null || qmEntrys.Count == 0)
                        {
                            throw new KDException("", ResManager.LoadKDString("反写【库存请检单】失败，请检查发货检验流程单据是否是审核状态、库存状态是否可销售！", "004103000021908", SubSystemType.SCM, new object[0]));
                        }

                        decimal FBaseQuaTranDirQty, FBaseSelOutStkQty_stlk, FOUTSTOCKQTY;
                        decimal QMA_TranOutQty, FBaseUnQuaTranDirQty, QMA_TranOutUQQty;
                        // For the qualified rule, the base quantity already sold out plus the
                        // direct-transfer quantity, less the transfer-out quantity, is compared
                        // with the qualified quantity. convertUnitQty becomes the extra quantity
                        // that may still ship. If the qualified quantity does not exceed that sum,
                        // convertUnitQty stays 0, and the check further down rejects any positive
                        // itemQty.
                        if (e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554"))
                        {
                            decimal FBaseQuaQty = Convert.ToDecimal(qmEntrys[0]["FBaseQuaQty"]);
                            decimal FBaseSelOutStkQty = Convert.ToDecimal(qmEntrys[0]["FBaseSelOutStkQty"]);
                            FBaseQuaTranDirQty = Convert.ToDecimal(qmEntrys[0]["FBaseQuaTranDirQty"]);
                            QMA_TranOutQty = Convert.ToDecimal(qmEntrys[0]["QMA_TranOutQty"]);
                            sumAvailableNumber = FBaseSelOutStkQty + FBaseQuaTranDirQty - QMA_TranOutQty;
                            if (FBaseQuaQty > sumAvailableNumber)
                            {
                                // Convert entries flagged "1" that still hold base quantity not
                                // yet shipped out.
                                qmEntrys_sel = qmEntrys.Where(p => Convert.ToString(p["FQCFLAG"]) == "1" && Convert.ToDecimal(p["FBaseQty"]) > Convert.ToDecimal(p["FOUTSTOCKQTY"])).ToList();
                                if (qmEntrys_sel.Count == 0)
                                {
                                    notSaleType = Convert.ToInt32(qmEntrys[0]["QME_FNOTSALE"]);
                                    if (notSaleType == 0)
                                    {
                                        // Example: FBaseQuaQty 100 and a sum of 40 (30 sold out +
                                        // 10 direct transfer - 0 transfer out) give 60, but only
                                        // when the inspection's own stock status is sellable (0).
                                        convertUnitQty = FBaseQuaQty - sumAvailableNumber;
                                    }
                                }
                                else//存在部分出库的可销售的库存状态
                                {
                                    // Sums the unshipped remainder of all partly shipped convert
                                    // entries, while convertUnitQty only takes the remainder of
                                    // entries whose status is not marked not-for-sale (1).
                                    effectiveOutStockQty = 0.00m;
                                    foreach (var qmEntrys_sel_item in qmEntrys_sel)
                                    {
                                        FBaseSelOutStkQty_stlk = Convert.ToDecimal(qmEntrys_sel_item["FBaseQty"]);
                                        FOUTSTOCKQTY = Convert.ToDecimal(qmEntrys_sel_item["FOUTSTOCKQTY"]);
                                        effectiveOutStockQty += FBaseSelOutStkQty_stlk - FOUTSTOCKQTY;
                                        notSaleType = Convert.ToInt32(qmEntrys_sel_item["STKE_FNOTSALE"]);
                                        if (notSaleType != 1)
                                        {
                                            convertUnitQty += FBaseSelOutStkQty_stlk - FOUTSTOCKQTY;// 实际需要对应状态可销售转换数量
                                        }
                                    }

                                    // Any shortfall beyond the convert remainders is covered by
                                    // the inspection's own status when that is sellable. Example:
                                    // shortfall 60 with remainders of 20 (sellable) and 15 (not
                                    // sellable) gives effective 35 and convertUnitQty 20, then 25
                                    // more, for 45.
                                    if ((FBaseQuaQty - sumAvailableNumber) > effectiveOutStockQty)
                                    {
                                        notSaleType = Convert.ToInt32(qmEntrys[0]["QME_FNOTSALE"]);
                                        if (notSaleType == 0)//存在
                                        {
                                            convertUnitQty += FBaseQuaQty - sumAvailableNumber - effectiveOutStockQty;
                                        }
                                    }
                                }
                            }
                        }
                        // The unqualified rule uses the same idea with the unqualified sellable
                        // quantity and convert entries flagged "2". Blocked entries are counted
                        // separately, so the inspection-level fill at the end can deduct them
                        // against the failed quantity.
                        if (e.Rule.Id.Equals("19172c5f-5c1b-4305-ac96-3856b9925442"))
                        {
                            decimal FBaseUnQuaSalQty = Convert.ToDecimal(qmEntrys[0]["FBaseUnQuaSalQty"]);
                            decimal FBaseUnQuaSOStkQty = Convert.ToDecimal(qmEntrys[0]["FBaseUnQuaSOStkQty"]);
                            FBaseUnQuaTranDirQty = Convert.ToDecimal(qmEntrys[0]["FBaseUnQuaTranDirQty"]);
                            QMA_TranOutUQQty = Convert.ToDecimal(qmEntrys[0]["QMA_TranOutUQQty"]);
                            decimal FBaseFailQty = Convert.ToDecimal(qmEntrys[0]["FBaseFailQty"]);
                            sumAvailableNumber = FBaseUnQuaSOStkQty + FBaseUnQuaTranDirQty - QMA_TranOutUQQty;
                            if (FBaseUnQuaSalQty > sumAvailableNumber)// 应发货量大于库存中可发货量
                            {
                                qmEntrys_sel = qmEntrys.Where(p => Convert.ToString(p["FQCFLAG"]) == "2" && Convert.ToDecimal(p["FBaseQty"]) > Convert.ToDecimal(p["FOUTSTOCKQTY"])).ToList();
                                if (qmEntrys_sel.Count == 0) // 不存在可销售的库存状态则取验货单里的不合格可发货数量
                                {
                                    notSaleType = Convert.ToInt32(qmEntrys[0]["QME_FNOTSALE"]);
                                    if (notSaleType == 0)
                                    {
                                        convertUnitQty = FBaseUnQuaSalQty - sumAvailableNumber;
                                    }
                                }
                                else
                                {
                                    // Holds the full FBaseQty of entries whose status is not for
                                    // sale (not their remainder); it decides below how much the
                                    // inspection's own status may still cover.
                                    decimal sumOutUnQualifiedQty1 = 0.00m;

                                    foreach (var qmEntrys_sel_item in qmEntrys_sel)
                                    {
                                        FBaseSelOutStkQty_stlk = Convert.ToDecimal(qmEntrys_sel_item["FBaseQty"]);
                                        notSaleType = Convert.ToInt32(qmEntrys_sel_item["STKE_FNOTSALE"]);

                                        if (notSaleType == 1) // 验货单库存对应的状态是禁止销售状态则不考虑
                                        {
                                            // 累加禁用状态的使用；
                                            sumOutUnQualifiedQty1 += FBaseSelOutStkQty_stlk;
                                        }
                                        else
                                        {
                                            //  可销售的状态就要加进去；
                                            if (sumOutUnQualifiedQty == FBaseUnQuaSalQty - sumAvailableNumber)
                                            {
                                                break;
                                            }

                                            FOUTSTOCKQTY = Convert.ToDecimal(qmEntrys_sel_item["FOUTSTOCKQTY"]);



                                            // 库存状态转换中的原库存数量是否小于等于应发货数量，如果小于则当前数量=原库存数量
                                            if (FBaseSelOutStkQty_stlk > FBaseUnQuaSalQty)
                                            {
                                                FBaseSelOutStkQty_stlk = FBaseUnQuaSalQty;
                                            }

                                            // （当前数量+该状态的可发货数量）是否小于等于应发货数量；小于则当前数量=剩余数量；
                                            if (sumOutUnQualifiedQty + (FBaseSelOutStkQty_stlk - FOUTSTOCKQTY) <= (FBaseUnQuaSalQty - sumAvailableNumber))
                                            {
                                                // 可发货累加叠加；
                                                sumOutUnQualifiedQty += (FBaseSelOutStkQty_stlk - FOUTSTOCKQTY);
                                                FBaseSelOutStkQty_stlk = FBaseSelOutStkQty_stlk - FOUTSTOCKQTY;
                                            }
                                            else
                                            {
                                                FBaseSelOutStkQty_stlk = FBaseUnQuaSalQty - sumAvailableNumber - sumOutUnQualifiedQty;
                                                sumOutUnQualifiedQty = FBaseUnQuaSalQty - sumAvailableNumber;
                                            }
                                            // 可销售的数量叠加；
                                            convertUnitQty += FBaseSelOutStkQty_stlk;// 实际需要对应状态可用数量转换数量
                                        }
                                    }

                                    // Runs only while part of the shortfall is uncovered and the
                                    // blocked total is below FBaseFailQty, and only if the
                                    // inspection's own status is sellable (0).
                                    if ((FBaseUnQuaSalQty - sumAvailableNumber) > sumOutUnQualifiedQty && sumOutUnQualifiedQty1 < FBaseFailQty)
                                    {
                                        notSaleType = Convert.ToInt32(qmEntrys[0]["QME_FNOTSALE"]);
                                        if (notSaleType == 0)
                                        {
                                            // When failed equals sellable, the whole blocked total
                                            // is deducted from what the inspection may still add.
                                            if (FBaseFailQty == FBaseUnQuaSalQty)
                                            {
                                                FBaseSelOutStkQty_stlk = FBaseUnQuaSalQty - sumAvailableNumber - sumOutUnQualifiedQty1 - sumOutUnQualifiedQty;
                                            }
                                            else if (sumOutUnQualifiedQty1 <= FBaseFailQty - FBaseUnQuaSalQty)
                                            {
                                                // When the blocked total fits inside the failed
                                                // quantity's surplus over sellable, nothing is
                                                // deducted.
                                                FBaseSelOutStkQty_stlk = FBaseUnQuaSalQty - sumAvailableNumber - sumOutUnQualifiedQty;
                                            }
                                            else
                                            {
                                                // Otherwise only the part of the blocked total above
                                                // that surplus is deducted. Example: sellable 50,
                                                // failed 60, sum 10, blocked 15, accumulated 20
                                                // gives 50 - 10 - (15 - 10) - 20 = 15.
                                                FBaseSelOutStkQty_stlk = FBaseUnQuaSalQty - sumAvailableNumber - (sumOutUnQualifiedQty1 - (FBaseFailQty - FBaseUnQuaSalQty)) - sumOutUnQualifiedQty;
                                            }
                                            convertUnitQty += FBaseSelOutStkQty_stlk;
                                        }
                                    }
                                }

                            }
                        }

                    }

                    // 度量单位
                    string strFromUnitName = e.Rule.Id.Equals("f4e616f0-1f96-4476-a627-2a2b6f298554") ? "FQUAQTY" : "FUNQUASALQTY";

                    // Rejects the write-back when the quantity worked out above is smaller than
                    // this pass's itemQty. Example: convertUnitQty 45 with itemQty 50 throws;
                    // itemQty 45 passes.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(targetRule.Row.DataEntity["SrcType"]), "SAL_DELIVERYNOTICE") && (convertUnitQty - itemQty < 0)) //目标单位的可写值小于第0单位回写值（库存通知单关联）
                    {
                        string unitName = StringUtils.EqualsIgnoreCase(strFromUnitName, "FQUAQTY") ? ResManager.LoadKDString("合格数量", "004103000021909", SubSystemType.SCM) :
                            ResManager.LoadKDString("不合格可销售数量", "004103000021910", SubSystemType.SCM);

                        throw new KDException("", string.Format(ResManager.LoadKDString("反写【库存请检单】失败，{0}超出可用数额！", "004103000021911", SubSystemType.SCM), unitName));

                    }

                    // Read once here; it decides the extra transfer-out UPDATE and the
                    // stock-convert write-back below.
                    string strSrcType = Convert.ToString(targetRule.Row.DataEntity["SrcType"]);
                    if (targetRule.Row.DataEntity.DynamicObjectType.Properties.Contains("QmEntryID"))
                    {
                        strSql = string.Format(
                             @" Select FUnitID From T_QM_STKAPPINSPECTENTRY WHERE FENTRYID = {0}", strQmEntryId);
                    }
                    else
                    {
                        strSql = string.Format(
                            @" Select FUnitID From T_QM_STKAPPINSPECTENTRY WHERE FENTRYID = (SELECT DISTINCT FQMENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {0})", strQualityInspectionId);
                    }


                    // The default 0 is returned when the inspection entry has no row. notDeliQty
                    // then stays 0, and the unit-quantity columns are increased by 0 while the
                    // base columns still get itemQty.
                    qmBaseUnitId = DBUtils.ExecuteScalar<long>(this.Context, strSql, 0);
                    if (qmBaseUnitId > 0)
                    {
                        // Converts this pass's quantity from the outbound base unit to the
                        // inspection entry's unit for the same material; a null rate also leaves
                        // notDeliQty at 0.
                        unitConvert = _unitConvertService.GetUnitConvertRate(this.Context, new GetUnitConvertRateArgs { MasterId = dmid, SourceUnitId = OutsBaseUnitId, DestUnitId = qmBaseUnitId });
                        if (unitConvert != null)
                        {
                            notDeliQty = unitConvert.ConvertQty(itemQty, "");
                        }
                    }

                    // Each UPDATE adds to the current column values rather than overwriting them,
                    // so successive passes and reversals with negative itemQty add up. The same
                    // where-form (literal id or subquery) as the lookup above is used.
                    if (targetRule.Row.DataEntity.DynamicObjectType.Properties.Contains("QmEntryID"))
                    {
                        // 根据规则将对应的度量信息写入相应的源单上
                        strSql = string.Format(
                                 @" UPDATE T_QM_STKAPPINSPECTENTRY_A SET {0} = {0} + {2},{1} = {1} + {3} WHERE FENTRYID ={4}", qm_entity_unit_base_qty_key, qm_entity_unit_qty_key, itemQty, notDeliQty, strQmEntryId);
                        parameters.Add(new SqlObject(strSql, new List<SqlParam>()));

                        // 修改检验单的直接调拨出库数量
                        if (StringUtils.EqualsIgnoreCase(strSrcType, "STK_TransferDirect"))
                        {
                            strSql = string.Format(
                                     @" UPDATE T_QM_STKAPPINSPECTENTRY_A SET {0} = {0} + {2},{1} = {1} + {3} WHERE FENTRYID ={4}", qm_a_a_field_unit_base_key, qm_a_a_field_unit_key, itemQty, notDeliQty, strQmEntryId);
                            parameters.Add(new SqlObject(strSql, new List<SqlParam>()));
                        }
                        // Cleared so a later test on strSql does not see this statement when the
                        // stock-convert branch builds nothing.
                        strSql = string.Empty;
                    }
                    else
                    {
                        // 根据规则将对应的度量信息写入相应的源单上
                        strSql = string.Format(
                                 @" UPDATE T_QM_STKAPPINSPECTENTRY_A SET {0} = {0} + {2},{1} = {1} + {3}
                                        WHERE FENTRYID = (SELECT DISTINCT FQMENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {4})", qm_entity_unit_base_qty_key, qm_entity_unit_qty_key, itemQty, notDeliQty, strQualityInspectionId);
                        parameters.Add(new SqlObject(strSql, new List<SqlParam>()));

                        // 修改检验单的直接调拨出库数量
                        if (StringUtils.EqualsIgnoreCase(strSrcType, "STK_TransferDirect"))
                        {
                            strSql = string.Format(
                                     @" UPDATE T_QM_STKAPPINSPECTENTRY_A SET {0} = {0} + {2},{1} = {1} + {3}
                                        WHERE FENTRYID = (SELECT DISTINCT FQMENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {4})", qm_a_a_field_unit_base_key, qm_a_a_field_unit_key, itemQty, notDeliQty, strQualityInspectionId);
                            parameters.Add(new SqlObject(strSql, new List<SqlParam>()));

                        }
                        strSql = string.Empty;
                    }

                    // 如果单据类型是发货通知单则反写【库存状态转换单】
                    if (StringUtils.EqualsIgnoreCase(strSrcType, "SAL_DELIVERYNOTICE"))
                    {
                        // Reset so the check and unit lookup below use only the convert-entry id,
                        // not the inspection id found earlier.
                        strQmEntryId = string.Empty;

                        sumAvailableNumberItem = 0.0M;

                        // 表示参照的数据源表是库存请检了
                        if (targetRule.Row.DataEntity.DynamicObjectType.Properties.Contains("ConvertEntryID"))
                        {
                            // Convert.ToInt64 throws if the stored text is not a whole number; an
                            // id of 0 leaves strQmEntryId empty and skips the check.
                            strQmSrcType = Convert.ToString(targetRule.Row.DataEntity["ConvertEntryID"]);
                            if (Convert.ToInt64(strQmSrcType) > 0)
                            {
                                strQmEntryId = strQmSrcType;
                            }
                        }
                        else
                        {
                            // 保存或者预占时会走到这里
                            strQmId = Convert.ToString(targetRule.Row.DataEntity["Id"]);
                            strQmEntryId = string.Format(
                                @" (SELECT FCONVERTENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {0})", strQmId);
                        }

                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strQmEntryId))
                        {
                            // Computes the convert entry's base quantity left after this pass:
                            // FBaseQty minus the base-scaled shipped quantity minus itemQty. Only
                            // audited, not cancelled convert bills count. With no row, the default
                            // 0 is returned and the check passes.
                            strSql = string.Format(
                                        @" SELECT FBaseQty - STKE.FOUTSTOCKQTY * STKE.FBaseQty / ISNULL(STKE.FConvertQty,1) - {0} FROM T_STK_StockConvertEntry STKE INNER JOIN T_STK_StockConvert STK ON STKE.FID = STK.FID AND STK.FDOCUMENTSTATUS = 'C'
                            AND STK.FCANCELSTATUS ='A' WHERE STKE.FENTRYID ={1} ", Convert.ToString(itemQty), strQmEntryId);

                            sumAvailableNumberItem = DBUtils.ExecuteScalar(Context, strSql, 0.0M);
                        }

                        // Example: FBaseQty 100, 80 already out, itemQty 30 gives -10 and aborts;
                        // itemQty 20 gives 0 and passes.
                        if (sumAvailableNumberItem < 0)
                        {
                            throw new KDException("", ResManager.LoadKDString("反写【库存状态转换单】失败，转换数量超出可用数额！", "004103000021912", SubSystemType.SCM, new object[0]));
                        }

                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strQmEntryId))
                        {
                            strSql = string.Format(
                            @" SELECT FUnitID FROM T_STK_StockConvertEntry STKE INNER JOIN T_STK_StockConvert STK ON STKE.FID = STK.FID AND STK.FDOCUMENTSTATUS = 'C'
                        AND STK.FCANCELSTATUS ='A' WHERE STKE.FENTRYID ={0} ", strQmEntryId);

                            // If no unit is found here, notDeliQty keeps the value converted to
                            // the inspection unit above; otherwise it is converted again to the
                            // convert entry's unit.
                            qmBaseUnitId = DBUtils.ExecuteScalar<long>(this.Context, strSql, 0);
                            if (qmBaseUnitId > 0)
                            {
                                unitConvert = _unitConvertService.GetUnitConvertRate(this.Context, new GetUnitConvertRateArgs { MasterId = dmid, SourceUnitId = OutsBaseUnitId, DestUnitId = qmBaseUnitId });
                                if (unitConvert != null)
                                {
                                    notDeliQty = unitConvert.ConvertQty(itemQty, "");
                                }
                            }
                        }

                        if (targetRule.Row.DataEntity.DynamicObjectType.Properties.Contains("ConvertEntryID"))
                        {
                            strQmSrcType = Convert.ToString(targetRule.Row.DataEntity["ConvertEntryID"]);
                            if (Convert.ToInt64(strQmSrcType) > 0)
                            {
                                // FOUTSTOCKQTY is kept in the convert entry's own unit, which is
                                // why notDeliQty rather than the base itemQty is added.
                                strSql = string.Format(
                                        @" UPDATE T_STK_StockConvertEntry SET FOUTSTOCKQTY = FOUTSTOCKQTY + {0} WHERE FENTRYID ={1} ", notDeliQty, strQmSrcType);
                            }
                        }
                        else
                        {
                            strQmId = Convert.ToString(targetRule.Row.DataEntity["Id"]);
                            // IF EXISTS makes the statement do nothing when the outbound row has
                            // no linked convert entry (FCONVERTENTRYID 0 or no row).
                            strSql = string.Format(
                                    @" IF EXISTS(SELECT FCONVERTENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {1} AND FCONVERTENTRYID > 0)
                                            UPDATE T_STK_StockConvertEntry SET FOUTSTOCKQTY = FOUTSTOCKQTY + {0}
                                            WHERE FENTRYID = (SELECT FCONVERTENTRYID FROM T_SAL_OUTSTOCKENTRY_R OUTR WHERE OUTR.FENTRYID = {1})", notDeliQty, strQmId);
                        }
                        // strSql is empty here when ConvertEntryID exists but is 0, so no
                        // statement is queued.
                        if (!strSql.Equals(string.Empty))
                        {
                            parameters.Add(new SqlObject(strSql, new List<SqlParam>()));
                        }
                    }

                    // 执行修改库存请检单的已出库数量、直接调拨的出库数量
                    if (parameters.Count > 0)
                    {
                        // With TransactionScopeOption.Required the batch joins any enclosing
                        // transaction, so the queued UPDATEs commit or roll back together with it.
                        using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.Required))
                        {
                            DBUtils.ExecuteBatch(Context, parameters);
                            transactionScope.Complete();
                        }
                    }
                }
            }

            // 发货通知单出库关闭：按单据类型参数【出库关闭发货通知单】关闭发货通知单
            if (StringUtils.EqualsIgnoreCase(id, "SAL_DELIVERYNOTICE") && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBASESUMOUTQTY"))
            {
                // Cached per bill type and read again when a delivery notice of a different bill
                // type is met, like the sales-order bill type above.
                if (!m_DNBillTypeId.Equals(e.SourceDataObject["BillTypeId_Id"].ToString()))
                {
                    m_DNBillTypeId = e.SourceDataObject["BillTypeId_Id"].ToString();
                    ICommonService commonService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(this.Context);
                    m_OutStockCloseDNotice = Convert.ToBoolean(commonService.GetBillTypeParamProfile(this.Context, m_DNBillTypeId,
                        "SAL_DNBillTypeParaSetting", "DeliverBillOutStockClose", "false"));
                }

                // Created on first use; it collects every notice this plugin closes during the
                // run.
                if (lstOutCloseDNFIds == null)
                {
                    lstOutCloseDNFIds = new List<long>();
                }
                // Each notice is closed at most once per run even when several of its rows are
                // committed. Status and IsSysClose are captured before
                // SetDeliveryNoticeStatusByParam changes them.
                long noticeId = Convert.ToInt64(e.SourceDataObject["Id"]);
                if (m_OutStockCloseDNotice && !lstOutCloseDNFIds.Contains(noticeId))
                {
                    noticeBillStatus = e.SourceDataObject["CLOSESTATUS"].ToString();
                    isSysCloseStatus = Convert.ToBoolean(e.SourceDataObject["IsSysClose"]);
                    SetDeliveryNoticeStatusByParam(m_OutStockCloseDNotice, e.SourceDataObject);
                    lstOutCloseDNFIds.Add(noticeId);
                    // 由未关闭变为关闭时，释放发货通知单的信用占用
                    if (noticeBillStatus == "A" && Convert.ToString(e.SourceDataObject["CLOSESTATUS"]) == "B")
                    {
                        object[] noticeIds = new object[] { e.SourceDataObject["Id"] };
                        Kingdee.K3.SCM.Contracts.ServiceFactory.GetCreditService(this.Context).CloseDeliveryNoticeCreditUse(this.Context, "BillClose", noticeIds, new List<long>());
                    }
                }
                // Refreshes the notice row's remaining outbound quantity on every such commit,
                // whether or not the closing parameter is set.
                WriteBackDeliveryRemainQty(this.Context, e.SourceActiveRow);
            }

            // 更新销售订单的剩余出库数量
            if (StringUtils.EqualsIgnoreCase(id, "SAL_SaleOrder") && StringUtils.EqualsIgnoreCase(e.SourceCommitField.Key, "FBaseStockOutQty"))
            {
                // The bill type is passed so the shared helper can apply that bill type's settings
                // when it recomputes the remaining quantity.
                string soBillTypeId = e.SourceDataObject["BillTypeId_Id"].ToString();
                WriteBackCommon.WriteBackSORemainQty(this.Context, e.SourceActiveRow, soBillTypeId);
            }

            // 反审核时记录需重新预占的销售订单行
            if (e.Rule.Id.Equals("2ac20b0a-555a-4636-b09d-caacddfa5e2e") && StringUtils.EqualsIgnoreCase(id, "SAL_SaleOrder")
                && StringUtils.EqualsIgnoreCase(this.OperationNumber, "UnAudit"))
            {
                // Collected ids are re-locked in one call in FinishWriteBack instead of once per
                // row.
                long soEntryId = Convert.ToInt64(e.SourceActiveRow["Id"]);
                lockEntryIds.Add(soEntryId);
            }
        }

        public override void AfterSaveWriteBackData(AfterSaveWriteBackDataEventArgs e)
        {

        }


        /// <summary>
        /// 发货通知单反写出库单，反写结束之后根据发货通知单考虑信用“出库关闭发货通知单”是否被勾选，如果是则反写关闭对应的发货通知单；
        /// </summary>
        /// <param name="e"></param>
        public override void FinishWriteBack(FinishWriteBackEventArgs e)
        {
            // The MERGE is chosen from the status and IsSysClose of the last notice handled. An
            // open notice that was not system-closed runs the first form; a system-closed notice
            // that was closed runs the second. In any other combination neither MERGE runs and the
            // ids stay in the list.
            if (!isSysCloseStatus && StringUtils.EqualsIgnoreCase(noticeBillStatus, "A") && lstOutCloseDNFIds != null && lstOutCloseDNFIds.Count > 0)
            {
                OutCloseDeliveryNoticeByFirst();
            }
            else if (isSysCloseStatus && StringUtils.EqualsIgnoreCase(noticeBillStatus, "B") && lstOutCloseDNFIds != null && lstOutCloseDNFIds.Count > 0)
            {
                OutCloseDeliveryNoticeByOther();
            }

            //锁定销售订单行数据
            if (lockEntryIds.Count > 0)
            {
                // The collected entries have their lock quantity and lock flag updated in one
                // batch; the list is then replaced so a later call does not process them again.
                ISaleService service = ServiceHelper.GetService<ISaleService>();
                service.BatchUpdateLockQtyAndLockFlag(this.Context, lockEntryIds);
                lockEntryIds = new List<long>();
            }
            //解锁行数据
            if (closeEntryIds.Count > 0)
            {
                // Distinct removes the repeats that AfterCloseRow can add for the same entry.
                closeEntryIds = closeEntryIds.Distinct().ToList();
                ISaleService service = ServiceHelper.GetService<ISaleService>();
                service.UnLockDataByEntryIds(this.Context, closeEntryIds);//解锁行数据
            }
        }
        /// <summary>
        ///  反写过账 发货通知单下主单状态变化
        /// </summary>
        private void OutCloseDeliveryNoticeByFirst()
        {
            // Adds back to each linked sales-order entry the base and stock-base quantity that the
            // closed notices did not ship. FCanOutQty is rescaled from the new base value.
            // Example: can-out base 20 and a notice entry of 50 with 30 shipped gives 40; with
            // FQTY 4 and FBASEUNITQTY 8, FCanOutQty becomes 20.
            if (lstOutCloseDNFIds != null && lstOutCloseDNFIds.Count > 0)
            {
                using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    // Only links created by rule SaleOrder-DeliveryNotice are followed. DISTINCT
                    // drops rows repeating the same source bill, source entry and quantities
                    // before they are summed per order entry.
                    string strSql = string.Format(
                                    @" Merge into T_SAL_ORDERENTRY_R TT USING
                                (
                                select SOE.FENTRYID,SOER.FBASECANOUTQTY+DNData.FSumDiffBaseQty as FBASECANOUTQTY, 
                                (SOER.FBASECANOUTQTY+DNData.FSumDiffBaseQty)*SOE.FQTY/SOE.FBASEUNITQTY as FCanOutQty,
                                SOER.FSTOCKBASECANOUTQTY+DNData.FSumDiffStockBaseQty as FSTOCKBASECANOUTQTY
                                 from  T_SAL_ORDERENTRY SOE
                                inner join T_SAL_ORDERENTRY_R SOER on SOER.FENTRYID=soe.FENTRYID
                                inner join (
		                                select DNTable.FSID,SUM(DNTable.FBASEUNITQTY-DNTable.FBASESUMOUTQTY) as FSumDiffBaseQty,
		                                SUM(DNTable.FSTOCKBASEQTY-DNTable.FSTOCKBASESUMOUTQTY) as FSumDiffStockBaseQty
			                                from (
			                                select distinct DNELK.FSBILLID,DNELK.FSID,DNE.FBASEUNITQTY,DNE.FBASESUMOUTQTY,DNEE.FSTOCKBASEQTY,DNEE.FSTOCKBASESUMOUTQTY 
			                                from  T_SAL_DELIVERYNOTICEENTRY_LK DNELK 
			                                inner join T_SAL_DELIVERYNOTICEENTRY DNE on DNELK.FENTRYID=DNE.FENTRYID and DNELK.FRULEID='SaleOrder-DeliveryNotice'
			                                inner join T_SAL_DELIVERYNOTICEENTRY_E DNEE on DNEE.FENTRYID=DNE.FENTRYID WHERE DNE.FId in ({0})
			                                ) DNTable Group by DNTable.FSBILLID,DNTable.FSID
		                                ) DNData  on DNData.FSID=SOE.FENTRYID
                                ) UT on TT.FEntryId=UT.FEntryId
                                WHEN MATCHED THEN UPDATE SET TT.FBASECANOUTQTY=UT.FBASECANOUTQTY,TT.FCanOutQty=UT.FCanOutQty,
								                                 TT.FSTOCKBASECANOUTQTY=UT.FSTOCKBASECANOUTQTY", string.Join(",", lstOutCloseDNFIds.ToArray()));
                    // The list is emptied only after the statement has run and the scope is marked
                    // complete.
                    DBUtils.Execute(Context, strSql);
                    scope.Complete();
                    lstOutCloseDNFIds.Clear();
                }
            }

        }

        /// <summary>
        ///  发货通知单下主单状态变化
        /// </summary>
        private void OutCloseDeliveryNoticeByOther()
        {
            if (lstOutCloseDNFIds != null && lstOutCloseDNFIds.Count > 0)
            {
                using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    // Audit and Save subtract the notices' joined outbound quantities from the
                    // order's can-out quantities; any other operation, such as UnAudit, adds them
                    // back. Example: can-out 40 and joined 15 give 25 on Audit and 55 otherwise.
                    string op = StringUtils.EqualsIgnoreCase(this.OperationNumber, "Audit") || StringUtils.EqualsIgnoreCase(this.OperationNumber, "Save") ? "-" : "+";

                    string strSql = string.Format(
                                    @" Merge into T_SAL_ORDERENTRY_R TT USING
                                (
                                select SOE.FENTRYID,SOER.FBASECANOUTQTY {0} DNData.FSumDiffBaseQty as FBASECANOUTQTY, 
                                (SOER.FBASECANOUTQTY {0} DNData.FSumDiffBaseQty)*SOE.FQTY/SOE.FBASEUNITQTY as FCanOutQty,
                                SOER.FSTOCKBASECANOUTQTY {0} DNData.FSumDiffStockBaseQty as FSTOCKBASECANOUTQTY
                                 from  T_SAL_ORDERENTRY SOE
                                inner join T_SAL_ORDERENTRY_R SOER on SOER.FENTRYID=soe.FENTRYID
                                inner join (
		                                select DNTable.FSID,SUM(DNTable.FBASEJOINOUTQTY) as FSumDiffBaseQty,
		                                SUM(DNTable.FSTOCKBASEJOINOUTQTY) as FSumDiffStockBaseQty
			                                from (
			                                select distinct DNELK.FSBILLID,DNELK.FSID,DNE.FBASEUNITQTY,DNE.FBASEJOINOUTQTY,DNEE.FSTOCKBASEQTY,DNEE.FSTOCKBASEJOINOUTQTY 
			                                from  T_SAL_DELIVERYNOTICEENTRY_LK DNELK 
			                                inner join T_SAL_DELIVERYNOTICEENTRY DNE on DNELK.FENTRYID=DNE.FENTRYID and DNELK.FRULEID='SaleOrder-DeliveryNotice'
			                                inner join T_SAL_DELIVERYNOTICEENTRY_E DNEE on DNEE.FENTRYID=DNE.FENTRYID WHERE DNE.FId in ({1})
			                                ) DNTable Group by DNTable.FSBILLID,DNTable.FSID
		                                ) DNData  on DNData.FSID=SOE.FENTRYID
                                ) UT on TT.FEntryId=UT.FEntryId
                                WHEN MATCHED THEN UPDATE SET TT.FBASECANOUTQTY=UT.FBASECANOUTQTY,TT.FCanOutQty=UT.FCanOutQty,
								                                 TT.FSTOCKBASECANOUTQTY=UT.FSTOCKBASECANOUTQTY", op, string.Join(",", lstOutCloseDNFIds.ToArray()));

                    DBUtils.Execute(Context, strSql);
                    scope.Complete();
                    lstOutCloseDNFIds.Clear();
                }
            }

        }
        /// <summary>
        /// Changes only the in-memory notice header: it sets closed status, the current user as
        /// closer, the server time as close date and the system-closed flag. A false parameter
        /// leaves the notice unchanged.
        /// </summary>
        private void SetDeliveryNoticeStatusByParam(bool outStockCloseDNotice, DynamicObject sourceDataObject)
        {
            if (outStockCloseDNotice)
            {
                sourceDataObject["CLOSESTATUS"] = "B";
                sourceDataObject["CLOSERID_Id"] = this.Context.UserId;
                ITimeService _timerService = Kingdee.BOS.Contracts.ServiceFactory.GetTimeService(this.Context);
                sourceDataObject["CLOSEDATE"] = _timerService.GetSystemDateTime(this.Context);
                ////新增IsSysClose字段，系统自动关闭的才需要向库管单状态转换单计算
                sourceDataObject["IsSysClose"] = true;
            }
        }

        /// <summary>
        /// Returns true only for the sales-order form with one of the six listed operations, all
        /// compared case-insensitively; any other form or operation gives false.
        /// </summary>
        private bool WriteBackDeliPlanCondition(string srcformId, string operNumber)
        {
            // 销售订单上还有可用量时，交货计划行数据新建或修改
            if (StringUtils.EqualsIgnoreCase(srcformId, "SAL_SaleOrder"))
            {
                if (StringUtils.EqualsIgnoreCase(operNumber, "Audit")
                    || StringUtils.EqualsIgnoreCase(operNumber, "UnAudit")
                    || StringUtils.EqualsIgnoreCase(operNumber, "Save")
                    || StringUtils.EqualsIgnoreCase(operNumber, "Delete")
                    || StringUtils.EqualsIgnoreCase(operNumber, "Cancel")
                    || StringUtils.EqualsIgnoreCase(operNumber, "UnCancel"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Spreads the sales-order row's total committed quantity over its delivery plan entries
        /// for one delivery address, earliest plan date first. It then refreshes the row's base and
        /// unit remaining outbound quantities.
        /// </summary>
        private void AssignDeliveryQtyForPlan(DynamicObject dySrcRow, decimal currBackValue, long currEntryId)
        {
            decimal curQty = 0.0M;
            decimal curPlanQty = 0.0M;
            decimal baseRemainQty = 0.0M;
            UnitConvert unitConvert = WriteBackCommon.GetUnitConvertRate(this.Context, dySrcRow);//单位服务
            decimal WillDeliQty = 0;
            DynamicObjectCollection planCollection = dySrcRow["OrderEntryPlan"] as DynamicObjectCollection;//销售订单行上的销售交货计划
            string sPlanRecAddress = "";
            // Finds the outbound bill that holds currEntryId and takes its PlanRecAddress. The
            // address is read before each check, so if no entry matches it ends as the last bill's
            // value.
            if (this.DynamicObjects != null && DynamicObjects.Count() > 0)
            {
                bool find1 = false;
                foreach (var dyOrder in this.DynamicObjects)
                {
                    sPlanRecAddress = Convert.ToString(dyOrder["PlanRecAddress"]);
                    var subColl = dyOrder["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                    foreach (DynamicObject subRow in subColl)
                    {
                        long id = Convert.ToInt64(subRow["Id"]);
                        if (id == currEntryId)
                        {
                            find1 = true;
                            break;
                        }
                    }

                    if (find1)
                    {
                        break;
                    }
                }
            }
            // 按交货日期排序后重新排列一次dy单据体数据
            List<DynamicObject> nplanCollection = planCollection.OrderBy(p => p["PlanDeliveryDate"]).ToList();
            planCollection.Clear();
            foreach (var item in nplanCollection)
            {
                planCollection.Add(item);
            }

            int seq = 0;
            DateTime dtNow = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetSystemDateTime(this.Context);

            // 交货地点相同且交货日期小于等于当前系统日期的交货计划行数
            int curCount = planCollection.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p["DetailLocAddress"]), sPlanRecAddress) && Convert.ToDateTime(p["PlanDeliveryDate"]).Date <= dtNow.Date).Count();
            foreach (var sPlanItem in planCollection)
            {
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(sPlanItem["DetailLocAddress"]), sPlanRecAddress))
                {
                    // The total is what is already committed at this address plus this pass's
                    // value, and is then redistributed from scratch rather than added to one
                    // entry.
                    WillDeliQty += Convert.ToDecimal(sPlanItem["BaseDeliCommitQty"]);
                }
            }
            WillDeliQty += currBackValue;

            foreach (var dyItem in planCollection)
            {
                if (StringUtils.EqualsIgnoreCase(Convert.ToString(dyItem["DetailLocAddress"]), sPlanRecAddress))
                {
                    seq++;
                    // With one due entry, the first entry at the address takes the whole total and
                    // any later entry gets 0. With none due, no entry is changed. Example: plans
                    // 30, 30, 40 all due, committed 10, back 35, total 45 gives 30, then 15, then
                    // 0 with 40 remaining.
                    if (curCount == 1 || curCount > seq) // 创建单据只有一行或者非最后一行，基本单位交货数量等于当前可交货数量
                    {
                        curPlanQty = Convert.ToDecimal(dyItem["BasePlanQty"]);
                        if (curCount == 1)
                        {
                            curQty = WillDeliQty;
                        }
                        else
                        {
                            curQty = WillDeliQty >= curPlanQty ? curPlanQty : WillDeliQty;
                        }

                        dyItem["BaseDeliCommitQty"] = curQty;
                        dyItem["BaseDeliRemainQty"] = curPlanQty - curQty >= 0 ? curPlanQty - curQty : 0;
                        ////拓展计量单位的交货量
                        dyItem["DeliCommitQty"] = unitConvert.ConvertQty(curQty, "");
                        dyItem["DeliRemainQty"] = unitConvert.ConvertQty(curPlanQty - curQty >= 0 ? curPlanQty - curQty : 0, "");
                        WillDeliQty -= curQty;
                    }
                    if (curCount > 1 && curCount == seq) // 创建单据只有多行的且最后一行，基本单位交货数量等于剩余数量
                    {
                        curPlanQty = Convert.ToDecimal(dyItem["BasePlanQty"]);
                        // The last due entry takes whatever total is left, even if that is more
                        // than its plan; its remaining quantity is then floored at 0.
                        dyItem["BaseDeliCommitQty"] = WillDeliQty;
                        dyItem["BaseDeliRemainQty"] = curPlanQty - WillDeliQty >= 0 ? curPlanQty - WillDeliQty : 0;
                        ////拓展计量单位
                        dyItem["DeliCommitQty"] = unitConvert.ConvertQty(WillDeliQty, "");
                        dyItem["DeliRemainQty"] = unitConvert.ConvertQty(curPlanQty - WillDeliQty >= 0 ? curPlanQty - WillDeliQty : 0, "");
                    }
                }
            }
            // 更新当前行的基本剩余出库数量
            baseRemainQty = Convert.ToDecimal(dySrcRow["BaseUnitQty"]) - Convert.ToDecimal(dySrcRow["BaseStockOutQty"]) + Convert.ToDecimal(dySrcRow["BaseReBackQty"]);
            dySrcRow["BaseRemainOutQty"] = baseRemainQty;
            dySrcRow["RemainOutQty"] = unitConvert.ConvertQty(baseRemainQty, "");
        }

        /// <summary>
        /// Supplies the notice fields that the closing and remaining-quantity steps read or set,
        /// such as CLOSESTATUS, IsSysClose, BaseUnitQty and the units used for conversion.
        /// </summary>
        private void AddDeliveryNoticeField(AfterCustomReadFieldsEventArgs e)
        {
            e.AddFieldKey("FBillTypeID");
            // 发货通知单状态字段，是否关闭发货通知单的处理依据的字段
            e.AddFieldKey("FCLOSESTATUS");
            // 发货通知单-关闭人，关闭发货通知单的处理依据的字段
            e.AddFieldKey("FCLOSERID");
            // 发货通知单-关闭日期，关闭发货通知单的处理依据的字段
            e.AddFieldKey("FCLOSEDATE");
            //判断是否系统关闭，系统关闭才需去计算库存预计可用量
            e.AddFieldKey("FIsSysClose");
            ////发货通知单通知数量-基本数量，需要更新默认值为(通知数量-实发数量)
            e.AddFieldKey("FBaseUnitQty");
            ////发货通知单通知数量-数量，需要更新默认值为(通知数量-实发数量)
            e.AddFieldKey("FRemainOutQty");
            ////发货通知单单位
            e.AddFieldKey("FUnitID");
            ////发货通知单基本单位
            e.AddFieldKey("FBaseUnitId");
        }

        /// <summary>
        /// Supplies sales-order fields read by BeforeCloseRow, AfterCloseRow,
        /// AssignDeliveryQtyForPlan and the remaining-quantity helper, such as ManualClose,
        /// DeliveryStatus, the plan quantities and addresses, and the base outbound and return
        /// quantities.
        /// </summary>
        private void AddSaleOrderField(AfterCustomReadFieldsEventArgs e)
        {
            e.AddFieldKey("FBillTypeID");
            // 手工关闭字段： 根据该字段来判断是否由发货通知单反关闭
            e.AddFieldKey("FManualClose");

            // 计划日期：销售交货计划按计划日期排序
            e.AddFieldKey("FPlanDate");
            // 交货明细分录date计划交货日期 -.FDeliveryDate
            e.AddFieldKey("FPlanDeliveryDate");
            // 交货明细分录交货地点 -.FDeliveryAddressId
            e.AddFieldKey("FDetailLocAddress");
            // 计划数量：只读；应类似交货明细分录中的交货数量与剩余数量，动态显示该行数量与剩余数量
            // 计划数量 单位：只读；上表列出的信息暂未与BOS定义的字段与层次一一对应
            e.AddFieldKey("FPlanUnitId");
            e.AddFieldKey("FPlanQty");
            // 交货数量 单位
            e.AddFieldKey("FDeliCommitQty");
            // 剩余数量 单位
            e.AddFieldKey("FDeliRemainQty");
            // 数量
            e.AddFieldKey("FBasePlanQty");
            // 交货数量
            e.AddFieldKey("FBaseDeliCommitQty");
            // 剩余数量
            e.AddFieldKey("FBaseDeliRemainQty");
            // 基本计划退货数量
            e.AddFieldKey("FBaseReturnQty");
            //销售订单基本剩余出库数量
            e.AddFieldKey("FBaseRemainOutQty");
            //销售订单剩余出库数量
            e.AddFieldKey("FRemainOutQty");
            //基本退货数量
            e.AddFieldKey("FBaseReBackQty");
            //销售订单基本数量
            e.AddFieldKey("FBaseUnitQty");
            //库存基本数量
            e.AddFieldKey("FStockBaseQty");
            //基本交货数量
            e.AddFieldKey("FBaseDeliQty");
            //基本出库数量
            e.AddFieldKey("FBaseStockOutQty");
            //销售订单分录基本可出库数量
            e.AddFieldKey("FBaseCanOutQty");
            //基本库存可出库数量
            e.AddFieldKey("FStockBaseCanOutQty");
            //销售订单分录可出库数量
            e.AddFieldKey("FCanOutQty");
            //基本发货数量
            e.AddFieldKey("FBaseDeliQty");
            //单据状态
            e.AddFieldKey("FDocumentStatus");
            //交货状态
            e.AddFieldKey("FDeliveryStatus");
            //有无退货
            e.AddFieldKey("FReturnType");
            //默认交货单位
            e.AddFieldKey("FUnitID");
            //基本单位
            e.AddFieldKey("FBaseUnitId");
        }

        /// <summary>
        /// Sets the notice row's RemainOutQty to its base quantity minus the summed base outbound
        /// quantity, floored at 0 and converted to the row's unit. Example: 50 - 20 gives 30 base
        /// before conversion; 50 - 60 gives 0. The base remaining value itself is not stored.
        /// </summary>
        private void WriteBackDeliveryRemainQty(Context ctx, DynamicObject dySrcRow)
        {
            decimal dybaseRemainQty = 0.00M;
            dybaseRemainQty = Convert.ToDecimal(dySrcRow["BaseUnitQty"]) - Convert.ToDecimal(dySrcRow["BASESUMOUTQTY"]);
            UnitConvert unitConvert = WriteBackCommon.GetUnitConvertRate(ctx, dySrcRow);//单位服务
            // Floors over-shipment at zero before conversion, so a negative remaining quantity is
            // never written.
            dybaseRemainQty = dybaseRemainQty < 0 ? 0 : dybaseRemainQty;
            dySrcRow["RemainOutQty"] = unitConvert.ConvertQty(dybaseRemainQty < 0 ? 0 : dybaseRemainQty, "");

        }
    }

}
