// Stand-in of the host platform: the service locator. One plain implementation serves every service interface:
// it records each call and answers it from the input (Host.Answer); the database, metadata and clock services
// do their own plain work.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    /// <summary>Answers every call of a service interface from the input.</summary>
    public class ServiceProxy : DispatchProxy
    {
        private Type contract;

        public static T Create<T>()
        {
            T proxy = DispatchProxy.Create<T, ServiceProxy>();
            ((ServiceProxy)(object)proxy).contract = typeof(T);
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            return Host.Answer(this.contract.Name + "." + targetMethod.Name, targetMethod.ReturnType, args,
                args.OfType<DynamicObjectType>().FirstOrDefault());
        }
    }

    /// <summary>The host's service locator, under each of the names that the files call it by.</summary>
    public class ServiceLocator
    {
        public static T GetService<T>(object ctx = null)
        {
            object service = typeof(T) == typeof(IDBService) ? new DBService()
                : typeof(T) == typeof(IMetaDataService) ? new MetaDataService()
                : typeof(T) == typeof(ITimeService) ? new TimeService()
                : null;
            return service != null ? (T)service : ServiceProxy.Create<T>();
        }

        public static void CloseService(object service)
        {
        }

        public static Kingdee.K3.BD.Contracts.IUnitConvertService GetUnitConvertService()
        {
            return GetService<Kingdee.K3.BD.Contracts.IUnitConvertService>();
        }

        public static Kingdee.K3.SCM.Contracts.ICommonService GetCommonService(object ctx)
        {
            return GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
        }

        public static Kingdee.K3.SCM.Contracts.ISaleService GetSaleService(Context ctx)
        {
            return GetService<Kingdee.K3.SCM.Contracts.ISaleService>();
        }

        public static ICreditService GetCreditService(Context ctx)
        {
            return GetService<ICreditService>();
        }

        public static Kingdee.K3.SCM.Contracts.IBDService GetBDService(Context ctx)
        {
            return GetService<Kingdee.K3.SCM.Contracts.IBDService>();
        }

        public static Kingdee.K3.SCM.Contracts.IOverOrgSettleService GetOverOrgSettleServiceService(Context ctx)
        {
            return GetService<Kingdee.K3.SCM.Contracts.IOverOrgSettleService>();
        }

        public static IBusinessDataService GetBusinessDataService(Context ctx)
        {
            return GetService<IBusinessDataService>();
        }

        public static IDBService GetDBService(Context ctx)
        {
            return GetService<IDBService>();
        }

        public static IMetaDataService GetMetaDataService(Context ctx)
        {
            return GetService<IMetaDataService>();
        }

        public static ISaveService GetSaveService(Context ctx)
        {
            return GetService<ISaveService>();
        }

        public static ITimeService GetTimeService(Context ctx)
        {
            return GetService<ITimeService>();
        }

        public static ISystemParameterService GetSystemParameterService(Context ctx)
        {
            return GetService<ISystemParameterService>();
        }

        public static IUserParameterService GetUserParameterService(Context ctx)
        {
            return GetService<IUserParameterService>();
        }
    }

    /// <summary>The database service: statements go to the recorder; sequences count up.</summary>
    public class DBService : IDBService
    {
        private static long sequence = 1000;

        public string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + (++sequence);
        }

        public void DeleteTemporaryTableName(Context ctx, string[] names)
        {
            Host.Log.Add("drop temporary " + string.Join(", ", names));
        }

        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, IDataEntityType type, IDictionary<string, Type> columns, CommandType commandType, params SqlParam[] paras)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, type, columns, commandType, paras);
        }

        public IEnumerable<long> GetSequenceInt64(Context ctx, string table, int count)
        {
            return Enumerable.Range(0, count).Select(i => ++sequence).ToList();
        }
    }

    /// <summary>The metadata service: the forms that the runner built, else an empty form of that id.</summary>
    public class MetaDataService : IMetaDataService
    {
        public static Dictionary<string, FormMetadata> Forms { get; } = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        public object Load(object ctx, object formId, bool loadReferenceMetadata = true)
        {
            string id = Convert.ToString(formId);
            Host.Log.Add("call IMetaDataService.Load(\"" + id + "\")");
            if (!Forms.TryGetValue(id, out FormMetadata metadata))
            {
                metadata = Forms[id] = new FormMetadata(new BusinessInfo(id, new DynamicObjectType(id)));
            }
            return metadata;
        }
    }

    /// <summary>The clock: the input's answer where given, else now.</summary>
    public class TimeService : ITimeService
    {
        public DateTime GetSystemDateTime(Context ctx)
        {
            return (DateTime?)Host.Answer("ITimeService.GetSystemDateTime", typeof(DateTime?), new object[0]) ?? DateTime.Now;
        }
    }
}

namespace Kingdee.K3.SCM.App
{
    public class ServiceHelper : StandIn.ServiceLocator
    {
    }

    public class ServiceFactory : StandIn.ServiceLocator
    {
    }
}

namespace Kingdee.BOS.App
{
    public class ServiceHelper : StandIn.ServiceLocator
    {
    }
}

namespace Kingdee.BOS.Contracts
{
    public class ServiceFactory : StandIn.ServiceLocator
    {
    }
}

namespace Kingdee.K3.SCM.Contracts
{
    public class ServiceFactory : StandIn.ServiceLocator
    {
    }
}

namespace Kingdee.K3.BD.Contracts
{
    public class ServiceFactory : StandIn.ServiceLocator
    {
    }
}
