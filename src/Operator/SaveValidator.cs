/*
 * Rejects saving an operator record whose details collection has more than one row marked
 * IsDefault. For each such record, one error is raised on the FIsDefault field. It shows the
 * record's row number (RowIndex plus one) and the staff name. For example, three detail rows with
 * two flagged gives a count of 2 and an error, while zero or one flagged row passes.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.Operator
{
    /// <summary>
    /// 新业务员保存校验
    /// </summary>
    public class SaveValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, BOS.Context ctx)
        {
            foreach (var dataEntity in dataEntities)
            {
                DynamicObjectCollection operatorDetails = dataEntity.DataEntity["BD_OPERATORDETAILS"] as DynamicObjectCollection;
                // Counts flagged detail rows. Convert.ToBoolean treats a null value as false, so
                // unset rows never count.
                int cnt = operatorDetails.Where(p => Convert.ToBoolean(p["IsDefault"])).Count();
                if (cnt > 1)
                {
                    validateContext.AddError(
                        dataEntity.DataEntity, 
                        new ValidationErrorInfo(
                            "FIsDefault",
                                Convert.ToString(dataEntity.DataEntity["Id"]),
                                    dataEntity.DataEntityIndex,
                                    dataEntity.RowIndex,
                                    "DuplicateDefaultGroup", 
                                    string.Format(ResManager.LoadKDString("第{0}行分录，职员[{1}]的默认业务组只能有一个！", "004103000013412", SubSystemType.SCM, new object[0]), dataEntity.RowIndex + 1, (dataEntity["StaffId"] as DynamicObject)["Name"]), 
                                    ResManager.LoadKDString("同一业务员的默认业务组只能有一个", "004103000013413", SubSystemType.SCM, new object[0]), 
                                    BOS.Core.Validation.ErrorLevel.Error));
                }
            }
        }
    }
}
