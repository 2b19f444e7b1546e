/*
 * Makes the sales discount save operation load the material, auxiliary property, sales
 * organization and discount object fields before the save logic runs, then continues with the base
 * preparation.
 */
using System.ComponentModel.Design;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SalDiscount
{
    public class Save:Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FMaterialId");//物料
            e.FieldKeys.Add("FAuxPropId");//辅助属性
            e.FieldKeys.Add("FSALEORGID");//销售组织
            e.FieldKeys.Add("FDISCOUNTOBJECT");//折扣对象
            e.FieldKeys.Add("");
            e.FieldKeys.Add("");
            base.OnPreparePropertys(e);
        }
    }
}
