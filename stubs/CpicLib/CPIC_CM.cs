// Stand-in for the native CPIC layer, which can't be had. This file holds the return codes of the
// stand-in. The first group has the values of the CPI-C standard; the second group holds codes of
// this layer that the library compares symbolically.
namespace SAP.Middleware.Connector.CpicLib
{
    internal enum CPIC_CM : int
    {
        CM_OK = 0,
        CM_ALLOCATE_FAILURE_NO_RETRY = 1,
        CM_ALLOCATE_FAILURE_RETRY = 2,
        CM_CONVERSATION_TYPE_MISMATCH = 3,
        CM_PARAMETER_ERROR = 19,
        CM_PROGRAM_STATE_CHECK = 25,
        CM_RESOURCE_FAILURE_NO_RETRY = 26,

        CM_SYSTEM_FAILURE = 100,
        CM_CONVERSATION_FAILED = 101,
        CM_TIMEOUT = 102,
        CM_TIMEOUT_ERROR = 103,
        CM_PING = 104,
        CM_NO_MORE_PING = 105,
        CM_BREAK_POINT = 106,
        CM_OVERFLOW = 107,
    }
}
