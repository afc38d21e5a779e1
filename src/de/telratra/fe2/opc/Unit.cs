/*
 * Keeps the state of a unit, identified by a code and a name, and publishes it in an OPC DA
 * address space through two elements that each hold a Unit. UnitDaElement is the unit's item,
 * keyed by its code, with code, description, state, last-alarm and CMD properties.
 * UnitStateElement is a writable leaf: it parses client writes into a UnitState and passes them to
 * the Unit.State setter. That setter drops some transitions and raises OPC AE events through
 * Application.Instance for NOK and negative feedback, so every state change should go through it
 * rather than through the field.
 */
using de_telratra_fe2_opc;
using Newtonsoft.Json;
using NLog;
using Softing.OPCToolbox;
using Softing.OPCToolbox.Server;
using System;
using System.Collections;
using System.Diagnostics;

namespace de.telratra.fe2.opc
{
    /// <summary>
    /// Plain form of an update: three strings whose lowercase names are the JSON keys id, type and
    /// value.
    /// </summary>
    public class OpcData
    {
        public string id { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Envelope of an encrypted update: salt, IV and ciphertext, each held as a string.
    /// </summary>
    public class OpcEncryptedData
    {
        public string salt { get; set; }
        public string iv { get; set; }
        public string encryptedMessage { get; set; }
    }

    public class Unit
    {
        /// <summary>
        /// Backing field of State; writing it directly would skip the transition rules and the
        /// events raised by the setter.
        /// </summary>
        private UnitState state;
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        public string Name { get; set; }

        public string Code { get; set; }

        /// <summary>
        /// UnitDaElement returns this unchanged as the value of the lastalarm property.
        /// </summary>
        public string LastAlarm { get; set; }

        /// <summary>
        /// A set can be dropped silently: the caller gets no sign that the value was rejected.
        /// </summary>
        public UnitState State
        {
            get
            {
                return state;
            }
            set
            {
                var newV = value;
                var oldV = state;
                // The log line is written before the checks, so the log also shows transitions
                // that the code below then discards.
                _log.Info(string.Format("UnitState Set: Old '{0}' / New '{1}'", oldV, newV));
                // Rejected transitions return before the field is written: NOK is not replaced by
                // either feedback state, and a feedback state is not replaced by OK. For example,
                // NOK followed by FEEDBACK_POSITIVE keeps NOK, while NOK followed by OK or WAITING
                // is accepted.
                switch (oldV)
                {
                    case UnitState.NOK:
                        if (newV == UnitState.FEEDBACK_NEGATIVE || newV == UnitState.FEEDBACK_POSITIVE)
                            return;
                        break;
                    case UnitState.FEEDBACK_NEGATIVE:
                    case UnitState.FEEDBACK_POSITIVE:
                        if (newV == UnitState.OK)
                            return;
                        break;
                }

                // NOK raises an event on every accepted set, even when the unit is already NOK.
                // FEEDBACK_NEGATIVE raises one only when entering it from another state. All other
                // states raise nothing.
                switch (newV)
                {
                    case UnitState.NOK:
                        ArrayList eventsN = new ArrayList();
                        // The source is "fe2." plus the unit code (code A1 gives "fe2.A1"); the
                        // category comes from OpcServer.CATEGORY_ID_FE2 and the actor is the unit
                        // name.
                        var eventN = new AeEvent(
                            EnumEventType.SIMPLE,
                            "fe2." + Code,
                            OpcServer.CATEGORY_ID_FE2
                            )
                        {
                            Severity = 10,
                            ActorId = Name,
                            // Message body of the event
                            Message = "Error in pipeline for unit " + Name
                        };
                        eventsN.Add(eventN);

                        // Fire the events:
                        Application.Instance.FireEvents(eventsN);
                        break;
                    case UnitState.FEEDBACK_NEGATIVE:
                        // Repeated writes of FEEDBACK_NEGATIVE fire the event once, and again only
                        // after the state has left it and come back.
                        if (oldV != UnitState.FEEDBACK_NEGATIVE)
                        {
                            ArrayList events = new ArrayList();
                            var myEvent = new AeEvent(
                                EnumEventType.SIMPLE,
                                "fe2." + Code,
                                OpcServer.CATEGORY_ID_FE2
                                )
                            {
                                Severity = 10,
                                ActorId = Name,
                                // Message body of the event
                                Message = "Negative feedback for unit " + Name
                            };
                            events.Add(myEvent);

                            // Fire the events:
                            Application.Instance.FireEvents(events);
                        }
                        break;
                }

                // Reached only for accepted values, including ones equal to the current state.
                state = newV;
            }
        }

        public Unit()
        {
            // Goes through the setter, so constructing a unit logs a transition from the enum's
            // zero value to WAITING.
            State = UnitState.WAITING;
        }

        public override string ToString()
        {
            // Gives the name, two spaces and the code in brackets, for example "Pump  [A1]".
            return Name + "  [" + Code + "]";
        }
    }

    /// <summary>
    /// The unit's own item: its Name and ItemId are the unit code, and its value is the unit state
    /// as an int.
    /// </summary>
    class UnitDaElement : DaElement
    {
        public Unit Unit { get; set; }

        /// <summary>
        /// Set up in the constructor to write to the Windows Application log under the source "FE2
        /// OPC".
        /// </summary>
        EventLog eventLog = new EventLog();

        public UnitDaElement(Unit unit)
        {
            // Creating an event source needs administrative rights, so the first construction by a
            // normal user can throw here.
            if (!EventLog.SourceExists("FE2 OPC"))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing this application
                EventLog.CreateEventSource("FE2 OPC", "Application");
            }
            eventLog.Source = "FE2 OPC";
            eventLog.Log = "Application";
            Name = unit.Code;
            ItemId = unit.Code;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(int);
            IoMode = EnumIoMode.POLL;
            HasChildren = true;

            // Held by reference, so the reads below always see the unit's current state, code and
            // last alarm.
            this.Unit = unit;

            // API spec
            DaProperty myAPISpec = new DaProperty
            {
                Id = (int)FEProperty.CMD,
                Name = "5001",
                Description = "CMD",
                ItemId = "5001",
                Datatype = typeof(string),
                AccessRights = EnumAccessRights.READWRITEABLE
            };
            // CMD is published under the name and item id "5001"; GetPropertyValue answers it with
            // the constant 5003.
            AddProperty(myAPISpec);

            // property Code
            DaProperty myPropertyCode = new DaProperty
            {
                Name = FEProperty.ADDRESS.ToString().ToLower(),
                Id = (int)FEProperty.ADDRESS,
                Description = FEProperty.ADDRESS.ToString().ToLower(),
                ItemId = FEProperty.ADDRESS.ToString().ToLower(),
                Datatype = typeof(string),
                AccessRights = EnumAccessRights.READABLE
            };
            // Read-only and answered with the unit code; its name and item id are the enum name in
            // lower case, here "address".
            AddProperty(myPropertyCode);

            // items properties
            DaProperty myAnalogPropertyDescription = new DaProperty
            {
                Id = 101,
                Name = "description",
                Description = unit.Name,
                ItemId = "description",
                Datatype = typeof(string),
                AccessRights = EnumAccessRights.READABLE
            };
            // Id 101 has no enum member. Its Description keeps the unit name as it was at
            // construction, and clients read that stored text, so a later rename of the Unit does
            // not show.
            AddProperty(myAnalogPropertyDescription);
            DaProperty state = new DaProperty
            {
                Name = FEProperty.STATE.ToString().ToLower(),
                Id = (int)FEProperty.STATE,
                Description = FEProperty.STATE.ToString().ToLower(),
                ItemId = FEProperty.STATE.ToString().ToLower(),
                Datatype = typeof(int),
                AccessRights = EnumAccessRights.READWRITEABLE
            };
            // Declared writable, but this element's ValueChanged rejects every write; state
            // changes arrive through UnitStateElement.
            AddProperty(state);
            DaProperty myPropertyLastAlarm = new DaProperty
            {
                Name = FEProperty.LASTALARM.ToString().ToLower(),
                Id = (int)FEProperty.LASTALARM,
                Description = FEProperty.LASTALARM.ToString().ToLower(),
                ItemId = FEProperty.LASTALARM.ToString().ToLower(),
                Datatype = typeof(long),
                AccessRights = EnumAccessRights.READWRITEABLE
            };
            AddProperty(myPropertyLastAlarm);
        }

        public override int ValueChanged(DaRequest request, ValueQT aNewValue)
        {
            // Every write to this element is answered with not found, whatever property or value
            // the request carries.
            return (int)EnumResultCode.E_OPC_NOTFOUND;
        }

        /// <summary>
        /// Turns milliseconds since the Unix epoch in UTC into local time. For example, 86,400,000
        /// is exactly one day after the epoch in UTC, then shifted by the machine's time-zone
        /// offset. A result outside the range of DateTime throws.
        /// </summary>
        public static DateTime JavaTimeStampToDateTime(double javaTimeStamp)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dateTime = dateTime.AddMilliseconds(javaTimeStamp);
            return dateTime.ToLocalTime();
        }


