using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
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
            host.Description.Behaviors.Add(new UiThreadBehavior());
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

    /// <summary>
    /// Runs every service operation on the thread that opens the host, as WCF does for a host
    /// opened on a UI thread (UseSynchronizationContext). Mono's WCF leaves operations on pool
    /// threads, where the player's windows would have no message loop.
    /// </summary>
    internal class UiThreadBehavior : IServiceBehavior
    {
        private readonly Control ui = new Control();

        public UiThreadBehavior()
        {
            ui.CreateControl();
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        operation.Invoker = new UiThreadInvoker(operation.Invoker, ui);
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        private class UiThreadInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker invoker;
            private readonly Control ui;

            public UiThreadInvoker(IOperationInvoker invoker, Control ui)
            {
                this.invoker = invoker;
                this.ui = ui;
            }

            public bool IsSynchronous
            {
                get { return true; }
            }

            public object[] AllocateInputs()
            {
                return invoker.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                object[] results = null;
                OperationContext context = OperationContext.Current;
                object result = ui.Invoke((Func<object>)(() =>
                {
                    using (new OperationContextScope(context))
                        return invoker.Invoke(instance, inputs, out results);
                }));
                outputs = results;
                return result;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
