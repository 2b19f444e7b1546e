// Stand-in of the host platform: write-back plug-ins (business flow) and their event arguments.
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.BusinessEntity.BusinessFlow
{
    /// <summary>The id of a linked row: its entry id.</summary>
    public class Id
    {
        public long EId { get; set; }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A write-back rule's row: the target (source bill) row, its link ids and the value written back.</summary>
    public class WRule<T>
    {
        public WRuleRow<T> Row { get; set; } = new WRuleRow<T>();

        public DynamicObject TargetDataEntity { get; set; }

        public decimal Val { get; set; }

        public int WT { get; set; }

        public string Op { get; set; }

        public List<WRuleHistory> HistorySourceRows { get; set; } = new List<WRuleHistory>();
    }

    public class WRuleRow<T>
    {
        public T Id { get; set; }

        public T SId { get; set; }

        public DynamicObject DataEntity { get; set; }
    }

    public class WRuleHistory
    {
        public decimal Val { get; set; }
    }

    /// <summary>A write-back source row: the value it commits.</summary>
    public class WSRow<T>
    {
        public decimal Val { get; set; }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.PlugIn
{
    /// <summary>A write-back plug-in; the host sets its members and calls its events in order.</summary>
    public abstract class AbstractBusinessFlowServicePlugIn
    {
        public Context Context { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public List<DynamicObject> DynamicObjects { get; set; } = new List<DynamicObject>();

        public OperateOption OperateOption { get; set; }

        public string OperationNumber { get; set; }

        public virtual void AfterCustomReadFields(AfterCustomReadFieldsEventArgs e)
        {
        }

        public virtual void BeforeTrackBusinessFlow(BeforeTrackBusinessFlowEventArgs e)
        {
        }

        public virtual void RuleFirstRunning(RuleFirstRunningEventArgs e)
        {
        }

        public virtual void AfterCommitAmount(AfterCommitAmountEventArgs e)
        {
        }

        public virtual void BeforeCloseRow(BeforeCloseRowEventArgs e)
        {
        }

        public virtual void AfterCloseRow(AfterCloseRowEventArgs e)
        {
        }

        public virtual void AfterSaveWriteBackData(AfterSaveWriteBackDataEventArgs e)
        {
        }

        public virtual void FinishWriteBack(FinishWriteBackEventArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.PlugIn.Args
{
    public class AfterCustomReadFieldsEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public List<string> FieldKeys { get; } = new List<string>();

        public void AddFieldKey(string key)
        {
            this.FieldKeys.Add(key);
        }
    }

    public class BeforeTrackBusinessFlowEventArgs
    {
    }

    /// <summary>What a rule's row carries: the source bill's row, the field it commits to and the rule.</summary>
    public class RuleFirstRunningEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public DynamicObject SourceActiveRow { get; set; }

        public Field SourceCommitField { get; set; }

        public WriteBackRuleElement Rule { get; set; }

        public object WriteBackRuleRow { get; set; }
    }

    public class AfterCommitAmountEventArgs : RuleFirstRunningEventArgs
    {
        public DynamicObject SourceDataObject { get; set; }

        public object WriteBackSourceRow { get; set; }
    }

    public class WriteBackLogicEventArgs : AfterCommitAmountEventArgs
    {
    }

    public class BeforeCloseRowEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public DynamicObject SourceDataObject { get; set; }

        public bool Cancel { get; set; }
    }

    public class AfterCloseRowEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public DynamicObject SourceActiveRow { get; set; }

        public string EntryCloseFieldStatus { get; set; }
    }

    public class AfterSaveWriteBackDataEventArgs
    {
    }

    public class FinishWriteBackEventArgs
    {
    }
}
