/*
 * Defines the "bis" OPC DA node for the BIS input plugin, with description, command, state and
 * version properties. State is static and shared with BISStateElement, while Version belongs to
 * each instance and is also returned as the element's own value. ValueChanged routes writes by
 * property id, and GetPropertyValue routes reads the same way.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;

namespace de.telratra.fe2.opc
{
    class BisElement : DaElement
    {
        /// <summary>
        /// Static, so every BisElement and BISStateElement reads and writes one value.
        /// </summary>
        public static FE2State State { get; set; }
        /// <summary>
        /// Starts as "Unknown" and changes only through writes to the version property.
        /// </summary>
        public string Version { get; set; }

        public BisElement()
        {

            Name = "bis";
            ItemId = Name;

            AccessRights = Softing.OPCToolbox.EnumAccessRights.READWRITEABLE;
            Datatype = typeof(String);

            IoMode = Softing.OPCToolbox.Server.EnumIoMode.POLL;
            HasChildren = true;

            Version = "Unknown";
            // Constructing an element resets the shared state to DISCONNECTED, overwriting any
            // value set earlier through BISStateElement.
            State = FE2State.DISCONNECTED;

            DaProperty descriptionProperty = new DaProperty();
            descriptionProperty.Id = 101;
            descriptionProperty.Name = "description";
            descriptionProperty.Description = "BIS Input Plugin";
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


            DaProperty stateProperty = new DaProperty();
            stateProperty.Id = (int)FEProperty.STATE;
            stateProperty.Name = FEProperty.STATE.ToString().ToLower();
            stateProperty.Description = "State of BIS Input Plugin";
            stateProperty.ItemId = stateProperty.Name;
            stateProperty.Datatype = typeof(Int32);
            stateProperty.AccessRights = Softing.OPCToolbox.EnumAccessRights.READWRITEABLE;
            AddProperty(stateProperty);


            DaProperty versionProperty = new DaProperty();
            versionProperty.Id = (int)FEProperty.VERSION;
            versionProperty.Name = FEProperty.VERSION.ToString().ToLower();
            versionProperty.Description = "Version of BIS Input Plugin";
            versionProperty.ItemId = versionProperty.Name;
            versionProperty.Datatype = typeof(String);
            versionProperty.AccessRights = Softing.OPCToolbox.EnumAccessRights.READWRITEABLE;
            AddProperty(versionProperty);

        }

        /// <summary>
        /// State writes parse the value's text as an FE2State by name or number; if parsing fails
        /// they return E_FAIL and keep the old state. Version writes store the text form, and a
        /// null value becomes an empty string. Other ids, description and command included, return
        /// the fixed error code.
        /// </summary>
        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            if(request.PropertyId == (int)FEProperty.STATE)
            {
                if (!Enum.TryParse(aNewValue.Data + "", out FE2State state))
                {
                    return (int)EnumResultCode.E_FAIL;
                }
                BisElement.State = state;
                return (int)EnumResultCode.S_OK;
            } else if(request.PropertyId == (int)FEProperty.VERSION)
            {
                this.Version = aNewValue.Data + "";
                return (int)EnumResultCode.S_OK;
            } else
            {
                return -1073479663;
            }

        }

        /// <summary>
        /// Reads resolve by property id: state as its integer value, description from the
        /// registered property, version from this instance, and command as the constant 5003;
        /// unknown ids get the fixed error result.
        /// </summary>
        public override void GetPropertyValue(DaRequest aRequest)
        {
            if (aRequest.PropertyId == (int)FEProperty.STATE)
            {
                aRequest.Value = new ValueQT((int)BisElement.State, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = Softing.OPCToolbox.EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 101)
            {
                DaProperty property = (DaProperty)this.m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(property.Description, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = Softing.OPCToolbox.EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.VERSION)
            {
                aRequest.Value = new ValueQT(Version, EnumQuality.GOOD, DateTime.Now);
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

        /// <summary>
        /// Reading the element itself yields the version string, matching the element's String data
        /// type.
        /// </summary>
        public override void GetElementValue(ref ValueQT val)
        {
            val = new Softing.OPCToolbox.ValueQT(Version, EnumQuality.GOOD, DateTime.Now);
        }

    }
}
