/*
 * Wraps synchronous delegates in tasks that a TaskCompletionSource completes once the delegate
 * finishes. Three methods run the work as a continuation of an already-completed Task.Delay(0),
 * and AsyncFuncReturn uses Task.Run. In each method, a second continuation copies the outcome into
 * the completion source.
 */
using System;
using System.Threading.Tasks;

namespace CalreZa.Utility
{
    /// <summary>
    /// Async/Await 語法放這邊
    /// </summary>
    public static class AsyncExtension
    {
        /// <summary>
        /// 執行非同步任務執行
        /// </summary>
        /// <param name="dbProcess">回呼的DB Call 傳遞過來</param>
        /// <returns>回傳一個非同步任務</returns>
        public static Task AsyncProcess(Action dbProcess)
        {
            TaskCompletionSource completionSource = new TaskCompletionSource();

            // Task.Delay(0) is already complete, so this continuation is queued at once on the
            // current task scheduler rather than run inline in this call.
            Task.Delay(0).ContinueWith(_ =>
            {
                dbProcess();
            }).ContinueWith(t =>
            {
                // t.Exception is the continuation's AggregateException. Awaiting the returned task
                // therefore throws that AggregateException, which wraps the delegate's original
                // exception, rather than the original itself.
                if (t.IsFaulted)
                    completionSource.SetException(t.Exception);
                else
                    completionSource.SetResult();
            });

            return completionSource.Task;
        }

        /// <summary>
        /// 執行非同步任務執行VOID
        /// </summary>
        /// <typeparam name="T0">指定的泛型類別</typeparam>
        /// <param name="dbProcess">回呼的DB Call 傳遞過來</param>
        /// <returns>回傳指定泛型類別</returns>
        internal static Task<T0> AsyncVoidReturn<T0>(Func<T0> dbProcess) where T0 : class, new()
        {
            // The class and new() constraints are not used in the body; they only limit which
            // result types callers may pass.
            TaskCompletionSource<T0> tcs = new TaskCompletionSource<T0>();

            Task.Delay(0).ContinueWith(x =>
            {
               return dbProcess();
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    tcs.SetException(t.Exception);
                else
                    tcs.SetResult(t.Result);
            });

            return tcs.Task;
        }

        /// <summary>
        /// 執行非同步任務執行Return<br/>
        /// NOTE : DB處理
        /// </summary>
        /// <typeparam name="T0">指定的泛型類別</typeparam>
        /// <typeparam name="T1">指定的泛型類別</typeparam>
        /// <param name="dbProcess">回呼的DB Call 傳遞過來</param>
        /// <param name="entityObject">傳遞的泛型類別</param>
        /// <returns>回傳指定泛型類別</returns>
        internal static Task<T1> AsyncVoidReturn<T0, T1>(Func<T0, T1> dbProcess, T0 entityObject) where T0 : class, new() where T1 : class, new()
        {
            TaskCompletionSource<T1> tcs = new TaskCompletionSource<T1>();

            Task.Delay(0).ContinueWith(x =>
            {
                return dbProcess(entityObject);
            }).ContinueWith(t =>
            {
                // This uses the same completion rule as above: a fault surfaces as a wrapped
                // AggregateException, and otherwise the delegate's return value, null included,
                // becomes the result.
                if (t.IsFaulted)
                    tcs.SetException(t.Exception);
                else
                    tcs.SetResult(t.Result);
            });

            return tcs.Task;
        }

        /// <summary>
        /// 執行非同步任務執行Return
        /// </summary>
        /// <typeparam name="T0">指定的泛型類別</typeparam>
        /// <typeparam name="T1">指定的泛型類別</typeparam>
        /// <param name="dbProcess">回呼的DB Call 傳遞過來</param>
        /// <param name="entityObject">傳遞的泛型類別</param>
        /// <returns>回傳指定泛型類別</returns>
        internal static Task<T1> AsyncFuncReturn<T0, T1>(Func<T0, T1> dbProcess, T0 entityObject)
        {
            TaskCompletionSource<T1> tcs = new TaskCompletionSource<T1>();

            // Task.Run queues the delegate on the thread pool whatever the caller's scheduler is,
            // and with no constraints here, T0 and T1 may be value types.
            Task.Run(() =>
            {
                return dbProcess(entityObject);
            }).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    tcs.SetException(t.Exception);
                else
                    tcs.SetResult(t.Result);
            });

            return tcs.Task;
        }

    }
}
