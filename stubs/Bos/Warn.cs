// Stand-in of the host platform: warning plug-ins and lot-picking plug-ins, with their event arguments.
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Warn.Message;
using Kingdee.BOS.Core.Warn.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Core.ConvertBusinessService.LotPickArgs;

namespace Kingdee.BOS.Core.Warn.PlugIn
{
    /// <summary>A warning plug-in; the host sets its context and calls its events in order.</summary>
    public abstract class AbstractWarnServicePlugIn
    {
        public Context Context { get; set; }

        public virtual void AfterWarnConditionParse(AfterWarnConditionParseArgs e)
        {
        }

        public virtual void BeforeParseWarnMessage(BeforeParseWarnMessageEventArgs e)
        {
        }

        public virtual void AfterParseWarnMessage(AfterParseWarnMessageEventArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.Warn.PlugIn.Args
{
    public class AfterWarnConditionParseArgs
    {
        public WarnCondition WarnCondition { get; set; } = new WarnCondition();

        public string Filter { get; set; }
    }

    public class WarnCondition
    {
        public DynamicObject CustomFilterObject { get; set; }
    }

    public class BeforeParseWarnMessageEventArgs
    {
        public List<string> KeyValueFieldNames { get; } = new List<string>();
    }

    public class AfterParseWarnMessageEventArgs
    {
        public WarnMessage WarnMessage { get; set; } = new WarnMessage();
    }

    public class WarnMessage
    {
        public bool IsSendMobileMessage { get; set; }

        public List<WarnMessageEntity> MessageEntityList { get; } = new List<WarnMessageEntity>();
    }

    /// <summary>One message of a warning: the data row it is about and the texts sent.</summary>
    public class WarnMessageEntity
    {
        public DynamicObject DataRow { get; set; }

        public object MessageEntity { get; set; }

        public WarnMobileMessage MobileMessage { get; set; } = new WarnMobileMessage();
    }

    public class WarnMobileMessage
    {
        public List<WarnMobileMessageStyle> Styles { get; } = new List<WarnMobileMessageStyle>();
    }
}

namespace Kingdee.BOS.Core.Warn.Message
{
    public class WarnMobileMessageStyle
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public string DisplayValue { get; set; }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public class MessageEntity
    {
        public string Content { get; set; }
    }
}

namespace Kingdee.BOS.Util
{
    /// <summary>A lot-picking plug-in; the host sets the bill's metadata and calls its events.</summary>
    public abstract class AbstractLotPickPlugIn
    {
        public BusinessInfo BillInfo { get; set; }

        public virtual string RegexCurRowPickFilterString(RegexCurRowPickFilterStringArgs e)
        {
            return e.FilterString;
        }

        public virtual void AfterPicking(AfterPickingArgs e)
        {
        }
    }
}

namespace Kingdee.K3.SCM.App.Core.ConvertBusinessService.LotPickArgs
{
    public class RegexCurRowPickFilterStringArgs
    {
        public string FilterString { get; set; }
    }

    public class AfterPickingArgs
    {
        public ExtendedDataEntitySet DatEntitySet { get; set; }
    }
}
