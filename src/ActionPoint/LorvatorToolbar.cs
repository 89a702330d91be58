/*
 * A topmost tool window shows a status line and one button per LorvatorToolBarButton value, and a
 * click raises LorvatorToolBarEvent carrying that value. StartTimer runs a one-second countdown
 * that redraws the last status with the seconds left and raises TimerEvent when the count reaches
 * zero. The proxy subclass never shows its window and passes each status on to its
 * PresentationPlayer instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lorvator.ActionPoint
{
    /// <summary>
    /// The presenter toolbar: a small window with the question timer, the status and a button for
    /// each toolbar command.
    /// </summary>
    public class LorvatorToolbar : Form
    {
        private readonly Label status = new Label();
        /// <summary>
        /// A System.Timers timer raises Elapsed on a thread-pool thread, not on the UI thread;
        /// UpdateStatus allows for this.
        /// </summary>
        private readonly System.Timers.Timer countdown = new System.Timers.Timer(1000);
        private int secondsLeft;
        /// <summary>
        /// The last status handed in, kept so that each countdown tick can redraw it with a new
        /// SecondsLeft.
        /// </summary>
        private LorvatorToolbarStatusEventArgs lastStatus = new LorvatorToolbarStatusEventArgs();

        public event EventHandler<LorvatorToolBarEventArgs> LorvatorToolBarEvent;

        /// <summary>
        /// Raised when the question timer runs out.
        /// </summary>
        public event EventHandler TimerEvent;

        public LorvatorToolbar()
        {
            Text = "Lorvator";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            TopMost = true;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            status.AutoSize = true;
            panel.Controls.Add(status);
            foreach (LorvatorToolBarButton button in Enum.GetValues(typeof(LorvatorToolBarButton)))
            {
                // The enum value travels in Tag, so the one shared click handler can tell which
                // command the button stands for.
                Button control = new Button { Text = button.ToString(), Tag = button, AutoSize = true };
                control.Click += (sender, e) => RaiseToolBarEvent((LorvatorToolBarButton)((Control)sender).Tag);
                panel.Controls.Add(control);
            }
            Controls.Add(panel);
            Size = new Size(640, 90);
            countdown.Elapsed += Countdown_Elapsed;
        }

        private void RaiseToolBarEvent(LorvatorToolBarButton button)
        {
            if (LorvatorToolBarEvent != null)
                LorvatorToolBarEvent(this, new LorvatorToolBarEventArgs { Button = button });
        }

        public virtual void ShowToolbar()
        {
            Show();
        }

        public virtual void UpdateStatus(LorvatorToolbarStatusEventArgs e)
        {
            lastStatus = e;
            // This overwrites SecondsLeft on the caller's object, so any value the caller set
            // there is replaced by the countdown's.
            e.SecondsLeft = secondsLeft;
            // Once the window has a handle, BeginInvoke moves the label update to the UI thread,
            // so calls from the countdown thread work; before the handle exists there is nothing
            // to invoke on.
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)delegate { status.Text = e.ToString(); });
            else
                status.Text = e.ToString();
        }

        /// <summary>
        /// Example: StartTimer(3) ticks to 2, then 1, then 0, which stops the timer and raises
        /// TimerEvent about three seconds later; calling it again restarts the count.
        /// </summary>
        public void StartTimer(int seconds)
        {
            secondsLeft = seconds;
            countdown.Start();
        }

        public void StopTimer()
        {
            countdown.Stop();
            secondsLeft = 0;
        }

        private void Countdown_Elapsed(object sender, EventArgs e)
        {
            // Each tick takes off one second. Reaching zero or below ends the countdown before the
            // status is redrawn (StartTimer(0) gives -1 on the first tick), so the final status
            // shows 0.
            secondsLeft--;
            if (secondsLeft <= 0)
            {
                StopTimer();
                if (TimerEvent != null)
                    TimerEvent(this, EventArgs.Empty);
            }
            UpdateStatus(lastStatus);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in the form's components container, so it is disposed here to stop
            // further ticks.
            if (disposing)
                countdown.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The windowless toolbar used when ShowToolbar is off: it shows nothing and hands each status
    /// to the owning application through the player's LorvatorToolbarStatusEvent.
    /// </summary>
    public class LorvatorToolbarProxy : LorvatorToolbar
    {
        private readonly PresentationPlayer player;

        public LorvatorToolbarProxy(PresentationPlayer player)
        {
            this.player = player;
        }

        /// <summary>
        /// Left empty, so the proxy's form is never shown.
        /// </summary>
        public override void ShowToolbar()
        {
        }

        public override void UpdateStatus(LorvatorToolbarStatusEventArgs e)
        {
            // The base still records the status and sets its seconds for the countdown before the
            // player raises it to its host.
            base.UpdateStatus(e);
            player.OnLorvatorToolbarStatus(e);
        }
    }
}
