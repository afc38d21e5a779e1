/*
 * Hosts an OPC DA and AE server on the toolbox's Application singleton and fills its address space
 * with units fetched over HTTP from an FE2 REST endpoint whose base URL and shared secret come
 * from the AppSettings keys fe2Url and fe2SharedSecret. The constructor prepares the Windows event
 * log source. Initialize sets the server identity, HTTP endpoint and tracing, and registers
 * Shutdown. Prepare activates the DA and AE features and installs the creator. Start downloads the
 * units into the static units list and then starts the toolbox, and BuildAddressSpace reads that
 * list. If units is still null there, its loop throws and the method returns E_FAIL. Every
 * lifecycle method returns an int ResultCode.
 */
using NLog;
using de.telratra.fe2.opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Xml;

namespace de_telratra_fe2_opc
{
    public class OpcServer
    {
        /// <summary>
        /// NLog logger for diagnostic detail, used alongside the Windows event log that carries the
        /// operational messages.
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all instances: assigned in Start from loadUnits and iterated by
        /// BuildAddressSpace to create one node group per unit.
        /// </summary>
        public static List<Unit> units;

        /// <summary>
        /// Ids used by BuildEventCategories for the AE category and its state attribute; being
        /// public static and mutable, a change must happen before that method runs.
        /// </summary>
        public static uint CATEGORY_ID_FE2 = 1;
        public static uint ATTRIBUTE_ID_FE2 = 1;

        /// <summary>
        /// The casts of these masks to EnumTraceGroup are wrapped in unchecked so that values with
        /// high bits set convert without a compile-time overflow error.
        /// </summary>
        private const uint TRACE_GROUP_ALL = 0xFFFF000F;
        private const uint TRACE_GROUP_SERVER = 0x00400000;
        private const uint TRACE_GROUP_USER = 0x80000000;
        /// <summary>
        /// Level passed to Trace in every catch block of this class.
        /// </summary>
        private const int TRACE_LEVEL_ERROR = 0;

        /// <summary>
        /// Maps an item identifier to a setter for the matching model value. BuildAddressSpace
        /// clears and refills it. Because entries are added with Add, a duplicate key throws
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, Action<object>> OpcIdentifierActions { get; set; }

        protected Softing.OPCToolbox.Server.ShutdownHandler m_shutdownRequest = null;

        /// <summary>
        /// Static, so the event last assigned by the ref constructor is the one Shutdown signals
        /// for every instance; until then it is a private unsignalled event.
        /// </summary>
        protected static AutoResetEvent EndEvent = new AutoResetEvent(false);

        /// <summary>
        /// One log shared by all instances; each constructor call sets its Source and Log again.
        /// </summary>
        public static EventLog eventLog = new EventLog();

        /// <summary>
        /// Runs the default constructor first, so the event log is ready, then replaces the static
        /// EndEvent with the host's event so a toolbox shutdown request wakes the host.
        /// </summary>
        public OpcServer(ref AutoResetEvent appEndEvent)
            : this()
        {
            EndEvent = appEndEvent;
        }

        /// <summary>
        /// Fixed seed 1 makes the sequence identical on every run.
        /// </summary>
        protected Random m_random = new Random(1);

        public OpcServer()
        {
            OpcIdentifierActions = new Dictionary<string, Action<object>>();

            // create event source if it does not exist
            if (!EventLog.SourceExists("FE2 OPC"))
            {
                // Creating an event source generally needs administrative rights; once the source
                // exists, later runs skip this branch.
                EventLog.CreateEventSource("FE2 OPC", "Application");
            }

            // Source must be set before WriteEntry, otherwise EventLog.WriteEntry throws because
            // it has nothing to write under.
            eventLog.Source = "FE2 OPC";
            eventLog.Log = "Application";
            eventLog.WriteEntry("Version: 01-2023");
            eventLog.WriteEntry("OPC Instance created");
        }

        /// <summary>
        /// No local state: reads and writes go straight to the Application singleton.
        /// </summary>
        public string ServiceName
        {
            get { return Application.Instance.ServiceName; }
            set { Application.Instance.ServiceName = value; }
        }

        /// <summary>
        /// Static so it can be wrapped in the ShutdownHandler registered in Initialize; it only
        /// releases whatever waits on EndEvent and always reports S_OK.
        /// </summary>
        public static int Shutdown()
        {
            EndEvent.Set();
            return (int)ResultCode.S_OK;
        }

