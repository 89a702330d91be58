/*
 * A small fixed-size progress dialog with a caption line, a progress bar and a Cancel button that
 * can be hidden; the owner sets the range with Setup before moving the bar with Value, and Label
 * sets both the caption line and the window title.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorvator.ActionPoint.Forms.PopUps
{
    public class ProgressForm : Form
    {
        private readonly Label label = new Label { Dock = DockStyle.Top };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top };
        /// <summary>
        /// Clicking it closes a form shown with ShowDialog with DialogResult.Cancel; the form runs
        /// no cancel logic of its own.
        /// </summary>
        private readonly Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };

        public ProgressForm()
        {
            Size = new Size(360, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Docked controls are laid out from the last one added, so the label ends up topmost,
            // the bar under it and Cancel along the bottom.
            Controls.Add(cancel);
            Controls.Add(progressBar);
            Controls.Add(label);
        }

        public void ShowCancelButton(bool show)
        {
            cancel.Visible = show;
        }

        public void Label(string text)
        {
            label.Text = text;
            Text = text;
        }

        public void Setup(int minimum, int maximum)
        {
            progressBar.Minimum = minimum;
            progressBar.Maximum = maximum;
        }

        /// <summary>
        /// ProgressBar.Value throws when given a value outside Minimum..Maximum, so Setup must
        /// first set a range that holds every value passed here.
        /// </summary>
        public void Value(int value)
        {
            progressBar.Value = value;
        }
    }
}
