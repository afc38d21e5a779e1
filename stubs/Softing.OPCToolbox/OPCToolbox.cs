// Stand-in for the Softing OPC Toolbox .NET API (namespace Softing.OPCToolbox): the toolkit is
// Windows and COM only and served by no registry. Only the members that the FE2 OPC service calls
// are here; result codes keep the OPC and COM values.
using System;

namespace Softing.OPCToolbox
{
    public enum EnumResultCode
    {
        S_OK = 0,
        S_FALSE = 1,
        E_FAIL = unchecked((int)0x80004005),
        E_NOTIMPL = unchecked((int)0x80004001),
        E_NOTFOUND = unchecked((int)0x80070490),
        E_OPC_NOTFOUND = unchecked((int)0xC0040011)
    }

    public static class ResultCode
    {
        public const int S_OK = (int)EnumResultCode.S_OK;
        public const int E_FAIL = (int)EnumResultCode.E_FAIL;

        public static bool SUCCEEDED(int result)
        {
            return result >= 0;
        }
    }

    public enum EnumTraceLevel
    {
        WRN = 1
    }

    public enum EnumTraceGroup
    {
        USER1 = unchecked((int)0x80000000)
    }

    public enum EnumFeature
    {
        DA_SERVER,
        AE_SERVER
    }

    public enum EnumApplicationType
    {
        EXECUTABLE
    }

    public enum EnumAccessRights
    {
        READABLE = 1,
        READWRITEABLE = 3
    }

    public enum EnumQuality
    {
        GOOD = 0xC0
    }

    public enum EnumEventType
    {
        SIMPLE = 1
    }

    public class ValueData
    {
        public ValueData(object data)
        {
            Data = data;
        }

        public object Data { get; private set; }
    }

    public class ValueQT : ValueData
    {
        public ValueQT(object data, EnumQuality quality, DateTime timeStamp) : base(data)
        {
        }
    }
}
