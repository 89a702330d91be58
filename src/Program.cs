using System;
using System.Drawing;
using System.ServiceModel;
using System.Windows.Forms;

namespace Lorvator.Services
{
    /// <summary>
    /// The tray program: hosts the one LorvatorService on the endpoints of its configuration file,
    /// starts the tray session and shows the tray icon.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Start();
            Application.Run();
        }

        /// <summary>
        /// Everything the program does before its message loop, on the calling (UI) thread.
        /// </summary>
        public static LorvatorService Start()
        {
            LorvatorService service = new LorvatorService();
            ServiceHost host = new ServiceHost(service);
            host.Open();
            service.TrayStarted = true;
            service.FileDropStart();
            service.StartPresentation(LorvatorService.ServiceID, null);

            // A tray icon's text holds 63 characters, so the whole status also shows as its balloon
            // on a click.
            NotifyIcon trayIcon = new NotifyIcon { Icon = SystemIcons.Application, BalloonTipTitle = "Lorvator Tray", Visible = true };
            EventHandler refreshToolTip = (sender, e) =>
            {
                string toolTip = service.StatusToolTip ?? string.Empty;
                trayIcon.Text = toolTip.Length > 63 ? toolTip.Substring(0, 63) : toolTip;
                trayIcon.BalloonTipText = toolTip;
            };
            refreshToolTip(null, EventArgs.Empty);
            service.ServiceStateChanged += refreshToolTip;
            trayIcon.MouseClick += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left && trayIcon.BalloonTipText.Length > 0)
                    trayIcon.ShowBalloonTip(5000);
            };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Opening += (sender, e) => service.TrayMenuOpening();
            menu.Closed += (sender, e) => service.TrayMenuClosed();
            menu.Items.Add("Exit", null, (sender, e) =>
            {
                service.StopPresentation();
                host.Close();
                trayIcon.Visible = false;
                Application.Exit();
            });
            trayIcon.ContextMenuStrip = menu;
            return service;
        }
    }
}
