// Stand-in of the host platform: data entities, a property bag by name (DynamicObject) and its collections and types.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A bill object: values by property name; a reference X keeps its id under X_Id.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dt)
        {
            this.DynamicObjectType = dt ?? new DynamicObjectType("Object");
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object Parent { get; set; }

        public DataEntityState DataEntityState { get; } = new DataEntityState();

        public object this[string name]
        {
            get { return this.values.TryGetValue(name, out object value) ? value : null; }
            set
            {
                this.values[name] = value;
                this.DynamicObjectType.Register(name);
                if (value is DynamicObjectCollection collection)
                {
                    collection.Parent = this;
                    this.DynamicObjectType.AddCollection(name, collection.DynamicCollectionItemPropertyType);
                }
                else if (value is DynamicObject reference && reference.values.ContainsKey("Id"))
                {
                    this[name + "_Id"] = reference["Id"];
                }
            }
        }

        public object this[DynamicProperty property]
        {
            get { return this[property.Name]; }
            set { this[property.Name] = value; }
        }

        /// <summary>The property names that hold a value, in the order they were set.</summary>
        public IEnumerable<string> Names => this.values.Keys;

        public override string ToString()
        {
            return "{" + string.Join(", ", this.values.Where(v => v.Value is not DynamicObjectCollection)
                .Select(v => v.Key + ": " + StandIn.Host.Format(v.Value))) + "}";
        }
    }

    public class DataEntityState
    {
        public bool FromDatabase { get; set; }
    }

    /// <summary>The type of a bill object: its name and the properties it has.</summary>
    public class DynamicObjectType : IDataEntityType
    {
        private readonly Dictionary<string, DynamicObjectType> itemTypes = new Dictionary<string, DynamicObjectType>(StringComparer.OrdinalIgnoreCase);

        public DynamicObjectType(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();

        public void Register(string name)
        {
            if (!this.Properties.ContainsKey(name))
            {
                this.Properties.Add(new DynamicProperty(name));
            }
        }

        /// <summary>The properties that hold entry rows, in the order they were first set.</summary>
        public List<string> CollectionNames { get; } = new List<string>();

        public void AddCollection(string name, DynamicObjectType itemType)
        {
            if (!this.CollectionNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                this.CollectionNames.Add(name);
                this.itemTypes.TryAdd(name, itemType);
            }
        }

        /// <summary>The type of the objects held under a property (entry rows or a reference).</summary>
        public DynamicObjectType GetItemType(string name)
        {
            if (!this.itemTypes.TryGetValue(name, out DynamicObjectType type))
            {
                type = this.itemTypes[name] = new DynamicObjectType(name);
            }
            return type;
        }
    }

    public interface IDataEntityType
    {
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public bool ContainsKey(string name)
        {
            return this.Contains(name);
        }

        protected override string GetKeyForItem(DynamicProperty item)
        {
            return item.Name;
        }
    }

    /// <summary>A property of a bill object, read and written by name.</summary>
    public class DynamicProperty
    {
        public DynamicProperty(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public object GetValue(DynamicObject obj)
        {
            return obj[this.Name];
        }

        public T GetValue<T>(DynamicObject obj)
        {
            object value = obj[this.Name];
            return value is T t ? t : value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }

        public void SetValue(DynamicObject obj, object value)
        {
            obj[this.Name] = value;
        }
    }

    /// <summary>A property that holds another object: a reference or an entry.</summary>
    public class ComplexProperty : DynamicProperty, IComplexProperty
    {
        public ComplexProperty(string name, DynamicObjectType type) : base(name)
        {
            this.ComplexPropertyType = type;
        }

        public object ComplexPropertyType { get; }
    }

    public interface IComplexProperty
    {
        object ComplexPropertyType { get; }
    }

    /// <summary>Entry rows of a bill; each row's Parent is the bill.</summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        private object parent;

        public DynamicObjectCollection(DynamicObjectType dt, object parent = null)
        {
            this.DynamicCollectionItemPropertyType = dt ?? new DynamicObjectType("Row");
            this.parent = parent;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; }

        public object Parent
        {
            get { return this.parent; }
            set
            {
                this.parent = value;
                foreach (DynamicObject row in this)
                {
                    row.Parent = value;
                }
            }
        }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (this.Parent != null)
            {
                item.Parent = this.Parent;
            }
            base.InsertItem(index, item);
        }
    }
}
