/*
 * Alarms and Events address-space element that only forwards both constructors to the toolbox base
 * class; ElementCreator instantiates it.
 */
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;

namespace de_telratra_fe2_opc
{
    public class AeElement : AeAddressSpaceElement
    {
        public AeElement(string aName, uint anUserData, uint anObjectHandle, uint aParentHandle) : base(aName, anUserData, anObjectHandle, aParentHandle)
        { }

        public AeElement() : base()
        { }
    }
}
