/*
 * Checks the tray service from outside: the SOAP endpoint over net.tcp with duplex callbacks, the
 * REST endpoint over HTTP, who holds the host across application IDs, and commands dropped as
 * files into the local Lorvator folder. StartTests takes the shared fixture directly, without
 * deriving from TrayTest, and checks the state the started tray leaves; the other classes derive
 * from TrayTest. Callback objects collect the events the service calls back with, and WaitFor or a
 * fixed sleep gives delivery time before the assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Lorvator.Data;
using Lorvator.Services;
using Lorvator.Shared;
using Xunit;

namespace Lorvator.Tests
{
    /// <summary>
    /// Classes in the "Tray" collection share one TrayFixture instance and run one at a time under
    /// xUnit.
    /// </summary>
    [Collection("Tray")]
    public class StartTests
    {
        private readonly TrayFixture tray;

        public StartTests(TrayFixture tray)
        {
            this.tray = tray;
        }

        /// <summary>
        /// Both endpoints must report an unknown application ID as Available, the running session
        /// must be normal and idle with ID "7", and the LorvatorSession.Active file must exist
        /// under local application data.
        /// </summary>
        [Fact]
        public void TheStartedTrayAnswersOnBothEndpointsAndRunsATraySession()
        {
            Callback callback = new Callback();
            ILorvatorService soap = SoapTests.Connect(callback);
            Assert.True(soap.IsTrayStarted());
            Assert.Equal(ServiceState.Available, soap.GetState(Guid.NewGuid()));
            Assert.Contains(">Available<", TrayTest.Http("GET", TrayFixture.Rest + "GetState_REST?applicationID=" + Guid.NewGuid()));
            PresentationStatus status = soap.GetPresentationStatus();
            Assert.Equal(PresentationState.Normal | PresentationState.Idle, status.PresentationState);
            Assert.Equal("7", status.SessionID);
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvator", "LorvatorSession.Active")));
        }
    }

    public class SoapTests : TrayTest
    {
        public SoapTests(TrayFixture tray) : base(tray) { }

        /// <summary>
        /// The duplex factory wraps the callback in an InstanceContext so the service can call back
        /// into it; security is switched off.
        /// </summary>
        public static ILorvatorService Connect(Callback callback)
        {
            // Opened at once: Mono's listener waits for one connection's preamble before it reads the next.
            ILorvatorService channel = new DuplexChannelFactory<ILorvatorService>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None), TrayFixture.Soap).CreateChannel();
            ((ICommunicationObject)channel).Open();
            return channel;
        }

        /// <summary>
        /// The subscriber must see Start then Stop, and a stop made through the service is not
        /// marked user-initiated. After Unsubscribe another start must bring no event within half a
        /// second, leaving the list at Start,Stop.
        /// </summary>
        [Fact]
        public void ASubscriberHearsStartAndStopUntilItUnsubscribes()
        {
            Callback callback = new Callback();
            ILorvatorService soap = Connect(callback);
            soap.Subscribe();
            soap.IsTrayStarted();
            Ui(() => Service.StartPresentation(App, new PresentationSettings()));
            Ui(() => Service.StopPresentation(App));
            WaitFor(() => callback.Of<PresentationEventArgs>().Count == 2);
            Assert.Equal(new[] { PresentationCommand.Start, PresentationCommand.Stop }, callback.Of<PresentationEventArgs>().Select(e => e.Command).ToArray());
            Assert.False(((StopEventArgs)callback.Of<PresentationEventArgs>()[1].Value).UserInitiated);

            soap.Unsubscribe();
            soap.IsTrayStarted();
            Ui(() => Service.StartPresentation(App, new PresentationSettings()));
            Thread.Sleep(500);
            Assert.Equal("Start,Stop", string.Join(",", callback.Of<PresentationEventArgs>().Select(e => e.Command)));
        }

        [Fact]
        public void ASubscriberGoneWithoutUnsubscribingIsSkipped()
        {
            // Aborting drops this subscriber's connection without unsubscribing; the live
            // subscriber must still get the Start of the tray session the release begins, and host
            // requests must keep working for a new ID and then for App.
            ILorvatorService gone = Connect(new Callback());
            gone.Subscribe();
            gone.IsTrayStarted();
            ((ICommunicationObject)gone).Abort();
            // Mono's listener resets or never answers a connection that comes while it takes an abort
            Thread.Sleep(500);
            Callback live = new Callback();
            ILorvatorService soap = Connect(live);
            soap.Subscribe();
            soap.IsTrayStarted();
            Thread.Sleep(500);

            Ui(() => Service.ReleaseHost(App));
            WaitFor(() => live.Of<PresentationEventArgs>().Any(e => e.Command == PresentationCommand.Start));
            Guid other = Guid.NewGuid();
            Assert.Equal(ServiceState.Exclusive, Ui(() => Service.RequestHost(other, Me, ServiceAccessMode.Exclusive)));
            Ui(() => Service.ReleaseHost(other));
            soap.Unsubscribe();
            Assert.Equal(ServiceState.Exclusive, Ui(() => Service.RequestHost(App, Me, ServiceAccessMode.Exclusive)));
        }
    }

    public class HostTests : TrayTest
    {
        public HostTests(TrayFixture tray) : base(tray) { }

        /// <summary>
        /// App already holds the host, so another ID gets Locked, and that ID's release does not
        /// free App's hold.
        /// </summary>
        [Fact]
        public void TheFirstCallerHoldsTheHostUntilItReleasesIt()
        {
            Guid other = Guid.NewGuid();
            Assert.Equal(ServiceState.Locked, Ui(() => Service.RequestHost(other, "other.exe", ServiceAccessMode.Exclusive)));
            Ui(() => Service.ReleaseHost(other));
            Assert.Equal(ServiceState.Exclusive, Service.GetState(App));

            // The tray session that a release starts takes the settings file's imported list.
            string file = Path.Combine(Lorvator.ActionPoint.ActionPoint.AssemblyDirectory, PresentationSettings.DefaultFileName);
            PresentationSettings imported = PresentationSettings.FromDefaultFile();
            imported.SessionSettings.ParticipantListType = ParticipantListType.ImportedList;
            imported.SessionSettings.ParticipantList = new ParticipantList { Participants = { new Participant { ParticipantID = "ann" } } };
            // The shipped settings file is backed up and rewritten with an imported list holding
            // only "ann", and the finally block restores it.
            File.Copy(file, file + ".shipped", true);
            try
            {
                using (FileStream stream = File.Create(file))
                    new DataContractSerializer(typeof(PresentationSettings)).WriteObject(stream, imported);
                Ui(() => Service.ReleaseHost(App));
            }
            finally
            {
                File.Copy(file + ".shipped", file, true);
            }
            // The tray session that the release started takes ann as its only participant, and the
            // host is free again for other callers.
            Assert.Equal("ann", Player.Student_Class.Participants.Single().ParticipantID);
            Assert.Equal(ServiceState.Available, Service.GetState(other));
            Assert.Equal(PresentationState.Normal | PresentationState.Idle, Service.GetPresentationStatus().PresentationState);

            // Asking with AllowSpontaneous gives the holder ExclusiveAllowSpontaneous, after which
            // a second caller asking for exclusive access gets SpontaneousOnly.
            Assert.Equal(ServiceState.ExclusiveAllowSpontaneous, Ui(() => Service.RequestHost(App, Me, ServiceAccessMode.AllowSpontaneous)));
            Assert.Equal(ServiceState.SpontaneousOnly, Ui(() => Service.RequestHost(other, "other.exe", ServiceAccessMode.Exclusive)));
        }

        /// <summary>
        /// The hold is taken under a process name that is not running, so App first sees Locked and
        /// is expected to see Available once the owner is found gone.
        /// </summary>
        [Fact]
        public void TheHostIsReleasedWhenTheOwnersProcessIsGone()
        {
            Ui(() => Service.ReleaseHost(App));
            Ui(() => Service.RequestHost(Guid.NewGuid(), "no-such-process.exe", ServiceAccessMode.Exclusive));
            Assert.Equal(ServiceState.Locked, Service.GetState(App));
            WaitFor(() => Service.GetState(App) == ServiceState.Available, 5);
        }
    }

    public class RestTests : TrayTest
    {
        public RestTests(TrayFixture tray) : base(tray) { }

        /// <summary>
        /// Builds a wrapped REST body: the operation element in the service's namespace holds the
        /// parameter element, which binds prefix a to the Lorvator.Data data contract namespace for
        /// the members in dataContractXml. Body("Op", "q", "&lt;a:Answer&gt;B&lt;/a:Answer&gt;")
        /// gives &lt;Op …&gt;&lt;q …&gt;&lt;a:Answer&gt;B&lt;/a:Answer&gt;&lt;/q&gt;&lt;/Op&gt;.
        /// </summary>
        private static string Body(string operation, string parameter, string dataContractXml)
        {
            return "<" + operation + " xmlns=\"http://lorvator.com\"><" + parameter + " xmlns:a=\"http://schemas.datacontract.org/2004/07/Lorvator.Data\">"
                + dataContractXml + "</" + parameter + "></" + operation + ">";
        }

        [Fact]
        public void RestOperationsAnswerAsTheirSoapTwins()
        {
            Ui(() => Service.ReleaseHost(App));
            string app = "applicationID=" + App;
            Assert.Contains(">Exclusive<", Http("GET", TrayFixture.Rest + "RequestHost_REST?" + app + "&applicationName=" + Me + "&mode=Exclusive"));
            Http("POST", TrayFixture.Rest + "StartPresentation_REST?" + app,
                Body("StartPresentation_REST", "settings", "<a:SessionSettings><a:SessionID>9</a:SessionID></a:SessionSettings>"));
            // The members are listed alphabetically, Answer, QuestionID, QuestionText,
            // SlideNumber, which is the order DataContractSerializer expects by default.
            Http("POST", TrayFixture.Rest + "PoseQuestion_REST?" + app,
                Body("PoseQuestion_REST", "q", "<a:Answer>B</a:Answer><a:QuestionID>1</a:QuestionID><a:QuestionText>Which?</a:QuestionText><a:SlideNumber>4</a:SlideNumber>"));

            // A question sent with only a plain answer is expected to be worth one point.
            Assert.Equal(1, Player.CurrentQuestion.AdvancedAnswer.SinglePointValue);
            string status = Http("GET", TrayFixture.Rest + "GetPresentationStatus_REST");
            Assert.Contains("<PresentationState>Posing Normal</PresentationState>", status);
            Assert.Contains("<SessionID>9</SessionID>", status);
            // The 4 returned is the slide number sent with question 1.
            Assert.Contains(">4<", Http("GET", TrayFixture.Rest + "QuestionAlreadyRecorded_REST?" + app + "&questionID=1"));
            Http("GET", TrayFixture.Rest + "HideToolbars_REST?" + app + "&lorvatorBar=true&pickform=true");
            Assert.False(Ui(() => Player.LorvatorToolbar.Visible || Player.LorvatorToolbar.InvokeRequired));
            Assert.Contains("Which?", Http("GET", TrayFixture.Rest + "GetLatestData_REST?" + app));
            Http("POST", TrayFixture.Rest + "StopQuestion_REST?" + app, "<StopQuestion_REST xmlns=\"http://lorvator.com\"/>");
            Assert.Contains("Idle Normal", Http("GET", TrayFixture.Rest + "GetPresentationStatus_REST"));
            Http("GET", TrayFixture.Rest + "ReleaseHost_REST?" + app);
            Assert.Equal(ServiceState.Available, Service.GetState(App));
        }
    }

    public class CommandFileTests : TrayTest
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvator");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test here begins by releasing the
        /// host.
        /// </summary>
        public CommandFileTests(TrayFixture tray) : base(tray)
        {
            Ui(() => Service.ReleaseHost(App));
        }

        private static void Drop(string command, string attributes, string text)
        {
            Drop("<LorvatorCommand Command=\"" + command + "\" " + attributes + ">" + text + "</LorvatorCommand>");
        }

        /// <summary>
        /// Writes the command file, waits until it is gone, then pauses 300 ms before the test
        /// checks the result.
        /// </summary>
        private static void Drop(string xml)
        {
            string path = Path.Combine(Folder, "LorvatorCommand.tray");
            File.WriteAllText(path, xml);
            WaitFor(() => !File.Exists(path));
            Thread.Sleep(300);
        }

        [Fact]
        public void CommandFilesRunTheirCommandsAndABadOneDoesNothing()
        {
            string app = "ApplicationID=\"" + App + "\"";
            // The tray session's toolbar is kept so that it can be checked after RequestHost,
            // which is expected to hide it.
            Lorvator.ActionPoint.LorvatorToolbar traySessionToolbar = Player.LorvatorToolbar;
            Drop("RequestHost", app, Me);
            Assert.Equal(ServiceState.ExclusiveAllowSpontaneous, Service.GetState(App));
            Assert.False(Ui(() => traySessionToolbar.Visible));
            Ui(() => Service.StartPresentation(App, new PresentationSettings()));

            // The attributes set the question's ID, slide, type and answer, and the element's text
            // becomes its question text.
            Drop("PoseQuestion", app + " QuestionID=\"2\" SlideNumber=\"5\" Type=\"TrueFalse\" Answer=\"T\"", "Is the sky blue?");
            Question posed = Player.CurrentQuestion;
            Assert.Equal(new object[] { 2, 5, QuestionType.TrueFalse, "T", "Is the sky blue?" },
                new object[] { posed.QuestionID, posed.SlideNumber, posed.Type, posed.Answer, posed.QuestionText });
            Assert.True(Player.IsPosing);

            Drop("ShowChart", app, "true");
            WaitFor(() => Ui(() => System.Windows.Forms.Application.OpenForms.OfType<Lorvator.ActionPoint.ChartRendererWindow>().Any()));
            // Neither a command with an ApplicationID that is no GUID nor an element without a
            // Command attribute may change anything, so the question is still posed afterwards.
            Drop("StopQuestion", "ApplicationID=\"not-a-guid\"", "");
            Drop("<LorvatorCommand " + app + " />");
            Assert.True(Player.IsPosing);
            Drop("StopQuestion", app, "");
            Assert.False(Player.IsPosing);

            Drop("StopPresentation", app, "");
            Assert.Equal(PresentationState.None, Service.GetPresentationStatus().PresentationState);
            Drop("ReleaseHost", app, "");
            Assert.Equal(ServiceState.Available, Service.GetState(App));
        }
    }
}
