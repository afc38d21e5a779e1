/*
 * Factory that the Softing toolbox calls to build address-space elements, the root, requests and
 * transactions, so that these objects are the project's own subclasses. Because CreateTransaction
 * returns Transaction, read and write batches created here end up in
 * Transaction.HandleReadRequests or HandleWriteRequests. Those handlers in turn cast each
 * request's element to DaElement.
 */
using System;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using de.telratra.fe2.opc;

namespace de_telratra_fe2_opc
{
    public class ElementCreator : Creator
    {
        public override Softing.OPCToolbox.Server.AeAddressSpaceElement CreateInternalAeAddressSpaceElement(string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
        {
            return new AeElement(aName, anUserData, anObjectHandle, aParentHandle);
        }

        public override Softing.OPCToolbox.Server.DaAddressSpaceElement CreateInternalDaAddressSpaceElement(string anItemId, string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
        {
            return new DaElement(anItemId, aName, anUserData, anObjectHandle, aParentHandle);
        }

        public override Softing.OPCToolbox.Server.DaAddressSpaceRoot CreateDaAddressSpaceRoot()
        {
            return new DaRoot();
        }

        public override Softing.OPCToolbox.Server.DaTransaction CreateTransaction(Softing.OPCToolbox.Server.EnumTransactionType transactionType, Softing.OPCToolbox.Server.DaRequest[] requestList, uint sessionKey)
        {
            return new Transaction(transactionType, requestList, sessionKey);
        }

        /// <summary>
        /// Not a toolbox override; builds a DaElement with no item id, name or properties.
        /// </summary>
        public virtual Softing.OPCToolbox.Server.DaAddressSpaceElement CreateMyDaAddressSpaceElement()
        {
            return new DaElement();
        }

        public virtual Softing.OPCToolbox.Server.DaAddressSpaceElement CreateBasicElement(String name)
        {
            return new BasicElement(name);
        }

        /// <summary>
        /// Requests are wrapped in Request, which adds nothing to DaRequest beyond its constructor.
        /// </summary>
        public override Softing.OPCToolbox.Server.DaRequest CreateRequest(EnumTransactionType aTransactionType, uint aSessionHandle, DaAddressSpaceElement anElement, int aPropertyId, uint aRequestHandle)
        {
            return new Request(aTransactionType, aSessionHandle, anElement, aPropertyId, aRequestHandle);
        }
    }
}
