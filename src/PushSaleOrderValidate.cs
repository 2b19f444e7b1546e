/*
 * Blocks a push into a bill with a FBillHead head when the sales organization requires the seller
 * to equal the bill creator and the current user has no seller in that organization. For each
 * target head it reads the organization id and name, queries the SellerEqualBillCreator setting of
 * SAL_SystemParameter, and asks the sale service for the user's seller id.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core;
using Kingdee.K3.SCM.Contracts;
using System;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
    public class PushSaleOrderValidate : AbstractConvertPlugIn
    {
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            long saleOrgID = 0;
            var arrExtDataEntity = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            if (arrExtDataEntity == null) return;
            var commonService = ServiceHelper.GetService<ICommonService>();
            var svsService = ServiceHelper.GetService<ISaleService>();

            string saleOrg = "";
            foreach (var extDataEntity in arrExtDataEntity)
            {
                saleOrgID = Convert.ToInt64(extDataEntity.DataEntity["SaleOrgId_Id"]);
                saleOrg = extDataEntity.DataEntity["SaleOrgId"] != null ? Convert.ToString(((DynamicObject)(extDataEntity.DataEntity["SaleOrgId"] as DynamicObject))["Name"]) : "";
                //系统参数-限制销售员等于制单员
                var sysV = commonService.GetSystemProfile(this.Context, saleOrgID, "SAL_SystemParameter", "SellerEqualBillCreator", false);
                // A null setting counts as off, and the flag is overwritten for each head, so each
                // head is checked against its own organization's setting.
                para_EqualSaler = sysV != null && Convert.ToBoolean(sysV);
                if (para_EqualSaler)
                {
                    long sellerID = svsService.GetSellerIdFromUserId(Context, saleOrgID, Context.UserId);
                    //强制合同的跟单员等于制单员
                    if (sellerID == (long)0)
                    {
                        throw new KDException("SOCreatorMustBeSaler", string.Format(ResManager.LoadKDString("当前用户不是销售员，不能下推生成订单！组织{0}设置了参数：限制销售员等于制单员！", "004103000015134", SubSystemType.SCM, new object[0]), saleOrg));
                    }
                }
            }
        }
        [Description("目标单是销售订单校验（强制销售员等于制单员）")]
        private bool para_EqualSaler;
    }
}
