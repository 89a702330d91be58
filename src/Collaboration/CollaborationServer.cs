/*
 * Hosts a single CommunicationsServer instance over WebHttpBinding at a localhost address built
 * from the port, and relays what that instance reports as events. Start and Stop open and close
 * the host and can each be called again harmlessly. The broadcast methods only flip a flag inside
 * the communications server. CommunicationsServer calls the internal On methods from its own
 * threads, with its lock released, so handlers may call back into it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lorvator.Services.Interfaces;

namespace Lorvator.Collaboration
{
    /// <summary>
    /// Serves the web remotes on webHttp at WebServerURLString. Their calls come back as the
    /// ClientConnected, ClientReconnected and CollaborationEvent events.
    /// </summary>
    public class CollaborationServer
    {
        private readonly int port;
        private readonly CommunicationsServer communicationsServer;
        private WebServiceHost host;

        public CollaborationServer(int port)
        {
            this.port = port;
            // The instance is created once and handed to WebServiceHost as a singleton, which
            // matches its InstanceContextMode.Single, so every remote call reaches this same
            // object and its state.
            communicationsServer = new CommunicationsServer(this);
        }

        public event CollaborationEventHandler CollaborationEvent;

        public event ClientConnectedHandler ClientConnected;

        public event ClientConnectedHandler ClientReconnected;

        public CommunicationsServer CommunicationsServer
        {
            get { return communicationsServer; }
        }

        public string WebServerURLString
        {
            get { return "http://localhost:" + port + "/"; }
        }

        public void Start()
        {
            // A second Start while a host is open does nothing.
            if (host != null)
                return;

            var webHost = new WebServiceHost(communicationsServer, new Uri(WebServerURLString));
            // The empty relative address puts the endpoint at the base URL itself.
            webHost.AddServiceEndpoint(typeof(ILorvatorQVRClient), new WebHttpBinding(), "");
            webHost.Open();
            // host is only set after Open succeeds, so a failed Open leaves it null and Start can
            // be tried again.
            host = webHost;
        }

        public void Stop()
        {
            if (host == null)
                return;

            try
            {
                // Close can throw, for example when the host has faulted; Abort then tears it down
                // without a graceful shutdown.
                host.Close();
            }
            catch (Exception)
            {
                host.Abort();
            }

            // Cleared in both cases, so a later Start builds a new host.
            host = null;
        }

        public void StartServiceBroadcast()
        {
            // Reaches the remotes as Status.PresentationRunning and moves the status token on.
            communicationsServer.SetBroadcasting(true);
        }

        public void StopServiceBroadcast()
        {
            communicationsServer.SetBroadcasting(false);
        }

        internal void OnCollaborationEvent(CollaborationEventArgs e)
        {
            // Copying the delegate first means a handler that unsubscribes between the null check
            // and the call cannot cause a null call.
            var handler = CollaborationEvent;
            if (handler != null)
                handler(this, e);
        }

        internal void OnClientConnected(ClientConnectedEventArgs e)
        {
            var handler = ClientConnected;
            if (handler != null)
                handler(this, e);
        }

        internal void OnClientReconnected(ClientConnectedEventArgs e)
        {
            var handler = ClientReconnected;
            if (handler != null)
                handler(this, e);
        }
    }
}
