/*
 * Client-side tests of the address space built for one unit with code 4711. xUnit runs the
 * constructor once per test, so each test starts the server again. The Value helper reads an item
 * or one of its properties and asserts success before returning the data. Tests that expect a
 * failure call Opc.Read or Opc.Write directly and check Result. Together they pin down the item
 * tree, the property ids each element answers, which writes are refused, and the alarm-and-event
 * lines that unit state writes print to the console.
 */
using de.telratra.fe2.opc;
using Softing.OPCToolbox;
using System.Text.RegularExpressions;
using Xunit;

namespace FE2OPC.Tests
{
    /// <summary>
    /// What an OPC client reads, writes and is told, through the service's own requests and
    /// transactions on the address space that OpcServer builds.
    /// </summary>
    public class OpcClientTests
    {
        private const EnumResultCode OpcNotFound = EnumResultCode.E_OPC_NOTFOUND;
        /// <summary>
        /// The unit's Code becomes its item name under fe2.Units, and its Name is read back as
        /// property 101 and appears in event text.
        /// </summary>
        private readonly Unit unit = new Unit { Name = "Löschzug Nord", Code = "4711" };

        public OpcClientTests()
        {
            Opc.StartWithUnits(unit);
        }

        /// <summary>
        /// Asserting S_OK here makes a failed read show up as a result-code mismatch rather than as
        /// a confusing Data comparison.
        /// </summary>
        private static object Value(string itemId, int propertyId = 0)
        {
            var request = Opc.Read(itemId, propertyId);
            Assert.Equal(EnumResultCode.S_OK, request.Result);
            return request.Value.Data;
        }

        [Fact]
        public void ReadsGiveElementValues()
        {
            // Set after the server has started; the read of lastalarm below expects the element to
            // reflect this change on the Unit object.
            unit.LastAlarm = "1700000000000";

            Assert.Equal("FE2", Value("fe2"));
            // Freshly built elements start at 4 for fe2's states and bis, and at 5 for alarm and
            // the unit; the write tests depend on these starting values.
            Assert.Equal(4, Value("fe2.state"));
            Assert.Equal(4, Value("fe2.state_gae"));
            Assert.Equal(5, Value("fe2.alarm"));
            Assert.Equal("Unknown", Value("fe2.bis"));
            Assert.Equal(4, Value("fe2.bis.state"));
            Assert.Equal("Units", Value("fe2.Units"));
            Assert.Equal(5, Value("fe2.Units.4711"));
            Assert.Equal(5, Value("fe2.Units.4711.state"));
            Assert.Equal("1700000000000", Value("fe2.Units.4711.lastalarm"));
            Assert.Equal("Error", Value("Error"));
            // CMD reads as an empty string until a command is written to it.
            Assert.Equal("", Value("CMD"));
        }

        [Fact]
        public void ReadsGivePropertyValues()
        {
            unit.LastAlarm = "1700000000000";

            // Property 101 gives each element's description. The ids from 5001 and 6005 up are the
            // service's own: for example, fe2 answers 6006 and 6007 with the same values as
            // fe2.state and fe2.state_gae.
            Assert.Equal("FE2 root element", Value("fe2", 101));
            Assert.Equal("Löschzug Nord", Value("fe2.Units.4711", 101));
            Assert.Equal("Command item for CMD property", Value("CMD", 101));
            Assert.Equal(5003, Value("fe2", 5001));
            Assert.Equal(5001, Value("fe2.alarm", 5001));
            Assert.Equal(5002, Value("Error", 5001));
            Assert.Equal(5004, Value("fe2.Units.4711.state", 5001));
            Assert.Equal(4, Value("fe2", 6006));
            Assert.Equal(4, Value("fe2", 6007));
            Assert.Equal(4, Value("fe2.bis", 6006));
            Assert.Equal("Unknown", Value("fe2.bis", 6009));
            Assert.Equal("4711", Value("fe2.Units.4711", 6005));
            Assert.Equal(5, Value("fe2.Units.4711", 6006));
            Assert.Equal("1700000000000", Value("fe2.Units.4711", 6008));
        }

        [Fact]
        public void CmdPropertiesGiveTheCommandTemplates()
        {
            // On CMD, properties 5001 to 5004 each hold an XML command template; the checks match
            // fragments, not whole templates.
            Assert.Contains("<nsPV:Command Name=\"Trigger alarm\"", (string)Value("CMD", 5001));
            Assert.Contains("<nsMakroNotPV:PointText", (string)Value("CMD", 5001));
            Assert.Contains("PredefinedType=\"Error\"", (string)Value("CMD", 5002));
            Assert.Contains("<nsPV:Command></nsPV:Command>", (string)Value("CMD", 5003));
            Assert.Contains("<nsPV:Command Name=\"Reset\"", (string)Value("CMD", 5004));
        }

        [Fact]
        public void UnknownPropertiesAnswerNotFound()
        {
            // Property ids are accepted per element. fe2 lacks 6008 although units have it,
            // fe2.bis lacks 6005, and state children lack 6006; all of these give E_OPC_NOTFOUND.
            // CMD's unknown 5005 gives the generic E_NOTFOUND instead.
            Assert.Equal(OpcNotFound, Opc.Read("fe2", 6008).Result);
            Assert.Equal(OpcNotFound, Opc.Read("fe2.bis", 6005).Result);
            Assert.Equal(OpcNotFound, Opc.Read("fe2.bis.state", 6006).Result);
            Assert.Equal(OpcNotFound, Opc.Read("fe2.Units.4711.state", 6006).Result);
            Assert.Equal(EnumResultCode.E_NOTFOUND, Opc.Read("CMD", 5005).Result);
        }

