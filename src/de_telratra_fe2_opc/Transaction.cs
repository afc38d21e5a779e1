/*
 * Serves batches of OPC DA reads and writes by dispatching each request to its DaElement. Reads
 * call GetElementValue for property id 0 and GetPropertyValue for other ids. Writes call
 * ValueChanged with the requested value, and the element's result code is stored on the request.
 * Both handlers finish with CompleteRequests, whose result is returned to the toolbox. Diagnostic
 * messages go to the Application event log under the FE2 OPC source.
 */
using System;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System.Diagnostics;

namespace de_telratra_fe2_opc
{
    public class Transaction : DaTransaction
    {
        /// <summary>
        /// Static, so one EventLog instance is shared by all transactions; each constructor sets
        /// its Source and Log again to the same values.
        /// </summary>
        private static EventLog eventLog = new EventLog();

        public Transaction(EnumTransactionType aTransactionType, DaRequest[] requestList, uint aSessionKey) : base(aTransactionType, requestList, aSessionKey)
        {
            if (!EventLog.SourceExists("FE2 OPC"))
            {
                EventLog.CreateEventSource("FE2 OPC", "Application");
            }
            eventLog.Source = "FE2 OPC";  // MySourceName has to match the Source in the registry
            eventLog.Log = "Application";   // EventViewerGroupName has to match the Log+ Source (reg of the EventViewer)
        }

        public override int HandleReadRequests()
        {
            for (int count = Requests.Count, i = 0; i < count; i++)
            {
                DaRequest myRequest = Requests[i] as DaRequest;
                // Only requests whose ProgressRequestState call from CREATED to COMPLETED returns
                // true are served; the rest are passed to CompleteRequests untouched.
                if (myRequest != null && myRequest.ProgressRequestState(EnumRequestState.CREATED, EnumRequestState.COMPLETED))
                {
                    if (myRequest.PropertyId == 0)
                    {
                        ValueQT myreqvalue = null;
                        DaElement myElement = myRequest.AddressSpaceElement as DaElement;
                        // An element that does not override GetElementValue leaves myreqvalue
                        // null, so the request then carries a null value with S_OK.
                        myElement.GetElementValue(ref myreqvalue);
                        myRequest.Value = myreqvalue;
                        myRequest.Result = EnumResultCode.S_OK;
                    }
                    else
                    {
                        DaElement myElement = myRequest.AddressSpaceElement as DaElement;
                        if(myElement != null)
                        {
                            myElement.GetPropertyValue(myRequest);
                        } else
                        {
                            eventLog.WriteEntry("Could not read element (element is null)", EventLogEntryType.Error);
                            myRequest.Result = EnumResultCode.E_FAIL;
                        }
                    }
                }
            }
            return CompleteRequests();
        }

        public override int HandleWriteRequests()
        {
        
            eventLog.WriteEntry("Handle write request...");
            for (int count = Requests.Count, i = 0; i < count; i++)
            {
                DaRequest myRequest = Requests[i] as DaRequest;
                if (myRequest != null)
                {
                    eventLog.WriteEntry("Request: " + myRequest.PropertyId);
                    DaElement myElement = (DaElement)myRequest.AddressSpaceElement;
                    if (myElement != null)
                    {
                        eventLog.WriteEntry("Write element: " + myElement.Name);
                        ValueQT newValue = myRequest.Value;
                        // The int returned by ValueChanged, for example S_OK or E_OPC_NOTFOUND
                        // from UnitLastAlarmElement, becomes the request's result code.
                        myRequest.Result = (EnumResultCode)myElement.ValueChanged(myRequest, newValue);
                    }
                }
            }
            return CompleteRequests();
        }
    }
}
