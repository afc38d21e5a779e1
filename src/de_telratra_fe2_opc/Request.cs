/*
 * Request type produced by ElementCreator.CreateRequest; it only passes the transaction type,
 * session, element, property id and handle on to DaRequest.
 */
using de.telratra.fe2.opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;

namespace de_telratra_fe2_opc
{
    public class Request : DaRequest
    {
        public Request(EnumTransactionType transactionType, uint sessionHandle, DaAddressSpaceElement aDaAddressSpaceElement, int propertyID, uint requestHandle) : base(transactionType, sessionHandle, aDaAddressSpaceElement, propertyID, requestHandle)
        {
        }
    }
}
