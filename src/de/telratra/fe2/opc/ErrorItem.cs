/*
 * Exposes an OPC DA string item named "Error", with a description property and a command property.
 * Reading the item always returns the text "Error" with GOOD quality and the current time.
 * Property reads are matched against id 101 and the numeric value of FEProperty.CMD, and any other
 * id gets E_OPC_NOTFOUND. The class does not override ValueChanged, so writes go to whatever the
 * DaElement base does.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;

namespace de.telratra.fe2.opc
{
    class ErrorItem : DaElement
    {
        public ErrorItem()
        {
            // The item id is the same literal as the name, so clients address this item as
            // "Error".
            Name = "Error";
            ItemId = Name;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(string);
            IoMode = EnumIoMode.POLL;
            HasChildren = false;

            // item properties
            DaProperty myAnalogPropertyDescription = new DaProperty();
            myAnalogPropertyDescription.Id = 101;
            myAnalogPropertyDescription.Name = "description";
            // GetPropertyValue reads this text back through the property stored under id 101.
            myAnalogPropertyDescription.Description = "Error item for signaling errors";
            myAnalogPropertyDescription.ItemId = myAnalogPropertyDescription.Name;
            myAnalogPropertyDescription.Datatype = typeof(string);
            myAnalogPropertyDescription.AccessRights = EnumAccessRights.READABLE;

            // adds the property to the given element
            AddProperty(myAnalogPropertyDescription);

            // API spec
            DaProperty myAPISpec = new DaProperty();
            myAPISpec.Id = (int)FEProperty.CMD;
            // Unlike the other elements, this property's name and item id are the literal "5001",
            // while its id is still the numeric value of FEProperty.CMD.
            myAPISpec.Name = "5001";
            myAPISpec.Description = "CMD";
            myAPISpec.ItemId = myAPISpec.Name;
            myAPISpec.Datatype = typeof(string);
            myAPISpec.AccessRights = EnumAccessRights.READWRITEABLE;
            AddProperty(myAPISpec);
        }

        /// <summary>
        /// Event handler for user reading a property value
        /// </summary>
        /// <param name="aRequest">has the client requested data</param>
        /// <seealso cref="Softing.OPCToolbox.Server.DaRequest"/>
        public override void GetPropertyValue(DaRequest aRequest)
        {
            if (aRequest.PropertyId == 101)
            {
                DaProperty myAnalogPropertyDescription = (DaProperty)m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(myAnalogPropertyDescription.Description,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.CMD)
            {
                // The read answers 5002 and not the "5001" used as the property name above.
                aRequest.Value = new ValueQT(5002,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else
            {
                aRequest.Result = EnumResultCode.E_OPC_NOTFOUND;
            }
        }
        /// <summary>
        /// Event handler for user reading an element value
        /// </summary>
        /// <param name="val">receives the element value</param>
        public override void GetElementValue(ref ValueQT val)
        {
            // Every read returns a new ValueQT with the fixed text and the current timestamp.
            val = new ValueQT("Error",
                EnumQuality.GOOD,
                System.DateTime.Now);
        }
    }
}
