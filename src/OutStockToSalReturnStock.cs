/*
 * Converts sales outbound bills into sales return bills. OnParseFilter keeps materials that need
 * return inspection out of the source rows. OnAfterFieldMapping fills a missing exchange rate and
 * the business type taken from the bill type. OnAfterCreateLink reads the want-return, refuse and
 * repair quantities of the linked outbound entries and hands each target row to SplitRow, which
 * sets its base quantity, may clone it into a second row, and recomputes the other quantities
 * through UpdateReturnStockQty. AfterConvert then gives duplicate RowId values new GUIDs when the
 * suite-product parameter is on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;
using Kingdee.K3.SCM.App.Credit.Core;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core;
using Kingdee.K3.SCM.App.Core;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    /// <summary>
    /// 销售出库单至退货单下推插件，控制是否需新建一行、以及设置退货原因的默认值
    /// </summary>
    [Description("销售出库单至退货单下推插件")]
    public class OutStockToSalReturnStock : AbstractConvertPlugIn
    {
        #region 动态表单基类事件重载
        /// <summary>
        /// 设置过滤的附加过滤SQL
        /// </summary>
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            // The unqualified FMaterialID ties the subquery to the source entry row, so a row is
            // excluded when its material has a quality record with FCHECKRETURN = '1'.
            string filter = " NOT EXISTS  (SELECT 1 FROM T_BD_MATERIALQUALITY B WHERE B.FCHECKRETURN = '1' AND B.FMATERIALID=FMaterialID) ";
            string tips = ResManager.LoadKDString("退货需检验物料不能直接下推退货单，请走检验线路！", "004103000019317", SubSystemType.SCM);
            // An existing policy filter is kept and this one is appended with AND, so a row must
            // pass both. The tip text is appended to the existing description with no separator.
            if (string.IsNullOrWhiteSpace(e.FilterPolicySQL))
            {
                e.FilterPolicySQL = filter;
                e.PlugFilterDesc = tips;
            }
            else
            {
                e.FilterPolicySQL = e.FilterPolicySQL + " AND " + filter;
                e.PlugFilterDesc = e.PlugFilterDesc + tips;
            }
        }
        /// <summary>
        /// 写入表后
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            // Gathers the source entry id (SID) of every link row on every target entry, so that
            // one query can fetch all the linked outbound entries.
            List<long> lstDocEntryID = new List<long>();
            ExtendedDataEntity[] entrys = e.TargetExtendedDataEntities.FindByEntityKey("FEntity");
            foreach (ExtendedDataEntity item in entrys)
            {
                DynamicObjectCollection doccoll = (DynamicObjectCollection)item.DataEntity["FEntity_Link"];
                foreach (DynamicObject doc in doccoll)
                {
                    lstDocEntryID.Add(Convert.ToInt64(doc["SID"]));
                }
            }
            var dbService = ServiceFactory.GetDBService(e.Context);
            // Only outbound entries with a positive want-return or refuse quantity are returned.
            // Target rows linked to other entries find no match below and keep their mapped
            // values.
            var documentStatusSql = @"SELECT FISREPAIR,FWANTRETQTY,FREFUSEQTY,FREPAIRQTY,FREALQTY,FBASEUNITQTY,FENTRYID,FRETURNNOTE 
                            FROM T_SAL_OUTSTOCKENTRY where (FWANTRETQTY>0 OR FREFUSEQTY>0) AND
                            EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B WHERE B.FID=FENTRYID) ";
            var documentStatusParam = new SqlParam[]
                    {
                        new SqlParam("@FENTRYID", KDDbType.udt_inttable, lstDocEntryID.ToArray())
                    };

            var ds = dbService.ExecuteDynamicObject(e.Context, documentStatusSql, null, null, System.Data.CommandType.Text, documentStatusParam);
            List<DynamicObject> lstOutstockEnry = null;
            foreach (var item in entrys)
            {
                DynamicObjectCollection doccoll = (DynamicObjectCollection)item.DataEntity["FEntity_Link"];
                // Selects the fetched outbound entries whose FENTRYID appears among this target
                // row's link SIDs. SplitRow uses only the first of them.
                lstOutstockEnry = ds.Where(p => CheckLinkData(Convert.ToInt64(p["FENTRYID"]), doccoll)).ToList();
                if (lstOutstockEnry != null && lstOutstockEnry.Count() >= 1)
                {
                    SplitRow(e.Context, item, lstOutstockEnry, e.TargetBusinessInfo, e.TargetExtendedDataEntities);
                }
            }
        }
        /// <summary>
        /// 转换规则执行之后
        /// </summary>
        /// <param name="e"></param>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            DynamicObject headData = null;
            ExtendedDataEntity[] headDataEntitys = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] entryDataEntitys = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            if (headDataEntitys == null || entryDataEntitys == null)
            {
                return;
            }
            DynamicObject dyfin = null;
            DynamicObject collcurrobj = null;
            DynamicObject excurrobj = null;
            DynamicObject setcurrobj = null;
            decimal rate = 0.0M;
            // Only a rate of zero or less is recomputed; a positive rate from field mapping is
            // kept.
            foreach (ExtendedDataEntity item in headDataEntitys)
            {
                // 重新计算汇率，设置TargetExtendDataEntitySet中SAL_RETURNSTOCKFIN对象的汇率的值，目的为了保证退货单的单据单价的精度与汇率的精度保持一致
                dyfin = ((DynamicObjectCollection)item.DataEntity["SAL_RETURNSTOCKFIN"])[0];
                rate = Convert.ToDecimal(dyfin["ExchangeRate"]);
                if (rate <= 0.0M)
                {
                    collcurrobj = dyfin["LocalCurrId"] as DynamicObject;
                    excurrobj = dyfin["ExchangeTypeId"] as DynamicObject;
                    setcurrobj = dyfin["SettleCurrId"] as DynamicObject;
                    // If any of the three currency references is missing, the loop stops. This
                    // head and every later head then skip both the rate step and the business-type
                    // step.
                    if (collcurrobj == null || excurrobj == null || setcurrobj == null)
                    {
                        break;
                    }
                    long collcurrId = Convert.ToInt64(collcurrobj["Id"]);
                    long excurrId = Convert.ToInt64(excurrobj["Id"]);
                    long setcurrId = Convert.ToInt64(setcurrobj["Id"]);
                    if (collcurrId == setcurrId)
                    {
                        // 本位币为结算币，汇率设置为1
                        dyfin["ExchangeRate"] = 1;
                    }
                    else
                    {
                        DateTime rateDate = Convert.ToDateTime(item.DataEntity["Date"]);
                        ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                        // Requests the rate from the settle currency to the local currency under
                        // the given exchange type on the bill date. The pair's Value is a decimal
                        // count, and the rate is rounded to it; for example, Key 6.8734521 with
                        // Value 4 gives 6.8735.
                        KeyValuePair<decimal, int> rateEx = commonService.GetExchangeRateAndDecimal(base.Context, setcurrId, collcurrId, excurrId, rateDate, rateDate);
                        dyfin["ExchangeRate"] = Math.Round(rateEx.Key, Convert.ToInt16(rateEx.Value));
                    }
                }

                // 获取退货类型对应的业务类别
                string billTypeId = Convert.ToString(item.DataEntity["BillTypeID_Id"]);
                IBusinessDataService businessDataService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                // Loads the parameter object of the return bill type. When one is found, its
                // BussinessType is copied to the head; otherwise the mapped value stays.
                DynamicObject billTypeObj = businessDataService.LoadBillTypePara(base.Context, "Sal_RSrBillTypeParaSetting", billTypeId, true);
                headData = item.DataEntity;
                if (billTypeObj != null)
                {
                    headData["BussinessType"] = billTypeObj["BussinessType"];
                }
            }
        }
        #endregion

        /// <summary>
        /// 检查对应的link数据
        /// docEntryID 来源单据体ID
        /// </summary>
        private bool CheckLinkData(long entryId, DynamicObjectCollection docLink)
        {
            // Linear scan that returns true on the first link row whose SID equals entryId, and
            // false when there are no links.
            foreach (DynamicObject doc in docLink)
            {
                if (entryId == Convert.ToInt64(doc["SID"]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary> 
        /// 拆分一行
        /// </summary>
        private void SplitRow(Context ctx, ExtendedDataEntity item, List<DynamicObject> lstoutstockEntry, Kingdee.BOS.Core.Metadata.BusinessInfo info, ExtendedDataEntitySet TargetExtendedDataEntities)
        {
            // Value that SetAssistantFieldValue writes into FReturnType in the repair case and in
            // both split-related cases below.
            string refuseReason = "b9349cf911cd4fdbbf18bec028ee7fe1";  // 环境因素
            #region 根据退货数量判断是否需要拆分一行

            // The entry's parent is the bill head. The head's full entry collection is needed to
            // append a cloned row and to number it.
            DynamicObject billheadobj = item.DataEntity.Parent as DynamicObject;
            var entity = info.GetEntity("FEntity");
            DynamicObjectCollection salretrunEntrys = entity.DynamicProperty.GetValue<DynamicObjectCollection>(billheadobj);
            DynamicObject salretrunEntry = item.DataEntity;
            var field = (AssistantField)info.GetField("FReturnType");

            //获取对应的源单信息         
            DynamicObject outStockEntry = lstoutstockEntry[0];
            decimal refuseQty = Convert.ToDecimal(outStockEntry["FREFUSEQTY"]);
            decimal repairQty = Convert.ToDecimal(outStockEntry["FREPAIRQTY"]);
            decimal realQty = Convert.ToDecimal(outStockEntry["FREALQTY"]);
            decimal baseUnitQty = Convert.ToDecimal(outStockEntry["FBASEUNITQTY"]);
            decimal wantRetQty = Convert.ToDecimal(outStockEntry["FWANTRETQTY"]);
            string isRepair = Convert.ToString(outStockEntry["FISREPAIR"]);
            string Note = Convert.ToString(outStockEntry["FRETURNNOTE"]);

            // Cases are tried in order. A positive want-return quantity wins over any refuse
            // quantity; otherwise the relation between the refuse and repair quantities decides.
            // Each case scales the source base quantity by its chosen quantity over the source
            // real quantity.
            if (wantRetQty > 0)
            {
                if (isRepair == "1")
                {
                    //是否维修为真，默认退货原因为环境因素
                    FieldUtils.SetAssistantFieldValue(ctx, field, salretrunEntry, refuseReason);
                }
                // Example: baseUnitQty 24, realQty 2 and wantRetQty 1 give 24 * 1 / 2 = 12 base
                // units on this row.
                item.DataEntity["BaseUnitQty"] = (baseUnitQty * wantRetQty) / realQty;
                item.DataEntity["Note"] = Note;
                item.DataEntity["RefuseFlag"] = false;
                UpdateReturnStockQty(ctx, item.DataEntity);
                return;
            }
            else if (refuseQty == repairQty)
            {
                //只拆退货数量
                item.DataEntity["BaseUnitQty"] = (baseUnitQty * repairQty) / realQty;
                // When the refuse and repair quantities are equal, the single row carries the
                // repair quantity, is flagged as a refusal and gets the default return reason.
                item.DataEntity["RefuseFlag"] = true;
                UpdateReturnStockQty(ctx, item.DataEntity);
                FieldUtils.SetAssistantFieldValue(ctx, field, salretrunEntry, refuseReason);
                return;
            }
            else if (refuseQty > 0 && repairQty == 0)
            {
                // Refusal with nothing under repair: the whole refuse quantity stays on this one
                // row, and the return reason keeps its mapped value.
                item.DataEntity["BaseUnitQty"] = (baseUnitQty * refuseQty) / realQty;
                item.DataEntity["RefuseFlag"] = true;
                UpdateReturnStockQty(ctx, item.DataEntity);
                return;
            }
            else
            {
                //退货数量优先
                item.DataEntity["RefuseFlag"] = true;
                // Here the refuse quantity is only partly under repair. This row keeps the
                // unrepaired part, and a clone takes the repaired part. Example: refuse 5, repair
                // 2, base 24, real 2 give 24 * 3 / 2 = 36 here and 24 * 2 / 2 = 24 on the clone.
                item.DataEntity["BaseUnitQty"] = (baseUnitQty * (refuseQty - repairQty)) / realQty;
                UpdateReturnStockQty(ctx, item.DataEntity);
                //复制一行
                ExtendedDataEntity newReturnStockEntry = new ExtendedDataEntity(OrmUtils.Clone(item.DataEntity, false, true) as DynamicObject, item.DataEntityIndex, item.RowIndex);
                // The clone keeps the original's DataEntityIndex and RowIndex. From here on,
                // salretrunEntry points at the clone, so the reason and quantity set below apply
                // to the clone only.
                salretrunEntry = newReturnStockEntry.DataEntity;
                FieldUtils.SetAssistantFieldValue(ctx, field, salretrunEntry, refuseReason);
                salretrunEntry["BaseUnitQty"] = (baseUnitQty * repairQty) / realQty;
                // Count is taken before the clone is added, so the new row is numbered one past
                // the current last row.
                salretrunEntry["Seq"] = salretrunEntrys.Count + 1;

                this.UpdateReturnStockQty(ctx, salretrunEntry);
                // The clone is added both to the head's entry collection and to the extended
                // entity set, so it is saved with the bill and the later conversion steps see it.
                salretrunEntrys.Add(newReturnStockEntry.DataEntity);
                TargetExtendedDataEntities.AddExtendedDataEntities(entity.Key, new ExtendedDataEntity[] { newReturnStockEntry });
            }
            #endregion
        }

        /// <summary>
        /// 反算其它数量字段
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="data">单据体数据</param>
        private void UpdateReturnStockQty(Context ctx, DynamicObject data)
        {
            // Works from BaseUnitQty and derives, in order, RealQty in the entry unit, SalUnitQty
            // in the sales unit and SalBaseQty back in base units. It then mirrors the base and
            // sales-base quantities into the first link row. Every conversion is looked up for the
            // material's msterId.
            DynamicObject material = data["MaterialId"] as DynamicObject;
            decimal baseUnitQty = Convert.ToDecimal(data["BaseUnitQty"]); // 基本单位数量
            long materialId = Convert.ToInt64(material["msterId"]); // 物料内码
            long unitId = Convert.ToInt64(data["UnitID_Id"]); // 单位
            long baseUnitID = Convert.ToInt64(data["BaseUnitId_Id"]); // 基本单位
            long salUnitID = Convert.ToInt64(data["SalUnitId_Id"]); // 销售单位
            decimal salBaseNum = Convert.ToDecimal(data["SalBaseNum"]); // 销售基本分子
            decimal stockBaseDen = Convert.ToDecimal(data["StockBaseDen"]); // 库存基本分母

            //得到各单位之间的换算关系
            IUnitConvertService unitConvertService = ServiceHelper.GetService<IUnitConvertService>();

            //基本单位->实收单位
            UnitConvert realUnitConvert = unitConvertService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs()
            {
                MasterId = materialId,
                SourceUnitId = baseUnitID,
                DestUnitId = unitId
            });
            //基本单位相对于实收单位的数量
            decimal realQty = realUnitConvert.ConvertQty(baseUnitQty, "");
            data["RealQty"] = realQty;

            //更新明细各数量字段
            //实收单位->销售单位
            UnitConvert unit2SalConvert = unitConvertService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs()
            {
                MasterId = materialId,
                SourceUnitId = unitId,
                DestUnitId = salUnitID
            });
            decimal unit = 0;
            // The sales quantity comes from the entry-unit-to-sales conversion when the
            // base-to-entry conversion is of the ECTPricision type or StockBaseDen is 0. Otherwise
            // it is realQty * SalBaseNum / StockBaseDen; for example, 12 * 1 / 12 = 1. The zero
            // test also keeps that division from dividing by zero.
            if (realUnitConvert.ConvertType == UnitConvert.EnumConvertType.ECTPricision || stockBaseDen == 0)
            {
                unit = unit2SalConvert.ConvertQty(Convert.ToDecimal(realQty), "");
            }
            else
            {
                unit = realQty * salBaseNum / stockBaseDen;
            }
            data["SalUnitQty"] = unit;

            //换算销售基本数量
            UnitConvert unitConvertBase = unitConvertService.GetUnitConvertRate(ctx, new GetUnitConvertRateArgs()
            {
                MasterId = materialId,
                SourceUnitId = salUnitID,
                DestUnitId = baseUnitID
            });
            // SalBaseQty is converted from the sales quantity just computed, not copied from
            // BaseUnitQty.
            decimal basebaseconvert = unitConvertBase.ConvertQty(Convert.ToDecimal(unit), "");
            data["SalBaseQty"] = basebaseconvert;

            DynamicObjectCollection linkDatas = data["FEntity_Link"] as DynamicObjectCollection;
            // Both the Old and the current link quantities are overwritten with this row's values,
            // so the link carries this row's share instead of the amount mapped from the source.
            // Only the first link row is changed.
            if (linkDatas.Count > 0)
            {
                linkDatas[0]["BaseUnitQtyOld"] = baseUnitQty;
                linkDatas[0]["BaseUnitQty"] = baseUnitQty;
                linkDatas[0]["SalBaseQtyOld"] = basebaseconvert;
                linkDatas[0]["SalBaseQty"] = basebaseconvert;
            }
        }

        // 转换完成后
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            bool isLATBuisness = false;
            var CommonService = ServiceHelper.GetService<ICommonService>();
            ExtendedDataEntity[] headDataEntitys = e.Result.FindByEntityKey("FBillHead");
            DynamicObjectCollection entryColl = null;
            long orgId = 0;
            // Each head is handled separately. The suite-product parameter is read for the head's
            // main organisation, and rows are renumbered only when it is on and the target form
            // has both FRowId and FRowType.
            foreach (ExtendedDataEntity item in headDataEntitys)
            {
                orgId = Convert.ToInt64(item.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                isLATBuisness = Convert.ToBoolean(CommonService.GetSystemProfile(base.Context, orgId, "SAL_SystemParameter", "UseSuiteProduct", false));
                if (isLATBuisness && e.TargetBusinessInfo.ContainsKey("FRowId") && e.TargetBusinessInfo.ContainsKey("FRowType"))
                {
                    entryColl = item.DataEntity["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                    if (entryColl != null && entryColl.Count > 0)
                    {
                        string rowType = "";
                        List<string> lstRowId = new List<string>();
                        Dictionary<string, string> dicRowId = new Dictionary<string, string>();
                        string rowId = "";
                        string newRowId = "";
                        string pRowId = "";
                        // Walks the rows in order and keeps every RowId seen so far. A repeated
                        // RowId gets a new GUID. For a repeated Parent row, the old id is mapped
                        // to the new one, and a later mapping of the same old id replaces an
                        // earlier one.
                        foreach (DynamicObject row in entryColl)
                        {
                            rowType = Convert.ToString(row["RowType"]);
                            rowId = Convert.ToString(row["RowId"]);
                            pRowId = Convert.ToString(row["ParentRowId"]);
                            if (!lstRowId.Contains(rowId))
                            {
                                lstRowId.Add(rowId);
                            }
                            else
                            {
                                newRowId = Guid.NewGuid().ToString();
                                row["RowId"] = newRowId;
                                if (StringUtils.EqualsIgnoreCase(rowType, "Parent"))
                                {
                                    if (!dicRowId.Keys.Contains(rowId))
                                    {
                                        dicRowId.Add(rowId, newRowId);
                                    }
                                    else
                                    {
                                        dicRowId[rowId] = newRowId;
                                    }
                                }
                                lstRowId.Add(newRowId);
                            }
                            // A Son is repointed only if its parent's renaming happened on an
                            // earlier row. Example: rows P(a), S(parent a), P(a), S(parent a). The
                            // second P becomes b, the first S keeps a because no mapping exists
                            // yet when it is read, and the last S moves to b.
                            if (StringUtils.EqualsIgnoreCase(rowType, "Son") && dicRowId.Keys.Contains(pRowId))
                            {
                                row["ParentRowId"] = dicRowId[pRowId];
                            }
                        }
                    }
                }
            }
        }
    }
}
