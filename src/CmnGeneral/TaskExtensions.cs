/*
 * Retry helpers run an action until it succeeds, waiting between failures with an optional
 * exponential backoff capped by a maximum delay and reporting each failure through a callback.
 * Other helpers adapt a Task to the Begin/End pattern, wait on a task while peeling nested
 * AggregateExceptions, and run a batch of actions in parallel that cancel a shared source on the
 * first failure. RetryOptions carries the configuration. The synchronous loop and the Func<Task>
 * loop apply the same algorithm, and the Action overload of PerformWithRetryAsync runs the
 * synchronous loop on the thread pool. Retry counters and the current delay are locals of each
 * call, so one RetryOptions instance is read but never changed by the loops.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CmnGeneral
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Logs cancellations, security exceptions, expired retries and the exceptions unwrapped by
        /// WaitAndUnwrapException.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Hands out one shared task started by Task.Run with an empty body at type initialization,
        /// so it finishes once the thread pool has run it.
        /// </summary>
        public static Task CompletedTask
        {
            get
            {
                return m_CompletedTask;
            }
        }
        private static Task m_CompletedTask = Task.Run(() => { });

        public class RetryOptions
        {
            /// <summary>
            /// A zero or sub-second value is not doubled: the first backoff step raises it to one
            /// second, after which it doubles (1s, 2s, 4s...).
            /// </summary>
            public TimeSpan MinimumDelay { get; set; } // delay before retrying for the first time
            public TimeSpan MaximumDelay { get; set; } // maximum delay between retries
            public int MaximumTries { get; set; } // Zero if no maximum
            public bool ExponentialBackoff { get; set; } // do we double the delay after every failed retry?
            /// <summary>
            /// Counts failed tries since the last increase; with 2 and a one second minimum the
            /// waits run 1s, 1s, 2s, 2s, 4s.
            /// </summary>
            public int TriesBeforeBackoff { get; set; } // number of times to retry before applying backoff
            public Action<ErrorInfo> ReportError { get; set; } // function to report the error - can be null
            /// <summary>
            /// Checked before every try and every 250 ms while waiting between tries.
            /// </summary>
            public CancellationToken? CancellationToken { get; set; } // cancellation token to cancel the retries

            /// <summary>
            /// Defaults: no delay before the second try, waits capped at one hour, three tries in
            /// all, the delay growing after every failure, and failures written through
            /// DebugHelp.TRACE.
            /// </summary>
            public RetryOptions()
            {
                MinimumDelay = new TimeSpan(0, 0, 0);
                MaximumDelay = new TimeSpan(1, 0, 0);
                MaximumTries = 3;
                ExponentialBackoff = true;
                TriesBeforeBackoff = 1;
                ReportError = (info) => { DebugHelp.TRACE("{0}\n", info.Message); };
                CancellationToken = null;
            }

            /// <summary>
            /// Called at the start of each retry loop; unlimited retries without a token only
            /// produce a trace warning, not an exception.
            /// </summary>
            public void Validate()
            {
                if (MaximumTries < 0) throw new ArgumentOutOfRangeException("MaximumTries");
                if (ExponentialBackoff && TriesBeforeBackoff <= 0) throw new ArgumentOutOfRangeException("TriesBeforeBackoff");
                if (MaximumTries == 0)
                {
                    if (!CancellationToken.HasValue)
                    {
                        DebugHelp.TRACE("Warning: Will retry forever with no way to cancel!\n");
                    }
                }
            }
        }

        /// <summary>
        /// Passed to ReportError after each failed try that will be retried; ConsecutiveErrors
        /// starts at 1 for the first failure of the call.
        /// </summary>
        public struct ErrorInfo
        {
            public string Message;
            public Exception Error;
            public int ConsecutiveErrors;
        }

        /// <summary>
        /// Runs the action on the calling thread, blocking through the waits. Trace with defaults:
        /// try 1 fails, is reported, waits zero and the delay becomes 1s; try 2 fails, waits 1s and
        /// the delay becomes 2s; try 3 fails and its exception is rethrown.
        /// </summary>
        public static void PerformWithRetry(Action action, RetryOptions options = null)
        {
            if (options == null) options = new RetryOptions();
            options.Validate();

            TimeSpan activeRetryDelay = options.MinimumDelay;
            int tries = 0;
            int triesSinceBackoff = 0;
            int consecutiveErrors = 0;
            while (options.MaximumTries == 0 || tries < options.MaximumTries)
            {
                // A token that is already cancelled throws OperationCanceledException before even
                // the first try.
                if (options.CancellationToken.HasValue)
                    options.CancellationToken.Value.ThrowIfCancellationRequested();

                tries++;
                triesSinceBackoff++;
                try
                {
                    action();
                    consecutiveErrors = 0;
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellations and security exceptions are rethrown at once and never
                    // retried.
                    log.Info("Operation cancelled by user.");
                    throw;
                }
                catch (System.Security.SecurityException)
                {
                    log.Info("Security exception occurred.");
                    throw;
                }
                catch (Exception error)
                {
                    ++consecutiveErrors;

                    // The last allowed try rethrows the action's own exception rather than
                    // wrapping it.
                    if (options.MaximumTries > 0 && tries >= options.MaximumTries)
                    {
                        log.Info("Retries expired.");
                        throw;
                    }

                    // wait until it's time for the next round
                    DateTime startTime = DateTime.UtcNow;
                    if (options.ReportError != null)
                    {
                        // For waits over one minute the message also gives the local time of the
                        // next attempt, taken from the start of the wait.
                        if (activeRetryDelay > new TimeSpan(0, 1, 0))
                        {
                            options.ReportError(new ErrorInfo()
                            {
                                Message = string.Format("{0}.\nNext attempt scheduled for {1}.", error.Message, (startTime + activeRetryDelay).ToLocalTime()),
                                Error = error,
                                ConsecutiveErrors = consecutiveErrors
                            });
                        }
                        else
                        {
                            options.ReportError(new ErrorInfo()
                            {
                                Message = error.Message,
                                Error = error,
                                ConsecutiveErrors = consecutiveErrors
                            });
                        }
                    }

                    // The wait is measured from a time taken before ReportError runs, so time
                    // spent in the callback counts against it; it sleeps in 250 ms steps, so it
                    // may overshoot by up to that much and notices cancellation within about a
                    // quarter second.
                    while (DateTime.UtcNow - startTime < activeRetryDelay)
                    {
                        Thread.Sleep(250);

                        if (options.CancellationToken.HasValue)
                        {
                            if (options.CancellationToken.Value.IsCancellationRequested)
                            {
                                log.Info("Operation cancelled by user.");
                                options.CancellationToken.Value.ThrowIfCancellationRequested();
                            }
                        }
                    }

                    // Backoff is applied after the wait, so it lengthens the next one; for
                    // example, with the one hour default cap a 40 minute delay doubles to 80
                    // minutes and is cut to 60.
                    if (options.ExponentialBackoff && triesSinceBackoff >= options.TriesBeforeBackoff)
                    {
                        if (activeRetryDelay < new TimeSpan(0, 0, 1))
                            activeRetryDelay = new TimeSpan(0, 0, 1);
                        else
                            activeRetryDelay = new TimeSpan(2 * activeRetryDelay.Ticks);

                        if (activeRetryDelay > options.MaximumDelay)
                            activeRetryDelay = options.MaximumDelay;

                        // Restarts the count of failures toward the next increase.
                        triesSinceBackoff = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the blocking loop, Thread.Sleep included, onto a thread-pool thread so the
        /// caller's thread is not held.
        /// </summary>
        public static async Task PerformWithRetryAsync(Action action, RetryOptions options = null)
        {
            await Task.Run(() => { PerformWithRetry(action, options); });
        }

        /// <summary>
        /// Same algorithm as PerformWithRetry, but exceptions thrown by asyncAction itself and
        /// faults of the task it returns both land in the catches, and waits use Task.Delay so no
        /// thread is blocked.
        /// </summary>
        public static async Task PerformWithRetryAsync(Func<Task> asyncAction, RetryOptions options = null)
        {
            if (options == null) options = new RetryOptions();
            options.Validate();

            TimeSpan activeRetryDelay = options.MinimumDelay;
            int tries = 0;
            int triesSinceBackoff = 0;
            int consecutiveErrors = 0;
            while (options.MaximumTries == 0 || tries < options.MaximumTries)
            {
                if (options.CancellationToken.HasValue)
                    options.CancellationToken.Value.ThrowIfCancellationRequested();

                ++tries;
                ++triesSinceBackoff;
                Exception error = null;
                try
                {
                    await asyncAction();
                    consecutiveErrors = 0;
                    return;
                }
                catch (OperationCanceledException)
                {
                    log.Info("Operation cancelled by user.");
                    throw;
                }
                catch (System.Security.SecurityException)
                {
                    log.Info("Security exception occurred.");
                    throw;
                }
                catch (Exception x)
                {
                    // The failure is kept so the reporting and waiting below, done outside the
                    // catch block, can use it; success returns, so that block runs only after a
                    // failure.
                    error = x;
                    ++consecutiveErrors;

                    if (options.MaximumTries > 0 && tries >= options.MaximumTries)
                    {
                        log.Info("Retries expired.");
                        throw;
                    }
                }

                // wait until it's time for the next round
                if (error != null)
                {
                    DateTime startTime = DateTime.UtcNow;
                    if (options.ReportError != null)
                    {
                        if (activeRetryDelay > new TimeSpan(0, 1, 0))
                        {
                            options.ReportError(new ErrorInfo()
                            {
                                Message = string.Format("{0}.\nNext attempt scheduled for {1}.", error.Message, (startTime + activeRetryDelay).ToLocalTime()),
                                Error = error,
                                ConsecutiveErrors = consecutiveErrors
                            });
                        }
                        else
                        {
                            options.ReportError(new ErrorInfo()
                            {
                                Message = error.Message,
                                Error = error,
                                ConsecutiveErrors = consecutiveErrors
                            });
                        }
                    }

                    while (DateTime.UtcNow - startTime < activeRetryDelay)
                    {
                        // Polls cancellation every 250 ms, like the synchronous loop.
                        await Task.Delay(250);

                        if (options.CancellationToken.HasValue)
                        {
                            if (options.CancellationToken.Value.IsCancellationRequested)
                            {
                                log.Info("Operation cancelled by user.");
                                options.CancellationToken.Value.ThrowIfCancellationRequested();
                            }
                        }
                    }

                    if (options.ExponentialBackoff && triesSinceBackoff >= options.TriesBeforeBackoff)
                    {
                        if (activeRetryDelay < new TimeSpan(0, 0, 1))
                            activeRetryDelay = new TimeSpan(0, 0, 1);
                        else
                            activeRetryDelay = new TimeSpan(2 * activeRetryDelay.Ticks);

                        if (activeRetryDelay > options.MaximumDelay)
                            activeRetryDelay = options.MaximumDelay;

                        triesSinceBackoff = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a Task&lt;T&gt; to the Begin/End pattern: the returned task carries state as its
        /// AsyncState, completes the same way as the source, and is then passed to the callback on
        /// the default scheduler.
        /// </summary>
        public static IAsyncResult AsApm<T>(this Task<T> task, AsyncCallback callback, object state)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            var tcs = new TaskCompletionSource<T>(state);

            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Passing the inner exceptions keeps the returned task's AggregateException
                    // from nesting the source's one.
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetResult(t.Result);
                }

                if (callback != null)
                {
                    // The callback runs only after the returned task has completed, so reading its
                    // result there does not block.
                    callback(tcs.Task);
                }

            }, TaskScheduler.Default);

            return tcs.Task;
        }

        /// <summary>
        /// Blocks until the task ends; for example, an AggregateException wrapping an
        /// AggregateException wrapping one IOException makes it log and throw the IOException,
        /// while several inner exceptions leave the aggregate to be rethrown.
        /// </summary>
        public static void WaitAndUnwrapException(this Task task)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException ex)
            {
                while (ex.InnerExceptions.Count == 1 && ex.InnerException is AggregateException)
                {
                    ex = (AggregateException)ex.InnerException;
                }

                if (ex.InnerExceptions.Count == 1)
                {
                    DebugHelp.StdException(log, ex);
                    throw ex.InnerException;
                }
                throw ex;
            }
        }

        /// <summary>
        /// Same unwrapping as the non-generic form, with the wait happening through Result.
        /// </summary>
        public static T WaitAndUnwrapException<T>(this Task<T> task)
        {
            try
            {
                return task.Result;
            }
            catch (AggregateException ex)
            {
                while (ex.InnerExceptions.Count == 1 && ex.InnerException is AggregateException)
                {
                    ex = (AggregateException)ex.InnerException;
                }

                if (ex.InnerExceptions.Count == 1)
                {
                    DebugHelp.StdException(log, ex);
                    throw ex.InnerException;
                }
                throw ex;
            }
        }

        /// <summary>
        /// Starts every action on the thread pool at once and returns a task that waits for them
        /// all and then throws the first recorded failure. The first failing action logs its error
        /// and cancels the shared source; later failures are dropped. Actions stop early only if
        /// they observe that source's token themselves.
        /// </summary>
        public static Task ExecuteAsBatchAsync(this IEnumerable<Action> actions, CancellationTokenSource cancellationSource)
        {
            Exception firstError = null;
            object sync = new object();
            // ToArray runs the Select at once, so all tasks start here rather than when the array
            // is enumerated.
            Task[] tasks = actions.Select(a => Task.Run(() =>
            {
                try
                {
                    a();
                }
                catch (Exception error)
                {
                    bool setError = false;
                    // The lock makes exactly one failing action become the first error and trigger
                    // the cancel.
                    lock (sync)
                    {
                        if (firstError == null)
                        {
                            firstError = error;
                            setError = true;
                        }
                    }
                    if (setError)
                    {
                        DebugHelp.StdException(log, error);

                        // Cancel other actions
                        try
                        {
                            // Any exception from Cancel, for example from a registered callback,
                            // is swallowed so it does not replace the recorded error.
                            cancellationSource.Cancel(false);

                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
            })).ToArray();
            return Task.Run(() =>
            {
                // Each per-action task catches its action's exceptions, so these waits return
                // normally and only the recorded error surfaces.
                foreach (Task task in tasks)
                {
                    task.Wait();
                }
                if (firstError != null) throw firstError;
            });
        }
    }
}
