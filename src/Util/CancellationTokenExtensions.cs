/*
 * Turns a cancellation token into a task that completes when the token is canceled, and never
 * completes if the token never is.
 */
using System.Threading.Tasks;
using System.Threading;

namespace TuyaSmart.Util
{
    public static class CancellationTokenExtensions
    {
        public static Task WhenCanceled(this CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).SetResult(true), tcs);
            return tcs.Task;
        }
    }
}
