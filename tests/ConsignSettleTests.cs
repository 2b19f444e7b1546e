/*
 * Runs the consignment-settlement plug-ins through Run.PlugIn on JSON input and checks the text
 * they print. The write-back input links one settle bill to two outbound rows whose joined settle
 * quantity is 10 and answers the link-table query with 4. Under the settle rule id each row drops
 * to 6, and any other rule id leaves it at 10.
 */
using Xunit;

namespace Tests
{
    public class ConsignSettleTests
    {
        /// <summary>
        /// Each test replaces RULE with a rule id. The second rule's sourceRow and row of 1 point
        /// at the second rows, which is why the update names entry 52 with source 12.
        /// </summary>
        private const string WriteBack = """
            {"formId": "SAL_ConsignmentSettle", "entities": {"FEntity": "SAL_CONSIGNSETTLEENTRY"},
             "bills": [{"Id": 500, "SAL_CONSIGNSETTLEENTRY": [{"Id": 51}, {"Id": 52}]}],
             "database": [{"contains": "T_SAL_CONSIGSETTENTRYROW_LK", "rows": [{"FSALBASEQTYUP": 4}]}],
             "event": {"operation": "Audit",
               "source": {"formId": "SAL_OUTSTOCK", "entities": {"FEntity": "SAL_OUTSTOCKENTRY"},
                 "bills": [{"Id": 100, "SAL_OUTSTOCKENTRY": [{"Id": 11, "JoinSettleQty": 10}, {"Id": 12, "JoinSettleQty": 10}]}]},
               "rules": [{"rule": "RULE", "commitField": "FJoinSettleQty", "sourceEntity": "FEntity", "entity": "FEntity"},
                         {"rule": "RULE", "commitField": "FJoinSettleQty", "sourceEntity": "FEntity", "sourceRow": 1, "entity": "FEntity", "row": 1}]}}
            """;

        [Fact]
        public void WriteBackTakesTheLinkedQuantityOffForTheSettleRule()
        {
            string output = Run.PlugIn("ConsignSettle.WriteBackPlugIn", WriteBack.Replace("RULE", "1dfad2f3-f97d-4ce1-9aa9-a4a51dda2125"));
            Assert.Contains("SAL_OUTSTOCKENTRY {Id: 11, JoinSettleQty: 6}", output);
            Assert.Contains("SAL_OUTSTOCKENTRY {Id: 12, JoinSettleQty: 6}", output);
            Assert.Contains("WHERE FENTRYID =52 AND FSID=12", output);
        }

        [Fact]
        public void WriteBackLeavesOtherRules()
        {
            string output = Run.PlugIn("ConsignSettle.WriteBackPlugIn", WriteBack.Replace("RULE", "another-rule"));
            Assert.Contains("SAL_OUTSTOCKENTRY {Id: 11, JoinSettleQty: 10}", output);
            Assert.DoesNotContain("T_SAL_CONSIGSETTENTRYROW_LK", output);
        }

        [Theory]
        [InlineData("ConsignSettle.Cancel", "field keys: FSrcId, FSrcEntryId")]
        [InlineData("ConsignSettle.Delete", "field keys: FCancelStatus, FSrcId, FSrcEntryId")]
        [InlineData("ConsignSettle.Submit", "field keys: FSettleTypeRow")]
        public void OperationsAskForTheirFieldKeys(string plugIn, string keys)
        {
            string output = Run.PlugIn(plugIn, """{"bills": [{"Id": 1}, {"Id": 2}]}""");
            // The trailing newline makes the match fail if further keys follow the expected list.
            Assert.Contains(keys + "\n", output);
        }
    }
}
