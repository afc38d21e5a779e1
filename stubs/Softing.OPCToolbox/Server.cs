// Stand-in for the Softing OPC Toolbox .NET API (namespace Softing.OPCToolbox.Server): keeps the
// application's settings, the creator, the DA and AE address-space trees and the AE categories.
// It serves no OPC client: requests and transactions only carry what the service's code fills
// in. Activate is the licence check; no key is shipped, so it always refuses.
using System;
using System.Collections;
using System.IO;

namespace Softing.OPCToolbox.Server
{
    public delegate int ShutdownHandler();

    public enum EnumIoMode
    {
        POLL
    }

    public enum EnumTransactionType
    {
        READ,
        WRITE
    }

    public enum EnumRequestState
    {
        CREATED,
        COMPLETED
    }

    public interface IAddressSpaceElement
    {
        ArrayList GetChildren();
    }

    public class AddressSpaceElement : IAddressSpaceElement
    {
        private readonly ArrayList m_children = new ArrayList();

        public string Name { get; set; }

        public bool HasChildren { get; set; }

        public virtual bool AddChild(AddressSpaceElement aChild)
        {
            m_children.Add(aChild);
            return true;
        }

        public ArrayList GetChildren()
        {
            return new ArrayList(m_children);
        }
    }

    public abstract class DaAddressSpaceElement : AddressSpaceElement
    {
        private ValueQT m_value;

        protected DaAddressSpaceElement(string anItemId, string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
        {
            ItemId = anItemId;
            Name = aName;
        }

        protected DaAddressSpaceElement()
        {
        }

        public string ItemId { get; set; }

        public EnumAccessRights AccessRights { get; set; }

        public Type Datatype { get; set; }

        public EnumIoMode IoMode { get; set; }

        // a child's item ID is its parent's ID, the delimiter and its own ID
        public override bool AddChild(AddressSpaceElement aChild)
        {
            DaAddressSpaceElement daChild = aChild as DaAddressSpaceElement;
            if (daChild != null)
            {
                daChild.ItemId = ItemId + Application.Instance.AddressSpaceDelimiter + daChild.ItemId;
            }
            return base.AddChild(aChild);
        }

        public abstract int QueryProperties(out ArrayList aPropertyList);

        public int ValueChanged(ValueQT aNewValue)
        {
            // Only stores the value and informs no OPC client, whereas the real toolbox passes a
            // changed value on to its clients.
            m_value = aNewValue;
            return (int)EnumResultCode.S_OK;
        }
    }

    public abstract class DaAddressSpaceRoot : AddressSpaceElement
    {
        public abstract int QueryAddressSpaceElementData(string elementId, out AddressSpaceElement anAddressSpaceElement);
    }

    public class AeAddressSpaceElement : AddressSpaceElement
    {
        public AeAddressSpaceElement(string aName, uint anUserData, uint anObjectHandle, uint aParentHandle)
        {
            Name = aName;
        }

        public AeAddressSpaceElement()
        {
        }
    }

    public class AeAddressSpaceRoot : AddressSpaceElement
    {
    }

    public class DaProperty
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ItemId { get; set; }

        public Type Datatype { get; set; }

        public EnumAccessRights AccessRights { get; set; }
    }

    public class DaRequest
    {
        private EnumRequestState m_state = EnumRequestState.CREATED;

        public DaRequest(EnumTransactionType aTransactionType, uint aSessionHandle, DaAddressSpaceElement anElement, int aPropertyId, uint aRequestHandle)
        {
            // Only the element and property id are kept. The transaction type and the session and
            // request handles are dropped, while the real toolbox uses them to route the answer to
            // the client.
            AddressSpaceElement = anElement;
            PropertyId = aPropertyId;
        }

        public DaAddressSpaceElement AddressSpaceElement { get; private set; }

        public int PropertyId { get; private set; }

        public ValueQT Value { get; set; }

        public EnumResultCode Result { get; set; }

        // moves the request on only from the state it is expected in
        public bool ProgressRequestState(EnumRequestState aFrom, EnumRequestState aTo)
        {
            if (m_state != aFrom)
            {
                return false;
            }
            m_state = aTo;
            return true;
        }
    }

