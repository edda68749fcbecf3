// Stand-in for the user at Outlook's screen (under Xvfb nobody sees it): reads and closes each message box the add-in
// shows, and answers each other dialog once through the given action, on the dialog's own thread (an answer that fails
// is noted as a message and closes the dialog).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace OutlookStandIn
{
    public sealed class User : IDisposable
    {
        private readonly Action<Form> _answer;
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly List<string> _messages = new List<string>();
        private readonly Thread _thread;
        private volatile bool _stop;

        public User(Action<Form> answer)
        {
            _answer = answer;
            _thread = new Thread(Watch) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>"caption: text" of each message box shown so far.</summary>
        public string[] Messages { get { lock (_messages) return _messages.ToArray(); } }

        /// <summary>Waits until a message box whose text contains the given text has been shown; returns it or null.</summary>
        public string WaitFor(string text, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                var message = Messages.FirstOrDefault(m => m.Contains(text));
                if (message != null) return message;
            }
            return null;
        }

        private void Watch()
        {
            var textField = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                ?.GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            while (!_stop)
            {
                Thread.Sleep(100);
                Form[] forms;
                try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                foreach (var form in forms.Where(f => f.IsHandleCreated && f.Visible && !_answered.Contains(f)))
                {
                    _answered.Add(form);
                    if (textField != null && textField.DeclaringType.IsInstanceOfType(form))
                    {
                        lock (_messages) _messages.Add(form.Text + ": " + textField.GetValue(form));
                        form.BeginInvoke((Action)form.Close);
                    }
                    else
                        form.BeginInvoke((Action)(() =>
                        {
                            try { _answer(form); }
                            catch (Exception e)
                            {
                                lock (_messages) _messages.Add("Answer failed: " + e);
                                form.Close();
                            }
                        }));
                }
            }
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
        }
    }
}
