// Stand-in for the chart and game renderer (the product drew these with a Flash player): a plain
// window that shows, as text, the chart data or the ranking the player hands it.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Lorvator.ActionPoint
{
    public class ChartRendererWindow : Form
    {
        private readonly Label content = new Label();

        public ChartRendererWindow()
        {
            Size = new Size(320, 240);
            content.Dock = DockStyle.Fill;
            Controls.Add(content);
        }

        /// <summary>
        /// Shows each child of data as "label: value", under a caption taken from its attributes.
        /// </summary>
        public void ShowData(XElement data)
        {
            Text = data.Name.LocalName + " " + string.Join(" ", data.Attributes().Select(a => a.Name + "=" + a.Value));
            content.Text = string.Join("\n", data.Elements().Select(e => (string)e.Attribute("Label") + ": " + (string)e.Attribute("Value")));
            Show();
        }
    }
}
