using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.SCM.EnumConst;
using Kingdee.K3.SCM.App.Core.Sal.BusinessEnumConst;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.DataService;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.Exception;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.Utils;
using Kingdee.K3.SCM.Common.BusinessEntity.Sal.DeliveryNotice;
using Kingdee.K3.SCM.Contracts;
using Kingdee.K3.SCM.Entity.SCMResource.Language;
using Kingdee.K3.SCM.ServicePlugIn;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.DeliveryNotice
{
    /// <summary>
    /// Cancel operation plug-in for the delivery notice; it only widens the set of fields loaded
    /// for the operation.
    /// </summary>
    public class Cancel : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Makes the material field load with the bill so later steps and validators in the
            // cancel operation can read it.
            e.FieldKeys.Add("FMaterialID");
            base.OnPreparePropertys(e);
        }
    }
}
