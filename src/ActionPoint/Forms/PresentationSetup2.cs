/*
 * A modal settings dialog whose property grid edits the SessionSettings of the
 * PresentationSettings handed to it; OK and Cancel only set the DialogResult, and Enter and Escape
 * press them.
 */
using System.Drawing;
using System.Windows.Forms;
using Lorvator.Data;

namespace Lorvator.ActionPoint.Forms
{
    /// <summary>
    /// The setup dialog: edits the session settings of its PresentationSettings, closed with OK or
    /// Cancel.
    /// </summary>
    public class PresentationSetup2 : Form
    {
        private readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill };
        private PresentationSettings presentationSettings;

        public PresentationSetup2()
        {
            Text = "Presentation Setup";
            Size = new Size(420, 480);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // The grid is added first, so it docks last and fills whatever space the bottom button
            // strip leaves.
            Controls.Add(grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public PresentationSettings PresentationSettings
        {
            get { return presentationSettings; }
            set
            {
                presentationSettings = value;
                // The grid writes each edit into this SessionSettings object itself as the edit is
                // made, so edits made before Cancel stay on the object; value must not be null.
                grid.SelectedObject = value.SessionSettings;
            }
        }
    }
}
