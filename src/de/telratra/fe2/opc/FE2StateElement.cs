/*
 * Exposes FE2Element.State as its own integer OPC item, named after FEProperty.STATE lowercased
 * ("state"). Reading the item returns the shared static cast to int. Writing it with property id 0
 * parses the data into an FE2State and stores it in that same static. Because the static is
 * shared, the root's STATE property and this item always report the same value. The item also
 * carries a description property and a CMD property that answers 5003.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;

namespace de.telratra.fe2.opc
{
    class FE2StateElement : DaElement
    {
        public FE2StateElement()
        {
            // The lowercased enum name gives the item id "state".
            Name = FEProperty.STATE.ToString().ToLower();
            ItemId = Name;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(int);
            IoMode = EnumIoMode.POLL;
            HasChildren = false;

            // item properties
            DaProperty myAnalogPropertyDescription = new DaProperty();
            // The description below is looked up again under id 101 in GetPropertyValue.
            myAnalogPropertyDescription.Id = 101;
            myAnalogPropertyDescription.Name = "description";
            myAnalogPropertyDescription.Description = "State of FE2 connection";
            myAnalogPropertyDescription.ItemId = myAnalogPropertyDescription.Name;
            myAnalogPropertyDescription.Datatype = typeof(string);
            myAnalogPropertyDescription.AccessRights = EnumAccessRights.READABLE;

            // adds the property to the given element
            AddProperty(myAnalogPropertyDescription);

            // API spec
            DaProperty myAPISpec = new DaProperty();
            myAPISpec.Id = (int)FEProperty.CMD;
            myAPISpec.Name = FEProperty.CMD.ToString();
            myAPISpec.Description = myAPISpec.Name;
            myAPISpec.ItemId = myAPISpec.Name;
            myAPISpec.Datatype = typeof(string);
            myAPISpec.AccessRights = EnumAccessRights.READWRITEABLE;
            AddProperty(myAPISpec);
        }

        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            // Only id 0 is taken as a write to this item; any other id gets E_OPC_NOTFOUND.
            if (request.PropertyId == 0)
            {
                // The same string-based parse as in FE2Element: "2" or a member name both parse,
                // and null data becomes "" and fails with E_FAIL.
                if (!Enum.TryParse("" + aNewValue.Data, out FE2State state))
                {
                    return (int)EnumResultCode.E_FAIL;
                }
                // The value is written into FE2Element's static rather than into a field of this
                // element, so a later read of the root's STATE property returns it too.
                FE2Element.State = state;
                return (int)EnumResultCode.S_OK;
            }
            return (int)EnumResultCode.E_OPC_NOTFOUND;
        }

        /// <summary>
        /// Event handler for user reading an element value
        /// </summary>
        /// <param name="val">receives the element value</param>
        public override void GetElementValue(ref ValueQT val)
        {
            // Each read takes the current shared State at call time and casts it to int, so it
            // reflects writes made through either element.
            val = new ValueQT((int)FE2Element.State,
                EnumQuality.GOOD,
                System.DateTime.Now);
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
                // The entry is the one the constructor added under id 101.
                DaProperty myAnalogPropertyDescription = (DaProperty)m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(myAnalogPropertyDescription.Description,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.CMD)
            {
                // The command property answers 5003, the same code as FE2Element and
                // GAEStateElement.
                aRequest.Value = new ValueQT(5003,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else
            {
                aRequest.Result = EnumResultCode.E_OPC_NOTFOUND;
            }
        }
    }
}
