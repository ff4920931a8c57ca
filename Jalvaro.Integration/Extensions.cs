/*
 * WithCancellation races a task against a completion source that the token's callback completes.
 * It throws OperationCanceledException if the token wins, while the task itself keeps running.
 * ToStream wraps a string's UTF-8 bytes in a MemoryStream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvaro.Integration
{
  public static class AsyncExtensions
  {
    public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken) {
      var tcs = new TaskCompletionSource<bool>();
      using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs)) {
        if (task != await Task.WhenAny(task, tcs.Task)) {
          throw new OperationCanceledException(cancellationToken);
        }
      }
      // The task has already completed here, so Result does not block; a faulted task throws
      // AggregateException.
      return task.Result;
    }
  }

  public static class StringExtensions
  {
    public static Stream ToStream(this string s) {
      var memStream = new MemoryStream(Encoding.UTF8.GetBytes(s));
      return memStream;
    }
  }
}
