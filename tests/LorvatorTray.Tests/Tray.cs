/*
 * Starts the tray program through Program.Start on a dedicated STA background thread with a
 * WinForms message loop, and marshals test calls onto that thread through Invoke on a hidden
 * Control. The constructor blocks until Service is assigned, so tests never see it unset. The
 * "Tray" collection shares one fixture across the test classes in it, and xUnit runs those classes
 * one at a time. Each TrayTest takes the host exclusively under a new Guid and releases it in
 * Dispose. Callback records service events for later inspection, and there are helpers for raw
 * HTTP requests and for polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Lorvator.ActionPoint;
using Lorvator.Collaboration;
using Lorvator.Services;
using Lorvator.Shared;
using Xunit;

namespace Lorvator.Tests
{
    /// <summary>
    /// The tray program as Main starts it, on a UI thread of its own with a message loop.
    /// </summary>
    public class TrayFixture : IDisposable
    {
        /// <summary>
        /// Addresses for the service over net.tcp, its REST endpoint over HTTP, and the
        /// collaboration endpoint.
        /// </summary>
        public const string Soap = "net.tcp://localhost:18081/LorvatorService";
        public const string Rest = "http://localhost:18082/LorvatorService/rest/";
        public const string Collaboration = "http://localhost:18083/";
        public LorvatorService Service;
        private Control ui;

        public TrayFixture()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                ui = new Control();
                // CreateControl gives the control a handle on this thread, which Invoke needs in
                // order to marshal calls here.
                ui.CreateControl();
                Service = Program.Start();
                // Ready is set before Application.Run, so Invoke calls made right away wait in the
                // queue until the loop starts pumping.
                ready.Set();
                Application.Run();
            });
            // WinForms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test process exit even if the loop is never stopped.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }

        public T Ui<T>(Func<T> call)
        {
            // Control.Invoke returns object, so the result is cast back, and exceptions thrown
            // inside the call surface at the caller.
            return (T)ui.Invoke(call);
        }

        public void Ui(Action call)
        {
            ui.Invoke(call);
        }

        public void Dispose()
        {
            // ExitThread ends the message loop and must run on the UI thread, so it goes through
            // Ui.
            Ui(() => Application.ExitThread());
        }
    }

    [CollectionDefinition("Tray")]
    public class TrayCollection : ICollectionFixture<TrayFixture>
    {
    }

    public class Callback : ILorvatorServiceCallback
    {
        /// <summary>
        /// Every access locks the list.
        /// </summary>
        public readonly List<object> Events = new List<object>();

        public void OnPresentationEvent(PresentationEventArgs args) { lock (Events) Events.Add(args); }

        public void OnLorvatorToolbarEvent(LorvatorToolbarStatusEventArgs args) { lock (Events) Events.Add(args); }

        public void OnCollaborationEvent(CollaborationEventArgs args) { lock (Events) Events.Add(args); }

        /// <summary>
        /// Returns a filtered copy, so callers can enumerate it while events keep arriving.
        /// </summary>
        public List<T> Of<T>() { lock (Events) return Events.OfType<T>().ToList(); }
    }

    /// <summary>
    /// Each test takes the host as an application of this process and releases it at the end.
    /// </summary>
    [Collection("Tray")]
    public abstract class TrayTest : IDisposable
    {
        protected readonly TrayFixture Tray;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own application id.
        /// </summary>
        protected readonly Guid App = Guid.NewGuid();

        /// <summary>
        /// The name of this process as the host's owner watch finds it (Mono names a process after
        /// its assembly).
        /// </summary>
        protected static readonly string Me = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";

        protected TrayTest(TrayFixture tray, ServiceAccessMode mode = ServiceAccessMode.Exclusive)
        {
            Tray = tray;
            // Exclusive expects ServiceState.Exclusive and any other mode expects
            // ExclusiveAllowSpontaneous, so a test fails in its constructor if the host is not
            // granted.
            Assert.Equal(mode == ServiceAccessMode.Exclusive ? ServiceState.Exclusive : ServiceState.ExclusiveAllowSpontaneous,
                Tray.Ui(() => Tray.Service.RequestHost(App, Me, mode)));
        }

        protected LorvatorService Service { get { return Tray.Service; } }

        protected void Ui(Action call) { Tray.Ui(call); }

        protected T Ui<T>(Func<T> call) { return Tray.Ui(call); }

        /// <summary>
        /// The service's private player, for what no operation reports.
        /// </summary>
        protected PresentationPlayer Player
        {
            // Reads the private field "player" by reflection, and renaming that field makes
            // GetField return null, which throws here.
            get { return (PresentationPlayer)typeof(LorvatorService).GetField("player", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Service); }
        }

        public static string Http(string method, string url, string body = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Timeout is in milliseconds, so this is 20 seconds.
            request.Timeout = 20000;
            // Only POST writes a body, and a null body is sent as empty.
            if (method == "POST")
            {
                request.ContentType = "application/xml";
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write(body ?? string.Empty);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Polls every 100 ms for up to seconds × 10 tries (10 seconds gives 100 tries), then
            // the assert checks the condition once more.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public virtual void Dispose()
        {
            // Releases the host under the same App id that the constructor requested it with.
            Ui(() => Service.ReleaseHost(App));
        }
    }
}
