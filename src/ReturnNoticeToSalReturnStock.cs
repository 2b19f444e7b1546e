/*
 * Converts return notice rows into sales return stock bills through three conversion hooks.
 * OnParseFilter narrows which notice rows may be pushed, OnAfterFieldMapping fills the exchange
 * rate and business type on each target head, and OnAfterCreateLink splits target rows that need
 * return inspection into one row per inspection outcome that still has quantity left to push. The
 * split runs OnAfterCreateLink, then SplitRow, then ModifyCurrentRow or AddRow, then
 * ConvertToStockQty; AddRow depends on the rowIndex and newRows fields that OnAfterCreateLink sets
 * up before any split. When the option variable IsFromWMS is true, both the filter and the split
 * are skipped.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.BD;
using Kingdee.K3.SCM.App;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.App.Utils ;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    [Description("退货通知单至退货单下推插件")]
    public class ReturnNoticeToSalReturnStock : AbstractConvertPlugIn
    {
        /// <summary>
        /// 新增行
        /// </summary>
        private List<ExtendedDataEntity> newRows;

        /// <summary>
        /// 当前行号
        /// </summary>
        int rowIndex;

        //重写转换规则过滤校验
        //退货通知单下推退货单，退货需检验单据，检验数量为0的时候，不允许下推
        public override void OnParseFilter(ParseFilterEventArgs e)
        {
            #region 接收条码数据采集传入参数
            //条码数据采集传入时不追加过滤条件
            bool isFromWMS = false;
            // TryGetVariableValue returns false when the option carries no IsFromWMS variable, and
            // the filter is then applied as usual.
            if (Option.TryGetVariableValue($"IsFromWMS", out isFromWMS))
            {
                if (isFromWMS)
                {
                    return;
                }
            }
            #endregion

            string filterDesc = ResManager.LoadKDString("退货需检验物料的检验数量为0,请走检验线路,或合格、不合格、报废数量已全部下推！", "004103000018457", SubSystemType.SCM, new object[0]);
            // A row passes when it needs no return inspection, or when its inspected qualified,
            // unqualified and junked quantities together exceed what has already been pushed of
            // them; e.g. 5+2+0=7 inspected against 7 joined leaves the row out.
            string filterPolicySQL = $@" FIsReturnCheck = '0' 
                                  OR (FIsReturnCheck = '1' 
                                  AND ((FQualifiedQty + FUnqualifiedQty + FJunkedQty) > (FJoinQualifiedQty + FJoinUnqualifiedQty + FJoinJunkedQty))) ";
            // With no existing policy the plug-in condition stands alone; otherwise it is wrapped
            // in parentheses and ANDed, so its OR cannot widen the existing filter.
            if (string.IsNullOrWhiteSpace(e.FilterPolicySQL))
            {
                e.FilterPolicySQL = filterPolicySQL;
                e.PlugFilterDesc = filterDesc;
                return;
            }
                e.FilterPolicySQL = e.FilterPolicySQL + $" AND ({filterPolicySQL})";
                // The description is appended directly after any existing description text.
                e.PlugFilterDesc = e.PlugFilterDesc + filterDesc;
        }
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            ExtendedDataEntity[] extendDatas = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            ExtendedDataEntity[] array = e.TargetExtendDataEntitySet.FindByEntityKey("FEntity");
            // Both the head and the entry sets must be present; otherwise the hook does nothing.
            if (extendDatas == null || array == null)
            {
                return;
            }

            DynamicObject head = null;
            DynamicObject objRow = null;
            foreach (var linkData in extendDatas)
            {
                // The first row of the SAL_RETURNSTOCKFIN collection holds the head's finance
                // data, and its rate is filled only when it is zero or negative.
                head = ((DynamicObjectCollection)linkData.DataEntity["SAL_RETURNSTOCKFIN"])[0];
                decimal exchangeRate = Convert.ToDecimal(head["ExchangeRate"]);
                if (exchangeRate <= 0)
                {
                    DynamicObject localCur = head["LocalCurrId"] as DynamicObject;
                    DynamicObject exchgangeTyep = head["ExchangeTypeId"] as DynamicObject;
                    DynamicObject settleCurr = head["SettleCurrId"] as DynamicObject;
                    // A missing currency or rate type skips only the rate filling of this head.
                    if (localCur != null && exchgangeTyep != null && settleCurr != null)
                    {
                        long localID = Convert.ToInt64(localCur["Id"]);
                        long exchgangeTyepID = Convert.ToInt64(exchgangeTyep["Id"]);
                        long settleCurrID = Convert.ToInt64(settleCurr["Id"]);

                        // When the local and settlement currencies are the same, the rate is set
                        // to 1 without a lookup.
                        if (localID == settleCurrID)
                        {
                            head["ExchangeRate"] = 1;
                        }
                        else
                        {
                            DateTime lDate = Convert.ToDateTime(linkData.DataEntity["Date"]);
                            var commonBusinessService = ServiceHelper.GetService<ICommonService>();
                            // Looks up the rate from the settlement currency to the local currency
                            // for the bill date, passing that date as both bounds, then rounds it
                            // to the number of decimals the service returns; e.g. 6.123456 with 4
                            // decimals gives 6.1235.
                            KeyValuePair<decimal, int> temp = commonBusinessService.GetExchangeRateAndDecimal(this.Context, settleCurrID, localID, exchgangeTyepID, lDate, lDate);
                            head["ExchangeRate"] = Math.Round(temp.Key, Convert.ToInt16(temp.Value));
                        }
                    }
                }

                string billTypeID = Convert.ToString(linkData.DataEntity["BillTypeID_Id"]);
                var svsService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessDataService>();
                // Loads the return bill type parameters for this head's bill type; only when they
                // are found is BussinessType copied onto the head.
                var para = svsService.LoadBillTypePara(this.Context, "Sal_RSrBillTypeParaSetting", billTypeID, true);
                objRow = linkData.DataEntity;

                if (para != null)
                {
                    objRow["BussinessType"] = para["BussinessType"];
                }
          

            }

           
        }

        //转换后事件
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            #region 接收条码数据采集传入参数
            //条码数据采集传入时不拆分检验行
            bool isFromWMS = false;
            if (Option.TryGetVariableValue($"IsFromWMS", out isFromWMS))
            {
                if (isFromWMS)
                {
                    return;
                }
            }
            #endregion
            ExtendedDataEntity[] extendDatas = e.TargetExtendedDataEntities.FindByEntityKey("FEntity");
            // rowIndex starts at the current entry count, because AddRow uses it as the row index
            // and sequence base for each cloned row.
            rowIndex = extendDatas.Count();
            //1-首先筛选
            List<ExtendedDataEntity> checkRows = extendDatas.Where(w => Convert.ToBoolean(w["IsReturnCheck"])).ToList();
            //2-没有退货需检验的行则返回
            if (checkRows.Count() == 0)
            {
                return;
            }
            newRows = new List<ExtendedDataEntity>();
            //1-待检分录检验行Id
            List<long> testIds = new List<long>();
            foreach (var checkRow in checkRows)
            {
                // Each link row's SID is the id of the source notice entry, and these ids drive
                // the quantity query.
                DynamicObjectCollection linkIds = (DynamicObjectCollection)checkRow.DataEntity["FEntity_Link"];
                foreach (DynamicObject linkId in linkIds)
                {
                    testIds.Add(Convert.ToInt64(linkId["SID"]));
                }
            }
            if (testIds.Count()==0)
            {
                return;
            }
            var dbService = ServiceFactory.GetDBService(e.Context);

            //2-获取数量分组
            string sql = @"SELECT E.FENTRYID,E.FCheckQty,E.FQualifiedQty,E.FUnqualifiedQty,E.FJunkedQty,
                                     F.FJoinCheckQty,F.FJoinQualifiedQty,F.FJoinUnqualifiedQty,F.FJoinJunkedQty
                            FROM T_SAL_RETURNNOTICEENTRY E JOIN T_SAL_RETURNNOTICEENTRY_F F ON E.FENTRYID = F.FENTRYID 
                            WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@FENTRYID,',',1)) B WHERE B.FID = E.FENTRYID) ";
            SqlParam[] ps = { new SqlParam("@FENTRYID", KDDbType.udt_inttable, testIds.ToArray()) };
            DynamicObjectCollection testDatas = dbService.ExecuteDynamicObject(e.Context, sql, null, null, System.Data.CommandType.Text, ps);
            List<DynamicObject> testRows = null;
            //3-根据待检行分录Id找到原先单据行Id
            foreach (var checkRow in checkRows)
            {
                 DynamicObjectCollection linkIds = (DynamicObjectCollection)checkRow.DataEntity["FEntity_Link"];
                 // Keeps the fetched notice rows whose FENTRYID matches one of this row's link
                 // SIDs, and splits the row only when at least one matches.
                 testRows = testDatas.Where(p => CheckLinkData(Convert.ToInt64(p["FENTRYID"]), linkIds)).ToList();

                 if (testRows != null && testRows.Count()>=1)
                 {
                     SplitRow( e.Context, checkRow, testRows, e.TargetBusinessInfo);
                 }
            }

            if (newRows != null && newRows.Count() > 0)
            {
                // New rows are already in the entry collection through AddRow; registering them
                // here once, after the loop, makes them visible in the extended FEntity set as
                // well.
                e.TargetExtendedDataEntities.AddExtendedDataEntities("FEntity", newRows.ToArray());
            }

        }

        private bool CheckLinkData(long entryId,DynamicObjectCollection linkData)
        {
            // Returns true when entryId equals the SID of any link row, and false for an empty
            // collection.
            foreach (var link in linkData)
            {
                if (entryId == Convert.ToInt64(link["SID"]))
                {

                    return true;
                }
            }
            return false;
        }

        #region 拆行新增检验行
        /// <summary>
        /// 拆行
        /// </summary>
        private void SplitRow(Context ctx, ExtendedDataEntity item, List<DynamicObject> lstReturnNoticeEntrys, BusinessInfo info)
        {
            // Only the first matched notice row drives the split, even when several match.
            DynamicObject testItem = lstReturnNoticeEntrys[0];
            decimal qualifiedQty = Convert.ToDecimal(testItem["FQualifiedQty"]);
            decimal joinQualifiedQty = Convert.ToDecimal(testItem["FJoinQualifiedQty"]);
            decimal unqualifiedQty = Convert.ToDecimal(testItem["FUnqualifiedQty"]);
            decimal joinUnqualifiedQty = Convert.ToDecimal(testItem["FJoinUnqualifiedQty"]);
            decimal junkedQty = Convert.ToDecimal(testItem["FJunkedQty"]);
            decimal joinJunkedQty = Convert.ToDecimal(testItem["FJoinJunkedQty"]);
            // An outcome is open when its quantity is positive and above its joined quantity.
            // exits records whether the current row is already taken: the first open outcome in
            // the order qualified, unqualified, junked rewrites the current row, and each later
            // one becomes a cloned row. E.g. qualified 5 with 5 joined, unqualified 2 with 0
            // joined, junked 1 with 0 joined: unqualified rewrites the current row and junked is
            // added as a new row.
            bool exits = false;
            //合格
            SplitPara splitParaQualy = new SplitPara { ITEM = item, INFO = info, QTY = qualifiedQty, JOINQTY = joinQualifiedQty,QUALIFYTYPE = "hgth",STOCKSTATUS = 10000,CTX = ctx};
            //不合格
            SplitPara splitParaUnqualy = new SplitPara { ITEM = item, INFO = info, QTY = unqualifiedQty, JOINQTY = joinUnqualifiedQty, QUALIFYTYPE = "bhgth", STOCKSTATUS = 10257, CTX = ctx };
            //报废
            SplitPara splitParaJunked = new SplitPara { ITEM = item, INFO = info, QTY = junkedQty, JOINQTY = joinJunkedQty, QUALIFYTYPE = "bfth", STOCKSTATUS = 10006, CTX = ctx };
            //合格
            if (qualifiedQty > 0 && qualifiedQty > joinQualifiedQty)
            {
                exits = true;
                ModifyCurrentRow(splitParaQualy);
               
            }
            //不合格
            if (unqualifiedQty > 0 && unqualifiedQty > joinUnqualifiedQty)
            {
                if (exits==false)
                {
                    exits = true;
                    ModifyCurrentRow(splitParaUnqualy);
                }
                else
                {
                    AddRow(splitParaUnqualy);
                }
            }
            //报废
            if (junkedQty > 0 && junkedQty > joinJunkedQty)
            {
                // exits is true here if either the qualified or the unqualified outcome took the
                // current row.
                if (exits)
                {
                    AddRow(splitParaJunked);
                }
                else
                {
                    ModifyCurrentRow(splitParaJunked);
                }
              
            }
        }
        /// <summary>
        /// 添加行
        /// </summary>
        private void AddRow(SplitPara splitPara)
        {
            // The parent is the head that owns the entry collection, and the clone is appended to
            // that collection.
            DynamicObject parent = splitPara.ITEM.DataEntity.Parent as DynamicObject;
            Entity entity = splitPara.INFO.GetEntity("FEntity");
            DynamicObjectCollection collection = entity.DynamicProperty.GetValue<DynamicObjectCollection>(parent);
            BaseDataField stockStatus = splitPara.INFO.GetField("FSTOCKSTATUSID") as BaseDataField;

            // Wraps a clone of the source row with the source's DataEntityIndex and rowIndex as
            // its row index; ITEM is switched to the clone so that ConvertToStockQty writes to the
            // copy and not to the original row.
            var newitem = new ExtendedDataEntity(Kingdee.BOS.Orm.OrmUtils.Clone(splitPara.ITEM.DataEntity, false, true) as DynamicObject, splitPara.ITEM.DataEntityIndex, rowIndex);
            splitPara.ITEM = newitem;
            ConvertToStockQty(splitPara);
            Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(base.Context, stockStatus, newitem.DataEntity, splitPara.STOCKSTATUS);
            // Seq is rowIndex+1; e.g. with 3 existing rows the first clone gets index 3 and Seq 4,
            // and the increment below gives the next clone Seq 5.
            newitem.DataEntity["Seq"] = rowIndex + 1;
            // The clone goes into newRows, which OnAfterCreateLink registers later, and directly
            // into the entry collection.
            this.newRows.Add(newitem);
            collection.Add(newitem.DataEntity);
            rowIndex++;
        }

        private void ModifyCurrentRow(SplitPara splitPara)
        {
            BaseDataField stockStatus = splitPara.INFO.GetField("FSTOCKSTATUSID") as BaseDataField;
            // Rewrites the existing row in place with this outcome's stock status and quantities.
            Kingdee.K3.SCM.App.Utils.FieldUtils.SetBaseDataFieldValue(base.Context, stockStatus, splitPara.ITEM.DataEntity, splitPara.STOCKSTATUS);
            ConvertToStockQty(splitPara);
        }

        /// <summary>
        /// 将数量赋值给基本单位数量
        /// </summary>
        private void ConvertToStockQty(SplitPara splitPara)
        {
            long materialId = Convert.ToInt64(splitPara.ITEM["MaterialID_Id"]);
            long salUnitId = Convert.ToInt64(splitPara.ITEM["SalUnitID_Id"]);
            long unitId = Convert.ToInt64(splitPara.ITEM["UnitID_Id"]);
            long baseUnitId = Convert.ToInt64(splitPara.ITEM["BaseUnitID_Id"]);
            //销售价格单位
            long priceUnitId = Convert.ToInt64(splitPara.ITEM["PriceUnitID_Id"]);
            // salBaseNum and stockBaseDen are used only as a ratio, and only when both are
            // positive.
            decimal salBaseNum = Convert.ToDecimal(splitPara.ITEM.DataEntity["SalBaseNum"]);
            decimal stockBaseDen = Convert.ToDecimal(splitPara.ITEM.DataEntity["StockBaseDen"]);

            var unitService = ServiceHelper.GetService<Kingdee.K3.BD.Contracts.IUnitConvertService>();
            Kingdee.K3.Core.BD.UnitConvert unitConver = new Kingdee.K3.Core.BD.UnitConvert();

            //计算销售数量 = 数量 - 关联数量
            decimal qty = splitPara.QTY - splitPara.JOINQTY;
            //销售退货单销售数量
            splitPara.ITEM.DataEntity["SalUnitQty"] = qty;
            Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs args = new Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs
            {
                MaterialId = materialId,
                SourceUnitId = salUnitId,
                DestUnitId = baseUnitId
            };
            // The full and joined quantities are each converted from the sales unit to the base
            // unit before they are subtracted.
            unitConver = unitService.GetUnitConvertRate(splitPara.CTX, args);
            decimal beseQty = unitConver.ConvertQty(splitPara.QTY, "");
            decimal joinBaseQty = unitConver.ConvertQty(splitPara.JOINQTY, "");

            //销售基本数量 = 基本数量 - 关联基本数量
            splitPara.ITEM.DataEntity["SalBaseQty"] = beseQty - joinBaseQty;
            //销售基本数量
            decimal calSalBaseQty = beseQty - joinBaseQty;
            decimal baseUnitQty = beseQty;
            decimal joinBaseUnitQty = joinBaseQty;
            // When both factors are positive, the base quantities are rescaled by
            // stockBaseDen/salBaseNum; otherwise the converted values are used unchanged. E.g. a
            // sales quantity of 10 with 3 joined converts to 20 and 6, giving SalBaseQty 14; with
            // den 1 and num 2 these become 10 and 3, so BaseUnitQty is 7.
            if (salBaseNum > 0 && stockBaseDen>0)
            {
                baseUnitQty = beseQty * stockBaseDen / salBaseNum;
                joinBaseUnitQty = joinBaseQty * stockBaseDen / salBaseNum;
            }
            //基本单位数量赋值
            splitPara.ITEM.DataEntity["BaseUnitQty"] = baseUnitQty - joinBaseUnitQty;
            decimal calBaseUnitQty = baseUnitQty - joinBaseUnitQty;


            // Converts both values from the base unit to UnitID; MustQty receives the full
            // converted quantity, while RealQty receives only the open difference.
            unitConver = unitService.GetUnitConvertRate(splitPara.CTX, new Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs
            {
                MaterialId = materialId,
                SourceUnitId = baseUnitId,
                DestUnitId = unitId
            });
            baseUnitQty = unitConver.ConvertQty(baseUnitQty, "");
            joinBaseUnitQty = unitConver.ConvertQty(joinBaseUnitQty, "");
            //计算数量赋值
            splitPara.ITEM.DataEntity["MustQty"] = baseUnitQty;
            splitPara.ITEM.DataEntity["RealQty"] = baseUnitQty - joinBaseUnitQty;

            //销售价格单位数量
            decimal priceUnitQty = 0;
            unitConver = unitService.GetUnitConvertRate(splitPara.CTX, new Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs
            {
                MaterialId = materialId,
                SourceUnitId = salUnitId,
                DestUnitId = priceUnitId
            });
            // When the sales-to-price conversion has type Int, the open sales quantity qty is
            // converted directly; otherwise the open quantity in UnitID is converted to the price
            // unit.
            if (unitConver.ConvertType == UnitConvert.EnumConvertType.Int)
            {
                priceUnitQty = unitConver.ConvertQty(qty, "");
            }
            else
            {
                unitConver = unitService.GetUnitConvertRate(splitPara.CTX, new Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs
                {
                    MaterialId = materialId,
                    SourceUnitId = unitId,
                    DestUnitId = priceUnitId
                });
                priceUnitQty = unitConver.ConvertQty(baseUnitQty - joinBaseUnitQty, "");
            }
            //销售价格单位数量
            splitPara.ITEM.DataEntity["PriceUnitQty"] = priceUnitQty;

            //计算基本单位数量 = 销售价格单位数量转基本单位数量
            unitConver = unitService.GetUnitConvertRate(splitPara.CTX, new Kingdee.K3.Core.BD.ServiceArgs.GetUnitConvertRateArgs
            {
                MaterialId = materialId,
                SourceUnitId = priceUnitId,
                DestUnitId = baseUnitId
            });
            //基价数量
            splitPara.ITEM.DataEntity["PriceBaseQty"] = unitConver.ConvertQty(priceUnitQty, "");
            //合格品类型
            splitPara.ITEM.DataEntity["QualifyType"] = splitPara.QUALIFYTYPE;
            //关联分录的基本数量与销售基本数量
            DynamicObjectCollection collection = splitPara.ITEM.DataEntity["FEntity_Link"] as DynamicObjectCollection;
            // Only the first link row is updated, with both its old and current values set to the
            // open base and sales base quantities computed above; a row without links is left
            // unchanged.
            if (collection.Count > 0)
            {
                collection[0]["BaseunitQtyOld"] = calBaseUnitQty;
                collection[0]["BaseunitQty"] = calBaseUnitQty;
                collection[0]["SalBaseQtyOld"] = calSalBaseQty;
                collection[0]["SalBaseQty"] = calSalBaseQty;
            }     
        }

        /// <summary>
        /// Bundles the inputs for one inspection outcome. Because AddRow replaces ITEM with the
        /// clone, SplitRow uses each instance for one outcome only.
        /// </summary>
        private class SplitPara
        {
            private ExtendedDataEntity item;

            private BusinessInfo info;

            private decimal qty;

            private decimal joinQty;

            private string qualifyType;

            /// <summary>
            /// The id that SetBaseDataFieldValue writes into the FSTOCKSTATUSID field of the row.
            /// </summary>
            private long stockStatus;

            private Context ctx;

            public ExtendedDataEntity ITEM
            {
                get
                {
                    return item;
                }
                set
                {
                    item = value;
                }
            }

            public BusinessInfo INFO
            {
                get { return info; }
                set { info = value; }
            }

            /// <summary>
            /// 数量
            /// </summary>
            public decimal QTY
            {
                get
                {
                    return qty;
                }
                set
                {
                    qty = value;
                }
            }
            /// <summary>
            /// 关联数量
            /// </summary>
            public decimal JOINQTY
            {
                get
                {
                    return joinQty;
                }
                set
                {
                    joinQty = value;
                }
            }
            /// <summary>
            /// 合格类型
            /// </summary>
            public string QUALIFYTYPE
            {
                get
                {
                    return qualifyType;
                }
                set
                {
                    qualifyType = value;
                }
            }
            /// <summary>
            /// 库存状态
            /// </summary>
            public long STOCKSTATUS
            {
                get
                {
                    return stockStatus;
                }
                set
                {
                    stockStatus = value;
                }
            }

            /// <summary>
            /// 上下文
            /// </summary>
            public Context CTX
            {
                get
                {
                    return ctx;
                }
                set
                {
                    ctx = value;
                }
            }
        }
        #endregion
    }
}
