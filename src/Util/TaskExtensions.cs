/*
 * Lets a caller stop waiting: the returned task is canceled when the token fires first, the
 * original keeps running, and completed tasks come back unchanged.
 */
using System.Threading.Tasks;
using System.Threading;

namespace TuyaSmart.Util
{
    public static class TaskExtensions
    {
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) =>
            task.IsCompleted ? task : task.ContinueWith(
                completedTask => completedTask.GetAwaiter().GetResult(),
                cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
