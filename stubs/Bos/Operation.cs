// Stand-in of the host platform: operation plug-ins, their event arguments, validation and interaction.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    /// <summary>A bill or an entry row handed to validators, with its place among the bills.</summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex)
        {
            this.DataEntity = dataEntity;
            this.DataEntityIndex = dataEntityIndex;
            this.RowIndex = rowIndex;
        }

        public DynamicObject DataEntity { get; }

        public int DataEntityIndex { get; }

        public int RowIndex { get; }

        /// <summary>The bill number of the bill that holds this object.</summary>
        public string BillNo
        {
            get
            {
                DynamicObject bill = this.DataEntity;
                while (bill.Parent is DynamicObject parent)
                {
                    bill = parent;
                }
                return Convert.ToString(bill["BillNo"]);
            }
        }

        public object this[string name]
        {
            get { return this.DataEntity[name]; }
            set { this.DataEntity[name] = value; }
        }
    }

    /// <summary>Bills and rows by entity key ("FBillHead" for the bills).</summary>
    public class ExtendedDataEntitySet
    {
        private readonly Dictionary<string, List<ExtendedDataEntity>> entities = new Dictionary<string, List<ExtendedDataEntity>>(StringComparer.OrdinalIgnoreCase);

        public void AddExtendedDataEntities(string entityKey, ExtendedDataEntity[] dataEntities)
        {
            if (!this.entities.TryGetValue(entityKey, out List<ExtendedDataEntity> list))
            {
                list = this.entities[entityKey] = new List<ExtendedDataEntity>();
            }
            list.AddRange(dataEntities);
        }

        public ExtendedDataEntity[] FindByEntityKey(string entityKey)
        {
            return this.entities.TryGetValue(entityKey, out List<ExtendedDataEntity> list) ? list.ToArray() : new ExtendedDataEntity[0];
        }

        public void RemoveExtendedDataEntity(string entityKey, ExtendedDataEntity dataEntity)
        {
            if (this.entities.TryGetValue(entityKey, out List<ExtendedDataEntity> list))
            {
                list.Remove(dataEntity);
            }
        }
    }

    /// <summary>Collects the errors that validators raise.</summary>
    public class ValidateContext
    {
        public string OperationNumber { get; set; }

        public List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();

        public void AddError(object dataEntity, ValidationErrorInfo error)
        {
            this.Errors.Add(error);
        }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel
    {
        Error,
        FatalError,
        NonSavable
    }

    public class ValidationErrorInfo
    {
        /// <summary>An error that a service's answer carries.</summary>
        public ValidationErrorInfo()
        {
        }

        public ValidationErrorInfo(string fieldKey, string billPKID, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level = ErrorLevel.Error)
        {
            this.FieldKey = fieldKey;
            this.BillPKID = billPKID;
            this.DataEntityIndex = dataEntityIndex;
            this.RowIndex = rowIndex;
            this.Id = id;
            this.Message = message;
            this.Title = title;
            this.Level = level;
        }

        public string FieldKey { get; set; }

        public string BillPKID { get; set; }

        public int DataEntityIndex { get; set; }

        public int RowIndex { get; set; }

        public string Id { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public ErrorLevel Level { get; set; }

        public override string ToString()
        {
            return this.Level + " " + this.Id + " (bill " + this.BillPKID + ", index " + this.DataEntityIndex + ", row " + this.RowIndex + "): " + this.Message;
        }
    }

    /// <summary>A validator that an operation registers; the host calls Validate on the bills or rows of EntityKey.</summary>
    public abstract class AbstractValidator
    {
        public bool AlwaysValidate { get; set; }

        public string EntityKey { get; set; } = "FBillHead";

        public Context Context { get; set; }

        public virtual void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
        }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    public interface IInteractionResult
    {
        InteractionContext InteractionContext { get; }

        object Sponsor { get; }
    }

    /// <summary>What the host shows the user to confirm an interaction.</summary>
    public class InteractionContext
    {
        public object Context { get; set; }

        public object FormShowParameter { get; set; }

        public object InteractionFormId { get; set; }

        public object IsInteractive { get; set; }

        public object Option { get; set; }

        public object SimpleMessage { get; set; }

        public Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.K3DisplayerModel K3DisplayerModel { get; set; }

        public override string ToString()
        {
            return this.InteractionFormId + ": " + this.SimpleMessage + (this.K3DisplayerModel == null ? "" : " " + StandIn.Host.Format(this.K3DisplayerModel.Messages));
        }
    }

    public class KDInteractionException : Exception
    {
        public KDInteractionException(string message) : base(message)
        {
        }

        public KDInteractionException(object option, object sponsor) : base(Convert.ToString(sponsor))
        {
            this.InteractionContext.Option = option;
            this.Sponsor = sponsor;
        }

        public InteractionContext InteractionContext { get; set; } = new InteractionContext();

        public object Sponsor { get; }

        public override string Message => base.Message + " " + this.InteractionContext;
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    /// <summary>A message list that the host shows in a dialog.</summary>
    public class K3DisplayerModel
    {
        public static K3DisplayerModel Create(Context ctx, string title)
        {
            // Here the title is ignored, so the model carries no caption. The host's Create uses
            // it as the dialog's title.
            return new K3DisplayerModel();
        }

        public List<string> Messages { get; } = new List<string>();

        public OperateOption Option { get; } = new OperateOption();

        public DisplayerButton OKButton { get; } = new DisplayerButton();

        public DisplayerButton CancelButton { get; } = new DisplayerButton();

        public void AddMessage(string message)
        {
            this.Messages.Add(message);
        }
    }

    public class DisplayerButton
    {
        public LocaleValue Caption { get; set; }

        public bool Visible { get; set; } = true;
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    /// <summary>An operation plug-in; the host sets its members and calls its events in order.</summary>
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public FormOperation FormOperation { get; set; }

        public OperateOption Option { get; set; }

        public OperateOption OperateOption => this.Option;

        public IOperationResult OperationResult { get; set; }

        public virtual void OnPreparePropertys(PreparePropertysEventArgs e)
        {
        }

        public virtual void OnAddValidators(AddValidatorsEventArgs e)
        {
        }

        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
        }

        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }

        public virtual void EndOperationTransaction(EndOperationTransactionArgs e)
        {
        }

        public virtual void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
        }
    }

    public interface IDynamicFormView
    {
        void Close();
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class PreparePropertysEventArgs
    {
        public List<string> FieldKeys { get; } = new List<string>();
    }

    public class AddValidatorsEventArgs
    {
        public DynamicObject[] DataEntities { get; set; }

        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }

    public class OperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }

    public class BeginOperationTransactionArgs : OperationTransactionArgs
    {
        public bool CancelFormService { get; set; }

        public bool CancelOperation { get; set; }
    }

    public class EndOperationTransactionArgs : OperationTransactionArgs
    {
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public class FormOperation
    {
        public string Id { get; set; }

        public string Operation { get; set; }

        public List<string> ReLoadKeys { get; } = new List<string>();

        public List<Kingdee.K3.SCM.App.Core.AppBusinessService.FormBusinessService> AppBusinessService { get; } = new List<Kingdee.K3.SCM.App.Core.AppBusinessService.FormBusinessService>();
    }

    public enum MessageType
    {
        InformationOnly,
        Modal
    }
}
