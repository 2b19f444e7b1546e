// Stand-in of the host platform: validators and helpers of the host's other modules (base data, stock, credit,
// supply chain) that the plug-ins create. Validators register and run without checks of their own; helpers record
// their calls and answer them from the input.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace Kingdee.K3.Core.BD
{
    /// <summary>A unit conversion rate: a quantity times the numerator, divided by the denominator.</summary>
    public class UnitConvert
    {
        public static class EnumConvertType
        {
            public const int Float = 0;
            public const int Int = 1;
            public const int ECTPricision = 2;
            public const int ConvertTypeMultiple = 3;
        }

        public decimal ConvertNumerator { get; set; } = 1;

        public decimal ConvertDenominator { get; set; } = 1;

        public int ConvertType { get; set; }

        public decimal ConvertQty(decimal qty, string roundType)
        {
            // Here roundType and ConvertType are ignored and the result is never rounded: 5 × 1 /
            // 3 gives 1.666…. The host rounds by the given round type.
            return qty * this.ConvertNumerator / this.ConvertDenominator;
        }

        public override string ToString()
        {
            return this.ConvertNumerator + "/" + this.ConvertDenominator;
        }
    }
}

namespace Kingdee.K3.Core.BD.ServiceArgs
{
    public class GetUnitConvertRateArgs
    {
        public long MaterialId { get; set; }

        public long MasterId { get; set; }

        public long SourceUnitId { get; set; }

        public long DestUnitId { get; set; }

        public override string ToString()
        {
            return Host.Properties(this);
        }
    }

    public class IsPushArgs
    {
        public IsPushArgs(BusinessInfo businessInfo, string entityKey, DynamicObject dataEntity)
        {
            this.DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; }

        public override string ToString()
        {
            return Host.Format(this.DataEntity["Id"]);
        }
    }
}

namespace Kingdee.K3.SCM.App.Core
{
    public static class CommonService
    {
        public static bool IsBaseDataShare(Context ctx, string formId)
        {
            return (bool)Host.Answer("CommonService.IsBaseDataShare", typeof(bool), new object[] { formId });
        }
    }
}

namespace Kingdee.K3.SCM.App.Core.AppBusinessService
{
    /// <summary>A business service configured on a form operation.</summary>
    public class FormBusinessService
    {
    }
}

namespace Kingdee.K3.SCM.App.Service
{
    public static class STKService
    {
        public static long GetBomDefaultValueByMaterial(Context ctx, DynamicObject material, long stockOrgId)
        {
            return (long)Host.Answer("STKService.GetBomDefaultValueByMaterial", typeof(long), new object[] { material?["Id"], stockOrgId });
        }
    }
}

namespace Kingdee.K3.SCM.App.Credit.Core
{
    public class CreditFuncs
    {
        public Dictionary<string, object> GetOverCreditAmountAndDays(Context ctx, BusinessInfo businessInfo, DynamicObject bill)
        {
            return (Dictionary<string, object>)Host.Answer("CreditFuncs.GetOverCreditAmountAndDays", typeof(Dictionary<string, object>), new[] { bill["Id"] });
        }

        public Dictionary<string, object> GetOverCreditControls(Context ctx, BusinessInfo businessInfo, DynamicObject bill)
        {
            return (Dictionary<string, object>)Host.Answer("CreditFuncs.GetOverCreditControls", typeof(Dictionary<string, object>), new[] { bill["Id"] });
        }
    }
}

namespace Kingdee.K3.SCM.App.Utils
{
    public static class FieldUtils
    {
        /// <summary>
        /// Sets a base data field to the object that the host loads for that id: the input's answer to
        /// "FieldUtils.SetBaseDataFieldValue", else a bare reference of that id.
        /// </summary>
        public static void SetBaseDataFieldValue(Context ctx, BaseDataField field, DynamicObject dataEntity, object value)
        {
            DynamicObject reference = new DynamicObject(field.RefFormDynamicObjectType);
            reference["Id"] = value;
            dataEntity[field.PropertyName] = Host.Answer("FieldUtils.SetBaseDataFieldValue", typeof(DynamicObject),
                new object[] { field.Key, value }, field.RefFormDynamicObjectType, reference);
        }

        public static void SetAssistantFieldValue(Context ctx, AssistantField field, DynamicObject dataEntity, string value)
        {
            SetBaseDataFieldValue(ctx, field, dataEntity, value);
        }
    }
}

namespace Kingdee.K3.BD.App.Core.Validator.SCM
{
    public class StockBillDateRangeValidator : AbstractValidator
    {
        public string FCreateDate { get; set; }

        public string FDate { get; set; }

        public string FOrganizationId { get; set; }
    }
}

namespace Kingdee.K3.SCM.App.Validator
{
    public class FreezeCustValidator : AbstractValidator
    {
        public string billHeadOrm { get; set; }

        public string freezeType { get; set; }

