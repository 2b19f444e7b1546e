// Stand-in of the host platform: enums, log entries, service helpers and small argument types that the plug-ins use.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.BusinessFlow.ReserveLogic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Core.AppBusinessService;
using StandIn;

namespace Kingdee.BOS.Core.Enums
{
    public enum BaseDataTypeEnum
    {
        Default,
        Administrative,
        Style1
    }

    public static class BOSEnums
    {
        public enum Enu_OrgFuncs
        {
            IK = 103
        }
    }

    /// <summary>The stock-update points of the son bills: 1 at save, 2 at audit.</summary>
    public static class SonTypeEnum
    {
        public const int OutStock = 1;
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public static class OrgBaseDataType
    {
        public static Kingdee.BOS.Core.Enums.BaseDataTypeEnum Style1 => Kingdee.BOS.Core.Enums.BaseDataTypeEnum.Style1;
    }

    public class Organization
    {
        public string OrgFunctions { get; set; }
    }

    public static class OperatingEnvironment
    {
        public static object BizOperate => "BizOperate";

        public static object Service => "Service";

        public static object System => "System";
    }

    public class BaseDataRefResult
    {
        public object Id { get; set; }

        public object FormName { get; set; }
    }

    public class OriBillInfo
    {
        public string BillNo { get; set; }

        public string EntryID { get; set; }

        public string FormID { get; set; }

        public string InterID { get; set; }
    }

    public class DimensionField
    {
        public decimal BaseQty { get; set; }

        public DateTime BizDate { get; set; }

        public long BomId { get; set; }

        public long MaterialId { get; set; }
    }

    /// <summary>A saved version of an order before or after a change.</summary>
    public class OrderVersion
    {
        public string Type { get; set; }

        public DynamicObject Data { get; set; }

        public override string ToString()
        {
            return Host.Properties(this);
        }
    }

    /// <summary>Deletes the lot links of a merged bill; the stand-in records the call.</summary>
    public class DeleteLotBillFlow
    {
        public void DoAction(Kingdee.BOS.Core.BusinessFlow.ServiceArgs.AppBusinessServiceArgs args)
        {
            Host.Answer("DeleteLotBillFlow.DoAction", typeof(void), new object[] { args.DataEntity });
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public class LogObject
    {
        public object Description { get; set; }

        public object Environment { get; set; }

        public object OperateName { get; set; }

        public string ObjectTypeId { get; set; }

        public override string ToString()
        {
            return this.ObjectTypeId + " " + this.OperateName + ": " + this.Description;
        }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ReserveLogic
{
    public class ReserveChangeRow
    {
        public OriBillInfo BillInfo { get; set; }

        public DimensionField NewBillFieldInfo { get; set; }

        public DimensionField OldBillFieldInfo { get; set; }

        public override string ToString()
        {
            return this.BillInfo?.EntryID + ": " + this.OldBillFieldInfo?.BaseQty + " -> " + this.NewBillFieldInfo?.BaseQty;
        }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
    public class AppBusinessServiceArgs
    {
        public AppBusinessServiceArgs(Context ctx, BusinessInfo businessInfo, BusinessInfo sourceBusinessInfo, DynamicObject dataEntity, FormBusinessService service, Dictionary<string, object> parameters)
        {
            this.DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; }

        public FormOperation FormOperation { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class ConvertArgs
    {
        public string SrcFormId { get; set; }

        public string DestFormId { get; set; }

        public string DestBillTypeId { get; set; }

        public string DestDocumentStatus { get; set; }

        public override string ToString()
        {
            return Host.Properties(this);
        }
    }

    public class ReserveArgs<T>
    {
        public List<T> SelectRows { get; set; }

        public override string ToString()
        {
            return Host.Format(this.SelectRows);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>The host's data services called statically; the calls are answered from the input.</summary>
    public static class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, object idsOrType, object typeOrFilter)
        {
            DynamicObjectType type = idsOrType as DynamicObjectType ?? typeOrFilter as DynamicObjectType;
            return (DynamicObject[])Host.Answer("BusinessDataServiceHelper.Load", typeof(DynamicObject[]), new[] { idsOrType, typeOrFilter }, type);
        }

        public static IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities)
        {
            return (IOperationResult)Host.Answer("BusinessDataServiceHelper.Save", typeof(IOperationResult), new object[] { businessInfo.GetForm().Id, dataEntities });
        }
    }

    public static class MetaDataServiceHelper
    {
        public static object Load(Context ctx, string formId, bool loadReferenceMetadata)
        {
            return ServiceLocator.GetService<Kingdee.BOS.Contracts.IMetaDataService>().Load(ctx, formId, loadReferenceMetadata);
        }
    }

    public static class SystemParameterServiceHelper
    {
        public static Dictionary<long, object> GetParamter(Context ctx, object orgIds, int acctBookId, string formId, string key)
        {
            return (Dictionary<long, object>)Host.Answer("SystemParameterServiceHelper.GetParamter", typeof(Dictionary<long, object>), new[] { orgIds, formId, key });
        }

        public static object GetParamter(Context ctx, long orgId, int acctBookId, string formId, string key)
        {
            return Host.Answer("SystemParameterServiceHelper.GetParamter", typeof(object), new object[] { orgId, formId, key });
        }
    }
}
