using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests
{
    // Answers the modal dialogs (message boxes included) that a call opens on the test's thread.
    // While the call runs, a WinForms timer looks at the top-most open form and hands it to the next
    // step when that step matches it; each step's work is posted to the form, so that a dialog it
    // opens in turn runs its own loop outside the timer. Past the time-out every form still open is
    // closed, so that a test fails instead of hanging.
    //   ModalDialogs d = ModalDialogs.Run(() => form.ShowDialog(),
    //       ModalDialogs.On<MyForm>(f => ModalDialogs.Click(f, "btnOK")), ModalDialogs.MessageBox(DialogResult.OK));
    public sealed class ModalDialogs
    {
        public sealed class Step
        {
            internal Func<Form, bool> Matches;
            internal Action<Form> Act;
        }

        /// <summary>Each form a step acted on, in order.</summary>
        public readonly List<Form> Handled = new List<Form>();
        /// <summary>The text of each message box answered, in order.</summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>Steps that never found their form.</summary>
        public int Pending { get { return steps.Count; } }
        public bool TimedOut { get; private set; }

        private readonly Queue<Step> steps;
        private readonly HashSet<Form> before;
        private readonly HashSet<Form> posted = new HashSet<Form>();
        private DateTime deadline;

        private ModalDialogs(Step[] steps)
        {
            this.steps = new Queue<Step>(steps);
            before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        }

        public static ModalDialogs Run(Action call, params Step[] steps)
        {
            return Run(TimeSpan.FromSeconds(30), call, steps);
        }

        public static ModalDialogs Run(TimeSpan timeout, Action call, params Step[] steps)
        {
            ModalDialogs dialogs = new ModalDialogs(steps);
            dialogs.deadline = DateTime.Now + timeout;
            using (Timer timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += delegate { dialogs.Tick(); };
                timer.Start();
                call();
                timer.Stop();
            }
            return dialogs;
        }

        private void Tick()
        {
            List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !before.Contains(f)).ToList();
            if (DateTime.Now > deadline)
            {
                TimedOut = true;
                for (int i = open.Count - 1; i >= 0; i--)
                    open[i].DialogResult = DialogResult.Cancel;
                return;
            }
            if (open.Count == 0 || steps.Count == 0)
                return;
            Form top = open[open.Count - 1];
            if (!posted.Add(top))
                return; // a look at it is already waiting to run
            top.BeginInvoke((MethodInvoker)delegate
            {
                posted.Remove(top);
                if (steps.Count == 0 || !top.Visible || !steps.Peek().Matches(top))
                    return;
                Step step = steps.Dequeue();
                Handled.Add(top);
                string text = MessageText(top);
                if (text != null)
                    Messages.Add(text);
                step.Act(top);
            });
        }

        private static string MessageText(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return text == null ? null : (string)text.GetValue(form);
        }

        /// <summary>Acts on the next form when it is a T.</summary>
        public static Step On<T>(Action<T> act) where T : Form
        {
            return new Step { Matches = f => f is T, Act = f => act((T)f) };
        }

        /// <summary>Answers the next form when it is a message box, and records its text.</summary>
        public static Step MessageBox(DialogResult answer)
        {
            return new Step { Matches = f => MessageText(f) != null, Act = f => f.DialogResult = answer };
        }

        /// <summary>Closes the next form, whatever it is.</summary>
        public static Step Any()
        {
            return new Step { Matches = f => true, Act = f => f.DialogResult = DialogResult.Cancel };
        }

        /// <summary>A named child control of a form, found at any depth.</summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>Clicks a named button of a form.</summary>
        public static void Click(Form form, string button)
        {
            Find<Button>(form, button).PerformClick();
        }
    }
}