        public string custId { get; set; }
    }

    public class SrcBillStatusValidator : AbstractValidator
    {
        public object Info { get; set; }
    }

    public class CheckCreateOverOrgBillValidator : SrcBillStatusValidator
    {
    }

    public class IsPushValidator : SrcBillStatusValidator
    {
        public string BillFormId { get; set; }

        public List<string> ExceptTargetFormId { get; set; }
    }

    public class IOSCustomerSuppilerValidator : AbstractValidator
    {
        public object BusinessInfo { get; set; }

        public object option { get; set; }

        public string CustomerCorrOrg_Key { get; set; }

        public string CustomerHiddenField_Key { get; set; }

        public string CustomerUseOrg_Key { get; set; }

        public string OwnerTypeField_Key { get; set; }

        public string SuppilerCorrOrg_Key { get; set; }

        public string SuppilerHiddenField_Key { get; set; }

        public string SuppilerUseOrg_Key { get; set; }
    }

    public class MaterialAuxPtyItemsValueValidator : AbstractValidator
    {
        public string AuxPtyName { get; set; }

        public string MaterialName { get; set; }
    }

    public class OddSecQtyValidator : AbstractValidator
    {
        public object EntryName { get; set; }

        public List<SecQtyFieldInfo> SecQtyFields { get; set; }

        public string SeqPtyName { get; set; }
    }

    public class SecQtyValidator : AbstractValidator
    {
        public string FormId { get; set; }

        public string MaterialOrmName { get; set; }

        public object Option { get; set; }

        public string SecQtyKey { get; set; }

        public string SecUnitOrmName { get; set; }
    }

    public class StockLocValueValidator : AbstractValidator
    {
        public string MaterialName { get; set; }

        public string StockLocKey { get; set; }

        public string StockName { get; set; }
    }

    public class StockBillDateValidatorForSal : AbstractValidator
    {
        public static string KeyFieldKey => "FDate";

        public static IEnumerable<string> NeedfieldKeys => new[] { "FDate", "FStockOrgId" };

        public static string NoFetchFieldErrInfo => "The stock date fields are not loaded.";

        public FiltDataEntities DataEntitiesFilter { get; set; }

        public Dictionary<string, Field> NeedFields { get; set; }
    }
}

namespace Kingdee.K3.SCM.Common.BusinessEntity.Common
{
    /// <summary>Applies an order change to the order; the stand-in records each step and answers from the input.</summary>
    public class XSaleOrderCommon
    {
        public XSaleOrderCommon(Context ctx)
        {
        }

        public DynamicObject baseOrderData { get; set; }

        public DynamicObject changeOrderData { get; set; }

        public List<string> lstNotFields { get; set; }

        public BusinessInfo orderBusinessInfo { get; set; }

        public bool para_IsUseTaxCombination { get; set; }

        public void SetCommonVarValue()
        {
        }

        public void SetNewDataFromOriginalData(DynamicObject original, DynamicObject change, bool isSave, List<string> notFields, List<long> entryIds)
        {
            Host.Answer("XSaleOrderCommon.SetNewDataFromOriginalData", typeof(void), new object[] { original?["Id"], change?["Id"], isSave, entryIds });
        }

        public OrderVersion SetOrderVersionObjectForSave(object businessInfo, DynamicObject order, string type)
        {
            return new OrderVersion { Type = type, Data = order };
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>Applies a quotation change to the quotation; the stand-in records each step and answers from the input.</summary>
    public class QuotationChangeHandler
    {
        public QuotationChangeHandler(Context ctx)
        {
        }

        public DynamicObject baseOrderData { get; set; }

        public DynamicObject changeOrderData { get; set; }

        public object lstNotFields { get; set; }

        public BusinessInfo orderBusinessInfo { get; set; }

        public bool para_IsUseTaxCombination { get; set; }

        public void SetCommonVarValue()
        {
        }

        public void SetNewDataFromOriginalData(DynamicObject original, DynamicObject change, bool isSave, object notFields)
        {
            Host.Answer("QuotationChangeHandler.SetNewDataFromOriginalData", typeof(void), new object[] { original?["Id"], change?["Id"], isSave });
        }

        public OrderVersion SetOrderVersionObjectForSave(object businessInfo, DynamicObject order, string type)
        {
            return new OrderVersion { Type = type, Data = order };
        }

        public void UpdateChangeFlagToChangedWhenActive(DynamicObject order)
        {
            Host.Answer("QuotationChangeHandler.UpdateChangeFlagToChangedWhenActive", typeof(void), new object[] { order?["Id"] });
        }
    }
}

namespace Kingdee.K3.SCM.App.Core.Utils
{
    public static class CollecitonUtil
    {
        public static void Foreach(DynamicObjectCollection rows, Action<DynamicObject> action)
        {
            foreach (DynamicObject row in rows)
            {
                action(row);
            }
        }
    }
}
