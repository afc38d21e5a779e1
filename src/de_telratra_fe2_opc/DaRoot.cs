/*
 * Address-space root, created by ElementCreator, whose element-data query always reports E_NOTIMPL
 * and hands back no element.
 */
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;

namespace de_telratra_fe2_opc
{
    public class DaRoot : DaAddressSpaceRoot
    {        
        public override int QueryAddressSpaceElementData(string elementId, out AddressSpaceElement anAddressSpaceElement)
        {
            anAddressSpaceElement = null;
            return (int) EnumResultCode.E_NOTIMPL;
        }
    }
}
