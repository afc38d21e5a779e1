/*
 * Runs a Windows service that hosts a Softing toolbox OPC server and ties its start to an FE2
 * status check. Main sets up logging and creates, initializes and prepares the static OPC server.
 * It then hands the command line to the server: a result of zero runs the service, and any other
 * result is treated as a registration outcome, after which the server is terminated. OnStart
 * starts a 10 s startup timer, which polls FE2 until it answers and then starts the OPC server and
 * socket listener exactly once, and a 60 s check timer, which updates FE2Element's states. OnStop
 * waits on the shared mutex, then stops and terminates the server and the listener.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using OPCToolbox = Softing.OPCToolbox;
using de.telratra.fe2.opc;
using static de.telratra.fe2.opc.AsyncSocket;

/// <summary>
/// Result of one status poll. The check treats GAE_OFFLINE as FE2 being reachable while GAE is not.
/// </summary>
enum ConnectionState
{
    ONLINE,
    FE2_OFFLINE,
    GAE_OFFLINE
};

namespace de_telratra_fe2_opc
{
    public class FE2OPCService : ServiceBase
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
        private AsynchronousSocketListener _asynchronousSocket;

        /// <summary>
        /// Passed by ref to the OpcServer constructor in CreateOpcServer.
        /// </summary>
        public static AutoResetEvent OpcServerEndEvent = new AutoResetEvent(false);

        public bool SimulationEnd
        {
            get { return m_simulationEnd; }
            set { m_simulationEnd = value; }
        }
        bool m_simulationEnd = false;

        /// <summary>
        /// Wraps the static m_mutex. OnStop acquires and releases it before stopping the server, so
        /// it blocks until any current holder lets go.
        /// </summary>
        public Mutex Mutex
        {
            get { return m_mutex; }
        }

        public OpcServer OpcServer
        {
            get { return m_opcServer; }
        }

        /// <summary>
        /// Captured in Main and passed to ProcessCommandLine, which decides between running as a
        /// service and only handling registration.
        /// </summary>
        static string commandline = "";
        static Mutex m_mutex = new Mutex();
        static OpcServer m_opcServer = null;
        /// <summary>
        /// Volatile because the check timer reads it on a thread-pool thread; the startup timer
        /// sets it under a lock.
        /// </summary>
        volatile bool isStarted = false;

        System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();
        /// <summary>
        /// Intervals are in milliseconds: the connection check runs every 60 s and the startup poll
        /// every 10 s.
        /// </summary>
        System.Timers.Timer checkTimer = new System.Timers.Timer(60000);
        System.Timers.Timer startupTimer = new System.Timers.Timer(10000);

        public FE2OPCService()
        {
            InitializeComponent();
            const string defaultServiceName = "FE2 OPC";

            // Registers the event source in the Application log only if it is missing, so later
            // runs reuse it.
            if (!System.Diagnostics.EventLog.SourceExists(defaultServiceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(defaultServiceName, "Application");
            }
            eventLog.Source = defaultServiceName;
            eventLog.Log = "Application";

            LogInfo("OPC Instance created");

            var allowSelfSigned = System.Configuration.ConfigurationManager.AppSettings["allowSelfSignedCertificates"];
            if (allowSelfSigned != null && allowSelfSigned.ToLower().Equals("true"))
            {
                LogInfo("Allow self signed certificates!");
                // This is a process-wide callback, so it also covers the HTTPS status poll in
                // checkConnection. Because && binds tighter than ||, a certificate passes if it
                // has no errors, or if its only error is a chain error and its subject equals its
                // issuer (self-signed). A chain error combined with a name mismatch is a different
                // flags value and fails.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                    sslPolicyErrors == SslPolicyErrors.None
                    || sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && cert.Subject == cert.Issuer;
            }
        }

        static void Main()
        {
            ConfigureLogging();

            commandline = Environment.CommandLine;

            // create the server's instance into the following step:
            // - inject MyServer derived class into Servicebase.Run which 
            //   enables the Service to call the OnStart and OnStop() methods.
            FE2OPCService service = new FE2OPCService();
            ServiceBase[] servicesToRun = new ServiceBase[] { service };

            // Must run before the next line, because m_opcServer is null until CreateOpcServer
            // sets it.
            service.CreateOpcServer();
            m_opcServer.ServiceName = "FE2 OPC";

            // initialize the server's instance
            // - setup the control manager
            // - initialize the added toolkit elements
            m_opcServer.Initialize();

            // initialize the added toolkit elements
            // - add the used toolkit elements
            ElementCreator elementCreator = new ElementCreator();

            // prepare the element in the server's adress space
            service.LogInfo("Preparing....");
            // ElementCreator supplies the toolkit elements for the address space. On failure the
            // server is terminated and Main returns without running the service.
            int result = m_opcServer.Prepare(elementCreator);
            service.LogInfo("Preparing Result: " + result);

            // check result
            if (!OPCToolbox.ResultCode.SUCCEEDED(result))
            {
                service.LogError("Not succeeded. Terminating...");
                // termiante the server's instance
                m_opcServer.Terminate();
                m_opcServer = null;
            }
            else
            {
                service.LogInfo("Handling command line: " + commandline);
                // handle commandline
                result = m_opcServer.ProcessCommandLine(commandline);
                service.LogInfo("Result: " + result);

                // Zero means a normal run. A result of 1 is logged as successful registration, and
                // any other non-zero value as failed registration; both end the process without
                // starting the service.
                if (result != 0)
                {

                    // check regsitry results
                    if (result == 1)
                    {
                        service.LogInfo("Registration succeeded");
                        m_opcServer.Trace(OPCToolbox.EnumTraceLevel.WRN,
                        OPCToolbox.EnumTraceGroup.USER1, "Service::Main", "Registration succeeded");
                    }
                    else
                    {
                        service.LogError("Registration failed");
                        m_opcServer.Trace(OPCToolbox.EnumTraceLevel.WRN,
                        OPCToolbox.EnumTraceGroup.USER1, "Service::Main", "Registration failed");
                    }
                    // termiante the server's instance
                    service.LogError("Terminating server...");
                    m_opcServer.Terminate();
                    m_opcServer = null;
                }
                else
                {
                    // Blocks while the service runs; the service control manager calls OnStart and
                    // OnStop during this call.
                    ServiceBase.Run(servicesToRun);
                }
            }
        }

        /// <summary>
        /// Configure NLog Logging and File Output
        /// </summary>
        static void ConfigureLogging()
        {
            var config = new LoggingConfiguration();

            // The logs go to a fixed subfolder of the machine-wide application data folder.
            var logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // PorgramData
            // Target where to log to: File
            var logfile = new NLog.Targets.FileTarget("logfile") { FileName = string.Format("{0}\\Telratra GmbH\\OPC\\Logs\\log.txt", logPath) };

            // Once log.txt exceeds 1048576 bytes (1 MiB) it is archived, and at most 10 archives
            // are kept.
            logfile.ArchiveAboveSize = 1048576; // 1Mb
            logfile.MaxArchiveFiles = 10;

            // Routes every level from Debug to Fatal, from all loggers, to the file.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");

            NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// Writes to both the Windows Application event log and the NLog file, as do LogWarning and
        /// LogError; LogDebug goes only to the file.
        /// </summary>
        public void LogInfo(string toLog)
        {
            eventLog.WriteEntry(toLog);
            _log.Info(toLog);
        }

        public void LogWarning(string toLog)
        {
            eventLog.WriteEntry(toLog ,System.Diagnostics.EventLogEntryType.Warning);
            _log.Warn(toLog);
        }

        public void LogError(string toLog)
        {
            eventLog.WriteEntry(toLog, System.Diagnostics.EventLogEntryType.Error);
            _log.Error(toLog);
        }

        public void LogDebug(string toLog)
        {
            _log.Debug(toLog);
        }

        /// <summary>
        /// Starts the OPC Server and, if it succeeded, builds its address space and event categories
        /// </summary>
        private void StartOPC()
        {
            LogInfo("Starting OPC Service...");
            // BuildAddressSpace, BuildEventCategories and Ready run only when Start succeeds, but
            // signalRestarted and the final log line run either way.
            int result = m_opcServer.Start();
            if (OPCToolbox.ResultCode.SUCCEEDED(result))
            {
                LogInfo("Starting OPC Server succeeded!");

                // add data to the created address space
                m_opcServer.BuildAddressSpace();

                // add event categories to the created address space
                m_opcServer.BuildEventCategories();

                // signal server's instance ready.
                m_opcServer.Ready();
            }
            else
            {
                LogError("Starting OPC Service failed");
            }
            m_opcServer.signalRestarted();
            LogInfo("OPC Service started");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            // Stays false until the startup timer first sees FE2 reachable, so timerElapsed
            // ignores ticks before then.
            isStarted = false;

            LogInfo("Starting Windows Service");

            // Setup checkTimer for FE2 connection
            checkTimer.AutoReset = true;
            checkTimer.Enabled = true;
            // The handler is attached here rather than in the constructor, so ticks begin only
            // once the service is started.
            checkTimer.Elapsed += new System.Timers.ElapsedEventHandler(timerElapsed);
            checkTimer.Start();
            LogDebug("Timer started");

            // Setup startupTimer for starting OPC
            startupTimer.AutoReset = true;
            startupTimer.Enabled = true;
            // The startup timer repeats every 10 s until startupTimerElapsed disables it after FE2
            // is reached.
            startupTimer.Elapsed += new System.Timers.ElapsedEventHandler(startupTimerElapsed);
            startupTimer.Start();
            LogDebug("Startup Timer started");
        }

        protected override void OnStop()
        {
            LogInfo("Stopping OPC Service...");
            try
            {
                // Set before taking the mutex, so anything polling SimulationEnd can finish and
                // release it.
                SimulationEnd = true;
                Mutex.WaitOne();
                Mutex.ReleaseMutex();
                // stop and terminate the server's instance

                m_opcServer.Stop();
                m_opcServer.Terminate();
                // The static server reference is cleared after Terminate. The startup timer is not
                // stopped here, so it keeps running if FE2 was never reached.
                m_opcServer = null;
                checkTimer.Stop();

                // stop the socket listener
                _asynchronousSocket?.SetStopped();
                LogInfo("OPC Service stopped");

            }
            catch (Exception ex)
            {
                // Any exception during shutdown is swallowed after being appended to a text file.
                // Seeking to the end means new entries follow the old ones instead of overwriting
                // them.
                var fs = new System.IO.FileStream(@"C:\ClientService.txt", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                var streamWriter = new System.IO.StreamWriter(fs);
                streamWriter.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                streamWriter.WriteLine();
                streamWriter.WriteLine(ex.Message + ex.Source + ex.StackTrace + ex.TargetSite);

                streamWriter.Flush();
                streamWriter.Close();
            }
        }

        private void InitializeComponent()
        {
            this.ServiceName = "FE2 OPC";
        }

        /// <summary>
        /// Timer function for starting OPC after FE2 is online
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void startupTimerElapsed(object sender, ElapsedEventArgs e)
        {
            LogInfo("Startup Timer executing...");

            // FE2 counts as up when it answers, even if GAE is down. FE2_OFFLINE leaves the timer
            // running, so it retries after another 10 s.
            switch (CheckFE2Connection())
            {
                case ConnectionState.ONLINE:
                case ConnectionState.GAE_OFFLINE:
                    LogInfo("FE2 finally online!");
                    _log.Debug($"isStarted flag is: {isStarted.ToString()}");
                    bool starting;
                    // System.Timers.Timer can raise Elapsed on overlapping threads. This
                    // test-and-set under a lock lets only one tick see starting as true, so OPC
                    // and the socket start once.
                    lock (startupTimer)
                    {
                        starting = !isStarted;
                        isStarted = true;
                    }
                    if (starting)
                    {
                        _log.Info("Starting OPC and Server Socket");
                        StartOPC();
                        StartServerSocket(eventLog);
                    }
                    else
                    {
                        _log.Debug("OPC and Server Socket already started. Skipping");
                    }

                    //Beende den Startup Timer
                    startupTimer.Enabled = false;
                    break;
                case ConnectionState.FE2_OFFLINE:
                    LogWarning("Still waiting for FE2...");
                    break;
            }
        }

        /// <summary>
        /// Starts the Server Socket IPC Communication
        /// </summary>
        /// <param name="eventLog"></param>
        private void StartServerSocket(System.Diagnostics.EventLog eventLog)
        {
            // Creates the listener only once. It is given the event log, the server's
            // OpcIdentifierActions and the encryption password from OpcServer.
            if (_asynchronousSocket == null)
            {
                //Create and start a new socket
                _asynchronousSocket = new AsynchronousSocketListener(
                                            eventLog,
                                            m_opcServer.OpcIdentifierActions,
                                            OpcServer.GetEncryptionPassword());
                _asynchronousSocket.StartListening();
            }
        }


        public void CreateOpcServer()
        {
            LogInfo("Create OPC Server...");
            // Does nothing if a server already exists, so repeated calls keep the first instance.
            if (m_opcServer == null)
            {
                m_opcServer = new OpcServer(ref OpcServerEndEvent);
                LogInfo("OPC Server created");
            }
        }

        /// <summary>
        /// Check the FE2 connection state from GAE or FE2
        /// </summary>
        private ConnectionState CheckFE2Connection()
        {

            // Polls the FE2 base URL from OpcServer with the path /rest/status appended.
            return checkConnection(OpcServer.GetFE2Url() + "/rest/status");
        }

        /// <summary>
        /// Check the connection with GAE or FE2
        /// </summary>
        /// <param name="url">url GAE or FE2</param>
        /// <returns></returns>
        private ConnectionState checkConnection(string url)
        {
            try
            {
                var request = WebRequest.Create(url);
                // Sends the shared secret from OpcServer as the raw Authorization header value.
                request.Headers.Add(HttpRequestHeader.Authorization, OpcServer.GetSharedSecret());
                // GetResponse throws a WebException for error statuses such as 401 or 500, and for
                // network failures. These land in the catch block and count as FE2_OFFLINE.
                var response = (HttpWebResponse)request.GetResponse();

                if (response == null)
                {
                    _log.Info("FE2 is OFFLINE");
                    return ConnectionState.FE2_OFFLINE;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    response.Close();
                    _log.Info("FE2 is ONLINE");
                    return ConnectionState.ONLINE;
                }

                var statusCode = response.StatusCode;
                response.Close();
                // A 206 PartialContent answer is read as FE2 up and GAE down. Any other success
                // code, such as 204, falls through to ONLINE.
                if (statusCode == HttpStatusCode.PartialContent)
                {
                    _log.Info("GAE is OFFLINE");
                    return ConnectionState.GAE_OFFLINE;
                }

                _log.Info("FE2 and GAE is ONLINE");
                return ConnectionState.ONLINE;
            }
            catch (Exception ex)
            {
                LogError($"Error checking connection: {ex.Message}");
                return ConnectionState.FE2_OFFLINE;
            }
        }

        /// <summary>
        /// Timer function for verfiying connection states
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerElapsed(object sender, ElapsedEventArgs e)
        {
            // Before the startup timer has started OPC, ticks are ignored and FE2Element keeps its
            // current states.
            if(isStarted)
            {
                // Maps each result to the two element states: ONLINE makes both ACTIVE,
                // GAE_OFFLINE makes FE2 ACTIVE and GAE DISCONNECTED, and FE2_OFFLINE makes both
                // DISCONNECTED.
                switch (CheckFE2Connection())
                {
                    case ConnectionState.ONLINE:
                        // Set status BackToActive
                        FE2Element.State = FE2State.ACTIVE;
                        FE2Element.StateGae = FE2State.ACTIVE;
                        break;
                    case ConnectionState.GAE_OFFLINE:
                        FE2Element.State = FE2State.ACTIVE;
                        FE2Element.StateGae = FE2State.DISCONNECTED;
                        break;
                    case ConnectionState.FE2_OFFLINE:
                        FE2Element.State = FE2State.DISCONNECTED;
                        FE2Element.StateGae = FE2State.DISCONNECTED;
                        break;
                }
            }
        }
    }
}
