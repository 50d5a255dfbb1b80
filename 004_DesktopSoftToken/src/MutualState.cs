/*
 * States of a mutual challenge exchange, from none through done.
 */
namespace DesktopSoftToken
{
    public enum MutualState
    {
        NONE,
        PENDING_SERVER_REQUEST,
        WAITING_FOR_SERVER,
        TOKEN_READY,
        ERROR,
        DONE
    }
}
