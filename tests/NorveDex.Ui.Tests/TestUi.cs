using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms state (theme, Idle hook, open forms) is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorveDex.Ui.Tests
{
    internal static class TestUi
    {
        /// <summary>
        /// Pumps the message loop for a short while. DoEvents never raises Idle on Mono, so each
        /// round raises it as a message loop does once its queue is empty.
        /// </summary>
        public static void Pump(int rounds = 10)
        {
            for (int i = 0; i < rounds; i++)
            {
                Application.DoEvents();
                Application.RaiseIdle(EventArgs.Empty);
                Thread.Sleep(10);
            }
        }

        /// <summary>Pumps until the condition holds or about two seconds pass.</summary>
        public static bool PumpUntil(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Pump(1);
            return done();
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true)[0];
        }
    }
}
