/*
 * Connection states with fixed integer codes; the service assigns them to FE2Element's FE2 and GAE
 * status.
 */
namespace de.telratra.fe2.opc
{
    public enum FE2State
    {
        ACTIVE = 5,
        DISCONNECTED = 4
    }
}
