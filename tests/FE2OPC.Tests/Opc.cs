/*
 * Test helpers that start the OPC toolkit's server with a given unit list and then drive it the
 * way a client would. StartWithUnits initializes the server and the toolkit application, sets the
 * static unit list and then builds the address and event spaces. Read and Write look up the
 * element by item id with a depth-first search of the DA tree. They wrap it in a one-request
 * transaction from the service's ElementCreator, run the matching handler and return the request,
 * so callers can check its Result and Value. Output captures console writes, and EventLogMessages
 * lists the Application event log.
 */
using de.telratra.fe2.opc;
using de_telratra_fe2_opc;
using Softing.OPCToolbox.Server;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// the service and the toolkit keep their state in statics
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FE2OPC.Tests
{
    /// <summary>
    /// Does the toolkit's part for the tests: begins behind the licence check, as Prepare would
    /// after a valid activation, and hands requests to the service's own transactions.
    /// </summary>
    static class Opc
    {
        /// <summary>
        /// Order matters here. The toolkit application needs its creator before Start, and
        /// OpcServer.units must hold the units before BuildAddressSpace runs. Because units is
        /// static, each call replaces the units of any earlier server.
        /// </summary>
        public static OpcServer StartWithUnits(params Unit[] units)
        {
            var server = new OpcServer();
            server.Initialize();
            Application.Instance.Initialize(new ElementCreator());
            server.Start();
            OpcServer.units = units.ToList();
            server.BuildAddressSpace();
            server.BuildEventCategories();
            return server;
        }

        /// <summary>
        /// Searches the whole DA tree with an explicit stack, starting from the root's children, so
        /// the root itself is never matched. Returns the first element whose ItemId equals itemId
        /// exactly, and throws ArgumentException if none does.
        /// </summary>
        public static DaElement Find(string itemId)
        {
            var pending = new Stack(Application.Instance.DaAddressSpaceRoot.GetChildren());
            while (pending.Count > 0)
            {
                var element = (DaElement)pending.Pop();
                if (element.ItemId == itemId)
                {
                    return element;
                }
                foreach (var child in element.GetChildren())
                {
                    pending.Push(child);
                }
            }
            throw new ArgumentException("no element " + itemId);
        }

        public static DaRequest Read(string itemId, int propertyId = 0)
        {
            return Run(EnumTransactionType.READ, itemId, propertyId, null);
        }

        public static DaRequest Write(string itemId, object value, int propertyId = 0)
        {
            return Run(EnumTransactionType.WRITE, itemId, propertyId, value);
        }

        /// <summary>
        /// The cast only succeeds when Application.Instance was initialized with an ElementCreator,
        /// as StartWithUnits and the fixtures do. The request uses transaction and client handles
        /// of 1 and a GOOD-quality value stamped now; for reads that value is null.
        /// </summary>
        private static DaRequest Run(EnumTransactionType type, string itemId, int propertyId, object value)
        {
            var creator = (ElementCreator)Application.Instance.Creator;
            // Find throws before any request is made when the item id is unknown.
            DaRequest request = creator.CreateRequest(type, 1, Find(itemId), propertyId, 1);
            request.Value = new Softing.OPCToolbox.ValueQT(value, Softing.OPCToolbox.EnumQuality.GOOD, DateTime.Now);
            DaTransaction transaction = creator.CreateTransaction(type, new[] { request }, 1);
            if (type == EnumTransactionType.READ)
            {
                transaction.HandleReadRequests();
            }
            else
            {
                transaction.HandleWriteRequests();
            }
            // Callers read the outcome from the request's Result and Value once the handler has
            // run.
            return request;
        }

        /// <returns>what the action writes to standard output</returns>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // The synchronized wrapper serializes writes that other threads make while the action
            // runs.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so an exception inside the action does not leave the
                // console redirected for later tests.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string[] EventLogMessages()
        {
            // Returns an empty array when there is no Application log, so callers that take Length
            // before and Skip after still work.
            if (!EventLog.Exists("Application"))
            {
                return new string[0];
            }
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToArray();
        }
    }
}
