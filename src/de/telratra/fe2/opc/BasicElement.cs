/*
 * Defines a polled, readable and writable string leaf in the OPC DA address space, whose item id
 * is simply its name.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;

namespace de.telratra.fe2.opc
{
    class BasicElement : DaElement
    {
        public BasicElement(string name)
        {
            Name = name;
            ItemId = Name;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(string);
            IoMode = EnumIoMode.POLL;
            HasChildren = false;
        }
    }
}
