// Stand-in of the host platform: a bill view opened by a plug-in, a plain model over the bill object it loads.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Bill
{
    public class BillOpenParameter
    {
        public BillOpenParameter(string formId, object layoutId)
        {
            this.FormId = formId;
        }

        public string FormId { get; }

        public Context Context { get; set; }

        public FormMetadata FormMetaData { get; set; }

        public object LayoutId { get; set; }

        public long PkValue { get; set; }

        public OperationStatus Status { get; set; }

        public Dictionary<string, object> CustomParameters { get; } = new Dictionary<string, object>();

        public void SetCustomParameter(string key, object value)
        {
            this.CustomParameters[key] = value;
        }
    }

    public interface IBillModel
    {
        BusinessInfo BusinessInfo { get; }

        bool DataChanged { get; set; }

        DynamicObject DataObject { get; }

        void CreateNewEntryRow(Entity entity, int row);

        void DeleteEntryRow(string entityKey, int row);

        object GetValue(string key, int row = 0);

        void SetValue(string key, object value, int row = 0);

        void SetEntryCurrentRowIndex(string entityKey, int row);
    }

    public interface IBillView
    {
        IBillModel Model { get; }

        BillOpenParameter OpenParameter { get; }

        void CommitNetworkCtrl();
    }

    /// <summary>
    /// A bill view: it loads the bill of PkValue (the input's answer to "IBillViewService.LoadData"), reads and
    /// writes its fields by key and records each value set and that it was locked and closed.
    /// </summary>
    public class BillView : IBillView, IBillModel, IBillViewService, IDynamicFormView, IResourceServiceProvider
    {
        public IBillModel Model => this;

        public BillOpenParameter OpenParameter { get; private set; }

        public BusinessInfo BusinessInfo => this.OpenParameter.FormMetaData.BusinessInfo;

        public bool DataChanged { get; set; }

        public DynamicObject DataObject { get; private set; }

        /// <summary>
        /// Any type asked for gets a new BillView in this stub, whereas a service provider gives an
        /// object of the requested type.
        /// </summary>
        public object GetService(Type type)
        {
            return new BillView();
        }

        public void Initialize(BillOpenParameter parameter, IResourceServiceProvider provider)
        {
            this.OpenParameter = parameter;
        }

        public void LoadData()
        {
            this.DataObject = (DynamicObject)StandIn.Host.Answer("IBillViewService.LoadData", typeof(DynamicObject),
                new object[] { this.OpenParameter.FormId, this.OpenParameter.PkValue }, this.BusinessInfo.GetDynamicObjectType());
        }

        public void CommitNetworkCtrl()
        {
            StandIn.Host.Log.Add("view lock " + this.OpenParameter.FormId + " " + this.OpenParameter.PkValue);
        }

        public void Close()
        {
            StandIn.Host.Log.Add("view close " + this.OpenParameter.FormId + " " + this.OpenParameter.PkValue);
        }

        public object GetValue(string key, int row = 0)
        {
            Field field = this.BusinessInfo.GetField(key);
            return this.Owner(field, row)[field.PropertyName];
        }

        /// <summary>
        /// Sets a field; a number or id set on a base data field loads its object: the input's answer to
        /// "BillView.&lt;key&gt;" (null: the host rejects the value), else a reference carrying the value.
        /// </summary>
        public void SetValue(string key, object value, int row = 0)
        {
            Field field = this.BusinessInfo.GetField(key);
            StandIn.Host.Log.Add("view set " + this.OpenParameter.FormId + " " + this.OpenParameter.PkValue + " " + key
                + (field.Entity is HeadEntity ? "" : "[" + row + "]") + " = " + StandIn.Host.Format(value));
            object loaded = value;
            if (field is BaseDataField baseData && value != null && value is not DynamicObject)
            {
                DynamicObject reference = new DynamicObject(baseData.RefFormDynamicObjectType);
                reference[value is string ? "Number" : "Id"] = value;
                loaded = StandIn.Host.Answer("BillView." + key, typeof(DynamicObject), new[] { value }, reference.DynamicObjectType, reference);
            }
            DynamicObject owner = this.Owner(field, row);
            owner[field.PropertyName] = loaded;
            if (field is BaseDataField)
            {
                owner[field.PropertyName + "_Id"] = (loaded as DynamicObject)?["Id"];
            }
            this.DataChanged = true;
        }

        public void UpdateValue(string key, int row, object value)
        {
            this.SetValue(key, value, row);
        }

        public void SetItemValueByID(string key, long id, int row)
        {
            this.SetValue(key, id, row);
        }

        public void CreateNewEntryRow(Entity entity, int row)
        {
            DynamicObjectCollection rows = this.Rows(entity);
            DynamicObject newRow = new DynamicObject(entity.DynamicObjectType);
            foreach (string name in entity.DynamicObjectType.CollectionNames.ToList())
            {
                newRow[name] = new DynamicObjectCollection(entity.DynamicObjectType.GetItemType(name));
            }
            rows.Insert(Math.Min(row < 0 ? rows.Count : row, rows.Count), newRow);
        }

        public void DeleteEntryRow(string entityKey, int row)
        {
            this.Rows(this.BusinessInfo.GetEntity(entityKey)).RemoveAt(row);
            StandIn.Host.Log.Add("view delete " + this.OpenParameter.FormId + " " + this.OpenParameter.PkValue + " " + entityKey + "[" + row + "]");
        }

        /// <summary>
        /// This does nothing in this stub, while the platform's model makes that row the entity's
        /// current row.
        /// </summary>
        public void SetEntryCurrentRowIndex(string entityKey, int row)
        {
        }

        private DynamicObjectCollection Rows(Entity entity)
        {
            return (DynamicObjectCollection)this.DataObject[entity.EntryName];
        }

        private DynamicObject Owner(Field field, int row)
        {
            return field.Entity is HeadEntity ? this.DataObject : this.Rows(field.Entity)[row];
        }
    }
}
