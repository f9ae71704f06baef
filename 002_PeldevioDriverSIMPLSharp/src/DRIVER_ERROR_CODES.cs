/*
 * Negative driver error codes: the first is pinned at -7 and each later member counts up by one,
 * ending at -1.
 */
namespace PeldevioDriverSIMPLSharp
{
    public enum DRIVER_ERROR_CODES
    {
        GATEWAY_DISCONNECTED_ERROR = -7,
        MAX_ROOMS_EXCEEDED_ERROR,
        LOADING_TOPOLOGY_FAILED_ERROR,
        STARTUP_FAILED_ERROR,
        GATEWAY_CONNECTION_FAILED_ERROR,
        DISCOVERY_FAILED_ERROR,
        INCORRECT_GATEWAY_VERSION_ERROR,
    }
}
