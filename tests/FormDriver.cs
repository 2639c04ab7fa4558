using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using IxneLix;
using Xunit;

namespace PrivivexReaderTests
{
    /// <summary>
    /// Runs Form1 shown on a thread of its own, as Program.Main does, clicks its controls and keeps
    /// the text of every message box it shows, closing the box as a user would.
    /// </summary>
    internal sealed class FormDriver
    {
        public Form1 Form { get; private set; }
        public List<string> Messages { get; } = new List<string>();

        public static void Run(Action<FormDriver> test)
        {
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                var driver = new FormDriver();
                try
                {
                    // The timer also ticks inside MessageBox.Show's modal loop.
                    using (var closer = new System.Windows.Forms.Timer { Interval = 20 })
                    {
                        closer.Tick += (sender, e) => driver.CloseMessageBoxes();
                        closer.Start();
                        driver.Form = new Form1();
                        driver.Form.Show();
                        test(driver);
                    }
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    if (driver.Form != null && !driver.Form.IsDisposed) driver.Form.Close();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "Form1 hung");
            failure?.Throw();
        }

        public T Field<T>(string name) => (T)Field(Form, name);

        public static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        public void Click(string button) => Field<Button>(button).PerformClick();

        public bool Enabled(string control) => Field<Control>(control).Enabled;

        /// <summary>Pumps the form's messages until the condition holds, for up to ten seconds.</summary>
        public void WaitUntil(Func<bool> condition, string what)
        {
            for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(10))
            {
                Application.DoEvents();
                if (condition()) return;
            }
            Assert.True(condition(), "timed out waiting until " + what);
        }

        public void Search() => Click("btnSearch");

        public void Connect()
        {
            Search();
            Click("btnConnect");
        }

        private void CloseMessageBoxes()
        {
            // Mono's message box is a Form that keeps its text in msgbox_text.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                Messages.Add((string)Field(box, "msgbox_text"));
                box.Close();
            }
        }
    }
}