        /// <summary>
        /// Applies the server identity, then the HTTP endpoint on port 8070 with DA under /OPC/DA,
        /// then tracing. Any exception is traced and logged and returns E_FAIL, but settings
        /// applied before the failure stay applied.
        /// </summary>
        public int Initialize()
        {
            try
            {
                eventLog.WriteEntry("Initialize OPC server 01-2023...");
                Softing.OPCToolbox.Server.Application.Instance.VersionOtb = 445;
                Softing.OPCToolbox.Server.Application.Instance.AppType =
                    EnumApplicationType.EXECUTABLE;
                Softing.OPCToolbox.Server.Application.Instance.ClsidDa =
                    "{3F692FEA-7BD2-4AB2-A410-BCDBAF1491FC}";
                Softing.OPCToolbox.Server.Application.Instance.ProgIdDa =
                    "telratra.fe2.opc.DA.1";
                Softing.OPCToolbox.Server.Application.Instance.VerIndProgIdDa =
                    "telratra.fe2.opc.DA";
                Softing.OPCToolbox.Server.Application.Instance.ClsidAe =
                    "{A89818B0-A0DD-4CFA-8D26-553056958739}";
                Softing.OPCToolbox.Server.Application.Instance.ProgIdAe =
                    "de.telratra.fe2.opc.AE.1";
                Softing.OPCToolbox.Server.Application.Instance.VerIndProgIdAe =
                    "de.telratra.fe2.opc.AE";
                Softing.OPCToolbox.Server.Application.Instance.Description =
                    "Telratra GmbH OPC Server";
                Softing.OPCToolbox.Server.Application.Instance.MajorVersion = 4;
                Softing.OPCToolbox.Server.Application.Instance.MinorVersion = 45;
                Softing.OPCToolbox.Server.Application.Instance.BuildNumber = 0;
                Softing.OPCToolbox.Server.Application.Instance.VendorInfo =
                    "Telratra GmbH";
                Softing.OPCToolbox.Server.Application.Instance.MinUpdateRateDa = 1000;
                Softing.OPCToolbox.Server.Application.Instance.ClientCheckPeriod = 30000;
                // With '.' between nodes and '/' before a property, an id such as
                // fe2.Units.X.state names nested nodes, while fe2.bis/version names the version
                // property of fe2.bis. OpcIdentifierActions keys use this format.
                Softing.OPCToolbox.Server.Application.Instance.AddressSpaceDelimiter = '.';
                Softing.OPCToolbox.Server.Application.Instance.PropertyDelimiter = '/';
                Softing.OPCToolbox.Server.Application.Instance.SupportDisableConditions =
                    true;
                Softing.OPCToolbox.Server.Application.Instance.IpPortHTTP =
                    8070;
                Softing.OPCToolbox.Server.Application.Instance.UrlDa = "/OPC/DA";
                // Each call to Initialize adds one more subscription of the static Shutdown
                // method.
                Softing.OPCToolbox.Server.Application.Instance.ShutdownRequest +=
                    new Softing.OPCToolbox.Server.ShutdownHandler(Shutdown);
                unchecked
                {
                    // Passes the all-groups mask for the first two group arguments and the
                    // server-only mask for the next two, writing to Trace.txt.
                    Softing.OPCToolbox.Server.Application.Instance.EnableTracing(
                        (Softing.OPCToolbox.EnumTraceGroup)TRACE_GROUP_ALL,
                        (Softing.OPCToolbox.EnumTraceGroup)TRACE_GROUP_ALL,
                        (Softing.OPCToolbox.EnumTraceGroup)TRACE_GROUP_SERVER,
                        (Softing.OPCToolbox.EnumTraceGroup)TRACE_GROUP_SERVER,
                        "Trace.txt", 1000000, 0);
                }
                eventLog.WriteEntry("OPC server initialized");
            }
            catch (Exception exc)
            {
                Trace(
                    (EnumTraceLevel)TRACE_LEVEL_ERROR,
                    unchecked((EnumTraceGroup)TRACE_GROUP_USER),
                    "OpcServer::Initialize",
                    exc.ToString());
                eventLog.WriteEntry("Error initalizing OPC server: " + exc.ToString(), EventLogEntryType.Error);
                return (int)ResultCode.E_FAIL;
            }
            return (int)ResultCode.S_OK;
        }