        [Fact]
        public void WritesChangeWhatReadsGive()
        {
            // Writing a child item and writing the matching property on its parent change the same
            // value in both directions. For example, 5 written through fe2.state shows up in fe2's
            // 6006, and 4 written through 6006 shows up in fe2.state.
            Assert.Equal(EnumResultCode.S_OK, Opc.Write("fe2.state", 5).Result);
            Assert.Equal(5, Value("fe2", 6006));
            Assert.Equal(EnumResultCode.S_OK, Opc.Write("fe2.state_gae", 5).Result);
            Assert.Equal(5, Value("fe2", 6007));
            Opc.Write("fe2", 4, 6006);
            Opc.Write("fe2", 4, 6007);
            Assert.Equal(4, Value("fe2.state"));
            Assert.Equal(4, Value("fe2.state_gae"));

            Opc.Write("fe2.bis.state", 5);
            Assert.Equal(5, Value("fe2.bis", 6006));
            Opc.Write("fe2.bis", 4, 6006);
            // Property 6009 on fe2.bis is the value fe2.bis itself reads as, so writing it changes
            // the element's own value.
            Opc.Write("fe2.bis", "2.7.1", 6009);
            Assert.Equal(4, Value("fe2.bis.state"));
            Assert.Equal("2.7.1", Value("fe2.bis"));

            Opc.Write("fe2.Units.4711.state", 6);
            // lastalarm is written as a long and reads back, through the unit's 6008, as the
            // decimal string "1700000000000".
            Opc.Write("fe2.Units.4711.lastalarm", 1700000000000L);
            Assert.Equal(6, Value("fe2.Units.4711", 6006));
            Assert.Equal("1700000000000", Value("fe2.Units.4711", 6008));
        }

        [Fact]
        public void WritesAnElementDoesNotTakeAnswerNotFound()
        {
            // Writing an element's own value, or a property that element does not take, is
            // refused. The unit's 6006 and 6008 can be read but not written, and the final read
            // shows the refused write of 8 left the unit at 5.
            Assert.Equal(OpcNotFound, Opc.Write("fe2", 5).Result);
            Assert.Equal(OpcNotFound, Opc.Write("fe2.state", 5, 6006).Result);
            Assert.Equal(OpcNotFound, Opc.Write("fe2.bis", 5).Result);
            Assert.Equal(OpcNotFound, Opc.Write("fe2.bis.state", 5, 6006).Result);
            Assert.Equal(OpcNotFound, Opc.Write("fe2.Units.4711", 8, 6006).Result);
            Assert.Equal(OpcNotFound, Opc.Write("fe2.Units.4711.lastalarm", "1", 6008).Result);
            Assert.Equal(5, Value("fe2.Units.4711"));
        }

        [Fact]
        public void NokFiresOneErrorEventAndIsNotOverwrittenByFeedback()
        {
            // Writing NOK to the unit's state prints exactly one event line, which Output
            // captures. The line names source fe2.4711, category 1, severity 10 and the unit as
            // actor.
            string events = Opc.Output(() => Opc.Write("fe2.Units.4711.state", (int)UnitState.NOK));

            Assert.Equal("AE event: source fe2.4711, category 1 fe2 [state], severity 10, actor Löschzug Nord: "
                + "Error in pipeline for unit Löschzug Nord", events.Trim());

            events = Opc.Output(() =>
            {
                // Feedback written while the unit is NOK prints nothing and leaves NOK in place;
                // only the later WAITING write replaces it.
                Opc.Write("fe2.Units.4711.state", (int)UnitState.FEEDBACK_POSITIVE);
                Opc.Write("fe2.Units.4711.state", (int)UnitState.FEEDBACK_NEGATIVE);
            });
            Assert.Equal("", events);
            Assert.Equal((int)UnitState.NOK, Value("fe2.Units.4711.state"));

            Opc.Write("fe2.Units.4711.state", (int)UnitState.WAITING);
            Assert.Equal((int)UnitState.WAITING, Value("fe2.Units.4711.state"));
        }

        [Fact]
        public void NewNegativeFeedbackFiresOnceAndIsNotOverwrittenByOk()
        {
            string events = Opc.Output(() =>
            {
                // Two negative feedbacks in a row print one event, because the repeat adds none.
                // The OK that follows is ignored, so the unit stays at negative feedback.
                Opc.Write("fe2.Units.4711.state", (int)UnitState.FEEDBACK_NEGATIVE);
                Opc.Write("fe2.Units.4711.state", (int)UnitState.FEEDBACK_NEGATIVE);
                Opc.Write("fe2.Units.4711.state", (int)UnitState.OK);
            });

            Assert.Single(Regex.Matches(events, "Negative feedback for unit Löschzug Nord"));
            Assert.Contains("source fe2.4711, category 1 fe2 [state], severity 10", events);
            Assert.Equal((int)UnitState.FEEDBACK_NEGATIVE, Value("fe2.Units.4711.state"));
        }
    }
}
