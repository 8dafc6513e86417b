/*
 * Runs every test action on one background STA thread that has a WinForms synchronization context.
 * OnUiThread queues a test, blocks until it finishes and rethrows its exception on the caller with
 * the original stack. Reset puts the Wi-Fi state file back, points XPNETWORK_WIFI_STATE at it and
 * deletes the settings file, so each test starts from the same files. The other helpers reach
 * private fields and methods by reflection, pump messages until a condition holds, and find and
 * drive the pop-up's two combo boxes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XPNetwork.Tests
{
    /// <summary>
    /// Runs tests on one UI thread, as the program runs, puts a fresh copy of the example Wi-Fi
    /// state and no XPNetwork.ini in place, and gives tests the program's private parts and a
    /// message pump.
    /// </summary>
    internal static class Harness
    {
        public static readonly string StatePath = Path.Combine(Path.GetTempPath(), "xpnetwork-test-wifi-state");
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Harness()
        {
            // The loop blocks on the queue for the life of the process because Work is never
            // completed. Marking the thread as background lets the process exit anyway.
            Thread thread = new Thread(delegate()
            {
                // Code that posts through SynchronizationContext.Current, such as BeginInvoke
                // continuations, then resumes on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in Work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// WinForms under Mono hangs when windows are used from more than one thread.
        /// </summary>
        public static void OnUiThread(Action test)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(delegate
                {
                    try
                    {
                        test();
                    }
                    catch (Exception error)
                    {
                        // The exception is stored, not thrown, so the worker loop survives for
                        // later tests.
                        failure = error;
                    }
                    done.Set();
                });
                // Blocks the test thread until the action ends; an action that never returns hangs
                // the run.
                done.Wait();
            }
            if (failure != null)
            {
                // Keeps the original stack trace, unlike rethrowing with throw failure.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public static void Reset()
        {
            // The overwrite flag discards any changes an earlier test made to the state file.
            File.Copy(Path.Combine(ProductInfo.BaseDirectory, "wifi-state.example"), StatePath, true);
            Environment.SetEnvironmentVariable("XPNETWORK_WIFI_STATE", StatePath);
            // File.Delete does nothing when the file is already absent.
            File.Delete(ProductInfo.ConfigPath);
        }

        public static T Get<T>(object owner, string field)
        {
            // Only fields declared on the owner's runtime type are found. A wrong name makes
            // GetField return null, and the next call throws NullReferenceException.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Call(object owner, string method)
        {
            owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null);
        }

        /// <summary>
        /// Runs the message loop until the condition holds; fails after ten seconds.
        /// </summary>
        public static void PumpUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The check runs before each pump, so a condition that never holds fails the test
                // after about ten seconds.
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                // DoEvents handles pending messages, timers and posted callbacks of the calling
                // thread, so this must run on the UI thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static ComboBox WifiList(NetworkPopup popup)
        {
            // Depends on the wireless list coming before the wired list in the pop-up's Controls
            // order.
            return popup.Controls.OfType<ComboBox>().First();
        }

        public static ComboBox WiredList(NetworkPopup popup)
        {
            return popup.Controls.OfType<ComboBox>().Last();
        }

        public static string[] Texts(ComboBox list)
        {
            return list.Items.Cast<object>().Select(delegate(object item) { return item.ToString(); }).ToArray();
        }

        /// <summary>
        /// Chooses an entry as a user does, raising SelectionChangeCommitted.
        /// </summary>
        public static void Choose(ComboBox list, string text)
        {
            // A missing text gives -1, which clears the selection. The check also rejects index 0,
            // so the first entry can never be chosen.
            list.SelectedIndex = Array.IndexOf(Texts(list), text);
            Assert.True(list.SelectedIndex > 0, text + " is not listed");
            // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
            // protected raiser is invoked by reflection.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(list, new object[] { EventArgs.Empty });
        }
    }
}
