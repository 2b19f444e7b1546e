/*
 * Holds one price-adjustment entry row as read-only values. The constructor copies them out of a
 * DynamicObject once, and they are then only read through getters. Most reference fields are taken
 * twice: the "_Id" key gives the id and the bare key gives the referenced object, which is null
 * when that value is not a DynamicObject. The pricing unit is not copied straight from the entry.
 * When a material object is present it comes from the material's first sales sub-entry; otherwise,
 * when only a material group object is present, it comes from the entry's own unit.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    /// <summary>
    /// 价格调整单中数据
    /// </summary>
    internal class MetaPatEntryData
    {
        #region 字段
        /// <summary>
        /// Adjusted price and adjusted lower price; the lower price is read from the entry key
        /// "AfterDownPrice", not from a key named after the field.
        /// </summary>
        private decimal _AfterPrice;
        private decimal _DownPrice;
        /// <summary>
        /// Validity window of the adjusted price, read from "AfterEffDate" and "AfterUnEffDate"; a
        /// null entry value becomes DateTime.MinValue through Convert.ToDateTime.
        /// </summary>
        private DateTime _EffectiveDate;
        private DateTime _ExpiryDate;


        /// <summary>
        /// Material, material group and material type ids with their objects; an unset id reads as
        /// 0 because Convert.ToInt64 maps null to 0. The type pair is read from the keys ending in
        /// "A".
        /// </summary>
        private long _MaterialId;
        private DynamicObject _MaterialIdObj;
        private long _MaterialGroupId;
        private DynamicObject _MaterialGroupIdObj;
        private long _MaterialTypeId;
        private DynamicObject _MaterialTypeIdObj;

        /// <summary>
        /// Quantity threshold read from "ToQty"; the unit id and object next to it are chosen by
        /// the constructor's unit rule, not read from one fixed key.
        /// </summary>
        private decimal _ToQty;
        private long _UnitId;
        private DynamicObject _UnitIdObj;


        /// <summary>
        /// Auxiliary property id and object, plus the BOM id, which has no object kept alongside
        /// it.
        /// </summary>
        private long _auxPropId;
        private DynamicObject _auxPropIdObj;
        private long _bomId;

        /// <summary>
        /// Custom base-data and assistant-data ids are kept as strings via Convert.ToString, so a
        /// missing value becomes an empty string rather than null; the custom text and price fields
        /// are plain strings read the same way.
        /// </summary>
        private String _AfterDefBaseDataOId;
        private DynamicObject _AfterDefBaseDataO;
        private String _AfterDefBaseDataTId;
        private DynamicObject _AfterDefBaseDataT;
        private String _AfterDefAssistantOId;
        private DynamicObject _AfterDefAssistantO;
        private String _AfterDefAssistantTId;
        private DynamicObject _AfterDefAssistantT;
        private String _AfterDefTextO;
        private String _AfterDefTextT;
        private String _AfterDefPriceO;
        private String _AfterDefPriceT;

        /// <summary>
        /// Lot is kept only as its text from "Lot_Text", and the map id as the string form of
        /// "MapId_Id".
        /// </summary>
        private String _lotText;
        private string _MapId;
        #endregion
        #region 属性
        public decimal AfterPrice
        {
            get { return _AfterPrice; }
        }

        public decimal DownPrice
        {
            get { return _DownPrice; }
        }

        /// <summary>
        /// 生效日期
        /// </summary>
        public DateTime EffectiveDate
        {
            get { return _EffectiveDate; }
        }

        /// <summary>
        /// 失效日期
        /// </summary>
        public DateTime ExpiryDate
        {
            get { return _ExpiryDate; }
        }

        /// <summary>
        /// Material id from "MaterialId_Id"; 0 when the entry carries no material.
        /// </summary>
        public long MaterialId
        {
            get { return _MaterialId; }
        }

        /// <summary>
        /// 物料对象
        /// </summary>
        public DynamicObject MaterialIdObj
        {
            get { return _MaterialIdObj; }
        }
        /// <summary>
        /// Material group id from "MaterialGroupId_Id"; 0 when the entry carries no group.
        /// </summary>
        public long MaterialGroupId
        {
            get { return _MaterialGroupId; }
        }

        /// <summary>
        /// 物料分组对象
        /// </summary>
        public DynamicObject MaterialGroupIdObj
        {
            get { return _MaterialGroupIdObj; }
        }

        public long MaterialTypeId
        {
            get { return _MaterialTypeId; }
        }

        /// <summary>
        /// 物料类型对象
        /// </summary>
        public DynamicObject MaterialTypeIdObj
        {
            get { return _MaterialTypeIdObj; }
        }
        /// <summary>
        /// 指定数量
        /// </summary>
        public decimal ToQty
        {
            get { return _ToQty; }
        }

        /// <summary>
        /// 单位ID
        /// </summary>
        public long UnitId
        {
            // Result of the constructor's unit rule: 0 when neither material nor group object is
            // present, or when the material has no sales sub-entry.
            get { return _UnitId; }
        }
        /// <summary>
        /// 单位对象
        /// </summary>
        public DynamicObject UnitIdObj
        {
            get { return _UnitIdObj; }
        }
        /// <summary>
        /// 辅助属性ID
        /// </summary>
        public long AuxPropId
        {
            get { return _auxPropId; }
        }

        /// <summary>
        /// 辅助属性对象
        /// </summary>
        public DynamicObject AuxPropIdObj
        {
            get { return _auxPropIdObj; }
        }
        /// <summary>
        /// BOMID
        /// </summary>
        public long BomId
        {
            get { return _bomId; }
        }
        /// <summary>
        /// 自定义基础资料（组织）ID
        /// </summary>
        public String AfterDefBaseDataOId
        {
            get { return _AfterDefBaseDataOId; }
        }
        /// <summary>
        /// 自定义基础资料（组织）对象
        /// </summary>
        public DynamicObject AfterDefBaseDataO
        {
            get { return _AfterDefBaseDataO; }
        }
        /// <summary>
        /// 自定义基础资料（组别）ID
        /// </summary>
        public String AfterDefBaseDataTId
        {
            get { return _AfterDefBaseDataTId; }
        }

        /// <summary>
        /// 自定义基础资料（组别）对象
        /// </summary>
        public DynamicObject AfterDefBaseDataT
        {
            get { return _AfterDefBaseDataT; }
        }
        /// <summary>
        /// 自定义辅助资料（组织）ID
        /// </summary>
        public String AfterDefAssistantOId
        {
            get { return _AfterDefAssistantOId; }
        }

        /// <summary>
        /// 自定义辅助资料（组织）对象
        /// </summary>
        public DynamicObject AfterDefAssistantO
        {
            get { return _AfterDefAssistantO; }
        }
        /// <summary>
        /// 自定义辅助资料（组别）ID
        /// </summary>
        public String AfterDefAssistantTId
        {
            get { return _AfterDefAssistantTId; }
        }

        /// <summary>
        /// 自定义辅助资料（组别）对象
        /// </summary>
        public DynamicObject AfterDefAssistantT
        {
            get { return _AfterDefAssistantT; }
        }
        /// <summary>
        /// 自定义文本资料（组织）
        /// </summary>
        public String AfterDefTextO
        {
            get { return _AfterDefTextO; }
        }
        /// <summary>
        /// 自定义文本（组别）
        /// </summary>
        public String AfterDefTextT
        {
            get { return _AfterDefTextT; }
        }
        /// <summary>
        /// 自定义价格数
        /// </summary>
        public String AfterDefPriceO
        {
            get { return _AfterDefPriceO; }
        }
        /// <summary>
        /// 自定义价格数
        /// </summary>
        public String AfterDefPriceT
        {
            get { return _AfterDefPriceT; }
        }

        /// <summary>
        /// 批号
        /// </summary>
        public String LotText
        {
            get { return _lotText; }
        }

        /// <summary>
        /// 映射ID
        /// </summary>
        public string MapId
        {
            get { return _MapId; }
        }
        #endregion
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public MetaPatEntryData(DynamicObject entry)
        {
            // Plain values are read first; null entries become 0, DateTime.MinValue or an empty
            // string through the Convert calls.
            _AfterPrice = Convert.ToDecimal(entry["AfterPrice"]);
            _DownPrice = Convert.ToDecimal(entry["AfterDownPrice"]);
            _EffectiveDate = Convert.ToDateTime(entry["AfterEffDate"]);
            _ExpiryDate = Convert.ToDateTime(entry["AfterUnEffDate"]);
            _MaterialId = Convert.ToInt64(entry["MaterialId_Id"]);
            _MaterialIdObj = entry["MaterialId"] as DynamicObject;
            _MaterialTypeId = Convert.ToInt64(entry["MaterialTypeIdA_Id"]);
            _MaterialTypeIdObj = entry["MaterialTypeIdA"] as DynamicObject;
            _MaterialGroupId = Convert.ToInt64(entry["MaterialGroupId_Id"]);
            _MaterialGroupIdObj = entry["MaterialGroupId"] as DynamicObject;
            _ToQty = Convert.ToDecimal(entry["ToQty"]);

            _auxPropId = Convert.ToInt64(entry["AuxPropId_Id"]);
            _auxPropIdObj = entry["AuxPropId"] as DynamicObject;

            _bomId = Convert.ToInt64(entry["BomId_Id"]);

            _lotText = Convert.ToString(entry["Lot_Text"]);

            _AfterDefBaseDataOId = Convert.ToString(entry["AfterDefBaseDataO_Id"]);
            _AfterDefBaseDataO = entry["AfterDefBaseDataO"] as DynamicObject;
            _AfterDefBaseDataTId = Convert.ToString(entry["AfterDefBaseDataT_Id"]);
            _AfterDefBaseDataT = entry["AfterDefBaseDataT"] as DynamicObject;
            _AfterDefAssistantOId = Convert.ToString(entry["AfterDefAssistantO_Id"]);
            _AfterDefAssistantO = entry["AfterDefAssistantO"] as DynamicObject;
            _AfterDefAssistantTId = Convert.ToString(entry["AfterDefAssistantT_Id"]);
            _AfterDefAssistantT = entry["AfterDefAssistantT"] as DynamicObject;
            _AfterDefTextO = Convert.ToString(entry["AfterDefTextO"]);
            _AfterDefTextT = Convert.ToString(entry["AfterDefTextT"]);
            _AfterDefPriceO = Convert.ToString(entry["AfterDefPriceO"]);
            _AfterDefPriceT = Convert.ToString(entry["AfterDefPriceT"]);

            #region 赋值计价单位对象
            // A material row takes the sales pricing unit from the material's "MaterialSale"
            // collection and ignores the entry's "MatUnitId"; if that collection is missing or
            // empty, the unit stays 0 and null even when the entry has a unit of its own.
            if (_MaterialIdObj != null)
            {
                var materialSale = _MaterialIdObj["MaterialSale"] as DynamicObjectCollection;
                if (materialSale != null && materialSale.Count > 0)
                {
                    // Only index 0 is used; any further sales entries on the material are not
                    // consulted.
                    DynamicObject materialSaleEntry = materialSale[0];
                    _UnitIdObj = materialSaleEntry["SalePriceUnitId"] as DynamicObject;
                    _UnitId = Convert.ToInt64(materialSaleEntry["SalePriceUnitId_Id"]);
                }
            }
            else if (_MaterialGroupIdObj != null)
            {
                // Reached only when the material object is null, so a group row uses the unit
                // picked on the entry itself; with both objects null the unit is left unset.
                _UnitId = Convert.ToInt64(entry["MatUnitId_Id"]);
                _UnitIdObj = entry["MatUnitId"] as DynamicObject;
            }
            #endregion
            // Read after the unit branches, so it is set on every path.
            _MapId = Convert.ToString(entry["MapId_Id"]);
        }
        #endregion
    }
}
