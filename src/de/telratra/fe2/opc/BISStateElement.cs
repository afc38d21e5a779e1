/*
 * Exposes the shared BIS plugin state as its own OPC DA item named "state", readable and writable
 * as an integer. Reads return BisElement.State and writes parse into it, so this item and the
 * state property of BisElement show the same value.
 */
using System;
using System.Diagnostics;
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using NLog;

namespace de.telratra.fe2.opc
{
    class BISStateElement : DaElement
    {
        public EventLog eventLog;

        /// <summary>
        /// Registers the "FE2 OPC" source in the Application log if it is missing, before assigning
        /// it to this element's log.
        /// </summary>
        public BISStateElement()
        {
            eventLog = new EventLog();
            if (!EventLog.SourceExists("FE2 OPC"))
            {
                EventLog.CreateEventSource("FE2 OPC", "Application");
            }
            eventLog.Source = "FE2 OPC";
            eventLog.Log = "Application";

            // The name and item id are the lowercased enum member name.
            Name = FEProperty.STATE.ToString().ToLower();
            ItemId = Name;

            AccessRights = Softing.OPCToolbox.EnumAccessRights.READWRITEABLE;
            Datatype = typeof(Int32);

            IoMode = Softing.OPCToolbox.Server.EnumIoMode.POLL;
            HasChildren = false;

            DaProperty descriptionProperty = new DaProperty();
            descriptionProperty.Id = 101;
            descriptionProperty.Name = "description";
            descriptionProperty.Description = "State of BIS Input Plugin in FE2";
            descriptionProperty.ItemId = descriptionProperty.Name;
            descriptionProperty.Datatype = typeof(String);
            descriptionProperty.AccessRights = Softing.OPCToolbox.EnumAccessRights.READABLE;
            AddProperty(descriptionProperty);

            DaProperty cmdProperty = new DaProperty();
            cmdProperty.Id = (int)FEProperty.CMD;
            cmdProperty.Name = FEProperty.CMD.ToString();
            cmdProperty.Description = cmdProperty.Name;
            cmdProperty.ItemId = cmdProperty.Name;
            cmdProperty.Datatype = typeof(String);
            cmdProperty.AccessRights = Softing.OPCToolbox.EnumAccessRights.READWRITEABLE;
            AddProperty(cmdProperty);

        }

        /// <summary>
        /// Only property id 0 is handled; any other id gets the fixed error code. The new value is
        /// turned into text and parsed as an FE2State by member name or number; for example, 2
        /// becomes "2" and then the enum value 2. Text that does not parse returns E_FAIL and
        /// leaves State unchanged.
        /// </summary>
        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            if (request.PropertyId == 0)
            {
                if (!Enum.TryParse(aNewValue.Data + "", out FE2State state))
                {
                    return (int)EnumResultCode.E_FAIL;
                }
                BisElement.State = state;
                return (int)EnumResultCode.S_OK;
            } else { 
                return -1073479663;
            }
        }

        public override void GetElementValue(ref ValueQT val)
        {
            val = new Softing.OPCToolbox.ValueQT((int)BisElement.State, EnumQuality.GOOD, DateTime.Now);
        }

        /// <summary>
        /// The description comes from the registered property, the command property always reports
        /// 5003, and any other id sets the fixed error result.
        /// </summary>
        public override void GetPropertyValue(DaRequest aRequest)
        {
            if (aRequest.PropertyId == 101)
            {
                DaProperty property = (DaProperty)this.m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(property.Description, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = Softing.OPCToolbox.EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.CMD)
            {
                aRequest.Value = new ValueQT(5003, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = Softing.OPCToolbox.EnumResultCode.S_OK;
            }
            else
            {
                aRequest.Result = (Softing.OPCToolbox.EnumResultCode)(-1073479663);
            }
        }
    }
}
