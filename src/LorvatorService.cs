/*
 * Runs as one shared WCF service object that lets a single client application at a time own a
 * presentation player, while the service itself owns the player between hosts to run a
 * spontaneous-only tray session. Nearly every operation first checks that the caller's application
 * ID equals the current owner, then forwards to the player. Player events and collaboration-server
 * events fan out to the owner's callback channel and to subscribed channels, and collaboration
 * logins are counted against a license-derived limit. A one-second timer releases the host when
 * the owning process exits, and a watched command file offers the same host, question and stop
 * commands.
 */
using System;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text;
using System.IO;
using System.Security.Permissions;
using System.Diagnostics;
using System.Linq;

using System.Drawing;
using System.Timers;
using System.Windows.Forms;

using System.ServiceModel;

using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Shared;
using Lorvator.Collaboration;
using Lorvator.ActionPoint;
using Lorvator.ActionPoint.Forms;
using Lorvator.ActionPoint.Forms.PopUps;
using Lorvator.ActionPoint.VirtualPresentation;
using Lorvator.Remotes;

using LorvatorLicensing.DTO;
using Lorvator.Activation;
using System.Collections.Generic;
using Lorvator.Languages;


namespace Lorvator.Services
{
    /// <summary>
    /// One object serves every session and calls may overlap on different threads, so owner,
    /// player, hostStateChanging and the other fields are shared by all callers at once.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class LorvatorService : IParticipantsManager, ILorvatorService, ILorvatorServiceRest, IResultsManager, ISettingsManager
    {

        /// <summary>
        /// The owner value that means no client application holds the host. GetState reports
        /// Available while owner equals it, and passing it to StartPresentation starts the tray's
        /// own session.
        /// </summary>
        public static Guid ServiceID = new Guid("{A151AB6D-59F9-4cf8-8EAA-C279E3BBE865}");
        /// <summary>
        /// The cap used until SetCollaborationLimit finds a licensed product; it is also the value
        /// of the smallest license tier.
        /// </summary>
        public static int DEFAULT_COLLABORATION_CLIENT_LIMIT = 5;

        /// <summary>
        /// The current cap; HandleClientConnected turns further logins off once the number of
        /// collaborators reaches it.
        /// </summary>
        int collaborationClientLimit = DEFAULT_COLLABORATION_CLIENT_LIMIT;

        /// <summary>
        /// Raised through OnServiceStateChanged only when RequestHost or ReleaseHost changes the
        /// state that GetState reports.
        /// </summary>
        public event EventHandler ServiceStateChanged;

        // Subscribers change on the UI thread while collaboration events, on the collaboration
        // server's threads, send to them, so both sides hold the set's lock.
        HashSet<ILorvatorServiceCallback> m_Callbacks = new HashSet<ILorvatorServiceCallback>(new SessionComparer());

        /// <summary>
        /// Set by RequestHost from the winning caller and forced to AllowSpontaneous by service
        /// sessions and keep-alive releases. It picks between the Exclusive and
        /// ExclusiveAllowSpontaneous states and lets non-owners pose spontaneous questions when it
        /// is not the enum's default.
        /// </summary>
        private ServiceAccessMode serviceMode;
        /// <summary>
        /// Null between sessions, replaced by every StartPresentationSelfPaced, and cleared by a
        /// successful StopPresentation or a release without keep-alive, which is why most
        /// operations check it before use.
        /// </summary>
        private PresentationPlayer player;
        private PresentationSettings presentationSettings;
        private BasePresentation presentation;
        /// <summary>
        /// The ID of the application holding the host, or ServiceID when none does; the owner
        /// checks throughout compare callers against it.
        /// </summary>
        private Guid owner;
        /// <summary>
        /// The owner's process name with its extension stripped. The timer looks processes up by
        /// it, and a null or empty value with owner equal to ServiceID marks the tray session.
        /// </summary>
        private string application;
        private System.Timers.Timer timer;
        /// <summary>
        /// Static, and created on the thread that builds the service; its Invoke and the file
        /// watcher's SynchronizingObject run work on that thread.
        /// </summary>
        private static System.Windows.Forms.Control mainThreadControl;
        /// <summary>
        /// Set for the span of RequestHost and ReleaseHost. A RequestHost that arrives meanwhile
        /// gets Unavailable and a ReleaseHost is ignored.
        /// </summary>
        private bool hostStateChanging;
        /// <summary>
        /// Built by StartServiceSession from the status of the last selected host that reports one.
        /// </summary>
        private string statusToolTip;
        /// <summary>
        /// A command held until the player reports Start while there is no owner channel; it is
        /// then processed once with Guid.Empty and cleared.
        /// </summary>
        private XmlNode firstCommand;

        /// <summary>
        /// RequestHost answers Unavailable until this is set to true.
        /// </summary>
        private bool trayStarted = false;

        /// <summary>
        /// True only while StopPresentation runs; a reentry or a ReleaseHost during that time shows
        /// a warning box but the call still goes on.
        /// </summary>
        bool inStopPresentation = false;

        /// <summary>
        /// The owner's channel, taken in RequestHost and cleared on release. It receives player and
        /// toolbar events first, and the subscriber loops skip it by reference so it is not sent
        /// the same event twice.
        /// </summary>
        ILorvatorServiceCallback ownerCallback = null;

        /// <summary>
        /// Created at most once, by the constructor or by a started presentation that enables
        /// collaboration; a set value is never replaced.
        /// </summary>
        Lorvator.Collaboration.CollaborationServer collaborationServer = null;

        // create a FileWatcher when asked to do so - only works on ".tray" file extension only
        FileSystemWatcher watcher = null;
        /// <summary>
        /// The folder FileDropStart watches for the command file.
        /// </summary>
        string watchPath;

        /// <summary>
        /// Builds the host-less service: the owner is the service itself, the liveness timer is
        /// ready but off, the marshalling control exists, and the collaboration server starts when
        /// the default settings enable it.
        /// </summary>
        public LorvatorService()
        {
            // With no player and owner equal to ServiceID, GetState reports Available from the
            // first call.
            player = null;
            this.owner = LorvatorService.ServiceID;

            // A 1000 ms interval; the timer is enabled only while an outside application owns the
            // host.
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

            // CreateControl makes the window handle now, on the constructing thread, which is the
            // thread Invoke calls from the timer later run on.
            mainThreadControl = new System.Windows.Forms.Control("LorvatorService Control");
            mainThreadControl.CreateControl();

            // The default settings file alone decides whether collaboration starts before any
            // presentation.
            PresentationSettings defaultSettings = PresentationSettings.FromDefaultFile();
            if (defaultSettings.HardwareSettings.CollaborationEnabled)
            {

                this.CreateCollaborationServerAndStart(defaultSettings);
            }
        }

        /// <summary>
        /// Creates and starts the collaboration server only if none exists. The port is read only
        /// on the first call; later calls with other settings keep the first server and its port.
        /// </summary>
        private void CreateCollaborationServerAndStart(PresentationSettings ps)
        {
            if (collaborationServer != null)
                return;

            collaborationServer = new Lorvator.Collaboration.CollaborationServer(ps.HardwareSettings.CollaborationServerPort);

            // Handlers are attached before Start, so events from the first connections reach this
            // object.
            collaborationServer.CollaborationEvent +=
                new Collaboration.CollaborationEventHandler(collaborationServer_CollaborationEvent);
            collaborationServer.ClientConnected +=
                new Collaboration.ClientConnectedHandler(collaborationServer_ClientConnectedEvent);
            collaborationServer.ClientReconnected +=
                new Collaboration.ClientConnectedHandler(collaborationServer_ClientReconnected);

            collaborationServer.Start();
        }

        /// <summary>
        /// Sets the client cap from the largest licensed server tier, checked from 1000 down to 5,
        /// where the first match wins. Example: with both the 500 and the 100 product licensed the
        /// cap is 500; with none licensed the previous cap is kept, 5 at first. Nothing happens
        /// without a server.
        /// </summary>
        private void SetCollaborationLimit()
        {
            if (collaborationServer == null)
                return;

            // A non-null result from HasLicense counts as a licensed product.
            if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer1000) != null)
                collaborationClientLimit = 1000;

