// Stand-in of the host platform: the supply-chain and base-data service interfaces that the plug-ins call.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.BusinessFlow.ReserveLogic;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.BD;
using Kingdee.K3.Core.BD.ServiceArgs;

namespace Kingdee.K3.SCM.Contracts
{
    public interface ICommonService
    {
        string GetBillTypeIDByFID(Context ctx, long id);

        object GetBillTypeParamProfile(Context ctx, string billTypeId, string formId, string key, string defaultValue);

        DynamicObjectCollection GetCustomOrSupplier(Context ctx, List<long> orgIds, List<long> ids, bool byCorrOrg);

        JSONObject GetDefCurrencyAndExchangeTypeByBizOrgID(Context ctx, long orgId);

        long GetDefaultCurrencyByBizOrgID(Context ctx, long orgId);

        long GetDefaultExchangeTypeByBizOrgID(Context ctx, long orgId);

        KeyValuePair<decimal, int> GetExchangeRateAndDecimal(Context ctx, long fromCurrencyId, long toCurrencyId, long rateTypeId, DateTime beginDate, DateTime endDate);

        Dictionary<string, string> GetFlexValues(object ctx, int type);

        object GetSystemProfile(Context ctx, long orgId, string formId, string key, object defaultValue);

        Dictionary<long, object> GetSystemProfile(Context ctx, string formId, string key);

        long GetUserOperatorId(Context ctx, long userId, long orgId, string operatorType);

        bool IsOverOrg(Context ctx, long orgId, long otherOrgId);

        void RemoveCache(Context ctx, string key, string region);

        void SaveOrderChangeVersionData(Context ctx, List<OrderVersion> versions, bool isFirst);
    }

    public interface ISaleService
    {
        void BatchUpdateLockQtyAndLockFlag(Context ctx, List<long> entryIds);

        void DeleteOperatorOrOperatorGroupById(Context ctx, List<long> ids, List<long> entryIds, string type);

        bool GetCustMatMappingRef(Context ctx, List<string> ids);

        DynamicObjectCollection GetOtherEntryIdOfSuite(Context ctx, string formId, List<long> entryIds, List<long> ids);

        long GetSellerIdFromUserId(Context ctx, long userId, long orgId);

        DynamicObjectCollection GetUpSuiteRowInfo(Context ctx, Dictionary<long, long> parents, Dictionary<long, long> children);

        long SetSettleOrgDefValueBySaleOrgBizRelationship(Context ctx, long saleOrgId);

        void UnLockDataByEntryIds(Context ctx, List<long> entryIds);

        DynamicObjectCollection GetOrderLinkReturnData(Context ctx, List<long> entryIds);
    }

    public interface IOverOrgSettleService
    {
        ConvertRuleElement GetRule(Context ctx, string sourceFormId, string targetFormId, string ruleId);
    }

    /// <summary>The base-data service of the supply chain: customer archive references.</summary>
    public interface IBDService
    {
        Dictionary<long, string> GetIsRefByCustArchives(Context ctx, object[] ids);
    }
}

namespace Kingdee.K3.BD.Contracts
{
    public interface IUnitConvertService
    {
        UnitConvert GetUnitConvertRate(Context ctx, GetUnitConvertRateArgs args);
    }
}

namespace Kingdee.K3.BD.Contracts.MFG
{
    public interface IMFGServiceForSCM
    {
        void OnBizBillChange(Context ctx, ReserveArgs<ReserveChangeRow> args, OperateOption option);
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public interface IECCServiceForSCM
    {
        void OutStockWriteB2CBillByDelete(Context ctx, long billId, long entryId, long orderEntryId, decimal qty);

        void OutStockWriteB2CBillBySave(Context ctx, long billId, long entryId, long orderEntryId, decimal qty);

        void UpdateNoSourceOrderNumB2COrderBill(Context ctx, long billId, long entryId, long orderEntryId, bool isAdd);

        void UpdateScheduleBillBaseJoinStockOutQty(Context ctx, long entryId, decimal qty);
    }
}