    public abstract class DaTransaction
    {
        protected DaTransaction(EnumTransactionType aTransactionType, DaRequest[] aRequestList, uint aSessionKey)
        {
            // The transaction type and session key are dropped; CompleteRequests below only marks
            // requests completed and sends nothing back to a client, as the real toolbox would.
            Requests = new ArrayList(aRequestList);
        }

        public ArrayList Requests { get; private set; }

        public abstract int HandleReadRequests();

        public abstract int HandleWriteRequests();

        public int CompleteRequests()
        {
            foreach (DaRequest request in Requests)
            {
                request.ProgressRequestState(EnumRequestState.CREATED, EnumRequestState.COMPLETED);
            }
            return (int)EnumResultCode.S_OK;
        }
    }

    public abstract class Creator
    {
        public abstract AeAddressSpaceElement CreateInternalAeAddressSpaceElement(string aName, uint anUserData, uint anObjectHandle, uint aParentHandle);

        public abstract DaAddressSpaceElement CreateInternalDaAddressSpaceElement(string anItemId, string aName, uint anUserData, uint anObjectHandle, uint aParentHandle);

        public abstract DaAddressSpaceRoot CreateDaAddressSpaceRoot();

        public abstract DaTransaction CreateTransaction(EnumTransactionType aTransactionType, DaRequest[] aRequestList, uint aSessionKey);

        public abstract DaRequest CreateRequest(EnumTransactionType aTransactionType, uint aSessionHandle, DaAddressSpaceElement anElement, int aPropertyId, uint aRequestHandle);

        public AeAddressSpaceElement CreateAeAddressSpaceElement()
        {
            return CreateInternalAeAddressSpaceElement(null, 0, 0, 0);
        }
    }

    public class AeCategory
    {
        private readonly ArrayList m_attributeNames = new ArrayList();

        public AeCategory(EnumEventType anEventType, uint anId, string aName)
        {
            Id = anId;
            Name = aName;
        }

        public uint Id { get; private set; }

        public string Name { get; private set; }

        public int AddAttribute(uint anId, string aName, Type aDatatype)
        {
            // Only the name is kept, for ToString; the attribute id and datatype are dropped.
            m_attributeNames.Add(aName);
            return (int)EnumResultCode.S_OK;
        }

        public override string ToString()
        {
            return Name + " [" + string.Join(", ", m_attributeNames.ToArray()) + "]";
        }
    }

    public class AeEvent
    {
        public AeEvent(EnumEventType anEventType, string aSource, uint aCategoryId)
        {
            Source = aSource;
            CategoryId = aCategoryId;
        }

        public string Source { get; private set; }

        public uint CategoryId { get; private set; }

        public uint Severity { get; set; }

        public string ActorId { get; set; }

        public string Message { get; set; }
    }

    public class Application
    {
        private static readonly Application m_instance = new Application();
        private readonly Hashtable m_categories = new Hashtable();
        private string m_traceFile;

        public static Application Instance
        {
            get { return m_instance; }
        }

        public event ShutdownHandler ShutdownRequest;

        public string ServiceName { get; set; }
        public short VersionOtb { get; set; }
        public EnumApplicationType AppType { get; set; }
        public string ClsidDa { get; set; }
        public string ProgIdDa { get; set; }
        public string VerIndProgIdDa { get; set; }
        public string ClsidAe { get; set; }
        public string ProgIdAe { get; set; }
        public string VerIndProgIdAe { get; set; }
        public string Description { get; set; }
        public short MajorVersion { get; set; }
        public short MinorVersion { get; set; }
        public short BuildNumber { get; set; }
        public string VendorInfo { get; set; }
        public uint MinUpdateRateDa { get; set; }
        public uint ClientCheckPeriod { get; set; }
        public char AddressSpaceDelimiter { get; set; }
        public char PropertyDelimiter { get; set; }
        public bool SupportDisableConditions { get; set; }
        public ushort IpPortHTTP { get; set; }
        public string UrlDa { get; set; }

        public Creator Creator { get; private set; }

        public DaAddressSpaceRoot DaAddressSpaceRoot { get; private set; }

