/*
 * Unit states with fixed integer codes, numbered consecutively from ACTIVE at 4 to
 * FEEDBACK_NEGATIVE at 10.
 */
namespace de.telratra.fe2.opc
{
    public enum UnitState
    {
        ACTIVE = 4,
        WAITING = 5,
        ALARM = 6,
        OK = 7,
        NOK = 8,
        FEEDBACK_POSITIVE = 9,
        FEEDBACK_NEGATIVE = 10
    }
}
