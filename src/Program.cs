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

            NotifyIcon trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = service.StatusToolTip, Visible = true };
            service.ServiceStateChanged += (sender, e) => trayIcon.Text = service.StatusToolTip;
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