        public AeAddressSpaceRoot AeAddressSpaceRoot { get; private set; }

        // The licence check: no key is shipped with the stand-in, so every activation is refused.
        public int Activate(EnumFeature aFeature, string aKey)
        {
            return (int)EnumResultCode.E_FAIL;
        }

        public int Initialize(Creator aCreator)
        {
            Creator = aCreator;
            DaAddressSpaceRoot = aCreator.CreateDaAddressSpaceRoot();
            AeAddressSpaceRoot = new AeAddressSpaceRoot();
            m_categories.Clear();
            return (int)EnumResultCode.S_OK;
        }

        // Registration needs COM, which this machine does not have: the switches print what would
        // be registered. Returns 1 when a switch was handled, 0 when there was none.
        public int ProcessCommandLine(string aCommandLine)
        {
            string commandLine = aCommandLine.ToLowerInvariant();
            bool register = commandLine.Contains("/regserver");
            if (!register && !commandLine.Contains("/unregserver"))
            {
                return (int)EnumResultCode.S_OK;
            }
            if (Creator == null || string.IsNullOrEmpty(ClsidDa) || string.IsNullOrEmpty(ClsidAe))
            {
                Console.WriteLine("Nothing to register: the application is not initialised");
                return (int)EnumResultCode.E_FAIL;
            }
            string verb = register ? "Would register" : "Would unregister";
            Console.WriteLine("{0} DA server {1} ({2}, {3})", verb, ClsidDa, ProgIdDa, VerIndProgIdDa);
            Console.WriteLine("{0} AE server {1} ({2}, {3})", verb, ClsidAe, ProgIdAe, VerIndProgIdAe);
            Console.WriteLine("{0} service {1}", verb, ServiceName);
            return 1;
        }

        public int Start()
        {
            // Start, Ready and Stop do nothing here and report success, whereas in the real
            // toolbox they start the OPC server, announce it ready and stop it.
            return (int)EnumResultCode.S_OK;
        }

        public int Ready()
        {
            return (int)EnumResultCode.S_OK;
        }

        public int Stop()
        {
            return (int)EnumResultCode.S_OK;
        }

        public int Terminate()
        {
            Creator = null;
            DaAddressSpaceRoot = null;
            AeAddressSpaceRoot = null;
            m_categories.Clear();
            return (int)EnumResultCode.S_OK;
        }

        public int AddAeCategory(AeCategory aCategory)
        {
            if (m_categories.ContainsKey(aCategory.Id))
            {
                return (int)EnumResultCode.E_FAIL;
            }
            m_categories.Add(aCategory.Id, aCategory);
            return (int)EnumResultCode.S_OK;
        }

        // An AE client would receive the events; here they go to standard output.
        public int FireEvents(ArrayList anEventList)
        {
            foreach (AeEvent anEvent in anEventList)
            {
                Console.WriteLine("AE event: source {0}, category {1} {2}, severity {3}, actor {4}: {5}",
                    anEvent.Source, anEvent.CategoryId, m_categories[anEvent.CategoryId], anEvent.Severity,
                    anEvent.ActorId, anEvent.Message);
            }
            return (int)EnumResultCode.S_OK;
        }

        public int EnableTracing(EnumTraceGroup anErrorGroups, EnumTraceGroup aWarningGroups, EnumTraceGroup anInfoGroups, EnumTraceGroup aDebugGroups, string aFileName, uint aMaxFileSize, uint aMaxBackups)
        {
            // Only the file name is kept. The groups, maximum file size and backup count are
            // ignored, so Trace appends every level and group to one unbounded file, unlike the
            // real toolbox, which filters by group and limits the file.
            m_traceFile = aFileName;
            return (int)EnumResultCode.S_OK;
        }

        public int Trace(EnumTraceLevel aLevel, EnumTraceGroup aGroup, string anObjectId, string aMessage)
        {
            if (m_traceFile != null)
            {
                File.AppendAllText(m_traceFile, string.Format("{0:O} {1} {2:X} {3}: {4}{5}",
                    DateTime.Now, aLevel, aGroup, anObjectId, aMessage, Environment.NewLine));
            }
            return (int)EnumResultCode.S_OK;
        }
    }
}
