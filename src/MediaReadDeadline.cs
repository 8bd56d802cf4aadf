/*
 * Runs a read under the caller's token plus a timeout, and turns only the timeout into an
 * IOException with the given message.
 */
namespace VideoWorkbench;

internal static class MediaReadDeadline
{
    internal static async System.Threading.Tasks.Task<T> RunAsync<T>(
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> read,
        System.TimeSpan timeout,
        string message,
        System.Threading.CancellationToken token)
    {
        using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        try
        {
            return await read(deadline.Token);
        }
        catch (System.OperationCanceledException) when (!token.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new System.IO.IOException(message);
        }
    }
}
