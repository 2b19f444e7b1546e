/*
 * Checks the delivery due alarm service, which extends the alarm filter with document status and
 * lead-day conditions and fills the material and auxiliary property placeholders of each message.
 */
using Xunit;

namespace Tests
{
    public class WarnTests
    {
        [Fact]
        public void OrderDeliveryDayAlarmAddsTheDueConditionAndFillsTheMessages()
        {
            // LeadDay 3 becomes the datediff bound. The first message takes Bolt and M8 from its
            // material and has no auxiliary property, so that placeholder and its style stay
            // empty. The second message has no material, and aux id 77 becomes Colour:Red plus
            // Coated with its true value, while FF3's blank value is skipped. Both aux ids are
            // loaded in one call.
            string output = Run.PlugIn("Warn.OrderDeliveryDayAlarmService", """
                {"event": {"customFilter": {"LeadDay": 3}, "filter": "FSaleOrgId = 1", "sendMobile": true,
                  "messages": [{"dataRow": {"FAuxPropId": 0, "FMaterialId_Ref": {"Id": 5, "Name": "Bolt", "Specification": "M8"}},
                                "content": "{DIY.FMaterialName} {DIY.FMaterialModel} [{DIY.FAuxPropID}]", "styles": [{"Key": "{DIY.FMaterialName}"}, {"Key": "{DIY.FAuxPropID}"}]},
                               {"dataRow": {"FAuxPropId": 77}, "content": "{DIY.FMaterialName}/{DIY.FMaterialModel} [{DIY.FAuxPropID}]"}]},
                 "answers": {"IViewService.Load": [{"Id": 77, "FF1": {"Id": 3, "Name": "Red"}, "FF2": true, "FF3": " "}],
                             "ICommonService.GetFlexValues": {"$FF1": "Colour", "$FF2": "Coated", "$FF3": "Blank"}}}
                """);
            Assert.Contains("condition: Filter=\"FSaleOrgId = 1 and  FDocumentStatus = 'C' and FCancelStatus = 'A'", output);
            Assert.Contains("and datediff(D,GETDATE(),FDELIVERYDATE)<=3 \"", output);
            Assert.Contains("message: Bolt M8 [] | {DIY.FMaterialName}=Bolt | {DIY.FAuxPropID}=\n", output);
            Assert.Contains("message: / [Colour:Red;Coated:是]\n", output);
            Assert.Contains("call IViewService.Load([0, 77])", output);
        }
    }
}
