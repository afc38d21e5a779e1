/*
 * Base for the project's data-access items: it keeps a table of DaProperty objects keyed by
 * property id and adds the virtual hooks GetElementValue, GetPropertyValue and ValueChanged that
 * Transaction calls for reads and writes. Subclasses register their properties with AddProperty in
 * their constructors and override the hooks.
 */
using System;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System.Collections;
using System.Diagnostics;

namespace de_telratra_fe2_opc
{
    public class DaElement : DaAddressSpaceElement
    {
        private EventLog eventLog = new EventLog();

        /// <summary>
        /// Keyed by DaProperty.Id; AddProperty uses Hashtable.Add, so registering the same id twice
        /// throws ArgumentException.
        /// </summary>
        protected Hashtable m_properties = new Hashtable();

        public DaElement(string anItemID, string aName, uint anUserData, uint anObjectHandle, uint aParentHandle) : base(anItemID, aName, anUserData, anObjectHandle, aParentHandle)
        {
        }

        public DaElement() : base()
        {
        }

        public virtual void GetPropertyValue(DaRequest aRequest)
        {
            if(m_properties.ContainsKey(aRequest.PropertyId))
            {
                DaProperty myProperty = m_properties[aRequest.PropertyId] as DaProperty;
                aRequest.Value = new ValueQT(myProperty.Description, 
                    EnumQuality.GOOD,
                    DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            } else
            {
                 aRequest.Result = EnumResultCode.E_OPC_NOTFOUND;
            }
           
        }

        public override int QueryProperties(out ArrayList aPropertyList)
        {
            // An element without properties reports a null list rather than an empty one, yet
            // still returns S_OK; the order of the values follows the Hashtable and is not fixed.
            if (m_properties.Count > 0)
            {
                aPropertyList = new ArrayList();
                aPropertyList.AddRange(m_properties.Values);
            }
            else
            {
                aPropertyList = null;
            }

            return (int)Softing.OPCToolbox.EnumResultCode.S_OK;
        }

        public int AddProperty(DaProperty aProperty)
        {
            if (aProperty != null)
            {
                this.m_properties.Add(aProperty.Id, aProperty);
                return (int)Softing.OPCToolbox.EnumResultCode.S_OK;
            }
            else
            {
                return (int)Softing.OPCToolbox.EnumResultCode.S_FALSE;
            }
        }

        public virtual void Init()
        {
        }

        public virtual int ValueChanged(DaRequest request, ValueQT newValue)
        {
            // Default write handling ignores the request and defers to the toolbox's
            // single-argument ValueChanged overload.
            return ValueChanged(newValue);
        }

        public virtual void GetElementValue(ref ValueQT val)
        {
        }
    }
}
