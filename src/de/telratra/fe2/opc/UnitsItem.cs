/*
 * Defines the "Units" node of the OPC DA address space, a pollable item that has children and
 * whose own value is always the constant text "Units". It registers a description property under
 * id 101 and a CMD property named "5001". Its GetPropertyValue returns the description text for id
 * 101, the fixed number 5003 for the CMD id, and E_OPC_NOTFOUND for any other id.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;

namespace de.telratra.fe2.opc
{
    class UnitsItem : DaElement
    {
        public UnitsItem() : base()
        {

            Name = "Units";
            ItemId = Name;
            this.AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(string);
            IoMode = EnumIoMode.POLL;
            // HasChildren marks this item as a branch, so clients can browse beneath it.
            this.HasChildren = true;

            DaProperty descriptionProperty = new DaProperty();
            descriptionProperty.Id = 101;
            descriptionProperty.Name = "description";
            descriptionProperty.Description = "Root item for all units";
            descriptionProperty.ItemId = descriptionProperty.Name;
            descriptionProperty.Datatype = typeof(string);
            descriptionProperty.AccessRights = EnumAccessRights.READABLE;
            this.AddProperty(descriptionProperty);
            DaProperty cmdProperty = new DaProperty();
            cmdProperty.Id = (int)FEProperty.CMD;
            cmdProperty.Name = "5001";
            cmdProperty.Description = "CMD";
            cmdProperty.ItemId = cmdProperty.Name;
            cmdProperty.Datatype = typeof(string);
            cmdProperty.AccessRights = EnumAccessRights.READWRITEABLE ;
            this.AddProperty(cmdProperty);
        }

        public override void GetElementValue(ref ValueQT val)
        {
            val = new ValueQT("Units",
                EnumQuality.GOOD, 
                DateTime.Now);
        }

        public override void GetPropertyValue(DaRequest aRequest)
        {
            if(aRequest.PropertyId == 101) {
                // Looks the property up in the table filled by AddProperty; the description text
                // itself is returned as the property's value.
                DaProperty myProperty = m_properties[aRequest.PropertyId] as DaProperty;
                aRequest.Value = new ValueQT(myProperty.Description, EnumQuality.GOOD, DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            } else if (aRequest.PropertyId == (int)FEProperty.CMD)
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
