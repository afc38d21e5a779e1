/*
 * Tests of the whole service, run against one RunningService fixture shared by every test in the
 * class. The fixture creates the OPC server through the service and calls its private OnStart and
 * startup timer handler by reflection. It then brings up the FE2 server and waits until the
 * service's socket accepts connections. Tests drive the service through OPC reads and writes,
 * through encrypted socket updates sent with Fe2Client, and by calling private timer handlers
 * directly. State carries over from test to test, so ByNameOrderer runs them in ordinal name
 * order, which puts the stop test last.
 */
using de_telratra_fe2_opc;
using FE2;
using Softing.OPCToolbox.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace FE2OPC.Tests
{
    /// <summary>
    /// The service started as mono-service would start it (OnStart, then its startup timer),
    /// behind the licence check, with the FE2 stand-in as FE2 on the test settings' URL.
    /// </summary>
    public class RunningService : IDisposable
    {
        /// <summary>
        /// These values must match what the service is configured with in the test settings: the
        /// URL and secret for reaching FE2, and the port and password for the socket updates.
        /// </summary>
        public const string Fe2Url = "http://127.0.0.1:18083", Secret = "test-secret";
        public const string Password = "test-password";
        public const int SocketPort = 18011;
        public readonly FE2OPCService Service = new FE2OPCService();
        /// <summary>
        /// All FE2 servers started by StartFe2 write into this one writer, so posted commands and
        /// the restart signal stay visible across FE2 restarts.
        /// </summary>
        public readonly StringWriter Fe2Output = new StringWriter();
        /// <summary>
        /// The event log messages written between the start of the constructor and the socket
        /// listening, found by skipping the entries counted beforehand.
        /// </summary>
        public readonly string[] LoggedWhileStarting;
        public Fe2Server Fe2;

        public RunningService()
        {
            int entries = Opc.EventLogMessages().Length;
            Service.CreateOpcServer();
            Service.OpcServer.Initialize();
            Application.Instance.Initialize(new ElementCreator());

            Invoke("OnStart", new object[] { new string[0] });
            // This first startup tick runs before FE2 is up, which is why
            // StartWaitsForFe2ThenBuildsFromItsUnitsAndListens expects the "Still waiting for
            // FE2..." message.
            Invoke("startupTimerElapsed", null, null);
            StartFe2(false);
            // the startup timer's thread goes on listening on the socket
            new Thread(() => Invoke("startupTimerElapsed", null, null)) { IsBackground = true }.Start();
            // Polls every 100 ms for up to 100 tries, about ten seconds, and fails the fixture if
            // the socket never accepts a connection.
            for (int tries = 0; !Listening(); tries++)
            {
                Assert.True(tries < 100, "the socket does not listen");
                Thread.Sleep(100);
            }
            LoggedWhileStarting = Opc.EventLogMessages().Skip(entries).ToArray();
        }

        public void StartFe2(bool gaeOffline)
        {
            // Disposes any earlier FE2 server first so the new one can take the same URL.
            Fe2?.Dispose();
            // With GaeOffline set, the connection check gives fe2.state_gae 4 while fe2.state
            // stays 5.
            Fe2 = new Fe2Server(Fe2Url, Secret, "units.txt", TextWriter.Synchronized(Fe2Output)) { GaeOffline = gaeOffline };
            Fe2.Start();
        }

        /// <summary>
        /// Calls a private instance method of the service by name, passing the arguments as they
        /// are; the timer handlers get null for both sender and event arguments. Exceptions from
        /// the method arrive wrapped in TargetInvocationException.
        /// </summary>
        public object Invoke(string method, params object[] arguments)
        {
            return typeof(FE2OPCService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Service, arguments);
        }

        /// <summary>
        /// Reads a private instance field by name from any object; the tests use it for the
        /// service's timer and its socket object.
        /// </summary>
        public object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// A completed TCP connect counts as listening; a refused connection throws SocketException
        /// and counts as not listening.
        /// </summary>
        private static bool Listening()
        {
            try
            {
                new TcpClient("127.0.0.1", SocketPort).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the FE2 server is disposed here; the service itself is stopped by
        /// StopStopsTheToolkitTheTimerAndTheSocket.
        /// </summary>
        public void Dispose()
        {
            Fe2.Dispose();
        }
    }

    /// <summary>
    /// Runs the tests in the order of their names, so that the service is stopped last.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Ordinal comparison keeps the order the same under any culture; "Socket…" sorts
            // before "Start…", and "Start…" before "Stop…".
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    [TestCaseOrderer("FE2OPC.Tests.ByNameOrderer", "FE2OPC.Tests")]
    public class ServiceTests : IClassFixture<RunningService>
    {
        private readonly RunningService running;

        public ServiceTests(RunningService running)
        {
            this.running = running;
        }

        private static object Value(string itemId, int propertyId = 0)
        {
            // Unlike OpcClientTests' Value, this does not check the result code.
            return Opc.Read(itemId, propertyId).Value.Data;
        }

        private string Send(string id, string type, string value, string password = RunningService.Password)
        {
            // Sends one encrypted update the way FE2 does and returns the raw reply; passing
            // another password produces data the service cannot read.
            return Fe2Client.SendUpdate("127.0.0.1", RunningService.SocketPort, password, id, type, value);
        }

        [Fact]
        public void StartWaitsForFe2ThenBuildsFromItsUnitsAndListens()
        {
            Assert.True(((System.Timers.Timer)running.Field(running.Service, "checkTimer")).Enabled);
            Assert.Contains("Still waiting for FE2...", running.LoggedWhileStarting);
            Assert.Single(running.LoggedWhileStarting, "Starting OPC Server succeeded!");

            Assert.Equal("Löschzug Nord", Value("fe2.Units.4711", 101));
            Assert.Equal("Drehleiter Süd", Value("fe2.Units.4712", 101));
            Assert.Equal(5, Value("fe2.Units.4712.state"));
            Assert.Equal("SimulationElement", ((AddressSpaceElement)Application.Instance.AeAddressSpaceRoot.GetChildren()[0]).Name);
            // The service signals FE2 during startup that it has restarted, and FE2 prints this to
            // Fe2Output.
            Assert.Contains("FE2: the OPC service signalled a restart", running.Fe2Output.ToString());
        }

        [Fact]
        public void ConnectionWatchFollowsFe2AndGae()
        {
            // Each timerElapsed tick checks FE2 and GAE and sets both states. With both up they
            // read 5 and 5, with GAE offline 5 and 4, and with FE2 gone 4 and 4.
            running.Invoke("timerElapsed", null, null);
            Assert.Equal(5, Value("fe2.state"));
            Assert.Equal(5, Value("fe2.state_gae"));

            running.StartFe2(true);
            running.Invoke("timerElapsed", null, null);
            Assert.Equal(5, Value("fe2.state"));
            Assert.Equal(4, Value("fe2.state_gae"));

            running.Fe2.Dispose();
            running.Invoke("timerElapsed", null, null);
            Assert.Equal(4, Value("fe2.state"));
            Assert.Equal(4, Value("fe2.state_gae"));

            // Restarts FE2 so the tests after this one find it running again.
            running.StartFe2(false);
        }

        [Fact]
        public void SocketMessagesRunTheirActionsAndAreEchoed()
        {
            // An id with a slash addresses a property: "fe2.bis/version" sets what fe2.bis reads.
            // The other ids set items directly.
            string reply = Send("fe2.bis/version", "String", "2.7.1");
            Send("fe2.bis.state", "Integer", "5");
            Send("fe2.Units.4711.state", "Integer", "6");
            Send("fe2.Units.4711.lastalarm", "String", "1700000000000");

            // The reply echoes the update as encrypted JSON holding a salt and the encrypted
            // message.
            Assert.StartsWith("{\"salt\":", reply);
            Assert.Contains("\"encryptedMessage\":", reply);
            Assert.Equal("2.7.1", Value("fe2.bis"));
            Assert.Equal(5, Value("fe2.bis.state"));
            Assert.Equal(6, Value("fe2.Units.4711.state"));
            Assert.Equal("1700000000000", Value("fe2.Units.4711.lastalarm"));
        }

        [Fact]
        public void SocketMessagesThatCannotRunChangeNothing()
        {
            int entries = Opc.EventLogMessages().Length;

            // These four updates are an unknown unit, an unknown data type, a wrong password and a
            // value that is not an integer. Besides the two specific messages, they must log
            // "Received invalid OPC data" exactly three times, and unit 4712 must keep 5.
            Send("fe2.Units.9999.state", "Integer", "8");
            Send("fe2.Units.4712.state", "Double", "8");
            Send("fe2.Units.4712.state", "Integer", "8", "wrong-password");
            Send("fe2.Units.4712.state", "Integer", "eight");

            string logged = string.Join("\n", Opc.EventLogMessages().Skip(entries));
            Assert.Contains("No Action defined for OPC message 'fe2.Units.9999.state'", logged);
            Assert.Contains("Data Type is unknown: Double", logged);
            // Counts occurrences by splitting on the phrase: n matches give n + 1 parts.
            Assert.Equal(3, logged.Split(new[] { "Received invalid OPC data" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(5, Value("fe2.Units.4712.state"));
        }

        [Fact]
        public void CommandsArePostedToFe2AndResetPutsTheUnitBackToWaiting()
        {
            const string alarm = "<Command Name=\"Trigger alarm\" Adresse=\"fe2.Units.4712.state\"><TEXT>Brand</TEXT></Command>";
            const string reset = "<Command Name=\"Reset\" Adresse=\"fe2.Units.4712.state\" />";

            // A CMD write posts its XML to FE2 and becomes the value CMD reads; a Trigger alarm
            // leaves the unit's state at 5.
            Assert.Equal(Softing.OPCToolbox.EnumResultCode.S_OK, Opc.Write("CMD", alarm).Result);
            Assert.Contains("FE2: command posted: " + alarm, running.Fe2Output.ToString());
            Assert.Equal(alarm, Value("CMD"));
            Assert.Equal(5, Value("fe2.Units.4712.state"));

            // Setting 6 first shows that the Reset command changes the state: afterwards the unit
            // reads 5 again.
            Opc.Write("fe2.Units.4712.state", 6);
            Opc.Write("CMD", reset);
            Assert.Equal(5, Value("fe2.Units.4712.state"));
            Assert.Contains("FE2: command posted: " + reset, running.Fe2Output.ToString());
        }

        [Fact]
        public void StopStopsTheToolkitTheTimerAndTheSocket()
        {
            // Taken before OnStop so that the socket's _stopped flag can still be read afterwards.
            object socket = running.Field(running.Service, "_asynchronousSocket");

            running.Invoke("OnStop");

            // Stopping clears the service's OPC server and the toolkit's address space root,
            // disables the check timer and marks the socket as stopped.
            Assert.Null(running.Service.OpcServer);
            Assert.Null(Application.Instance.DaAddressSpaceRoot);
            Assert.False(((System.Timers.Timer)running.Field(running.Service, "checkTimer")).Enabled);
            Assert.True((bool)running.Field(socket, "_stopped"));
        }
    }
}
