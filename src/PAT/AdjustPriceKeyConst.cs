/*
 * Compile-time string constants that name the entity keys and field keys of a batch price
 * adjustment, so code in this assembly can use them instead of repeating the literals. Most fields
 * come as a pair: the bare key and the same key with "_Id" appended, such as "MaterialId" and
 * "MaterialId_Id". The "After" and "Before" groups repeat one set of default-dimension keys, once
 * with each prefix. Many values match or extend the keys in PriceListKeyConst, so a change to a
 * key should be made in both classes.
 */
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT
{
    internal static class AdjustPriceKeyConst
    {
        /// <summary>
        /// Each value is a const, so it is copied into the calling code at compile time. Changing a
        /// value here changes every use of it in this assembly at once.
        /// </summary>
        public const string SAL_BATCHADJUSTENTRY = "SAL_BATCHADJUSTENTRY";

        //批量调价
        public const string AdjustType = "AdjustType";
        public const string PriceListId = "PriceListId"; //当前价目表
        public const string PriceListId_Id = "PriceListId_Id"; //当前价目表Id
        //调价结果
        public const string Sal_AdjustPriceResult = "SAL_ADJUSTPRICERESULT";
        //调价编码
        public const string Sal_AdjustPricePlan = "SAL_ADJUSTPRICEPLAN";
        /// <summary>
        /// The value is the plain "Seq", the same as PriceListKeyConst.SalSeq. The Adjust prefix is
        /// only in the constant's name, not in the key.
        /// </summary>
        public const string AdjustSeq = "Seq";
        public const string AdjustNo = "AdjustNo";
        public const string AdjustAfterPrice = "AfterPrice";
        public const string AdjustAfterDownPrice = "AfterDownPrice";
        public const string AdjustBeforeEffDate = "BeforeEffDate";
        public const string AdjustAfterEffDate = "AfterEffDate";
        public const string AdjustBeforeUnEffDate = "BeforeUnEffDate";
        public const string AdjustAfterUnEffDate = "AfterUnEffDate";
        /// <summary>
        /// The unit key here is "MatUnitId", but PriceListKeyConst.SalPriceUnitId is "UnitId". The
        /// two unit keys cannot be swapped, even though both refer to a unit.
        /// </summary>
        public const string AdjustMatUnitId_Id = "MatUnitId_Id";
        public const string AdjustMatUnitId = "MatUnitId";
        public const string AdjustToQty = "ToQty";
        public const string AdjustAuxPropId_Id = "AuxPropId_Id";
        public const string AdjustAuxPropId = "AuxPropId";
        public const string AdjustMaterialTypeIdA_Id = "MaterialTypeIdA_Id";
        public const string AdjustMaterialTypeIdA = "MaterialTypeIdA";
        public const string AdjustMaterialId_Id = "MaterialId_Id";
        public const string AdjustMaterialId = "MaterialId";
        public const string AdjustMaterialGroupId_Id = "MaterialGroupId_Id";
        public const string AdjustMaterialGroupId = "MaterialGroupId";
        public const string MaterialSale = "MaterialSale";
        public const string SalePriceUnitId_Id = "SalePriceUnitId_Id";
        public const string SalePriceUnitId = "SalePriceUnitId";
        public const string AdjustBomId_Id = "BomId_Id";
        public const string AdjustLot_Text = "Lot_Text";

        //---调价后默认维度--//
        public const string AdjustDefBaseDataOId_Id = "AfterDefBaseDataO_Id";
        public const string AdjustDefBaseDataO = "AfterDefBaseDataO";
        public const string AdjustDefBaseDataTId_Id = "AfterDefBaseDataT_Id";
        public const string AdjustDefBaseDataT = "AfterDefBaseDataT";
        public const string AdjustDefAssistantOId_Id = "AfterDefAssistantO_Id";
        public const string AdjustDefAssistantO = "AfterDefAssistantO";
        public const string AdjustDefAssistantTId_Id = "AfterDefAssistantT_Id";
        public const string AdjustDefAssistantT = "AfterDefAssistantT";
        public const string AdjustDefTextO = "AfterDefTextO";
        public const string AdjustDefTextT = "AfterDefTextT";
        public const string AdjustDefPriceO = "AfterDefPriceO";
        public const string AdjustDefPriceT = "AfterDefPriceT";


        //---调价前默认维度--//
        public const string AdjustBeforeDefBaseDataOId_Id = "BeforeDefBaseDataO_Id";
        public const string AdjustBeforeDefBaseDataO = "BeforeDefBaseDataO";
        public const string AdjustBeforeDefBaseDataTId_Id = "BeforeDefBaseDataT_Id";
        public const string AdjustBeforeDefBaseDataT = "BeforeDefBaseDataT";
        public const string AdjustBeforeDefAssistantOId_Id = "BeforeDefAssistantO_Id";
        public const string AdjustBeforeDefAssistantO = "BeforeDefAssistantO";
        public const string AdjustBeforeDefAssistantTId_Id = "BeforeDefAssistantT_Id";
        public const string AdjustBeforeDefAssistantT = "BeforeDefAssistantT";
        public const string AdjustBeforeDefTextO = "BeforeDefTextO";
        public const string AdjustBeforeDefTextT = "BeforeDefTextT";
        public const string AdjustBeforeDefPriceO = "BeforeDefPriceO";
        public const string AdjustBeforeDefPriceT = "BeforeDefPriceT";

        /// <summary>
        /// The value is "MapId_Id", the same as PriceListKeyConst.MapId.
        /// </summary>
        public const string MapId = "MapId_Id";
    }
}