        /// <summary>
        /// Event handler for user reading a property value
        /// </summary>
        /// <param name="aRequest">has the client requested data</param>
        /// <seealso cref="Softing.OPCToolbox.Server.DaRequest"/>
        public override void GetPropertyValue(DaRequest aRequest)
        {
            // The first matching id wins. Every branch stamps GOOD quality and the current local
            // time, because each value is read from the Unit at the moment of the request.
            if (aRequest.PropertyId == (int)FEProperty.ADDRESS)
            {
                aRequest.Value = new ValueQT(Unit.Code,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == 101)
            {
                // Relies on the constructor having added id 101 to m_properties.
                DaProperty myAnalogPropertyDescription = (DaProperty)m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(myAnalogPropertyDescription.Description,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.STATE)
            {
                // The enum is sent as its integer value, matching the int datatype of the state
                // property.
                aRequest.Value = new ValueQT((int)Unit.State,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.LASTALARM)
            {
                // Passes the stored string as it is, which is null while nothing has set
                // LastAlarm.
                aRequest.Value = new ValueQT(Unit.LastAlarm,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (aRequest.PropertyId == (int)FEProperty.CMD)
            {
                // A fixed number, not taken from the Unit; UnitStateElement answers the same id
                // with 5004.
                aRequest.Value = new ValueQT(5003,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else if (m_properties.ContainsKey(aRequest.PropertyId))
            {
                // Any other registered property is answered with its Description text.
                DaProperty myAnalogPropertyDescription = (DaProperty)m_properties[aRequest.PropertyId];
                aRequest.Value = new ValueQT(myAnalogPropertyDescription.Description,
                    EnumQuality.GOOD,
                    System.DateTime.Now);
                aRequest.Result = EnumResultCode.S_OK;
            }
            else
            {
                // An unknown id leaves Value unset and reports not found.
                aRequest.Result = EnumResultCode.E_OPC_NOTFOUND;
            }
        }
        /// <summary>
        /// Event handler for user reading an element value
        /// </summary>
        /// <param name="val">receives the element value</param>
        public override void GetElementValue(ref ValueQT val)
        {
            // Read from the Unit on every call, so each poll reflects the latest accepted state.
            val = new ValueQT((int)Unit.State,
                EnumQuality.GOOD,
                System.DateTime.Now);
        }
    }

    /// <summary>
    /// Leaf item named "state" that reads and writes the state of the Unit it holds; its CMD
    /// property is published as "CMD", not "5001" as on UnitDaElement.
    /// </summary>
    class UnitStateElement : DaElement
    {
        public Unit Unit { get; set; }

        public UnitStateElement(Unit unit)
        {
            Unit = unit;
            // FEProperty.STATE in lower case gives "state"; the ItemId starts as the same text.
            Name = FEProperty.STATE.ToString().ToLower();
            ItemId = Name;
            AccessRights = EnumAccessRights.READWRITEABLE;
            Datatype = typeof(int);
            IoMode = EnumIoMode.POLL;
            HasChildren = false;

            // item properties
            DaProperty myAnalogPropertyDescription = new DaProperty();
            myAnalogPropertyDescription.Id = 101;
            myAnalogPropertyDescription.Name = "description";
            myAnalogPropertyDescription.Description = "The units state";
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
            // Property id 0 is taken as a write to the element's own value; a write to any
            // property id is answered with not found.
            if (request.PropertyId == 0)
            {
                // The data is turned into text first, so null becomes "" and fails. Enum.TryParse
                // is case-sensitive here ("nok" fails) and also accepts an integer string, which
                // parses even when no member has that value.
                if (!Enum.TryParse("" + aNewValue.Data, out UnitState newState))
                {
                    return (int)EnumResultCode.E_FAIL;
                }
                // the unit's state setter keeps the rules (NOK and feedback are not overwritten) and fires the events
                Unit.State = newState;
                // S_OK is returned even when the setter dropped the value, so a client cannot tell
                // a discarded write from an accepted one.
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
            val = new ValueQT((int)Unit.State,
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
            // Only the description (101) and CMD ids are answered; unlike UnitDaElement, other
            // registered properties get no fallback.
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
                aRequest.Value = new ValueQT(5004,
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
