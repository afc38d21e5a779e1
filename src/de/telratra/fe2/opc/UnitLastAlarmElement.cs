/*
 * Exposes a unit's last-alarm value as a pollable, read-write OPC DA string item named after the
 * LASTALARM member of FEProperty in lower case. Reads go through GetElementValue, which returns
 * the current Unit.LastAlarm. Writes go through ValueChanged, which stores the new value back on
 * the same Unit object. The Unit passed to the constructor is therefore the state shared between
 * OPC clients and the rest of the program. Two properties are registered: id 101 carries a fixed
 * description, and the CMD id answers with a constant.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;

namespace de.telratra.fe2.opc
{
    class UnitLastAlarmElement : DaElement
    {
        public Unit Unit { get; set; }
        public System.Diagnostics.EventLog eventLog;

        public UnitLastAlarmElement(Unit unit) : base()
        {
            // The source is created only when missing, because EventLog.CreateEventSource throws
            // if the source is already registered; the Source and Log set below must match that
            // registration.
            this.eventLog = new System.Diagnostics.EventLog();
            if (!System.Diagnostics.EventLog.SourceExists("FE2 OPC"))
            {
                System.Diagnostics.EventLog.CreateEventSource("FE2 OPC", "Application");
            }
            this.eventLog.Source = "FE2 OPC";  // MySourceName has to match the Source in the registry
            this.eventLog.Log = "Application";   // EventViewerGroupName has to match the Log+ Source (reg of the EventViewer)

            this.Unit = unit;

            Name = FEProperty.LASTALARM.ToString().ToLower();
            ItemId = Name;
            this.AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(string);
            IoMode = EnumIoMode.POLL;
            this.HasChildren = false;

            DaProperty descriptionProperty = new DaProperty();
            descriptionProperty.Id = 101;
            descriptionProperty.Name = "description";
            descriptionProperty.Description = "The units last alarm timestamp";
            descriptionProperty.ItemId = descriptionProperty.Name;
            descriptionProperty.Datatype = typeof(string);
            descriptionProperty.AccessRights = EnumAccessRights.READABLE;
            this.AddProperty(descriptionProperty);

            DaProperty cmdProperty = new DaProperty();
            cmdProperty.Id = (int)FEProperty.CMD;
            cmdProperty.Name = FEProperty.CMD.ToString();
            cmdProperty.Description = cmdProperty.Name;
            cmdProperty.ItemId = cmdProperty.Name;
            cmdProperty.Datatype = typeof(string);
            cmdProperty.AccessRights = EnumAccessRights.READWRITEABLE;
            this.AddProperty(cmdProperty);
        }

        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            eventLog.WriteEntry("New Value: " + aNewValue.Data);
            // Only property id 0, the item value itself, is stored; writes to any other property
            // id, including the CMD property, are answered with E_OPC_NOTFOUND.
            if (request.PropertyId == 0)
            {
                // Concatenating with an empty string turns any data into text, so 42 becomes "42",
                // and a null Data becomes an empty string.
                this.Unit.LastAlarm = "" + aNewValue.Data;
                return (int)EnumResultCode.S_OK;
            } else
            {
                return (int)EnumResultCode.E_OPC_NOTFOUND;
            }
        }

        public override void GetElementValue(ref ValueQT val)
        {
            val = new ValueQT(this.Unit.LastAlarm,
                EnumQuality.GOOD,
                DateTime.Now);
        }

        public override void GetPropertyValue(DaRequest aRequest)
        {
            if (aRequest.PropertyId == 101)
            {
                DaProperty myProperty = m_properties[aRequest.PropertyId] as DaProperty;
                aRequest.Value = new ValueQT(myProperty.Description, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.CMD)
            {
                aRequest.Value = new ValueQT(5003, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else
            {
                aRequest.Result = EnumResultCode.E_OPC_NOTFOUND;
            }
        }
    }
}
