/*
 * Exposes an OPC DA string item named CMD that holds the last command XML a client wrote, and
 * posts that XML to a remote alarm endpoint. The constructor registers the item, a description
 * property and four properties whose IDs 5001 to 5004 GetPropertyValue maps to XML templates that
 * CreateCommands builds once. On a write, ValueChanged stores the text in the static Command and
 * reads the root's Name and Adresse attributes. For a Reset it sets matching units to WAITING and
 * posts the XML; for any other name it posts it directly. Because Command is static, every
 * instance shares it, and constructing another instance clears it.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace de.telratra.fe2.opc
{
    /// <summary>
    /// An OPC DA element that clients read and write as the CMD item; writes trigger HTTP posts
    /// built from the written text.
    /// </summary>
    class CommandElement : DaElement
    {
        /// <summary>
        /// Shared by all instances; it is both the value returned on reads and the body of every
        /// HTTP post.
        /// </summary>
        public static string Command { get; set; }
        /// <summary>
        /// The four template fields stay null until CreateCommands runs; GetPropertyValue returns
        /// them for property IDs 5001 to 5004.
        /// </summary>
        string CommandEmpty;
        string CommandError;
        string CommandFE2;
        string CommandReset;
        public EventLog eventLog = new EventLog();
        // initialize the command element
        public CommandElement()
        {
            // CreateEventSource throws if the source is already registered, so the check lets the
            // constructor run again on later starts.
            if (!EventLog.SourceExists("FE2 OPC"))
                EventLog.CreateEventSource("FE2 OPC", "Application");

            eventLog.Source = "FE2 OPC";
            eventLog.Log = "Application";

            // Must run before any property read, since it fills the template fields; it also
            // resets the shared Command to empty.
            CreateCommands();
            eventLog.WriteEntry("Creating command element...");

            // ItemId equals Name, so clients address the item as CMD.
            Name = "CMD";
            ItemId = Name;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(string);
            IoMode = EnumIoMode.POLL;
            HasChildren = false;

            // Property 101 has no value of its own; GetPropertyValue answers it with this
            // Description text.
            DaProperty p0 = new DaProperty();
            p0.Id = 101;
            p0.Name = "description";
            p0.Description = "Command item for CMD property";
            p0.ItemId = p0.Name;
            p0.Datatype = typeof(string);
            p0.AccessRights = EnumAccessRights.READABLE;

            AddProperty(p0);

            // Each of IDs 5001 to 5004 uses its number as Name and ItemId; a changed Id needs the
            // matching branch in GetPropertyValue changed too.
            DaProperty p1 = new DaProperty();
            p1.Id = 5001;
            p1.Name = "5001";
            p1.Description = "CMD for FE2 Item";
            p1.ItemId = p1.Name;
            p1.Datatype = typeof(string);
            p1.AccessRights = EnumAccessRights.READWRITEABLE;

            AddProperty(p1);

            DaProperty p2 = new DaProperty();
            p2.Id = 5002;
            p2.Name = "5002";
            p2.Description = "CMD for Error Item";
            p2.ItemId = p2.Name;
            p2.Datatype = typeof(string);
            p2.AccessRights = EnumAccessRights.READWRITEABLE;

            AddProperty(p2);

            DaProperty p3 = new DaProperty();
            p3.Id = 5003;
            p3.Name = "5003";
            p3.Description = "CMD for all other Item";
            p3.ItemId = p3.Name;
            p3.Datatype = typeof(string);
            p3.AccessRights = EnumAccessRights.READWRITEABLE;

            AddProperty(p3);

            DaProperty p4 = new DaProperty();
            p4.Id = 5004;
            p4.Name = "5004";
            p4.Description = "CMD for reseting a unit";
            p4.ItemId = p4.Name;
            p4.Datatype = typeof(string);
            p4.AccessRights = EnumAccessRights.READWRITEABLE;

            AddProperty(p4);

        }

        // Create some predefined commands
        private void CreateCommands()
        {
            // Clears the value shared by all instances.
            Command = "";

            XNamespace nsPV = "file:///S3K/Proxyverwalter";

            XElement Empty = new XElement(nsPV + "Command", "");
            // The root declares both namespace prefixes and wraps a single Command element with
            // empty content.
            XElement EmptyCommands = new XElement(nsPV + "Commands", new XAttribute(XNamespace.Xmlns + "nsPV", nsPV), new XAttribute(XNamespace.Xmlns + "nsMakroNotPV", "file:///S3K/NichtProxyverwalter"), Empty);
            CommandEmpty = EmptyCommands.ToString();

            // Unlike the other templates, this root has no Command child and only a PredefinedType
            // attribute.
            XElement Error = new XElement(nsPV + "Commands", new XAttribute(XNamespace.Xmlns + "nsPV", nsPV), new XAttribute("PredefinedType", "Error"));
            CommandError = Error.ToString();

            XNamespace nsNotPV = "file:///S3K/NichtProxyverwalter";

            // Each parameter carries a Name, value type, description and display name, plus one
            // empty child element that names the field it maps to.
            XElement p0 = new XElement(nsPV + "Parameter", new XAttribute("Name", "TEXT"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The alarm message"), new XAttribute("Anzeigename", "Text"), new XElement(nsNotPV + "PointText"));
            XElement p1 = new XElement(nsPV + "Parameter", new XAttribute("Name", "SENSOR"), new XAttribute("ValueType", "string"), new XAttribute("Description", "Where the alarm comes from"), new XAttribute("Anzeigename", "Sensor"), new XElement(nsNotPV + "Sensor"));
            XElement p2 = new XElement(nsPV + "Parameter", new XAttribute("Name", "DEVICE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The device this sensor belongs to"), new XAttribute("Anzeigename", "Device"), new XElement(nsNotPV + "Device"));
            XElement p3 = new XElement(nsPV + "Parameter", new XAttribute("Name", "ZONE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "Which zone this sensor is in"), new XAttribute("Anzeigename", "Zone"), new XElement(nsNotPV + "Zone"));
            XElement p4 = new XElement(nsPV + "Parameter", new XAttribute("Name", "LOCATION"), new XAttribute("ValueType", "string"), new XAttribute("Description", "Where this sensor is located"), new XAttribute("Anzeigename", "Location"), new XElement(nsNotPV + "Location"));
            XElement p5 = new XElement(nsPV + "Parameter", new XAttribute("Name", "TYPE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "Which detector type this sensor is"), new XAttribute("Anzeigename", "Detector Type"), new XElement(nsNotPV + "DetectorType"));
            XElement p6 = new XElement(nsPV + "Parameter", new XAttribute("Name", "ID"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The alarm`s ID"), new XAttribute("Anzeigename", "Alarm ID"), new XElement(nsNotPV + "AlarmID"));
            XElement p7 = new XElement(nsPV + "Parameter", new XAttribute("Name", "SOURCE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The alarm`s source"), new XAttribute("Anzeigename", "Source"), new XElement("Source"));
            XElement p8 = new XElement(nsPV + "Parameter", new XAttribute("Name", "CODE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The units code"), new XAttribute("Anzeigename", "Unit Code"), new XElement("UnitCode"));
            XElement p9 = new XElement(nsPV + "Parameter", new XAttribute("Name", "STATE_DEZ"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The devices state (decimal)"), new XAttribute("Anzeigename", "State Decimal"), new XElement(nsNotPV + "NumState"));
            XElement p10 = new XElement(nsPV + "Parameter", new XAttribute("Name", "STATE"), new XAttribute("ValueType", "string"), new XAttribute("Description", "The devices state"), new XAttribute("Anzeigename", "State"), new XElement(nsNotPV + "State"));
			XElement p11 = new XElement(nsPV + "Parameter", new XAttribute("Name", "POINT"), new XAttribute("ValueType", "string"), new XAttribute("Point", "Point"), new XAttribute("Anzeigename", "Point"), new XElement(nsNotPV + "Point"));
			XElement p12 = new XElement(nsPV + "Parameter", new XAttribute("Name", "LOCATIONPATH"), new XAttribute("ValueType", "string"), new XAttribute("Description", "Where this sensor is located (as path)"), new XAttribute("Anzeigename", "Location Path"), new XElement(nsNotPV + "LocationPath"));


            // Children serialize in this argument order, not in variable order, so STATE comes
            // before STATE_DEZ and CODE and POINT come last.
            XElement parameters = new XElement(nsPV + "Parameters", p0, p1, p2, p3, p4, p5, p6, p7, p10, p9, p12, p8, p11);
            // The Name attribute set here, "Trigger alarm", is what ValueChanged later reads to
            // tell an alarm from a Reset.
            XElement alarm = new XElement(nsPV + "Command", new XAttribute("Name", "Trigger alarm"), new XAttribute("Description", "Send Alarm to FE2"), parameters, "");

            XElement alarmCommands = new XElement(nsPV + "Commands", new XAttribute(XNamespace.Xmlns + "nsPV", nsPV), new XAttribute(XNamespace.Xmlns + "nsMakroNotPV", "file:///S3K/NichtProxyverwalter"), alarm);
            CommandFE2 = alarmCommands.ToString();

            // The Reset template has an empty Parameters element, so it carries no fields.
            XElement param = new XElement(nsPV + "Parameters");
            XElement reset = new XElement(nsPV + "Command", new XAttribute("Name", "Reset"), new XAttribute("Description", "Reset the current alarm to normal state"), param, "");
            XElement resetCommands = new XElement(nsPV + "Commands", new XAttribute(XNamespace.Xmlns + "nsPV", nsPV), new XAttribute(XNamespace.Xmlns + "nsMakroNotPV", "file:///S3K/NichtProxyverwalter"), reset);
            CommandReset = resetCommands.ToString();
        }

        // trigger sending an alarm
        private void TriggerAlarm()
        {
            // The URL is the server's base URL plus a fixed path; resets post to the same path.
            WebRequest request = WebRequest.Create(OpcServer.GetFE2Url() + "/rest/external/bis/alarm");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The shared secret is sent as the whole Authorization header value, with no scheme
            // prefix.
            request.Headers.Add(HttpRequestHeader.Authorization, OpcServer.GetSharedSecret());

            // ContentLength counts UTF-8 bytes, not characters: a body containing "ä" is one byte
            // longer than its character count.
            byte[] byteArray = Encoding.UTF8.GetBytes(Command);
            request.ContentLength = byteArray.Length;
            // Disposing the stream finishes the body before GetResponse is called.
            using (var dataStream = request.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
            }
            // Status OK is logged as success; any other status is logged as an error together with
            // its code.
            var response = (HttpWebResponse)request.GetResponse();
            if (response == null)
            {
                eventLog.WriteEntry("Failed to call FE2 alarm HTTP POST", EventLogEntryType.Error);
            }
            else
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    eventLog.WriteEntry("Alarm to FE2 transmited");
                }
                else
                {
                    eventLog.WriteEntry("Failed to call FE2 alarm HTTP POST: " + response.StatusCode, EventLogEntryType.Error);
                }
            }
            // Closing the response releases the connection for later posts.
            response.Close();
        }

        // trigger resetting an alarm
        private void TriggerResetAlarm()
        {
            // Sends the same Command text to the same endpoint; ValueChanged calls it only after
            // it has updated the unit states.
            WebRequest request = WebRequest.Create(OpcServer.GetFE2Url() + "/rest/external/bis/alarm");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add(HttpRequestHeader.Authorization, OpcServer.GetSharedSecret());

            byte[] byteArray = Encoding.UTF8.GetBytes(Command);
            request.ContentLength = byteArray.Length;
            using (var dataStream = request.GetRequestStream())
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
            }
            var response = (HttpWebResponse)request.GetResponse();
            if (response == null)
            {
                eventLog.WriteEntry("Failed to call FE2 alarm HTTP POST", EventLogEntryType.Error);
            }
            else
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    eventLog.WriteEntry("Alarm to FE2 transmited");
                }
                else
                {
                    eventLog.WriteEntry("Failed to call FE2 alarm HTTP POST: " + response.StatusCode, EventLogEntryType.Error);
                }
            }
            response.Close();
        }

        // write data to the command element
        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            // Logs the requested property ID before any parsing, so a failed write still leaves a
            // trace.
            eventLog.WriteEntry("Writing command element: " + request.PropertyId);
            // Command is stored before parsing, so a later read returns this text even if the XML
            // turns out to be invalid.
            Command = (string)aNewValue.Data;
            eventLog.WriteEntry(Command);
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not load external resources that the document
            // references.
            doc.XmlResolver = null;
            doc.LoadXml(Command);
            XmlNode root = doc.DocumentElement;
            // The root must carry both Name and Adresse; GetNamedItem returns null for a missing
            // attribute, and reading Value then throws.
            string name = root.Attributes.GetNamedItem("Name").Value;
            string address = root.Attributes.GetNamedItem("Adresse").Value;
            eventLog.WriteEntry("Name: " + name + ", Address: " + address);
            if (name.Equals("Reset"))
            {
                // Strips the prefix and suffix around the unit code: "fe2.Units.A12.state" becomes
                // "A12". Replace removes every occurrence, not only the ones at the ends.
                address = address.Replace("fe2.Units.", "").Replace(".state", "");
                eventLog.WriteEntry("Reset Alarm for unit: " + address);
                // Every unit whose Code equals the address, compared case-sensitively, is set to
                // WAITING; no match changes nothing, but the reset is still posted.
                foreach (Unit u in OpcServer.units)
                {
                    if (u.Code.Equals(address))
                    {
                        eventLog.WriteEntry("Change unit...");
                        u.State = UnitState.WAITING;
                    }
                }
                TriggerResetAlarm();
            }
            else
            {
                // Any Name other than exactly "Reset" is posted as an alarm.
                TriggerAlarm();
            }
            // Returns S_OK whatever the HTTP outcome; post failures only appear in the event log.
            return (int)EnumResultCode.S_OK;
        }

        // read current command
        public override void GetElementValue(ref ValueQT val)
        {
            // The timestamp is the time of the read, not of the last write.
            val = new ValueQT(Command, EnumQuality.GOOD, System.DateTime.Now);
        }

        // used to get values for properties (description)
        public override void GetPropertyValue(DaRequest aRequest)
        {
            eventLog.WriteEntry("Reading command element: " + aRequest.PropertyId);
            // Dispatches on property ID: 101 returns the description, 5001 to 5004 return the
            // templates, and any other ID is reported as not found.
            if (aRequest.PropertyId == 101)
            {
                // The property is looked up by the ID it was registered under in the constructor.
                DaProperty prop = m_properties[aRequest.PropertyId] as DaProperty;
                //Write the description to the value of the request
                aRequest.Value = new ValueQT(prop.Description, EnumQuality.GOOD, System.DateTime.Now);
                //Indicate that the request was completed successfully 
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 5001)
            {
                // The alarm template, which lists every parameter.
                aRequest.Value = new ValueQT(CommandFE2, EnumQuality.GOOD, System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 5002)
            {
                // The template with only the PredefinedType attribute.
                aRequest.Value = new ValueQT(CommandError, EnumQuality.GOOD, System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 5003)
            {
                // The template with a single empty Command.
                aRequest.Value = new ValueQT(CommandEmpty, EnumQuality.GOOD, System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 5004)
            {
                // The Reset template, whose Name attribute selects the reset path in ValueChanged.
                aRequest.Value = new ValueQT(CommandReset, EnumQuality.GOOD, System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else
            {
                eventLog.WriteEntry("Command element property not found: " + aRequest.PropertyId, EventLogEntryType.Error);
                // No value is set for an unknown ID; only the error result is returned.
                aRequest.Result = EnumResultCode.E_NOTFOUND;
            }
        }
    }
}
