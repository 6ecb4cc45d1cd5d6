/*
 * Counts steps toward percentage milestones and starts a separate STA thread that runs a WPF
 * dispatcher loop. The constructor stores its events and action name, starts that thread and
 * blocks until the thread signals, so it does not return before the loop's thread is running.
 * Progress reports each milestone once, when the rounded percentage reaches it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DrateVex.UserInterface.Views
{
    public class Launcher
    {
        public struct Progress
        {
            private readonly double _onePercentage;

            public Progress(int total)
            {
                _current = 0;
                // Steps per percent: a total of 200 gives 2.0, so 50 steps make 25 percent.
                _onePercentage = total / 100.0;
                _percentages = 0.0;
                _lastTarget = 0;
            }

            public void Inc()
            {
                _current++;
                _percentages = _current / _onePercentage;
            }

            public bool Check(IEnumerable<int> targets, Action<int> reporting)
            {
                // Rounding to a whole number means a target matches only when it equals the
                // rounded percentage. Since _lastTarget starts at 0, a target of 0 is never
                // reported.
                var value = Math.Round(_percentages, MidpointRounding.ToEven);
                foreach (var target in targets)
                {
                    if (target == _lastTarget) continue;
                    if (Math.Abs(target - value) >= 0.1) continue;
                    // Remembering the target makes a repeat call at the same percentage skip it
                    // and return false.
                    _lastTarget = target;
                    reporting?.Invoke(target);
                    return true;
                }

                return false;
            }

            private int _current;
            private double _percentages;
            private int _lastTarget;

        }

        private readonly ManualResetEvent _actionCompletedEvent;
        private readonly ManualResetEvent _reportWindowClosedEvent;
        private string _actionName;
        private ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private ManualResetEvent _closeEvent = new ManualResetEvent(false);
        public Launcher(ManualResetEvent actionCompletedEvent, ManualResetEvent reportWindowClosedEvent,
            string actionName, IntPtr currentWindowIntPtr)
        {
            _actionCompletedEvent = actionCompletedEvent;
            _reportWindowClosedEvent = reportWindowClosedEvent;
            _actionName = actionName;
            StartUiThread(() =>
            {
                // The event is set just before Dispatcher.Run blocks this thread, which releases
                // the constructor's wait.
                _resetEvent.Set();
                Dispatcher.Run();
            });

            _resetEvent.WaitOne();
        }

        public static Thread StartUiThread(Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception) { }
            });
            thread.Name = "LiveReportWindowThread";
            // A background thread does not keep the process alive once Excel closes.
            thread.IsBackground = true;
            // WPF windows need a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }
    }
}