        /// <summary>
        /// Units are fetched before the toolbox starts so the list is in place for
        /// BuildAddressSpace. loadUnits never throws, so a failed fetch still starts the server,
        /// just with an empty list.
        /// </summary>
        public int Start()
        {
            eventLog.WriteEntry("Start OPC server...");
            units = loadUnits();
            return Softing.OPCToolbox.Server.Application.Instance.Start();
        }

        /// <summary>
        /// Performs a GET on the base URL plus /rest/external/bis/units with gzip decompression and
        /// the shared secret as the raw Authorization value, then parses the body as XML. Returns a
        /// new list, never null. The whole document is parsed by LoadXml before the loop, so
        /// malformed XML or any web error leaves the list empty. Both failure kinds are written to
        /// the event log and to NLog.
        /// </summary>
        public List<Unit> loadUnits()
        {
            string url = "";
            List<Unit> units = new List<Unit>();
            try
            {
                string strResults = string.Empty;
                url = GetFE2Url() + "/rest/external/bis/units";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                // The header value is the configured secret verbatim, with no scheme prefix.
                request.Headers.Add(HttpRequestHeader.Authorization, GetSharedSecret());

                //HTTP RESPONSE

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    {
                        using (System.IO.StreamReader _Reader = new System.IO.StreamReader(responseStream))
                        {
                            strResults = _Reader.ReadToEnd();
                            response.Close();
                        }
                    }
                }

                // The full response body goes to the event log, which helps match the parsed units
                // with what the server sent.
                eventLog.WriteEntry(strResults);


                XmlDocument document = new XmlDocument();
                document.LoadXml(strResults);

                // Each child of the root element becomes one Unit whatever its tag. For a body
                // like <units><unit><name>A</name><code>X</code></unit></units> the result is one
                // Unit with Name A and Code X.
                foreach (XmlNode unitNode in document.DocumentElement.ChildNodes)
                {
                    Unit unit = new Unit();
                    // The unit is added before its fields are read, so a node without a code
                    // element still yields a Unit whose Code stays unset.
                    units.Add(unit);

                    foreach (XmlNode attributeNode in unitNode.ChildNodes)
                    {
                        // Children other than name and code are ignored; if a tag repeats, the
                        // last one wins.
                        if (attributeNode.Name == "name")
                        {
                            unit.Name = attributeNode.InnerText;
                        }
                        if (attributeNode.Name == "code")
                        {
                            unit.Code = attributeNode.InnerText;
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                // WebException covers both connection failures and HTTP error statuses; its Status
                // is logged to tell them apart.
                eventLog.WriteEntry("Es konnte keine Verbindung mit FE2 aufgebaut werden: " + webException.Message, EventLogEntryType.Error);
                _log.Error(webException, "Es konnte keine Verbindung mit FE2 aufgebaut werden. URL {}. Error Status {}", url, webException.Status);
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("Es konnte keine Verbindung mit FE2 aufgebaut werden: " + e.Message, EventLogEntryType.Error);
                _log.Error(e, "Es konnte keine Verbindung mit FE2 aufgebaut werden. URL {}", url);
            }
            return units;
        }

        /// <summary>
        /// Get Shared secret from config
        /// </summary>
        /// <returns></returns>
        public static string GetSharedSecret()
        {
            // A missing key yields null, which is returned as is; only its presence is logged,
            // never the value.
            string sharedSecret = ConfigurationManager.AppSettings["fe2SharedSecret"];
            _log.Info("SharedSecret from config present: " + !string.IsNullOrWhiteSpace(sharedSecret));
            if (string.IsNullOrWhiteSpace(sharedSecret))
            {
                _log.Error("No Shared Secret configured!!!!");
            }
            // The placeholder value is reported but still returned, so requests go out with it.
            if ("CHANGE_ME".Equals(sharedSecret))
            {
                _log.Error("No Shared Secret configured. Connection to FE2 will not work!!!!");
            }
            return sharedSecret;
        }

        /// <summary>
        /// Get Password from config
        /// </summary>
        /// <returns></returns>
        public static string GetEncryptionPassword()
        {
            // Null or whitespace is turned into an empty string so the Equals call below cannot
            // throw.
            string password = ConfigurationManager.AppSettings["fe2Password"];
            if (string.IsNullOrWhiteSpace(password))
            {
                _log.Error("No password configured!!!!");
                password = "";
            }
            if (password.Equals("CHANGE_ME"))
            {
                _log.Error("No Password configured. Connection to FE2 will not work!!!!");
            }
            return password;
        }

        /// <summary>
        /// Get FE2 URL from config
        /// </summary>
        /// <returns></returns>
        public static string GetFE2Url()
        {
            // When the key is missing or blank, the built-in local default is used. The value is a
            // prefix that callers append REST paths to.
            string url = ConfigurationManager.AppSettings["fe2Url"];
            _log.Info("URL from config: " + url);
            if (string.IsNullOrWhiteSpace(url))
            {
                _log.Warn("No URL configured. Return to default");
                url = "http://localhost:83";
            }
            return url;
        }


        /// <summary>
        /// Signal to Fe2 that the OPC Server has started
        /// </summary>
        public void signalRestarted()
        {
            // Declared outside the try so the catch blocks can log the URL actually attempted; it
            // stays empty if GetFE2Url itself fails.
            string url = string.Empty;
            try
            {
                string strResults = string.Empty;
                // Same request pattern as loadUnits, against the restarted path. The response body
                // is only written to the event log, and every failure is logged and swallowed, so
                // the caller never sees an exception.
                url = GetFE2Url() + "/rest/external/bis/restarted";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add(HttpRequestHeader.Authorization, GetSharedSecret());
                request.AutomaticDecompression = DecompressionMethods.GZip;

                //HTTP RESPONSE

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    {
                        using (System.IO.StreamReader _Reader = new System.IO.StreamReader(responseStream))
                        {
                            strResults = _Reader.ReadToEnd();
                            response.Close();
                        }
                    }
                }
                eventLog.WriteEntry(strResults);
            }
            catch (WebException webException)
            {
                eventLog.WriteEntry("Could not signal restarted: " + webException.Message, EventLogEntryType.Error);
                _log.Error(webException, "Could not connect to {}. Error Status {}", url, webException.Status);
            }
            catch (Exception e)
            {
                eventLog.WriteEntry("Could not signal restarted: " + e.Message, EventLogEntryType.Error);
                _log.Error(e, "Could not connect to {}", url);
            }
        }


        /// <summary>
        /// Stop, Ready and Terminate each log one line and return the toolbox's result code
        /// unchanged.
        /// </summary>
        public int Stop()
        {
            eventLog.WriteEntry("Stop OPC server...");
            return Softing.OPCToolbox.Server.Application.Instance.Stop();
        }


        public int Ready()
        {
            eventLog.WriteEntry("OPC server ready");
            return Softing.OPCToolbox.Server.Application.Instance.Ready();
        }


        public int Terminate()
        {
            eventLog.WriteEntry("Terminate OPC server...");
            return Softing.OPCToolbox.Server.Application.Instance.Terminate();
        }


        /// <summary>
        /// Activates DA, then AE, returning the first failing code without going further, so the
        /// creator is installed only when both activations succeed. The result of installing the
        /// creator is logged and returned without a check.
        /// </summary>
        public int Prepare(ElementCreator aMyCreator)
        {
            eventLog.WriteEntry("Prepare OPC server...");
            int result = (int)ResultCode.S_OK;

            eventLog.WriteEntry("Activate DA Server...");
            result = Application.Instance.Activate(
                Softing.OPCToolbox.EnumFeature.DA_SERVER,
                "<DA_LICENSE_KEY>");
            if (!ResultCode.SUCCEEDED(result))
            {
                eventLog.WriteEntry("Activation DA Server Failed. Reason: " + result, EventLogEntryType.Error);
                return result;
            }
            eventLog.WriteEntry("Activation DA Server succeeded!");

            // activate alarm & event feature
            eventLog.WriteEntry("Activate AE Server...");
            result = Application.Instance.Activate(
                Softing.OPCToolbox.EnumFeature.AE_SERVER,
                "<AE_LICENSE_KEY>");
            if (!ResultCode.SUCCEEDED(result))
            {
                eventLog.WriteEntry("Activation AE Server Failed. Reason: " + result, EventLogEntryType.Error);
                return result;
            }
            eventLog.WriteEntry("Activation AE Server succeeded!");
            // set creator object
            eventLog.WriteEntry("Initialize creator...");
            result = Application.Instance.Initialize(aMyCreator);
            eventLog.WriteEntry("Creator: " + result);

            return result;
        }


        /// <summary>
        /// The full command line is logged before the toolbox handles it.
        /// </summary>
        public int ProcessCommandLine(String commandLine)
        {
            eventLog.WriteEntry("Process command line: " + commandLine);
            return Application.Instance.ProcessCommandLine(commandLine);
        }


        /// <summary>
        /// Builds this DA tree: root holds the FE2 element, the error item and the command item.
        /// The FE2 element holds the FE2 state, GAE state, alarm, BIS and units elements. BIS holds
        /// its own state element, and each unit contributes a unit element with last-alarm and
        /// state children. The AE root gets a single leaf. On any exception it returns E_FAIL, and
        /// nodes already added stay in place.
        /// </summary>
        public int BuildAddressSpace()
        {
            // Cleared first so that a repeated build does not make Add throw on keys left from the
            // previous build.
            OpcIdentifierActions.Clear();
            try
            {
                eventLog.WriteEntry("Building address space...");
                // get application's creator
                ElementCreator creator =
                    (ElementCreator)
                    Softing.OPCToolbox.Server.Application.Instance.Creator;
                // da address space root
                DaAddressSpaceRoot daAddressSpaceRoot =
                    Softing.OPCToolbox.Server.Application.Instance.DaAddressSpaceRoot;

                FE2Element fe2Element = new FE2Element();
                daAddressSpaceRoot.AddChild(fe2Element);

                FE2StateElement fe2StateElement = new FE2StateElement();

                fe2Element.AddChild(fe2StateElement);

                //GAE
                GAEStateElement gaeStateElement = new GAEStateElement();
                fe2Element.AddChild(gaeStateElement);

                AlarmElement alarmStateElement = new AlarmElement();
                fe2Element.AddChild(alarmStateElement);



                createErrorItem(creator, daAddressSpaceRoot);


                //BIS

                BisElement bisElement = new BisElement();
                fe2Element.AddChild(bisElement);

                BISStateElement bisStateElement = new BISStateElement();
                bisElement.AddChild(bisStateElement);

                // The setter casts its argument to string, so a non-string value throws
                // InvalidCastException.
                OpcIdentifierActions.Add("fe2.bis/version", x => bisElement.Version = (string)x);
                // Unboxes to int before converting to FE2State, so only a boxed int works; a boxed
                // long or short throws InvalidCastException. The target is assigned through the
                // BisElement type rather than the bisElement instance.
                OpcIdentifierActions.Add("fe2.bis.state", x => BisElement.State = (FE2State)(int)x);

                createCommandItem(creator, daAddressSpaceRoot);

                //UNITS
                UnitsItem unitsItem = new UnitsItem();
                fe2Element.AddChild(unitsItem);

                eventLog.WriteEntry("Creating units...");
                // Each lambda below captures that iteration's own unit, since a C# foreach
                // variable is fresh on every pass.
                foreach (Unit unit in units)
                {


                    UnitDaElement unitElement = new UnitDaElement(unit);
                    unitsItem.AddChild(unitElement);

                    UnitLastAlarmElement unitLastAlarmElement = new UnitLastAlarmElement(unit);
                    unitElement.AddChild(unitLastAlarmElement);

                    UnitStateElement stateItem = new UnitStateElement(unit);
                    unitElement.AddChild(stateItem);

                    // A unit whose Code is null gives the key fe2.Units..state. Two such units, or
                    // two with the same code, make Add throw, and the build returns E_FAIL.
                    OpcIdentifierActions.Add("fe2.Units." + unit.Code + ".state", x => unit.State = (UnitState)(int)x);
                    OpcIdentifierActions.Add("fe2.Units." + unit.Code + ".lastalarm", x => unit.LastAlarm = (string)x);

                }
                eventLog.WriteEntry("Created " + units.Count + " unit nodes");

                // ae address space root
                AeAddressSpaceRoot aeAddressSpaceRoot =
                    Softing.OPCToolbox.Server.Application.Instance.AeAddressSpaceRoot;

                // The AE element comes from the creator factory rather than a constructor.
                // HasChildren false marks it as a leaf.
                AeAddressSpaceElement aeAsElement = creator.CreateAeAddressSpaceElement();
                aeAsElement.Name = "SimulationElement";
                aeAsElement.HasChildren = false;
                aeAddressSpaceRoot.AddChild(aeAsElement);
            }

            catch (Exception exc)
            {
                eventLog.WriteEntry("Error building address space: " + exc.ToString(), EventLogEntryType.Error);
                Trace(
                    (EnumTraceLevel)TRACE_LEVEL_ERROR,
                    unchecked((EnumTraceGroup)TRACE_GROUP_USER),
                    "OpcServer:BuildAddressSpace",
                    exc.ToString());
                return (int)ResultCode.E_FAIL;
            }
            return (int)ResultCode.S_OK;
        }

        /// <summary>
        /// Add the command item to the root
        /// </summary>
        /// <param name="creator"></param>
        /// <param name="root"></param>
        public void createCommandItem(ElementCreator creator, DaAddressSpaceRoot root)
        {
            CommandElement commandElement = new CommandElement();

            root.AddChild(commandElement);
        }

        /// <summary>
        /// Add the items to output errors to the root
        /// </summary>
        /// <param name="creator"></param>
        /// <param name="root"></param>
        public void createErrorItem(ElementCreator creator, DaAddressSpaceRoot root)
        {
            ErrorItem errorItem = new ErrorItem();

            root.AddChild(errorItem);
        }

        /// <summary>
        /// Registers one SIMPLE category with id CATEGORY_ID_FE2 and name fe2, then gives it a
        /// UInt16 attribute named state with id ATTRIBUTE_ID_FE2. Any exception returns E_FAIL
        /// after tracing and logging.
        /// </summary>
        public int BuildEventCategories()
        {
            try
            {
                eventLog.WriteEntry("Building event categories...");
                // create simple event category
                AeCategory fe2Category = new AeCategory(
                    EnumEventType.SIMPLE,
                    CATEGORY_ID_FE2,
                    "fe2");
                Application.Instance.AddAeCategory(fe2Category);

                // add attribute "state"
                fe2Category.AddAttribute(ATTRIBUTE_ID_FE2, "state", typeof(UInt16));
            }
            catch (Exception exc)
            {
                eventLog.WriteEntry("Error building event categories: " + exc.ToString(), EventLogEntryType.Error);
                Trace(
                    (EnumTraceLevel)TRACE_LEVEL_ERROR,
                    unchecked((EnumTraceGroup)TRACE_GROUP_USER),
                    "OpcServer::BuildEventCategories",
                    exc.ToString());
                return (int)ResultCode.E_FAIL;
            }
            return (int)ResultCode.S_OK;
        }


        public void ChangeSimulationValues()
        {

        }


        /// <summary>
        /// Thin forwarder so catch blocks can write to the toolbox trace configured in Initialize.
        /// </summary>
        public void Trace(
            EnumTraceLevel traceLevel,
            EnumTraceGroup traceGroup,
            String objectID,
            String message)
        {
            Application.Instance.Trace(traceLevel, traceGroup, objectID, message);
        }


        /// <summary>
        /// Prints the DA tree to the console, starting at indent level 0 below the root.
        /// </summary>
        public void ShowObjectTree()
        {
            Console.WriteLine("CURRENT ADDRESS SPACE");

            // get address space root element
            IAddressSpaceElement rootElement = Softing.OPCToolbox.Server.Application.Instance.DaAddressSpaceRoot;

            // show details
            int level = 0;
            PrintChildren(rootElement, ref level);

            Console.WriteLine("Press Ctrl-C to exit");
        }


        /// <summary>
        /// Walks the tree depth first. bLevel is shared by ref and raised before each recursive
        /// call and lowered after it, so siblings print at the same indent: a root child has no
        /// indent, its child two spaces, the next level four.
        /// </summary>
        public void PrintChildren(
            IAddressSpaceElement element,
            ref int bLevel)
        {
            // get children
            ArrayList childNodes = element.GetChildren();

            // print children
            foreach (Softing.OPCToolbox.Server.DaAddressSpaceElement curChild in childNodes)
            {
                // dummy check
                if (null == curChild)
                {
                    continue;
                }

                // indent level
                String level = string.Empty;
                for (byte i = 0; i < bLevel; i++)
                {
                    level += "  ";
                }

                // output information
                Console.WriteLine(String.Format("{0}[{1}]", level, curChild.Name));

                // recursive call on children
                if (curChild.HasChildren)
                {
                    bLevel++;
                    PrintChildren(curChild, ref bLevel);
                    bLevel--;
                }
            }
        }
    }
}
