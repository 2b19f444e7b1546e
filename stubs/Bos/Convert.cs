// Stand-in of the host platform: bill conversion plug-ins (push and draw) and their event arguments.
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn
{
    /// <summary>A conversion plug-in; the host sets its members and calls its events in order.</summary>
    public abstract class AbstractConvertPlugIn
    {
        public Context Context { get; set; }

        public OperateOption Option { get; set; }

        public virtual void OnParseFilter(ParseFilterEventArgs e)
        {
        }

        public virtual void OnInSelectedRow(InSelectedRowEventArgs e)
        {
        }

        public virtual void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e)
        {
        }

        public virtual void OnGetSourceData(GetSourceDataEventArgs e)
        {
        }

        public virtual void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
        }

        public virtual void OnBeforeGroupBy(BeforeGroupByEventArgs e)
        {
        }

        public virtual void OnCreateDrawTarget(CreateDrawTargetEventArgs e)
        {
        }

        public virtual void OnBeforeFieldMapping(BeforeFieldMappingEventArgs e)
        {
        }

        public virtual void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
        }

        public virtual void OnCreateLink(CreateLinkEventArgs e)
        {
        }

        public virtual void OnAfterCreateLink(CreateLinkEventArgs e)
        {
        }

        public virtual void AfterConvert(AfterConvertEventArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args
{
    public class ParseFilterEventArgs
    {
        public string FilterPolicySQL { get; set; }

        public string PlugFilterDesc { get; set; }
    }

    public class InSelectedRowEventArgs
    {
        public IEnumerable<ListSelectedRow> SelectedRows { get; set; }

        public string PkKey { get; set; }

        public string InSelectedRowsSQL { get; set; }
    }

    public class QueryBuilderParemeterEventArgs
    {
        public List<SelectorItemInfo> SelectItems { get; } = new List<SelectorItemInfo>();
    }

    public class GetSourceDataEventArgs
    {
        public Context Context { get; set; }

        public DynamicObjectCollection SourceData { get; set; }
    }

    public class GetDrawSourceDataEventArgs : GetSourceDataEventArgs
    {
    }

    public class BeforeGroupByEventArgs
    {
        public string HeadGroupKey { get; set; }
    }

    public class CreateDrawTargetEventArgs
    {
        public DynamicObject TargetData { get; set; }
    }

    public class BeforeFieldMappingEventArgs
    {
        public bool FireFieldMappingEvent { get; set; }
    }

    /// <summary>The target bills after field mapping, by entity key.</summary>
    public class AfterFieldMappingEventArgs
    {
        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet TargetExtendDataEntitySet { get; set; }
    }

    public class CreateLinkEventArgs
    {
        public Context Context { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet TargetExtendedDataEntities { get; set; }
    }

    public class AfterConvertEventArgs
    {
        public Context Context { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet Result { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    /// <summary>A row selected in a list: bill id, entry id and bill number.</summary>
    public class ListSelectedRow
    {
        /// <summary>A row that the runner fills from the input's selected rows.</summary>
        public ListSelectedRow()
        {
        }

        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            this.PrimaryKeyValue = primaryKeyValue;
            this.EntryPrimaryKeyValue = entryPrimaryKeyValue;
            this.RowKey = rowKey;
        }

        public string PrimaryKeyValue { get; set; }

        public string EntryPrimaryKeyValue { get; set; }

        public object RowKey { get; set; }

        public long MainOrgId { get; set; }

        public object BillNo { get; set; }

        public override string ToString()
        {
            return StandIn.Host.Properties(this);
        }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
    }
}