            else if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer500) != null)
                collaborationClientLimit = 500;

            else if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer250) != null)
                collaborationClientLimit = 250;

            else if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer100) != null)
                collaborationClientLimit = 100;

            else if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer40) != null)
                collaborationClientLimit = 40;

            else if (LorvatorLicensing.Extensions.LicenseManager.HasLicense(ActivationManager.LicenseManager, Product.ActionPointServer5) != null)
                collaborationClientLimit = 5;

            // The chosen cap is pushed to the communications server, including the unchanged one
            // when no tier matched.
            collaborationServer.CommunicationsServer.ClientLimit = collaborationClientLimit;
        }

        /// <summary>
        /// Stops the collaboration server, if one was created, when the service object is
        /// finalized.
        /// </summary>
        ~LorvatorService()
        {
            if (collaborationServer != null)
                collaborationServer.Stop();

            collaborationServer = null;
        }

        public string StatusToolTip
        {
            get { return statusToolTip; }
            set { statusToolTip = value; }
        }

        public string ApplicationName
        {
            get { return application; }
        }

        public bool TrayStarted
        {
            get { return trayStarted; }
            set { trayStarted = value; }
        }

        /// <summary>
        /// Service-operation form of the TrayStarted property.
        /// </summary>
        public bool IsTrayStarted()
        {
            return TrayStarted;
        }

        /// <summary>
        /// Adds the calling session's channel to the subscribers once. It reads
        /// OperationContext.Current through CurrentCallback, so it only works inside a service
        /// call.
        /// </summary>
        public void Subscribe()
        {
            lock (m_Callbacks)
            {
                ILorvatorServiceCallback callback = CurrentCallback();
                // Contains goes through SessionComparer, so a second Subscribe from the same
                // session adds nothing.
                if (!m_Callbacks.Contains(callback))
                    m_Callbacks.Add(callback);
            }
        }

        /// <summary>
        /// The calling session's callback channel. Mono hands out a new proxy for it on every call,
        /// so the one already kept for the same session is returned.
        /// </summary>
        private ILorvatorServiceCallback CurrentCallback()
        {
            // Mono's proxy for this session, which is used only when no kept channel matches it.
            ILorvatorServiceCallback callback = OperationContext.Current.GetCallbackChannel<ILorvatorServiceCallback>();
            // The owner's channel is searched too, so a session that subscribes after RequestHost
            // gets the very object held in ownerCallback. The fan-out loops rely on this, since
            // they skip the owner by reference: the owner gets each event once, not twice.
            return m_Callbacks.Concat(new[] { ownerCallback }).FirstOrDefault(c => m_Callbacks.Comparer.Equals(c, callback)) ?? callback;
        }

        /// <summary>
        /// A copy of the subscribers, taken under the set's lock, to send to outside it.
        /// </summary>
        private ILorvatorServiceCallback[] Subscribers()
        {
            // Callers iterate the copy, so callbacks that block or throw never run while the lock
            // is held.
            lock (m_Callbacks)
                return m_Callbacks.ToArray();
        }

        /// <summary>
        /// Callback channels are the same when their sessions are: Mono's channel proxies do not
        /// compare equal, not even to themselves.
        /// </summary>
        private class SessionComparer : IEqualityComparer<ILorvatorServiceCallback>
        {
            public bool Equals(ILorvatorServiceCallback x, ILorvatorServiceCallback y)
            {
                // Null on either side is never equal, not even null with null; otherwise channels
                // match on their session ID alone.
                return x != null && y != null && ((IContextChannel)x).SessionId == ((IContextChannel)y).SessionId;
            }

            public int GetHashCode(ILorvatorServiceCallback callback)
            {
                // Hashes the same session ID that Equals compares, which keeps the set's lookups
                // consistent with it.
                return ((IContextChannel)callback).SessionId.GetHashCode();
            }
        }

        /// <summary>
        /// Removes the kept channel for the caller's session; called outside a service operation it
        /// does nothing.
        /// </summary>
        public void Unsubscribe()
        {
            if (OperationContext.Current != null)
            {
                lock (m_Callbacks)
                {
                    ILorvatorServiceCallback callback = CurrentCallback();
                    if (m_Callbacks.Contains(callback))
                        m_Callbacks.Remove(callback);
                }
            }            
        }

        /// <summary>
        /// Gives the host to a caller when the service or that same caller holds it, otherwise
        /// reports how the current owner is locking it. Example: owner A took it with
        /// AllowSpontaneous and B asks: B gets SpontaneousOnly and A keeps the host. In that branch
        /// the mode argument is not read, because serviceMode is still A's.
        /// </summary>
        public ServiceState RequestHost(Guid applicationID, string applicationName, ServiceAccessMode mode)
        {
            if (hostStateChanging || TrayStarted == false)
            {
                return ServiceState.Unavailable;
            }

            hostStateChanging = true;

            // Computed with the previous owner, so a host taken from the service starts from
            // Available.
            ServiceState oldState = GetState(owner);
            ServiceState newState = oldState;

            if (owner == ServiceID)
            {
                // The tray's own session is stopped before the host changes hands; the owner check
                // inside passes because the owner is still ServiceID.
                StopPresentation(LorvatorService.ServiceID);
            }

            if (owner == ServiceID || owner == applicationID)
            {
                serviceMode = mode;
                owner = applicationID;
                // Path.ChangeExtension with null drops the extension, "POWERPNT.EXE" becoming
                // "POWERPNT", the form Process.GetProcessesByName expects in timer_Elapsed.
                application = Path.ChangeExtension(applicationName, null);
                try
                {
                    // wrap in try/catch since this can result in a NullReferenceException
                    // if we are trying to host the service from the same process
                    if (OperationContext.Current != null)
                    {
                        // CurrentCallback returns the kept subscriber object when this session has
                        // already subscribed.
                        ownerCallback = CurrentCallback();
                    }
                }
                catch (Exception)
                {
                }

                if (this.serviceMode == ServiceAccessMode.AllowSpontaneous)
                    newState = ServiceState.ExclusiveAllowSpontaneous;
                else
                    newState = ServiceState.Exclusive;

                // Only an outside application is watched for exit; the service taking its own host
                // keeps the timer off.
                if (owner != LorvatorService.ServiceID)
				{
					timer.Enabled = true;
				}
            }
            else
            {
                if (this.serviceMode == ServiceAccessMode.AllowSpontaneous)
                    newState = ServiceState.SpontaneousOnly;
                else
                    newState = ServiceState.Locked;
            }

            // A repeat request by the current owner with the same mode keeps the state, so no
            // event fires.
            if (newState != oldState)
                OnServiceStateChanged();

            hostStateChanging = false;

            return newState;
        }

        public void ReleaseHost(Guid applicationID)
        {
            ReleaseHost(applicationID, false);
        }

        /// <summary>
        /// Only the owner can release, and not while a host change is running. With keepAlive the
        /// player object stays but is emptied into a spontaneous-only session under the service;
        /// without it the player is stopped, discarded and StartServiceSession builds a new tray
        /// session.
        /// </summary>
        public void ReleaseHost(Guid applicationID, bool keepAlive)
        {
            if (inStopPresentation)
            {
                string message = "Lorvator remote service: You cannot call ReleaseHost immediately after StopPresentation." +
                                  " You can call ReleaseHost instead of StopPresentation, or you can call ReleaseHost in the Presentation.Stop event." +
                                  " Check StopEventArgs.StopWasCancelled to make sure the  StopPresentation was not cancelled.";
                // Only a warning; the release still goes on.
                MessageBox.Show(message,"Lorvator Tray");
            }

            if (owner != applicationID)
                return;

            if (hostStateChanging)
            {
                return;
            }

            hostStateChanging = true;

            ServiceState oldState = GetState(owner);

            // The owner's channel is dropped before the player is stopped.
            ownerCallback = null;

            if (keepAlive)
            {
                // This branch needs an existing player, since it reads the player without a null
                // check.
                if (player.SessionStarted)
                {
                    player.StopQuestion();
                    player.Stop(false, true, false, "", keepAlive);
                }
                serviceMode = ServiceAccessMode.AllowSpontaneous;
                // Default settings, forced to spontaneous-only, become the player's settings, as
                // in StartServiceSession.
                presentationSettings = PresentationSettings.FromDefaultFile();
                presentationSettings.SessionSettings.PresentationType = PresentationType.SpontaneousOnly;
                player.PresentationSettings = presentationSettings;
                // Answers are cleared but the participants stay in the class, so logged-in
                // participants carry over to the service session.
                foreach (Participant participant in player.Student_Class.Participants)
                {
                    participant.Answers.Clear();
                    participant.SpontaneousAnswers.Clear();
                }
                player.Presentations.Clear();
                player.Student_Class.Questions.Clear();
                player.Student_Class.SpontaneousQuestions.Clear();
                player.CurrentQuestion = null;
                player.QuestionNumber = 0;
                // From here the service owns the host again while the same player keeps running.
                owner = ServiceID;
                application = null;
            }
            else
            {
                if (player != null)
                {
                    if (player.SessionStarted)
                    {
                        player.StopQuestion();
                        player.Stop(false, true, false, "", false);
                    }
                    player = null;
                }
                owner = ServiceID;
                application = null;

                // Starts a new tray session, which does nothing when the default settings list no
                // hosts, leaving player null.
                StartServiceSession();
            }

            // Both branches end the liveness polling, since the service now owns the host.
            timer.Enabled = false;

            // After the owner returned to ServiceID this is Available. Example: the service
            // releasing itself goes from Available to Available and raises no event.
            ServiceState newState = GetState(owner);
            if (newState != oldState)
                OnServiceStateChanged();

            hostStateChanging = false;
        }

        /// <summary>
        /// Loads the default settings file and runs the setup dialog on it.
        /// </summary>
        public bool StartPresentationSetup(Guid applicationID, string presentationName)
        {
            if (owner != applicationID)
                return false;

            presentationSettings = PresentationSettings.FromDefaultFile();
            return StartPresentationSetup(applicationID, presentationName, presentationSettings);
        }

        /// <summary>
        /// Shows the setup dialog, topmost and modal, on the given settings. On OK it starts a
        /// session with a blank presentation whose spontaneous questions are processed like normal
        /// ones, and returns true; any other dialog result returns false and starts nothing.
        /// </summary>
        public bool StartPresentationSetup(Guid applicationID, string presentationName, PresentationSettings initialPresentationSettings)
        {
            if (owner != applicationID)
                return false;

            bool started = false;

            presentationSettings = initialPresentationSettings;

            using (PresentationSetup2 setup = new PresentationSetup2())
            {
                // set this so that it is saved to the SessionSettings
                setup.PresentationSettings = presentationSettings;
                // The presentation name is written into the same settings object the dialog edits
                // and the session later runs with.
                setup.PresentationSettings.SessionSettings.PresentationName = presentationName;
                setup.TopMost = true;
                DialogResult result = setup.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // Sessions started from setup always capture screens automatically for the web
                    // clients.
                    setup.PresentationSettings.HardwareSettings.DoAutomaticScreenCaptureForWebQVR = true;

                    // A null list makes StartPresentationSelfPaced use a new blank
                    // BasePresentation.
                    StartPresentationSelfPaced(applicationID, setup.PresentationSettings, null);

                    player.TreatSpontaneousQuestionsAsNormal = true;
                    player.SpontaneousQuestionAction = SpontaneousQuestionAction.AlwaysProcess;
                    started = true;
                }
            }

            return started;
        }

        /// <summary>
        /// The service's own ID starts the tray session from the default file and ignores the given
        /// settings; any other caller runs the self-paced start with no presentations.
        /// </summary>
        public void StartPresentation(Guid applicationID, PresentationSettings settings)
        {
            if (applicationID == ServiceID)
            {
                StartServiceSession();
                return;
            }

            StartPresentationSelfPaced(applicationID, settings, null);
        }

        /// <summary>
        /// Builds and runs a new player for the owner. Order matters: settings and the
        /// collaboration server come first, then the player from zero, one or several
        /// presentations, its participant list and event handlers, then Run, and last the
        /// participant change handler. Failures are traced and may show a message box, and the
        /// session marker file is written only when the tray session starts.
        /// </summary>
        public void StartPresentationSelfPaced(Guid applicationID, PresentationSettings settings, List<BasePresentation> presentations)
        {
            if (owner != applicationID)
                return;

            // A null argument falls back to the default settings file.
            settings = settings ?? PresentationSettings.FromDefaultFile();

            // Creating is skipped when a server already exists, so the first server's port stays.
            if (settings.HardwareSettings.CollaborationEnabled)
                CreateCollaborationServerAndStart(settings);

            // Runs after any creation above, so a new server gets its cap before clients log in.
            SetCollaborationLimit();

            bool started = false;

            try
            {
                presentationSettings = settings;

                // A null or empty list gives a blank presentation the owner fills later with
                // PoseQuestion or InsertQuestion.
                if (presentations == null || presentations.Count == 0)
                {
                    presentation = new BasePresentation();
                    player = new PresentationPlayer(presentation);
                }
                else
                {
                    // Each presentation's question list is copied into its presentation list
                    // before any numbering below.
                    foreach (BasePresentation item in presentations)
                    {
                        item.CopyQuestionListToPresentationList();
                    }

                    // Only self-paced types renumber, and FixupQuestionIDsForSelfPaced then
                    // touches only presentations flagged for it.
                    if (settings.SessionSettings.PresentationType == PresentationType.SelfPaced ||
                        settings.SessionSettings.PresentationType == PresentationType.BothSelfPacedAndLive)
                        FixupQuestionIDsForSelfPaced(presentations);

                    // One presentation becomes this.presentation; with several, the field keeps
                    // whatever it held before and the player gets the whole list.
                    if (presentations.Count == 1)
                    {
                        this.presentation = presentations[0];
                        player = new PresentationPlayer(this.presentation);

                        // DE21627 - only randomize a BasePresentation once, when it's loaded, not when you register a Lorvator Button device
                        if (settings.SessionSettings.RandomizeQuestionOrder)
                            presentation.RandomizeQuestions();
                    }
                    else
                    {
                        // No randomizing is done on this path.
                        List<IPresentation> ipresentations = new List<IPresentation>();
                        foreach (BasePresentation item in presentations)
                        {
                            ipresentations.Add(item);
                        }
                        player = new PresentationPlayer(ipresentations);
                    }
                }

                // An imported list replaces the player's class, and its participants' property
                // changes are routed through the list.
                if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.ImportedList)
                {
                    player.Student_Class = presentationSettings.SessionSettings.ParticipantList;
                    player.Student_Class.SubscribeParticipantPropertyChanges();
                }

                // Handlers are attached before Run, so the Start event reaches
                // player_PresentationEvent.
                player.PresentationEvent += new PresentationEventHandler(player_PresentationEvent);
                player.LorvatorToolbarStatusEvent += new Lorvator.ActionPoint.LorvatorToolbarStatusEventHandler(player_LorvatorToolbarStatusEvent);

                player.CollaborationEvent += new Collaboration.CollaborationEventHandler(player_CollaborationEvent);

                player.PresentationSettings = presentationSettings;

                // Without the visible toolbar, a proxy stands in for it.
                if (presentationSettings.SessionSettings.ShowToolbar == false)
                    player.LorvatorToolbar = new LorvatorToolbarProxy(player);

                // The player's settings are the same object as the settings passed in, so the web
                // server address is set on those too.
                if (collaborationServer != null)
                    player.PresentationSettings.HardwareSettings.CollaborationURL = collaborationServer.WebServerURLString;

                System.Threading.Thread.Sleep(500);

                // started stays false if Run or anything before it throws.
                started = player.Run();

                // Attached only after a Run that did not throw.
                player.Student_Class.ParticipantPropertyChangedEvent += new ParticipantList.ParticipantPropertyChangedEventHandler(Student_Class_ParticipantPropertyChangedEvent);
            }

            catch (System.Threading.ThreadAbortException e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }

            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }

            // No message box for the tray session or when the login screen is on. IsTraySession
            // reads the owner and application, not the ID passed in.
            if (!started && !IsTraySession() && presentationSettings.SessionSettings.ShowLoginScreen == false)
            {
                MessageBox.Show("There was an error starting the presentation. Please contact Lorvator technical support.",
                    "Lorvator Tray");
            }

            // The marker file exists only while the tray's own session runs: an application-owned
            // start, or any failed start, deletes it.
            if (applicationID == ServiceID)
            {
                if (started)
                {
                    LorvatorSessionActive(true);
                    return;
                }
            }

            LorvatorSessionActive(false);
        }

        /// <summary>
        /// Keeps the collaboration server in step with participant changes: a changed collaborating
        /// flag is pushed for the participant's seat, and help requests are cleared at the clients
        /// once the participant no longer requests help.
        /// </summary>
        void Student_Class_ParticipantPropertyChangedEvent(ParticipantList sender, ParticipantPropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsCollaborating":
                    // With no match FirstOrDefault gives the default pair, whose key is null, so a
                    // participant without a seat is skipped.
                    KeyValuePair<string, Participant> keyValuePair = this.player.QVRSeatMap.FirstOrDefault(kvp => kvp.Value.RemoteID == e.Participant.RemoteID);
                    if (keyValuePair.Key != null)
                    {
                        if (this.collaborationServer != null)
                            this.collaborationServer.CommunicationsServer.UpdateParticipantCollaborationStatus(keyValuePair.Key, keyValuePair.Value.IsCollaborating);
                    }
                    break;
                case "RequestingHelp":
                    // Only the change to false sends anything; a new help request is not handled
                    // here.
                    if (!e.Participant.RequestingHelp)
                        this.HandleInstructorClearHelpRequest(new[] { e.Participant.RemoteID });
                    break;
            }
        }

        /// <summary>
        /// Loads each file as a BasePresentation with the progress form showing, then deletes every
        /// listed file and starts with those that loaded. Example: three files with one unreadable
        /// gives two presentations, a bar at 3 of 3, and all three files removed. Nothing loads for
        /// a non-owner.
        /// </summary>
        public void StartPresentationSelfPacedFromFiles(Guid applicationID, PresentationSettings settings, List<string> presentationFiles)
        {
            if (owner != applicationID)
                return;

            ProgressForm progressForm = new Lorvator.ActionPoint.Forms.PopUps.ProgressForm();
            progressForm.ShowCancelButton(false);
            // The text for this ID is used, unless the language is not English and the text still
            // begins with the English wording; then the labelled string is taken instead.
            string loadingMesg = ReadCsv.SharedLocalizer.GetStringID(962);
            if (ReadCsv.IsEnglish == false && loadingMesg.StartsWith("Loading presentations") == true)
            {
                loadingMesg = ReadCsv.SharedLocalizer[Strings.Label.Loading_presentations___];
            }

            progressForm.Label(loadingMesg);
            // The bar runs from 0 to the number of files and moves one step per file.
            progressForm.Setup(0, presentationFiles.Count());
            progressForm.Show();
            progressForm.Value(0);
            progressForm.Refresh();

            List<BasePresentation> presentations = new List<BasePresentation>(presentationFiles.Count());

            int count = 0;
            foreach (string filename in presentationFiles)
            {
                try
                {
                    System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(BasePresentation));
                    using (FileStream fReader = new FileStream(filename, FileMode.Open))
                    {
                        // set quotas on reader for larger files
                        XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                        quotas.MaxArrayLength = int.MaxValue;
                        quotas.MaxStringContentLength = int.MaxValue;

                        System.Xml.XmlDictionaryReader textReader =
                            System.Xml.XmlDictionaryReader.CreateTextReader(fReader, quotas);
                        BasePresentation presentation = (BasePresentation)serializer.ReadObject(textReader);
                        presentations.Add(presentation);
                    }
                }
                catch (Exception e)
                {
                    // An unreadable file is traced and skipped; the others still load.
                    System.Diagnostics.Trace.WriteLine(e.ToString());
                }

                // Failed files count too, so the bar always reaches its end.
                count++;
                progressForm.Value(count);
                progressForm.Refresh();
            }

            // Every listed file is deleted, loaded or not, so the caller gives the files up to
            // this method.
            foreach (string filename in presentationFiles)
            {
                System.IO.File.Delete(filename);
            }

            // The form is gone before the start, which may show its own error box.
            progressForm.Hide();
            progressForm.Dispose();

            StartPresentationSelfPaced(applicationID, settings, presentations);
        }

        /// <summary>
        /// For presentations flagged to number info questions, each question gets its position in
        /// the list, counting comments, while comments keep their own ID. Example: question,
        /// comment, question gives IDs 1, unchanged, 3.
        /// </summary>
        private void FixupQuestionIDsForSelfPaced(List<BasePresentation> presentations)
        {
            int qID;
            foreach (BasePresentation p in presentations)
            {
                if (p.NumberInfoQuestionsInSelfPaced == false)
                    continue;

                qID = 0;
                foreach (Question q in p.Questions)
                {
                    qID++;
                    if (q.Type != QuestionType.IF_Comment)
                        q.QuestionID = qID;
                }
            }
        }

        /// <summary>
        /// Builds the tray's own spontaneous-only session from the default settings: no start/stop,
        /// no login screen and no fixed results file. It returns before creating a player when no
        /// hosts are configured, and the final start only happens while owner is ServiceID.
        /// </summary>
        private void StartServiceSession()
        {
            System.Threading.Thread.Sleep(500);

            serviceMode = ServiceAccessMode.AllowSpontaneous;
            presentationSettings = PresentationSettings.FromDefaultFile();
            presentationSettings.SessionSettings.PresentationType = PresentationType.SpontaneousOnly;
            presentationSettings.SessionSettings.ShowProgressBar = false;

            // With no hosts the settings above are kept but no player is created.
            if (presentationSettings.HardwareSettings.Hosts.Count == 0)
                return;

            // An imported list is kept only when one is present; otherwise the session runs
            // without a participant list.
            if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.ImportedList
                && presentationSettings.SessionSettings.ParticipantList != null)
            {
                if (player != null)
                    player.Student_Class = presentationSettings.SessionSettings.ParticipantList;
            }
            else
            {
                presentationSettings.SessionSettings.ParticipantListType = ParticipantListType.None;
            }
            presentationSettings.SessionSettings.ShowStartStop = false;
            presentationSettings.SessionSettings.ShowLoginScreen = false;
            presentationSettings.SessionSettings.ResultsType = ResultsFileType.UserChooses;
            presentationSettings.SessionSettings.ResultsFile = string.Empty;

            List<IRemoteBase> hosts = presentationSettings.HardwareSettings.GetSelectedHosts();
            StringBuilder sb = new StringBuilder();
            if (hosts != null)
            {
                foreach (IRemoteBase host in hosts)
                {
                    sb.Append(host.SessionID.ToString());
                    sb.Append(";");
                    // Reported True only when OtherHost is nonzero and not both OtherHost and CCA
                    // are 255. Example: OtherHost 255 with CCA 255 gives False, and OtherHost 3
                    // gives True.
                    string otherHostFound = "False";
                    if (host.Status != null)
                    {
                        if (host.Status.OtherHost != 0)
                        {
                            if (host.Status.CCA != 255 || host.Status.OtherHost != 255)
                            {
                                otherHostFound = "True";
                            }
                        }
                        // Overwritten for each host with a status, so the tooltip shows the last
                        // such host; the version is shown with two decimals.
                        statusToolTip = "Session: " + host.SessionID.ToString() + Environment.NewLine +
                        "Channel: " + host.Status.Channel.ToString() + Environment.NewLine +
                        "Signal: " + host.Status.CCA.ToString() + Environment.NewLine +
                        "Other Hosts: " + otherHostFound + Environment.NewLine +
                        "Version: " + host.Version.ToString("F2");
                    }
                }
                if (sb.Length > 0)
                    sb.Remove(sb.Length - 1, 1);
            }

            // StartPresentationSelfPaced returns at once unless the owner is ServiceID, so a
            // session is started only while the service owns the host.
            StartPresentationSelfPaced(LorvatorService.ServiceID, presentationSettings, null);
        }

        /// <summary>
        /// Creates the marker file when pActive is true and it is missing, and deletes it when
        /// false. Any failure, such as a missing folder, ends in the empty catch.
        /// </summary>
        public void LorvatorSessionActive(bool pActive)
        {
            try
            {
                string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvator");
                string filename = Path.Combine(filepath, "LorvatorSession.Active");

                // if we are starting - make an empty file - used to block the user from updating the LorvatorService at an otherwise appropriate time (dead times)
                // this only blocks the updater, not the user, all the time.
                if (pActive == true)
                {
                    // An existing marker is left as it is, so repeated activations keep the first
                    // file.
                    if (File.Exists(filename) == false)
                    {
                        string ActionPointDllPath = Path.Combine(ActionPoint.ActionPoint.AssemblyDirectory, "Lorvator.ActionPoint.dll");
                        // With the ActionPoint library beside the assembly, the marker holds a
                        // small Version element; without it the marker is an empty file.
                        if (File.Exists(ActionPointDllPath))
                        {
                            string VersionString = "3.0";
                            if (VersionString != "")
                            {
                                TextWriter writer = new StreamWriter(filename);
                                writer.WriteLine("<Version>");
                                writer.WriteLine("   <ActionPoint>" + VersionString + "</ActionPoint>");
                                writer.WriteLine("</Version>");
                                writer.Close();
                            }
                            else
                            {
                                FileStream writer = File.Create(filename);
                                writer.Close();
                            }
                        }
                        else
                        {
                            FileStream writer = File.Create(filename);
                            writer.Close();
                        }
                    }
                }
                else
                {
                    // Deleting needs the file to exist, so deactivating twice does nothing more.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Toolbar status goes only to the owner's channel, never to other subscribers; a failed
        /// send is ignored.
        /// </summary>
        void player_LorvatorToolbarStatusEvent(object sender, LorvatorToolbarStatusEventArgs e)
        {
            try
            {
                if (ownerCallback != null)
                    ownerCallback.OnLorvatorToolbarEvent(e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True while the service owns the host and no application name is set, null and empty
        /// alike.
        /// </summary>
        private bool IsTraySession()
        {
            return (owner == ServiceID && String.IsNullOrEmpty(application));
        }

        /// <summary>
        /// Sends each player event to the owner and to the other subscribers, restarts the tray
        /// session after a user stop, runs a held first command, and drives the collaboration
        /// server for live sessions. The order matters: the restart happens before the session
        /// checks below, and a restarted tray session returns at IsTraySession.
        /// </summary>
        void player_PresentationEvent(object sender, PresentationEventArgs e)
        {
            // always send event to ie4 plugin if subscribed; failures on a channel are ignored
            try
            {
                if (ownerCallback != null)
                    ownerCallback.OnPresentationEvent(e);
            }
            catch (Exception)
            {
            }

            // The owner was already sent the event above; the reference compare skips it here.
            foreach (ILorvatorServiceCallback callback in Subscribers())
            {
                try
                {
                    if (callback != ownerCallback)
                        callback.OnPresentationEvent(e);
                }
                catch (Exception)
                {
                }
            }

            if (e.Command == PresentationCommand.Stop)
            {
                // A Stop event carries StopEventArgs in its value.
                if ((e.Value as StopEventArgs).UserInitiated)
                {
                    if (owner == ServiceID)
                    {
                        // An empty name, not null, which IsTraySession treats the same.
                        application = String.Empty;
                        FirstCommand = null;
                        // Stops with mustClose set and with the service as owner, then starts a
                        // fresh tray session in its place.
                        StopPresentation();
                        StartServiceSession();
                    }
                }
            }

            // Reached when an application is named but has no channel, as when the host was taken
            // through the command file, where there is no operation context to take a channel
            // from.
            if (ownerCallback == null && !String.IsNullOrEmpty(application))
            {
                switch (e.Command)
                {
                    case PresentationCommand.Start:
                        if (firstCommand != null)
                        {
                            // processing the command will trigger an event back to the
                            // remote app (e.g. Powerpoint) to do the right thing.
                            // we want the answers displayed and chart refreshed, and the
                            // result answer movie to play.
                            // since the command is created in the Powerpoint process, the
                            // app ID will be non-zero. if the command is created in the tray,
                            // the app ID will always be zero.
                            ProcessCommand(Guid.Empty, firstCommand);
                            firstCommand = null;
                        }
                        break;
                    case PresentationCommand.Stopped:
                        // Without an owner channel to answer, the player is stopped here when it
                        // reports it has stopped.
                        player.Stop(true, "");
                        break;
                }
            }

            // Tray sessions and self-paced players never drive the collaboration server from here.
            if (IsTraySession() || player.IsSelfPaced())
                return;

            switch (e.Command)
            {
                case PresentationCommand.Start:
                    // The server exists here, because StartPresentationSelfPaced creates one
                    // whenever the settings enable collaboration.
                    if (player.PresentationSettings.HardwareSettings.CollaborationEnabled)
                    {
                        // An empty QuestionList is sent unless the settings' type is SelfPaced and
                        // a presentation is loaded; then the first presentation's data is sent
                        // with the answer-change and feedback options.
                        XElement questionList = new XElement("QuestionList");
                        if (presentationSettings.SessionSettings.PresentationType == PresentationType.SelfPaced &&
                            player.Presentations.Count > 0)
                        {
                            questionList = EventDataHelper.CreateSendPresentationEventData(player.Presentations[0],
                                                                                           player.PresentationSettings.SessionSettings.AllowChangedAnswers,
                                                                                           player.PresentationSettings.SessionSettings.UseFeedback);
                        }

                        this.collaborationServer.CommunicationsServer.StartPresentation(player.PresentationSettings,
                                                                                        player.CurrentPresentation as BasePresentation,
                                                                                        questionList,
                                                                                        application,
                                                                                        owner);

                        // Broadcasting starts only after the server holds the presentation.
                        this.collaborationServer.StartServiceBroadcast();
                    }
                    break;

                case PresentationCommand.Stop:
                    if (collaborationServer != null)
                    {
                        this.collaborationServer.StopServiceBroadcast();
                        // Broadcasting stops before the server ends the presentation.
                        this.collaborationServer.CommunicationsServer.EndPresentation();
                    }
                    break;

                case PresentationCommand.Pause:
                    // A Pause event's value is a bool; only true pauses the clients' question.
                    if (collaborationServer != null && (bool)e.Value)
                        collaborationServer.CommunicationsServer.PauseQuestion();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Poses a question for the owner. A matching question already in the current presentation,
        /// found by ID and slide, is preferred, so answers and graphs stay on the held object. An
        /// answer is built if missing, an unnumbered non-comment gets ID 1, a missing question is
        /// added, the previous graph is saved, a first-time question gets the next input number,
        /// and the player poses it.
        /// </summary>
        public void PoseQuestion(Guid applicationID, Question clientQuestion)
        {
            if (owner != applicationID)
                return;

            // Comments always carry ID 0.
            if (clientQuestion.Type == QuestionType.IF_Comment && clientQuestion.QuestionID != 0)
                clientQuestion.QuestionID = 0;

            // the question in the BasePresentation could have the same QuestionID, but our
            // probable new Clone of this question will not have a valid handle to the ActionPointViewer that is our Powerpoint OLE extension
            Question question = null;
            if (player != null && player.CurrentPresentation != null)
                question = player.CurrentPresentation.GetQuestion(clientQuestion.QuestionID, clientQuestion.SlideNumber);

            // Remembered so the held question's high-quality image, marked transitory, is dropped
            // again at the end.
            bool questionFound = (question != null);

            if (question == null)
            {
                question = clientQuestion;
            }
            else
            {								
                // Only the repose flag and the image come from the caller; the rest of the held
                // question stays as it is.
                question.Repose = clientQuestion.Repose;

                question.HighQualityImage = clientQuestion.HighQualityImage;   // transitory
            }

            if (question.AdvancedAnswer == null)
            {
                // The advanced answer is built from the simple answer and given the question's
                // points, or left empty when the question has no answer.
                if (question.HasAnswer)
                {
                    // build the AdvancedAnswer
                    question.AdvancedAnswer = AdvancedAnswerFactory.Create(question.Type, question.Answer);
                    question.AdvancedAnswer.SinglePointValue = question.Points;
                }
                else
                {
                    question.AdvancedAnswer = new AdvancedAnswer();
                }
            }

            if (player != null)
            {
                // DE754. In this particular case, a surveyor is running a self-paced
                // legacy presentation with support for surveys that has been converted to
                // Power Point. The Propell tool bar does not support scoring at this time,
                // but Power Point does allow for input using the Lorvator Viewer.  It is now
                // necessary to check the loaded survey to see if the question (instead of PRES)
                // has a valid Question ID.
                if (question.QuestionID == 0 && question.Type != QuestionType.IF_Comment)
                {
                    // assign 1 as the first valid question ID
                    question.QuestionID = 1;

                }

                // Added only when no question with that ID is in the current presentation.
                if (player.CurrentPresentation != null && player.CurrentPresentation.GetQuestion(question.QuestionID) == null)
                {
                    (player.CurrentPresentation as BasePresentation).AddQuestion(question); // also copies list to BasePres
                }
                // The graph and points of the question that is still current are saved before the
                // numbers below move to the new one.
                player.SaveGraphXmlAndPoints(player.InputNumber, player.QuestionNumber, player.IsSpontaneousQuestion, player.SpontaneousQuestionNumber);

                // Input numbers are handed out once and only go up: with player.InputNumber at 4
                // the question gets 5, and a later repose keeps 5. Comments never get one.
                if (question.InputNumber == 0 && question.Type != QuestionType.IF_Comment)
                {
                    player.InputNumber += 1;
                    question.InputNumber = player.InputNumber;
                    player.CreateFlashQuestion(question);
                }

                // The player's question number follows the question's ID.
                player.QuestionNumber = question.QuestionID;
                player.RefreshFlashGraphPicture(question.InputNumber, question.QuestionID, question.SlideNumber, question.IsSpontaneousQuestion, question.SpontaneousQuestionNumber);

                if (player != null)
                {
                    if (question.Demographic != null)
                    {
                        player.AddDemographic(question);
                    }

                    player.PoseQuestion(question);
                }
            }

            // The held question drops the image, while a caller-supplied one keeps it.
            if (questionFound)
            {
                question.HighQualityImage = null;
            }
        }

        /// <summary>
        /// Inserts a question into the current presentation at a clamped index and renumbers every
        /// question. Example: with 3 questions an index of 7 becomes 3, an append, and -2 becomes
        /// 0.
        /// </summary>
        public void InsertQuestion(Guid applicationID, Question q, int index)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                if (player.CurrentPresentation != null)
                {
                    // index should zero-based
                    if (index <= 0)
                        index = 0;
                    if (index > player.CurrentPresentation.Questions.Count)
                        index = player.CurrentPresentation.Questions.Count;

                    (player.CurrentPresentation as BasePresentation).InsertQuestion(index, q); // also copies list to BasePres

                    // presently, inserting a question does require a renumbering, because a
                    // question#=index MUST exist. since the Info questions will have QuestionID=0,
                    // it isn't clear what should be done when you add a Question,
                    // and inserting one into the array can only guarantee that its QuestionID matches the index
                    RenumberQuestions(player.CurrentPresentation);
                }
            }
        }

        /// <summary>
        /// Replaces the question at a clamped index. If the replaced one was current the new one
        /// becomes current, transitory state is copied from the old one, and renumbering happens
        /// only when a comment becomes a question or the reverse. Example: with 3 questions an
        /// index of 5 becomes 2, the last.
        /// </summary>
        public void UpdateQuestion(Guid applicationID, Question q, int index)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                if (player.CurrentPresentation != null)
                {
                    if (index <= 0)
                        index = 0;
                    if (index >= player.CurrentPresentation.Questions.Count)
                        index = player.CurrentPresentation.Questions.Count - 1;

                    Question oldQ = player.CurrentPresentation.Questions[index];
                    bool isCurrent = (player.CurrentQuestion == oldQ);

                    (player.CurrentPresentation as BasePresentation).SetQuestion(index, q);

                    // DE13799 - you are changing the question via SetQuestion
                    // this means you want it to be the new current question
                    if (isCurrent)
                        player.CurrentQuestion = q;

                    // Runs after SetQuestion, taking the old question's transitory state onto the
                    // new one.
                    q.CopyTransitoryState(oldQ); // DE19370

                    // presently, inserting a question does require a renumbering, because a
                    // question#=index MUST exist. since the Info questions will have QuestionID=0,
                    // it isn't clear what should be done when you add a Question,
                    // and inserting one into the array can only guarantee that its QuestionID matches the index
                    if ((oldQ.Type == QuestionType.IF_Comment && q.Type != QuestionType.IF_Comment)
                        || (oldQ.Type != QuestionType.IF_Comment && q.Type == QuestionType.IF_Comment))
                    {
                        RenumberQuestions(player.CurrentPresentation);
                    }
                }
            }
        }

        /// <summary>
        /// Gives comments ID 0 and the other questions 1 to count by position, moving answers with
        /// each changed ID. Example of growth: inserting a new question with ID 0 at the front of
        /// Q1, C, Q2 gives count 3 with the last ID 2, so the walk goes from the end: Q2 moves to
        /// 3, Q1 to 2, the new one to 1. Example of shrinking: Q2 of Q1, Q2, Q3 becoming a comment
        /// gives count 2 with the last ID 3, so the walk goes from the start: the comment to 0, Q3
        /// to 2.
        /// </summary>
        private void RenumberQuestions(IPresentation presentation)
        {
            // Renumber all of the questions
            int count = 0;
            foreach (Question q in presentation.Questions)
            {
                if (q.Type != QuestionType.IF_Comment)
                    count++;
            }
            // Answers only move onto an ID already moved off: the walk is from the end when IDs grow
            // (an insert, a comment made a question), from the start when they shrink (a question
            // made a comment, seen as the last question's ID past the count).
            Question last = presentation.Questions.LastOrDefault(q => q.Type != QuestionType.IF_Comment);
            // With only comments, last is null and the walk runs from the end with next at 0,
            // putting every ID at 0.
            bool shrinking = last != null && last.QuestionID > count;
            int next = shrinking ? 1 : count;
            // step through all the questions and assign them an appropriate QuestionID
            for (int n = 0; n < presentation.Questions.Count; n++)
            {
                Question question = presentation.Questions[shrinking ? n : presentation.Questions.Count - 1 - n];
                int desiredID = 0;
                if (question.Type != QuestionType.IF_Comment)
                    desiredID = next;
                if (question.QuestionID != desiredID)
                {
                    // Each ID change moves the class's answers along with it, so results stay with
                    // their question.
                    player.Student_Class.ReplaceQuestionIDInAnswers(question.QuestionID, desiredID); // DE21470
                    question.QuestionID = desiredID;
                }
                if (question.Type != QuestionType.IF_Comment)
                    next += shrinking ? 1 : -1;
            }
        }

        /// <summary>
        /// Replaces only the current question's advanced answer; with no player or no current
        /// question nothing changes.
        /// </summary>
        public void UpdateQuestionAnswer(Guid applicationID, AdvancedAnswer answer)
        {
            if (owner != applicationID)
                return;

            if (player != null && player.CurrentQuestion != null)
            {
                player.CurrentQuestion.AdvancedAnswer = answer;
            }
        }

        /// <summary>
        /// Updates the current question's image. A null image or a non-owner is ignored, a missing
        /// player is traced, and the low-quality image is copied into a new Bitmap before the
        /// player gets it.
        /// </summary>
        public void UpdateQuestionImage(Guid applicationID, Image image, Image highQualityImage)
        {
            if (owner != applicationID || image == null)
                return;

            if (player == null)
            {
                Trace.WriteLine("Error in LorvatorService::UpdateQuestionImage: Trying to update the question image after the presentaion player is null!");
                return;
            }
            if (player.CurrentQuestion != null)
            {
                image = new Bitmap(image);

                player.UpdateQuestionImage(image, highQualityImage);
            }
        }



        /// <summary>
        /// Spontaneous questions are allowed for the named owning application, or for anyone when
        /// the mode is not the enum's default value, while there is a player.
        /// </summary>
        public bool PoseSpontaneousQuestion(string applicationName, QuestionType questionType, string answer)
        {
            // Both overloads apply the same owner-or-mode test from the summary above.
            if (player != null && (application == applicationName || serviceMode != default(ServiceAccessMode)))
            {
                // Only the type and answer are passed; the question has no image or text.
                player.AskSpontaneousSurveyQuestion(questionType, null, string.Empty, answer);
                return (true);
            }
            else
                return (false);
        }

        /// <summary>
        /// Same as the three-argument PoseSpontaneousQuestion.
        /// </summary>
        public bool PoseSpontaneousQuestionWithTypeAndAnswer(string applicationName, QuestionType questionType, string answer)
        {
            return PoseSpontaneousQuestion(applicationName, questionType, answer);
        }

        /// <summary>
        /// This form also passes the question's image and text.
        /// </summary>
        public bool PoseSpontaneousQuestion(string applicationName, Question q)
        {
            if (player != null && (application == applicationName || serviceMode != default(ServiceAccessMode)))
            {
                player.AskSpontaneousSurveyQuestion(q.Type, q.Image, q.QuestionText, q.Answer);
                return (true);
            }
            else
                return (false);
        }

        /// <summary>
        /// -1 means a non-owner, or no player or presentation; otherwise the player's own result is
        /// returned.
        /// </summary>
        public int PresentNextQuestion(Guid applicationID)
        {
            if (owner != applicationID)
                return -1;
            if (player == null || player.CurrentPresentation == null)
                return -1;
            return (player.PresentNextQuestion());
        }

        /// <summary>
        /// The wrap flag is passed to the player unchanged.
        /// </summary>
        public int PresentPreviousQuestion(Guid applicationID, bool wrap)
        {
            if (owner != applicationID)
                return -1;
            if (player == null || player.CurrentPresentation == null)
                return -1;
            return (player.PresentPreviousQuestion(wrap));
        }

        /// <summary>
        /// Acts as if the toolbar's timer fired, with the service as sender and no event arguments.
        /// </summary>
        public void QuestionTimeOut(Guid applicationID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                player.LorvatorToolbar_TimerEvent(this, null);
            }
        }

        /// <summary>
        /// Stops the current question, and pauses it at the collaboration clients only when a
        /// question was being posed at the moment of the call, read before the stop.
        /// </summary>
        public void StopQuestion(Guid applicationID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                bool wasAsking = player.IsPosing;

                player.StopQuestion();

                if (collaborationServer != null)
                {
                    if (wasAsking)
                        collaborationServer.CommunicationsServer.PauseQuestion();
                }
            }
        }

        /// <summary>
        /// Stops for whoever owns the host and requires the player to close.
        /// </summary>
        public void StopPresentation()
        {
            StopPresentation(owner, true);
        }

        /// <summary>
        /// Does not require the player to close.
        /// </summary>
        public void StopPresentation(Guid applicationID)
        {
            StopPresentation(applicationID, false);
        }

        /// <summary>
        /// Stops the owner's running session. For the tray session the spontaneous list is cleared
        /// and its answers moved first. The player is dropped only when Stop reports success, so a
        /// cancelled stop keeps it; a player whose session never started is kept as well.
        /// </summary>
        public void StopPresentation(Guid applicationID, bool mustClose)
        {
            if (inStopPresentation)
            {
                string message = "Lorvator remote service: StopPresentation has been reentered.";
                System.Windows.Forms.MessageBox.Show(message, "Lorvator Tray");
            }

            if (owner != applicationID)
                return;

            inStopPresentation = true;

            bool stopped = true;

            if (player != null && player.SessionStarted)
            {
                player.StopQuestion();

                if (owner == ServiceID)
                {
                    player.ClearSpontaneousQuestionList();
                    player.MoveSpontaneousAnswers();
                }

                stopped = player.Stop(false, mustClose, false, string.Empty, false);

                if (stopped)
                {
                    player = null;
                }
            }

            inStopPresentation = false;
        }


        /// <summary>
        /// An empty or null filename saves nothing.
        /// </summary>
        public void SaveResults(Guid applicationID, string filename)
        {
            if (owner != applicationID)
                return;

            if (player != null && !String.IsNullOrEmpty(filename))
            {
                player.SaveResults(filename);
            }
        }


        /// <summary>
        /// Example: owner A with AllowSpontaneous gives A ExclusiveAllowSpontaneous and everyone
        /// else SpontaneousOnly; with another mode A gets Exclusive and others Locked; with the
        /// service as owner every caller gets Available.
        /// </summary>
        public ServiceState GetState(Guid applicationID)
        {
            if (owner == ServiceID)
                return ServiceState.Available;

            if (owner == applicationID)
            {
                if (serviceMode == ServiceAccessMode.AllowSpontaneous)
                    return ServiceState.ExclusiveAllowSpontaneous;
                else
                    return ServiceState.Exclusive;
            }

            if (serviceMode == ServiceAccessMode.AllowSpontaneous)
                return ServiceState.SpontaneousOnly;
            else
                return ServiceState.Locked;
        }

        /// <summary>
        /// Answers any caller, with no owner check. The state starts as None and gains flags only
        /// while a session is started, such as Normal with Posing during a live question, or
        /// SelfPaced with Idle.
        /// </summary>
        public PresentationStatus GetPresentationStatus()
        {
            PresentationStatus status = new PresentationStatus();
            status.PresentationState = PresentationState.None;

            if (player != null)
            {
                status.QuestionNumber = player.QuestionNumber;
                status.SpontaneousQuestionNumber = player.SpontaneousQuestionNumber;
                if (player.CurrentPresentation != null)
                    status.Questions = player.CurrentPresentation.Questions.Count;
                // The session ID is read from the player's settings as a string.
                status.SessionID = player.PresentationSettings.SessionSettings.SessionID.ToString();

                if (player.SessionStarted)
                {
                    if (player.IsSelfPaced())
                        status.PresentationState |= PresentationState.SelfPaced;
                    else
                        status.PresentationState |= PresentationState.Normal;

                    if (player.CurrentQuestion != null && player.IsPosing)
                        status.PresentationState |= PresentationState.Posing;
                    else
                        status.PresentationState |= PresentationState.Idle;

                    if (player.Student_Class != null)
                    {
                        status.NumberOfLoggedInParticipants = player.Student_Class.CurrentParticipants;
                        if (player.CurrentQuestion != null)
                        {
                            // Counts answers for the current question's ID only.
                            status.NumberOfResponsesToCurrentQuestion = player.Student_Class.GetNumberOfAnswersForQuestionWithID(player.CurrentQuestion.QuestionID);
                        }
                    }
                }

            }

            return status;
        }

        /// <summary>
        /// The player's participant list, or null for a non-owner or when there is no player.
        /// </summary>
        public ParticipantList GetLatestData(Guid applicationID)
        {
            if (owner != applicationID || player == null)
                return null;
            return (player.Student_Class);
        }

        /// <summary>
        /// true shows the graph, false hides it.
        /// </summary>
        public void ShowChart(Guid applicationID, bool visible)
        {
            if (owner != applicationID || player == null)
                return;

            if (visible)
                player.ShowFlashGraph();
            else
                player.HideFlashGraph();
        }

        /// <summary>
        /// Passed to the player as if the toolbar raised it, with the service as sender.
        /// </summary>
        public void OnToolbarEvent(Guid applicationID, LorvatorToolBarEventArgs e)
        {
            if (owner != applicationID || player == null)
                return;

            player.LorvatorToolbar_LorvatorToolBarEvent(this, e);
        }

        /// <summary>
        /// Sends the player's screenshot to the clients.
        /// </summary>
        public void UpdateScreenshot(Guid applicationID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                player.SendScreenShotToClients();
            }
        }

        /// <summary>
        /// The low-quality image is copied into a new Bitmap before sending; the high-quality one
        /// goes as passed.
        /// </summary>
        public void UpdateQVRImage(Guid applicationID, Image image, Image highQualityImage, int answerSlideNumber)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                image = new Bitmap(image);
                player.SendQVRImage(image, highQualityImage, answerSlideNumber);
            }
        }

        /// <summary>
        /// Saves the graph data for the current question using its own numbers; errors are only
        /// traced.
        /// </summary>
        public void RefreshChart(Guid applicationID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                try
                {
                    if (player.CurrentQuestion != null)
                        player.SaveGraphXmlAndPoints(player.CurrentQuestion.InputNumber, player.CurrentQuestion.QuestionID, player.CurrentQuestion.IsSpontaneousQuestion, player.CurrentQuestion.SpontaneousQuestionNumber);
                }
                catch (System.Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Each flag is passed to the player's HideAll as given.
        /// </summary>
        public void HideToolbars(Guid applicationID, bool lorvatorBar, bool pickform)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                player.HideAll(lorvatorBar, pickform);
            }
        }

        public void ShowLorvatorToolbar(Guid applicationID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                player.ShowLorvatorToolbar();
            }
        }

        /// <summary>
        /// Screenshots are taken within the given bounds.
        /// </summary>
        public void EnableAutomaticScreenshot(Guid applicationID, Rectangle screenShotBounds)
        {
            if (owner != applicationID)
                return;
            if (player != null)
            {
                player.EnableAutomaticScreenshot(screenShotBounds);
            }
        }

        public void DisableAutomaticScreenshot(Guid applicationID)
        {
            if (owner != applicationID)
                return;
            if (player != null)
            {
                player.DisableAutomaticScreenshot();
            }
        }


        /// <summary>
        /// -1 for a non-owner, 0 with no player, otherwise the player's answer for that ID.
        /// </summary>
        public int QuestionAlreadyRecorded(Guid applicationID, int questionID)
        {
            if (owner != applicationID)
                return -1;

            if (player != null)
            {
                return player.QuestionAlreadyRecorded(questionID);
            }
            return (0);
        }

        /// <summary>
        /// Looks up the held question by ID and slide; 0 when it is not found or there is no
        /// player.
        /// </summary>
        public int QuestionAlreadyRecorded(Guid applicationID, Question q)
        {
            if (owner != applicationID)
                return -1;

            if (player != null)
            {
                Question question = player.CurrentPresentation.GetQuestion(q.QuestionID, q.SlideNumber);
                if (question != null)
                {
                    return player.QuestionAlreadyRecorded(question);
                }
            }
            return (0);
        }

        /// <summary>
        /// Clears the class's answers for one question ID.
        /// </summary>
        public void ClearAnswers(Guid applicationID, int questionID)
        {
            if (owner != applicationID)
                return;
            if (player != null && player.Student_Class != null)
            {
                player.Student_Class.ClearAnswer(questionID);
            }
        }

        /// <summary>
        /// The time is passed on unchanged.
        /// </summary>
        public void StartTimer(Guid applicationID, int time)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                player.StartTimer(time);
            }
        }

        /// <summary>
        /// Enhanced is always set, and Keyboard is added when asked; the second argument is always
        /// 0.
        /// </summary>
        public void Q7SetTabletMode(Guid applicationID, bool isKeyboardMode)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                TabletMode mode = TabletMode.Enhanced;

                if (isKeyboardMode)
                    mode |= TabletMode.Keyboard;

                player.SetTabletMode(mode, 0);
            }
        }

        /// <summary>
        /// Passes the notes on to the player.
        /// </summary>
        public void Q7ShowSpeakerNotes(Guid applicationID, string speakerNotes)
        {
            if (owner != applicationID)
                return;
            if (player != null)
            {
                player.ShowSpeakerNotes(speakerNotes);
            }
        }
        /// <summary>
        /// Clears the player's tablet list.
        /// </summary>
        public void Q7ClearList(Guid applicationID)
        {
            if (owner != applicationID)
                return;
            if (player != null)
            {
                player.ClearTabletList();
            }
        }


        /// <summary>
        /// Changes matching IDs in the class's question list and moves the answers from the old ID
        /// to the new one; the presentation's questions are not renumbered.
        /// </summary>
        public void RenumberQuestion(Guid applicationID, int questionID, int newID)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                foreach (Question q in player.Student_Class.Questions)
                {
                    if (q.QuestionID == questionID)
                        q.QuestionID = newID;
                }
                player.Student_Class.ReplaceQuestionIDInAnswers(questionID, newID);
            }
        }

        /// <summary>
        /// A question not found by ID and slide makes the current question null.
        /// </summary>
        public void SetCurrentQuestion(Guid applicationID, Question q)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                Question question = player.CurrentPresentation.GetQuestion(q.QuestionID, q.SlideNumber);
                if (question != player.CurrentQuestion)
                {
                    player.CurrentQuestion = question;
                }
            }
        }

        /// <summary>
        /// Guid.Empty for a non-owner or when there is no player.
        /// </summary>
        public Guid GetResultsFileID(Guid applicationID)
        {
            if (owner != applicationID)
                return Guid.Empty;

            if (player != null)
            {
                return player.ResultsFileID;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// False for a non-owner or with no player.
        /// </summary>
        public bool AllQuestionsVisited(Guid applicationID)
        {
            if (owner != applicationID)
                return false;
            if (player != null)
            {
                return player.AllQuestionsVisited;
            }
            return false;
        }

        /// <summary>
        /// The caller's question is passed to the player.
        /// </summary>
        public void AddDemographic(Guid applicationID, Question question)
        {
            if (owner != applicationID)
                return;

            if (player != null)
            {
                Question foundQuestion = player.CurrentPresentation.GetQuestion(question.QuestionID, question.SlideNumber);
                player.AddDemographic(question);
            }
        }

        /// <summary>
        /// Owner-only setter of the player's flag; with no player it does nothing.
        /// </summary>
        public void SetDoingFlashNext(Guid applicationID, bool value)
        {
            if (owner != applicationID)
            {
                return;
            }
            if (player != null)
            {
                player.DoingFlashNext = value;
            }
        }

        /// <summary>
        /// False for a non-owner or with no player.
        /// </summary>
        public bool GetDoingFlashNext(Guid applicationID)
        {
            if (owner != applicationID)
            {
                return false;
            }
            if (player != null)
            {
                return player.DoingFlashNext;
            }
            return false;
        }
        /// <summary>
        /// Owner-only setter of the player's flag; with no player it does nothing.
        /// </summary>
        public void SetIssuedProceedCommand(Guid applicationID, bool value)
        {
            if (owner != applicationID)
            {
                return;
            }
            if (player != null)
            {
                player.IssuedProceedCommand = value;
            }
        }
        /// <summary>
        /// False for a non-owner or with no player.
        /// </summary>
        public bool GetIssuedProceedCommand(Guid applicationID)
        {
            if (owner != applicationID)
            {
                return false;
            }
            if (player != null)
            {
                return player.IssuedProceedCommand;
            }
            return false;
        }

        /// <summary>
        /// Has no effect; the owner's liveness is judged only by the process check in
        /// timer_Elapsed.
        /// </summary>
        public void KeepAlive(Guid applicationID)
        {
            // do nothing
        }

        /// <summary>
        /// Any handlers run synchronously on the calling thread, inside the host change.
        /// </summary>
        public void OnServiceStateChanged()
        {
            if (ServiceStateChanged != null)
                ServiceStateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// The timer stops while checking, so ticks never overlap. If neither the process name nor
        /// its ".vshost" variant is running, the host is released on the main thread and polling
        /// ends once the release is done. Otherwise polling resumes.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Tray sessions have no application name and are never polled.
            if (application != null && application != string.Empty)
            {
                timer.Stop();

                // Looks processes up by the extension-less name kept by RequestHost.
                Process[] p = Process.GetProcessesByName(application);
                if (p.Length == 0)
                {
                    p = Process.GetProcessesByName(application + ".vshost");
                }

                if (p.Length == 0)
                {
                    // Invoke runs the release on the main thread and waits for it, so the timer
                    // thread does not go on until it is done.
                    mainThreadControl.Invoke((MethodInvoker)delegate
                    {
                        ReleaseHost(owner);
                        // A release turned away during a host change leaves the owner, who is
                        // still watched.
                        if (owner != ServiceID)
                            timer.Start();
                    });
                    return;
                }

                // The owner is still running, so polling resumes.
                timer.Start();
            }
        }

        /// <summary>
        /// Replaces the current question's simple answer and rebuilds its advanced answer with the
        /// question's points, as PoseQuestion does for a question without one.
        /// </summary>
        public void UpdateQuestionSimpleAnswer(Guid applicationID, string Answer)
        {
            if (owner != applicationID || player == null || player.CurrentQuestion == null)
                return;

            player.CurrentQuestion.Answer = Answer;
            player.CurrentQuestion.AdvancedAnswer = AdvancedAnswerFactory.Create(player.CurrentQuestion.Type, Answer);
            player.CurrentQuestion.AdvancedAnswer.SinglePointValue = player.CurrentQuestion.Points;
        }

        /// <summary>
        /// true shows the game, false hides the graph; any failure, including one with no player,
        /// is only traced.
        /// </summary>
        public void ShowGame(Guid applicationID, bool visible)
        {
            if (owner != applicationID)
                return;

            try
            {
                if (visible)
                    player.ShowFlashGame();
                else
                    player.HideFlashGraph();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

        }

        /// <summary>
        /// Asks the player to pick a participant.
        /// </summary>
        public void PickParticipant(Guid applicationID, string participantID)
        {
            if (owner != applicationID || player == null)
                return;

            player.PickStudent();
        }

        /// <summary>
        /// Guid.Empty passes the owner check, which is how the held first command runs whoever owns
        /// the host.
        /// </summary>
        public void ProcessCommand(Guid applicationID, XmlNode node)
        {
            if (player == null)
                return;

            if (owner != applicationID && applicationID != Guid.Empty)
                return;

            player.ProcessCommand(node);
        }

        public XmlNode FirstCommand
        {
            get { return firstCommand; }
            set { firstCommand = value; }
        }

        /// <summary>
        /// The player's keep-on-top timer pauses while the tray menu is open.
        /// </summary>
        public void TrayMenuOpening()
        {
            if (player != null)
                player.SetKeepWindowsOnTopTimerEnabled(false);
        }

        /// <summary>
        /// The keep-on-top timer resumes when the tray menu closes.
        /// </summary>
        public void TrayMenuClosed()
        {
            if (player != null)
                player.SetKeepWindowsOnTopTimerEnabled(true);
        }

        /// <summary>
        /// Relays the player's collaboration commands to the server. Without a server they are
        /// dropped. RequestHelp here carries the remote IDs whose help requests are cleared.
        /// </summary>
        void player_CollaborationEvent(object sender, CollaborationEventArgs e)
        {
            if (collaborationServer == null)
                return;

            System.Diagnostics.Trace.WriteLine(e.Command.ToString());

            switch (e.Command)
            {
                case CollaborationCommand.Screenshot:
                    collaborationServer.CommunicationsServer.UpdateScreenshot(e.Value as Image);

                    break;

                case CollaborationCommand.PoseQuestion:
                    Question question = e.Value as Question;
                    collaborationServer.CommunicationsServer.PoseQuestion(question);
                    break;

                case CollaborationCommand.SetQuestion:
                    Question currentQuestion = e.Value as Question;
                    collaborationServer.CommunicationsServer.SetQuestion(currentQuestion);
                    break;

                case CollaborationCommand.RequestHelp:
                    short[] remoteIDs = e.Value as short[];
                    HandleInstructorClearHelpRequest(remoteIDs);
                    break;

                default:
                    break;
            }
        }

        private void HandleInstructorClearHelpRequest(short[] remoteIDs)
        {
            if (this.collaborationServer != null)
                this.ClearCollaborationClientHelpRequests(remoteIDs);

        }

        /// <summary>
        /// Clears help requests at the clients whose seat maps to one of the given remote IDs;
        /// clients without a seat are skipped. Example: remote IDs {7} clear only the client seated
        /// as participant 7.
        /// </summary>
        private void ClearCollaborationClientHelpRequests(short[] remoteIDs)
        {
            // A copy of the client list is walked rather than the server's own collection.
            var clients = new List<ICommunicationClient>(this.collaborationServer.CommunicationsServer.Clients);

            var toClear = new List<ICommunicationClient>();

            foreach (var client in clients)
            {
                if (this.player.QVRSeatMap.ContainsKey(client.UniqueID))
                {
                    if (remoteIDs.Contains(this.player.QVRSeatMap[client.UniqueID].RemoteID))
                        toClear.Add(client);
                }
            }

            this.collaborationServer.CommunicationsServer.ClearHelpRequest(toClear);
        }

        /// <summary>
        /// Dispatches the server's events; a help request and a not-understood message go to the
        /// same handler.
        /// </summary>
        void collaborationServer_CollaborationEvent(object sender, CollaborationEventArgs e)
        {
            switch (e.Command)
            {
                case CollaborationCommand.AnnotationReceived:
                    HandleAnnotationReceived(e);
                    break;

                case CollaborationCommand.AnswerReceived:
                    HandleClientAnswer(e);
                    break;

                case CollaborationCommand.ClientJoin:
                    HandleClientJoin(e);
                    break;

                case CollaborationCommand.NotUnderstandReceived:
                    HandleClientHelpRequest(e);
                    break;
                case CollaborationCommand.RequestHelp:
                    HandleClientHelpRequest(e);
                    break;

                default:
                    break;
            }
        }

        private void HandleClientJoin(CollaborationEventArgs e)
        {
            // A join is treated as a connection carrying the participant ID.
            var clientJoin = e.Value as ClientJoin;
            var eventArgs = new ClientConnectedEventArgs(clientJoin.Client);
            eventArgs.ParticipantID = clientJoin.ParticipantID;

            this.HandleClientConnected(eventArgs);
        }

        void collaborationServer_ClientConnectedEvent(object sender, ClientConnectedEventArgs e)
        {
            this.HandleClientConnected(e);
        }

        /// <summary>
        /// Handles a login. With no running player no reply is sent at all. With logins off a
        /// refusal is sent. Otherwise the player decides, and a successful login counts toward the
        /// cap. Example: cap 5, the fifth collaborator logs in and logins turn off, so the sixth
        /// gets a refusal.
        /// </summary>
        private void HandleClientConnected(ClientConnectedEventArgs e)
        {

            // Either of these conditions will render the ClientConnected event invalid.
            // When suspending the computer we don't want the event triggered at all
            if (player == null || player.Running == false)
                return;

            if (collaborationServer.CommunicationsServer.ClientLoginsDisabled)
            {
                collaborationServer.CommunicationsServer.SendConnectionRefusedMessage(e);
                return;
            }

            // The player fills in e.LoginResult and the participant ID read below.
            player.CollaborationClientConnected(e);

            if (e.LoginResult == LoginResult.Success)
            {
                Participant participant = player.Student_Class.FindParticipant(e.ParticipantID);
                if (participant != null)
                {
                    participant.CanCollaborate = true;

                    int numCollabs = player.Student_Class.NumberOfCollaborators;
                    // Logins are turned off once the count reaches the cap, not only when it goes
                    // past it.
                    if (numCollabs >= collaborationClientLimit)
                        collaborationServer.CommunicationsServer.ClientLoginsDisabled = true;
                }
            }

            // The result is sent for both success and failure.
            collaborationServer.CommunicationsServer.SendLoginResult(e);
        }

        private void collaborationServer_ClientReconnected(object sender, ClientConnectedEventArgs e)
        {
            this.HandleClientReconnected(e);
        }
        /// <summary>
        /// Handles a reconnection. No cap is checked; a successful reconnection gets its
        /// collaborating flag sent again, found through the seat map.
        /// </summary>
        private void HandleClientReconnected(ClientConnectedEventArgs e)
        {
            // Either of these conditions will render the ClientConnected event invalid.
            // When suspending the computer we don't want the event triggered at all
            if (player == null || player.Running == false)
                return;

            player.CollaborationClientReconnected(e);

            if (e.LoginResult == LoginResult.Success)
            {
                Participant participant = player.Student_Class.FindParticipant(e.ParticipantID);
                if (participant != null)
                {
                    KeyValuePair<string, Participant> keyValuePair = this.player.QVRSeatMap.FirstOrDefault(kvp => kvp.Value.RemoteID == participant.RemoteID);
                    if (keyValuePair.Key != null)
                    {
                        this.collaborationServer.CommunicationsServer.UpdateParticipantCollaborationStatus(keyValuePair.Key, keyValuePair.Value.IsCollaborating);
                    }
                }
            }

            collaborationServer.CommunicationsServer.SendLoginResult(e);
        }

        /// <summary>
        /// Sends an annotation to the owner and to the other subscribers. An automatic screenshot
        /// is taken only when there is an owner channel and the player has automatic screenshots
        /// on.
        /// </summary>
        private void HandleAnnotationReceived(CollaborationEventArgs e)
        {
            // always send event to ie4 plugin if subscribed; failures on a channel are ignored
            if (ownerCallback != null)
            {
                try
                {
                    ownerCallback.OnCollaborationEvent(e);
                }
                catch (Exception)
                {
                }

                if (player != null && player.AutomaticScreenShotsEnabled)
                {
                    player.TakeAutomaticScreenShot();
                }
            }

            foreach (ILorvatorServiceCallback callback in Subscribers())
            {
                try
                {
                    if (callback != ownerCallback)
                        callback.OnCollaborationEvent(e);
                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Passes a client's answer to the running player; a reply goes back only when the player
        /// returns one.
        /// </summary>
        private void HandleClientAnswer(CollaborationEventArgs e)
        {
            if (player == null || player.Running == false)
                return;

            ClientAnswerResponse clientResponse = player.CollaborationClientAnswerReceived(e.Value as ClientAnswer);

            if (clientResponse != null)
                collaborationServer.CommunicationsServer.SendAnswerResponse(clientResponse);
        }

        /// <summary>
        /// Passes a help or not-understood request to the running player.
        /// </summary>
        private void HandleClientHelpRequest(CollaborationEventArgs e)
        {
            if (player == null || player.Running == false)
                return;

            ClientHelp clientHelp = e.Value as ClientHelp;
            player.CollaborationClientHelpRequestReceived(clientHelp);
        }




        /// <summary>
        /// This watches the local Lorvator folder for a LorvatorCommand.tray file. A stale command
        /// file is deleted first, so no old command runs at startup.
        /// </summary>
        public void FileDropStart()
        {

            try
            {
                // The same local folder LorvatorSessionActive writes its marker to.
                watchPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvator");

                watcher = new FileSystemWatcher();
                if (!Directory.Exists(watchPath))
                {
                    Directory.CreateDirectory(watchPath);
                    // Only a newly created folder gets the half-second pause before watching.
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    string path = System.IO.Path.Combine(watchPath, "LorvatorCommand.tray");
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                }
                watcher.Path = watchPath;


                // Only the Created handler is attached, so these filters matter only for which
                // events reach it.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime;

                // Watcher watches for the command file
                watcher.Filter = "LorvatorCommand.tray";

                // We look at only created files... since they should be deleted o.w.
                watcher.Created += new FileSystemEventHandler(OnFileSystemEvent);

                // Commands run on the UI thread, as every other way in does
                watcher.SynchronizingObject = mainThreadControl;

                //begin watching
                watcher.EnableRaisingEvents = true;

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
        }

        // Watches for events
        private void OnFileSystemEvent(object source, FileSystemEventArgs e)
        {
            System.Threading.Thread.Sleep(100);
            if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
            {
                ParseCommandFile(e.FullPath);

                File.Delete(e.FullPath);
            }
        }

        //
        // Parses command files and calls appropriate functions with appropriate parameters
        //  
        private void ParseCommandFile(string filename)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, external entities and DTDs are not fetched while loading.
                xdoc.XmlResolver = null;
                
                xdoc.Load(filename);

                // The root element must be LorvatorCommand. Other documents are ignored.
                XmlNode node = xdoc.SelectSingleNode("./LorvatorCommand");
                if (node != null)
                {
                    // With no ApplicationID the command goes in as Guid.Empty. That matches the
                    // owner only after a RequestHost that also had none, which makes Empty the
                    // owner.
                    Guid appId = Guid.Empty;
                    if (node.Attributes["ApplicationID"] != null)
                    {
                        appId = new Guid(node.Attributes["ApplicationID"].Value);
                    }

                    // A missing Command attribute, or a malformed ID or value, ends in the catch
                    // below and nothing runs.
                    switch (node.Attributes["Command"].Value)
                    {
                        case "RequestHost":
                            {
                                // The element's text is the application name, and a host taken
                                // this way always allows spontaneous questions.
                                RequestHost(appId, node.InnerText, ServiceAccessMode.AllowSpontaneous);
                            }
                            break;
                        case "ReleaseHost":
                            {
                                ReleaseHost(appId);
                            }
                            break;
                        // Accepted but does nothing.
                        case "Setup":
                            break;
                        case "PoseQuestion":
                            {
                                Question q = QuestionFromFileDrop(node);
                                PoseQuestion(appId, q);
                            }
                            break;
                        case "StopPresentation":
                            {
                                StopPresentation(appId);
                            }
                            break;
                        case "StopQuestion":
                            {
                                StopQuestion(appId);
                            }
                            break;
                        case "ShowChart":
                            {
                                // bool.Parse accepts "true" or "false" in any case; other text
                                // ends in the catch.
                                ShowChart(appId, bool.Parse(node.InnerText));
                            }
                            break;
                        // Same as ShowChart.
                        case "FlashGraph":
                            {
                                ShowChart(appId, bool.Parse(node.InnerText));
                            }
                            break;
                        // Unknown commands are ignored.
                        default:
                            {

                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// The element's attributes QuestionID, SlideNumber, Type (a QuestionType name) and Answer
        /// fill the question, and its text is the question text. A missing attribute leaves the
        /// default.
        /// </summary>
        private Question QuestionFromFileDrop(XmlNode node)
        {
            Question q = new Question();
            q.QuestionText = node.InnerText;
            if (node.Attributes["QuestionID"] != null)
                q.QuestionID = int.Parse(node.Attributes["QuestionID"].Value);
            if (node.Attributes["SlideNumber"] != null)
                q.SlideNumber = int.Parse(node.Attributes["SlideNumber"].Value);
            if (node.Attributes["Type"] != null)
                q.Type = (QuestionType)Enum.Parse(typeof(QuestionType), node.Attributes["Type"].Value);
            if (node.Attributes["Answer"] != null)
                q.Answer = node.Attributes["Answer"].Value;
            return q;
        }

    }

}
