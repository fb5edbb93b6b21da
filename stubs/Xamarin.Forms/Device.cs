// Stand-in for Xamarin.Forms' Device: the platform the start names, the main thread and its timers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";

        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        public static string RuntimePlatform { get; internal set; }

        public static T OnPlatform<T>(T iOS, T Android, T WinPhone)
        {
            return RuntimePlatform == Device.iOS ? iOS : RuntimePlatform == Device.Android ? Android : WinPhone;
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            Phone.Post(action);
        }

        // Runs the action on the main thread; the task ends when it has run.
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Phone.Post(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        // Runs the callback on the main thread after each interval while it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Phone.Post(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    lock (timers)
                    {
                        timers.Remove(timer);
                    }
                    timer.Dispose();
                }
            }));
            lock (timers)
            {
                timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }
}
