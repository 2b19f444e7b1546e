// Stand-in of the host platform: the service interfaces that the plug-ins call, with the members they call.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.BD.ServiceArgs;

namespace Kingdee.BOS.Contracts
{
    public interface IBaseDataService
    {
        BaseDataRefResult[] GetBaseDataRefInfo(Context ctx, string formId, object[] ids, Type idType);
    }

    public interface IBusinessDataService
    {
        DynamicObject LoadBillTypePara(Context ctx, string formId, string billTypeId, bool loadDefault);
    }

    public interface IBusinessFlowDataService
    {
        bool IsPush(Context ctx, IsPushArgs args);
    }

    public interface IBusinessFlowTrackerService
    {
        void Audit(Context ctx, DynamicObject[] dataEntities, BusinessInfo businessInfo, OperateOption option);

        void Save(Context ctx, DynamicObject[] dataEntities, BusinessInfo businessInfo, OperateOption option);
    }

    public interface ICreditService
    {
        void ReBuildCreditTrackBySOBill(Context ctx, long orgId, List<long> billIds);

        void CloseDeliveryNoticeCreditUse(Context ctx, string operation, object[] noticeIds, List<long> entryIds);
    }

    public interface IDBService
    {
        string CreateTemporaryTableName(Context ctx);

        void DeleteTemporaryTableName(Context ctx, string[] names);

        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type, IDictionary<string, Type> columns, CommandType commandType, params SqlParam[] paras);

        IEnumerable<long> GetSequenceInt64(Context ctx, string table, int count);
    }

    public interface IDRPBaseService
    {
        DynamicObject[] AutoCreateBillByConvertRule(Context ctx, ConvertArgs args, ListSelectedRowCollection rows);

        long GetChannelIdByOrgId(Context ctx, long orgId);

        long GetDefaultChannelStockOrgId(Context ctx, long orgId);

        long GetLeadTimeByChannel(Context ctx, long channelId, long stockOrgId, long materialId, string type);
    }

    public interface IFINServiceForCommon
    {
        KeyValuePair<decimal, int> GetExchangeBusRateAndDecimal(Context ctx, long fromCurrencyId, long toCurrencyId, long rateTypeId, DateTime beginDate, DateTime endDate);
    }

    public interface ILogService
    {
        void WriteLog(Context ctx, LogObject log);
    }

    public interface IMetaDataService
    {
        object Load(object ctx, object formId, bool loadReferenceMetadata = true);
    }

    public interface IOrganizationService
    {
        BaseDataTypeEnum GetBaseDataType(Context ctx, string formId);

        object[] GetOrgByBizRelationship(Context ctx, long orgId, long relationType, bool isSource, bool includeSelf);

        Organization ReadOrgInfoByOrgId(Context ctx, long orgId);
    }

    public interface IResourceServiceProvider
    {
        object GetService(Type type);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, DynamicObject[] dataEntities);

        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option = null, string operationNumber = null);
    }

    public interface IScheduleService
    {
        void Run(Context ctx, Schedule schedule);
    }

    public interface ISystemParameterService
    {
        object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public interface IUserParameterService
    {
        DynamicObject Load(Context ctx, BusinessInfo businessInfo, long userId, string formId, string key);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type);

        DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter parameter);

        DynamicObject LoadSingle(Context ctx, object id, DynamicObjectType type);
    }

    public interface IBillViewService
    {
        void Initialize(BillOpenParameter parameter, IResourceServiceProvider provider);

        void LoadData();

        void SetItemValueByID(string key, long id, int row);

        void UpdateValue(string key, int row, object value);
    }
}
