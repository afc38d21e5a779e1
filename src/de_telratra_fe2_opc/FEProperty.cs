/*
 * Fixed integer codes named for FE2 properties; the CMD code stands apart at 5001.
 */
namespace de_telratra_fe2_opc
{
    public enum FEProperty
    {
        ADDRESS = 6005,
        STATE = 6006,
        STATE_GAE = 6007,
        LASTALARM = 6008,
        VERSION = 6009,
        ALARM = 6010,
        CMD = 5001
    }
}
