/*
 * Compile-time string keys for a sales price list: the header, its entry collection and the fields
 * of each entry, as the Chinese comments beside them label them. Fields that are base data have
 * both a bare key and an "_Id" key. Many entry keys match those in AdjustPriceKeyConst, either
 * exactly or with a "Before" or "After" prefix added, so the two classes must be kept in step.
 */
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    internal static class PriceListKeyConst
    {
        /// <summary>
        /// The header key "PriceListIdHead" is a different value from
        /// AdjustPriceKeyConst.PriceListId ("PriceListId").
        /// </summary>
        public const string SalPriceList = "PriceListIdHead";
        //FKey
        public const string Sal_PriceListEntry = "SAL_PRICELISTENTRY";
        //物料
        public const string SalMaterialId_Id = "MaterialId_Id";
        public const string SalMaterialId = "MaterialId";
        //物料分组
        public const string SalMaterialGroupId_Id = "MaterialGroupId_Id";
        public const string SalMaterialGroupId = "MaterialGroupId";
        #region 字段

        //价目表号
        public const string SalPriceListId = "Id";
        //价目表类型
        public const string PriceObject = "PriceObject";
        //价额:单价
        public const string SalPrice = "Price";
        //价格2
        public const string SalDownPrice = "DownPrice";
        //生效日期
        public const string SalEffectiveDate = "EffectiveDate";
        //失效日期
        public const string SalExpiryDate = "ExpiryDate";
        //序号
        public const string SalSeq = "Seq";
        //单位
        public const string SalPriceUnitId_Id = "UnitId_Id";
        public const string SalPriceUnitId = "UnitId";
        //基价单价基础
        public const string SalPriceBase = "PriceBase";
        //从数量
        public const string SalToQty = "ToQty";
        //禁用状态
        public const string SalForbidStatus = "ForbidStatus";
        //禁用人
        public const string SalForbiderId_Id = "ForbiderId_Id";
        public const string SalForbiderId = "ForbiderId";
        //禁用日期
        public const string SalForbidDate = "ForbidDate";
        //辅助属性
        public const string SalAuxPropId_Id = "AuxPropId_Id";
        public const string SalAuxPropId = "AuxPropId";
        //物料类别
        public const string SalMaterialTypeId_Id = "MaterialTypeId_Id";
        public const string SalMaterialTypeId = "MaterialTypeId";
        //物料类型
        public const string SalMaterialTypeIdA_Id = "MaterialTypeIdA_Id";
        public const string SalMaterialTypeIdA = "MaterialTypeIdA";
        //行审批
        public const string SalRowAuditStatus = "RowAuditStatus";
        //价目表明细物料BOM
        public const string SalBomId = "BomId_Id";

        //批号
        public const string SalLotText = "Lot_Text";

        //客户
        public const string SalDefBaseDataOId_Id = "DefBaseDataO_Id";
        public const string SalDefBaseDataO = "DefBaseDataO";

        //币别
        public const string SalDefBaseDataTId_Id = "DefBaseDataT_Id";
        public const string SalDefBaseDataT = "DefBaseDataT";

        //销售组织
        public const string SalDefAssistantOId_Id = "DefAssistantO_Id";
        public const string SalDefAssistantO = "DefAssistantO";

        //交易类型
        public const string SalDefAssistantTId_Id = "DefAssistantT_Id";
        public const string SalDefAssistantT = "DefAssistantT";

        //地区
        public const string SalDefTextO = "DefTextO";

        //币别组
        public const string SalDefTextT = "DefTextT";

        //销售价目表
        public const string SalDefPriceO = "DefaultPriceO";

        //默认销售价目表
        public const string SalDefPriceT = "DefaultPriceT";

        #endregion

        /// <summary>
        /// Has the same "MapId_Id" value as AdjustPriceKeyConst.MapId.
        /// </summary>
        public const string MapId = "MapId_Id";
    }
}
