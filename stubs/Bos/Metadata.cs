// Stand-in of the host platform: form metadata (forms, entities, fields) built by the runner from the bills it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public FormMetadata(BusinessInfo businessInfo)
        {
            this.BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; }

        public LayoutInfo GetLayoutInfo()
        {
            return new LayoutInfo { Id = this.BusinessInfo.GetForm().Id };
        }
    }

    public class LayoutInfo
    {
        public object Id { get; set; }
    }

    /// <summary>
    /// A form's entities and fields. A field key is "F" + its property name unless declared with
    /// another property; fields are found on the entities' types as the bills fill them.
    /// </summary>
    public class BusinessInfo
    {
        private readonly Form form;
        private readonly DynamicObjectType headType;
        private readonly IDictionary<string, string> entityKeys;
        private readonly Dictionary<string, Field> declared = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);

        /// <param name="entityKeys">Entity keys by the property that holds their rows, where they differ.</param>
        public BusinessInfo(string formId, DynamicObjectType headType, IDictionary<string, string> entityKeys = null)
        {
            this.form = new Form { Id = formId, ParameterObjectId = formId + "_Param" };
            this.headType = headType;
            this.entityKeys = entityKeys ?? new Dictionary<string, string>();
        }

        /// <summary>The head, then each entry (entries held in rows follow their entity).</summary>
        public List<Entity> Entrys
        {
            // Each read builds a new list and may add the declared entry collections to the head
            // type, whereas the platform's BusinessInfo holds entities read from form metadata.
            get
            {
                List<Entity> entities = new List<Entity> { new HeadEntity { Key = "FBillHead", DynamicObjectType = this.headType } };
                foreach (var declaredEntry in this.entityKeys.Where(k => !this.headType.CollectionNames.Contains(k.Value)))
                {
                    this.headType.AddCollection(declaredEntry.Value, this.headType.GetItemType(declaredEntry.Value));
                }
                this.AddEntries(this.headType, entities);
                return entities;
            }
        }

        public string MainOrgFieldKey { get; set; }

        public Field MainOrgField => this.MainOrgFieldKey == null ? null : this.GetField(this.MainOrgFieldKey);

        /// <summary>Declares a field whose property or kind differs from the default.</summary>
        public void AddField(Field field)
        {
            this.declared[field.Key] = field;
        }

        private void AddEntries(DynamicObjectType type, List<Entity> entities)
        {
            foreach (string name in type.CollectionNames)
            {
                string key = this.entityKeys.FirstOrDefault(k => string.Equals(k.Value, name, StringComparison.OrdinalIgnoreCase)).Key;
                DynamicObjectType itemType = type.GetItemType(name);
                // Rows held in an entry's rows are of a sub-entry.
                EntryEntity entry = type == this.headType ? new EntryEntity() : new SubEntryEntity();
                entry.Key = key ?? name;
                entry.EntryName = name;
                entry.DynamicObjectType = itemType;
                entities.Add(entry);
                this.AddEntries(itemType, entities);
            }
        }

        public Form GetForm()
        {
            return this.form;
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            return this.headType;
        }

        public Entity GetEntity(string key)
        {
            return this.Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.EntryName, key, StringComparison.OrdinalIgnoreCase));
        }

        public Entity GetEntryEntity(string key)
        {
            return this.GetEntity(key);
        }

        public bool ContainsKey(string key)
        {
            return this.GetEntity(key) != null || this.GetField(key) != null;
        }

        /// <summary>
        /// A field that is not declared is made up from a property name, so here any key that
        /// matches a property gives a field, even one the platform's form lacks.
        /// </summary>
        public Field GetField(string key)
        {
            if (this.declared.TryGetValue(key, out Field field))
            {
                return field;
            }
            string name = key.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? key.Substring(1) : key;
            foreach (Entity entity in this.Entrys)
            {
                foreach (string candidate in new[] { name, key })
                {
                    if (entity.DynamicObjectType.Properties.Contains(candidate))
                    {
                        return this.CreateField(key, entity.DynamicObjectType.Properties[candidate].Name, entity);
                    }
                }
            }
            return null;
        }

        public List<Field> GetFieldList()
        {
            List<Field> fields = this.declared.Values.ToList();
            foreach (Entity entity in this.Entrys)
            {
                foreach (DynamicProperty property in entity.DynamicObjectType.Properties)
                {
                    if (!property.Name.EndsWith("_Id", StringComparison.OrdinalIgnoreCase) && !entity.IsEntryProperty(property.Name)
                        && !fields.Any(f => string.Equals(f.PropertyName, property.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        fields.Add(this.CreateField("F" + property.Name, property.Name, entity));
                    }
                }
            }
            return fields;
        }

        private Field CreateField(string key, string propertyName, Entity entity)
        {
            // A property that holds a reference (or its _Id twin) is a base data field.
            bool reference = entity.DynamicObjectType.Properties.Contains(propertyName + "_Id");
            Field field = reference ? new BaseDataField() : new Field();
            field.Key = key;
            field.PropertyName = propertyName;
            field.Entity = entity;
            return field;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    /// <summary>An entity of a form: the bill head or an entry, with the type of its objects.</summary>
    public class Entity
    {
        public string Key { get; set; }

        /// <summary>The property of the parent object that holds the entry rows.</summary>
        public string EntryName { get; set; }

        public DynamicObjectType DynamicObjectType { get; set; }

        public DynamicProperty DynamicProperty => new DynamicProperty(this.EntryName ?? this.Key);

        internal bool IsEntryProperty(string name)
        {
            return this.DynamicObjectType.CollectionNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class HeadEntity : Entity
    {
    }

    public class EntryEntity : Entity
    {
    }

    public class SubEntryEntity : EntryEntity
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }

        public string PropertyName { get; set; }

        public Entity Entity { get; set; }

        public string EntityKey => this.Entity?.Key;

        public virtual DynamicProperty DynamicProperty => new DynamicProperty(this.PropertyName);
    }

    /// <summary>A reference to base data: the object under PropertyName, its id under PropertyName_Id.</summary>
    public class BaseDataField : Field
    {
        public override DynamicProperty DynamicProperty => new ComplexProperty(this.PropertyName, this.RefFormDynamicObjectType);

        public DynamicProperty RefIDDynamicProperty => new DynamicProperty(this.PropertyName + "_Id");

        public DynamicObjectType RefFormDynamicObjectType => this.Entity.DynamicObjectType.GetItemType(this.PropertyName);
    }

    public class OrgField : BaseDataField
    {
    }

    public class AssistantField : BaseDataField
    {
    }

    public class TaxCombinationField : BaseDataField
    {
    }

    public class SecQtyFieldInfo
    {
        public string MaterialFieldKey { get; set; }

        public string SecQtyFieldKey { get; set; }

        public string SecUnitFieldKey { get; set; }
    }

    public class WriteBackRuleElement
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; set; }

        public object ParameterObjectId { get; set; }

        public List<FormOperation> FormOperations { get; } = new List<FormOperation>();

        /// <summary>The form's plug-ins; the stand-in has none.</summary>
        public object CreateFormPlugIns()
        {
            return new List<object>();
        }

        public Kingdee.BOS.Contracts.IResourceServiceProvider GetFormServiceProvider(bool flag)
        {
            return new Kingdee.BOS.Core.Bill.BillView();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    /// <summary>A conversion rule between two forms.</summary>
    public class ConvertRuleElement
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        public string FilterClauseWihtKey { get; set; }

        public override string ToString()
        {
            return "{FormId: " + this.FormId + ", filter: " + this.FilterClauseWihtKey + "}";
        }
    }
}
