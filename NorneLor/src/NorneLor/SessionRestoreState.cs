/*
 * Lists the states a login-session restore can be in.
 */
namespace NorneLor
{
    enum SessionRestoreState
    {
        None,
        Checking,
        Ready,
        Retryable,
        LoginRequired,
        Failed
    }
}
