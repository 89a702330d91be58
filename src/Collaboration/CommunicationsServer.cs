/*
 * Holds the state that web remotes poll for and turns their calls into events on the owning
 * CollaborationServer. Remote calls find the caller by the token Login handed out. The presenter
 * side answers through SendLoginResult or SendAnswerResponse, which park a result on the client
 * for the waiting Login or SubmitAnswer call to collect after its event returns. PoseQuestion,
 * SetQuestion, PauseQuestion and UpdateScreenshot fill the shared status that UpdateStatus
 * returns. Clients last only from one StartPresentation to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Lorvator.Data;
using Lorvator.Services.Interfaces;

namespace Lorvator.Collaboration
{
    /// <summary>
    /// The web remotes' side of the collaboration server. One lock guards the clients and the
    /// status; events are raised outside it, because their handlers call back into the Send
    /// methods. Every change of what a client can see moves the status token on.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CommunicationsServer : ILorvatorQVRClient
    {
        private readonly object sync = new object();
        private readonly CollaborationServer owner;
        private readonly List<CommunicationClient> clients = new List<CommunicationClient>();

        /// <summary>
        /// Starts at 1 and is moved on by Changed.
        /// </summary>
        private uint statusToken = 1;
        private bool broadcasting;
        private PresentationSettings settings;
        private BasePresentation presentation;
        private string questionList;
        private Question currentQuestion;
        private bool questionPaused;
        private byte[] screenshot;
        /// <summary>
        /// New participants beyond this count are refused at Login; the limit is 5 until
        /// ClientLimit is set.
        /// </summary>
        private int clientLimit = 5;
        private bool clientLoginsDisabled;

        internal CommunicationsServer(CollaborationServer owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// A copy of the logged-in clients.
        /// </summary>
        public List<ICommunicationClient> Clients
        {
            get
            {
                lock (sync)
                    return new List<ICommunicationClient>(clients);
            }
        }

        public int ClientLimit
        {
            get { lock (sync) return clientLimit; }
            set { lock (sync) clientLimit = value; }
        }

        /// <summary>
        /// Refuses new participants; those that already have a client can still log in again.
        /// </summary>
        public bool ClientLoginsDisabled
        {
            get { lock (sync) return clientLoginsDisabled; }
            set { lock (sync) clientLoginsDisabled = value; }
        }

        public void SendConnectionRefusedMessage(ClientConnectedEventArgs e)
        {
            // This only parks the result; the Login call that raised the event reads it.
            e.LoginResult = LoginResult.Refused;
            SendLoginResult(e);
        }

        public void SendLoginResult(ClientConnectedEventArgs e)
        {
            lock (sync)
            {
                // Unknown or already removed clients are ignored. The result counts only while
                // Login's event is running, because Login clears PendingLogin both before and
                // after the event.
                CommunicationClient client = FindClient(e.Client);
                if (client != null)
                    client.PendingLogin = e.LoginResult;
            }
        }

        public void SendAnswerResponse(ClientAnswerResponse response)
        {
            lock (sync)
            {
                CommunicationClient client = FindClient(response.Client);
                if (client != null)
                    client.PendingFeedback = new Feedback { Accepted = response.Accepted, Correct = response.Correct };
            }
        }

        public void UpdateParticipantCollaborationStatus(string uniqueID, bool isCollaborating)
        {
            lock (sync)
            {
                // Matches on UniqueID, which is the token as a string.
                CommunicationClient client = clients.FirstOrDefault(c => c.UniqueID == uniqueID);
                // The token only moves when the flag really changes.
                if (client != null && client.IsCollaborating != isCollaborating)
                {
                    client.IsCollaborating = isCollaborating;
                    Changed();
                }
            }
        }

        public void ClearHelpRequest(List<ICommunicationClient> toClear)
        {
            lock (sync)
            {
                foreach (ICommunicationClient c in toClear)
                {
                    CommunicationClient client = FindClient(c);
                    if (client != null)
                        client.RequestingHelp = false;
                }

                // The token moves even when none of the listed clients was found.
                Changed();
            }
        }

        /// <summary>
        /// questionList is the element EventDataHelper builds; GotoQuestion serves the questions
        /// of presentation. A new presentation takes new logins: the clients of the last one are
        /// dropped.
        /// </summary>
        public void StartPresentation(PresentationSettings settings, BasePresentation presentation, XElement questionList, string application, Guid owner)
        {
            lock (sync)
            {
                // Every remote must log in again, because old tokens no longer find a client.
                clients.Clear();
                clientLoginsDisabled = false;
                this.settings = settings;
                this.presentation = presentation;
                // Stored once as unformatted text, so every UpdateStatus hands out the same
                // string.
                this.questionList = questionList == null ? null : questionList.ToString(SaveOptions.DisableFormatting);
                // Runs after the clients are cleared, so here it only resets the shared question
                // and the pause flag.
                ResetQuestions();
            }
        }

        public void EndPresentation()
        {
            lock (sync)
            {
                settings = null;
                presentation = null;
                questionList = null;
                ResetQuestions();
            }
        }

        public void PauseQuestion()
        {
            lock (sync)
            {
                questionPaused = true;
                Changed();
            }
        }

        public void PoseQuestion(Question question)
        {
            lock (sync)
            {
                currentQuestion = question;
                // Posing a question also unpauses it.
                questionPaused = false;
                Changed();
            }
        }

        public void SetQuestion(Question question)
        {
            lock (sync)
            {
                // Unlike PoseQuestion, this leaves the pause flag as it is.
                currentQuestion = question;
                Changed();
            }
        }

        public void UpdateScreenshot(Image image)
        {
            // Encoding happens outside the lock, so polling is not held up by the PNG save. A null
            // image clears the screenshot.
            byte[] png = null;
            if (image != null)
            {
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    png = stream.ToArray();
                }
            }

            lock (sync)
            {
                screenshot = png;
                Changed();
            }
        }

        internal void SetBroadcasting(bool value)
        {
            lock (sync)
            {
                broadcasting = value;
                Changed();
            }
        }

        Guid ILorvatorQVRClient.Login(string participantID, uint sessionID, uint testNumber)
        {
            // Guid.Empty is the refusal value for every failed path of Login.
            if (string.IsNullOrEmpty(participantID))
                return Guid.Empty;

            CommunicationClient client;
            bool reconnecting;
            lock (sync)
            {
                // With no settings or no session settings, any session ID passes; otherwise it
                // must match exactly.
                if (settings != null && settings.SessionSettings != null && settings.SessionSettings.SessionID != sessionID)
                    return Guid.Empty;

                // A known participant ID counts as a reconnect: it gets back its existing client
                // and token, and neither the limit nor the disabled flag applies.
                client = clients.FirstOrDefault(c => c.ParticipantID == participantID);
                reconnecting = client != null;
                if (!reconnecting)
                {
                    // Example: with clientLimit 5 and five clients logged in, a sixth new
                    // participant gets Guid.Empty.
                    if (clientLoginsDisabled || clients.Count >= clientLimit)
                        return Guid.Empty;

                    client = new CommunicationClient(participantID);
                    // The client is added before the event so that SendLoginResult, called from a
                    // handler, can find it. It counts toward the limit until the outcome is known.
                    clients.Add(client);
                }
            }

            // The gate keeps two calls of one client from mixing up their pending results.
            lock (client.CallGate)
            {
                LoginResult? result = null;
                try
                {
                    // Clears any stale result, so only a result sent during this event counts.
                    lock (sync)
                        client.PendingLogin = null;

                    var e = new ClientConnectedEventArgs(client) { ParticipantID = participantID };
                    if (reconnecting)
                        owner.OnClientReconnected(e);
                    else
                        owner.OnClientConnected(e);
                }
                finally
                {
                    // The finally block also runs when a handler throws: a new client is then
                    // removed and the exception goes on to the caller.
                    lock (sync)
                    {
                        result = client.PendingLogin;
                        client.PendingLogin = null;
                        // A refused reconnect keeps its client, while a refused or unanswered new
                        // client is taken out.
                        if (result != LoginResult.Success && !reconnecting)
                            clients.Remove(client);

                        Changed();
                    }
                }

                // The returned token is what the remote passes on every later call.
                return result == LoginResult.Success ? client.Token : Guid.Empty;
            }
        }

        Status ILorvatorQVRClient.UpdateStatus(Guid token, uint statusToken)
        {
            lock (sync)
            {
                CommunicationClient client = FindClient(token);
                // An unknown token gets null instead of a status.
                if (client == null)
                    return null;

                return new Status
                {
                    StatusToken = this.statusToken,
                    PresentationRunning = broadcasting,
                    SessionID = settings != null && settings.SessionSettings != null ? settings.SessionSettings.SessionID : 0,
                    QuestionList = questionList,
                    CurrentQuestion = currentQuestion,
                    QuestionPaused = questionPaused,
                    IsCollaborating = client.IsCollaborating,
                    RequestingHelp = client.RequestingHelp,
                    Screenshot = screenshot,
                };
            }
        }

        Feedback ILorvatorQVRClient.SubmitAnswer(Guid token, string answer)
        {
            CommunicationClient client;
            int questionID;
            lock (sync)
            {
                client = FindClient(token);
                if (client == null)
                    return null;

                // A question chosen with GotoQuestion takes precedence over the posed one; with
                // neither, QuestionID is 0.
                Question question = client.CurrentQuestion ?? currentQuestion;
                questionID = question != null ? question.QuestionID : 0;
            }

            // This is the same gate as in Login, so one client's calls are handled one at a time.
            lock (client.CallGate)
            {
                lock (sync)
                    client.PendingFeedback = null;

                var clientAnswer = new ClientAnswer { Client = client, QuestionID = questionID, Answer = answer };
                // The event is raised with sync released, so the handler can call
                // SendAnswerResponse.
                owner.OnCollaborationEvent(new CollaborationEventArgs(CollaborationCommand.AnswerReceived, clientAnswer));

                lock (sync)
                {
                    // If no response was sent, the remote gets Accepted false and Correct null.
                    Feedback feedback = client.PendingFeedback ?? new Feedback { Accepted = false };
                    client.PendingFeedback = null;
                    return feedback;
                }
            }
        }

        Question ILorvatorQVRClient.GotoQuestion(Guid token, uint questionNumber)
        {
            lock (sync)
            {
                CommunicationClient client = FindClient(token);
                // questionNumber is 1-based: 3 out of 5 questions picks index 2. A value of 0 or
                // past the count returns null and leaves the client's earlier choice in place.
                if (client == null || presentation == null || questionNumber < 1 || questionNumber > presentation.Questions.Count)
                    return null;

                client.CurrentQuestion = presentation.Questions[(int)questionNumber - 1];
                return client.CurrentQuestion;
            }
        }

        void ILorvatorQVRClient.SendMessage(Guid token, string participantID, string Message)
        {
            lock (sync)
            {
                // Only the token is checked; the name put into the message is the participantID
                // argument, not the one the client logged in with.
                if (FindClient(token) == null)
                    return;
            }

            // Example: participantID "12" and Message "done" give "12: done".
            owner.OnCollaborationEvent(new CollaborationEventArgs(CollaborationCommand.AnnotationReceived, participantID + ": " + Message));
        }

        void ILorvatorQVRClient.RequestHelp(Guid token, bool helpNeeded)
        {
            CommunicationClient client;
            lock (sync)
            {
                client = FindClient(token);
                if (client == null)
                    return;

                client.RequestingHelp = helpNeeded;
                Changed();
            }

            // Raised after the lock is released, with the client so handlers can pass it to
            // ClearHelpRequest.
            owner.OnCollaborationEvent(new CollaborationEventArgs(CollaborationCommand.RequestHelp, new ClientHelp { Client = client, HelpNeeded = helpNeeded }));
        }

        private void ResetQuestions()
        {
            // Callers already hold sync.
            currentQuestion = null;
            questionPaused = false;
            foreach (CommunicationClient client in clients)
                client.CurrentQuestion = null;

            Changed();
        }

        private void Changed()
        {
            unchecked
            {
                // Past uint.MaxValue the token wraps to 0 instead of throwing.
                statusToken++;
            }
        }

        private CommunicationClient FindClient(Guid token)
        {
            return clients.FirstOrDefault(c => c.Token == token);
        }

        private CommunicationClient FindClient(ICommunicationClient client)
        {
            if (client == null)
                return null;

            // Any ICommunicationClient with the same UniqueID matches, not only this class's own
            // objects; null returns null.
            return clients.FirstOrDefault(c => c.UniqueID == client.UniqueID);
        }

        private class CommunicationClient : ICommunicationClient
        {
            public CommunicationClient(string participantID)
            {
                Token = Guid.NewGuid();
                // FindClient(ICommunicationClient) relies on UniqueID being the token as a string.
                UniqueID = Token.ToString();
                ParticipantID = participantID;
                // Each client has its own gate, so calls from different clients don't wait on each
                // other.
                CallGate = new object();
            }

            public Guid Token { get; private set; }

            public string UniqueID { get; private set; }

            public string ParticipantID { get; private set; }

            public object CallGate { get; private set; }

            public bool IsCollaborating { get; set; }

            public bool RequestingHelp { get; set; }

            /// <summary>
            /// The question chosen with GotoQuestion, for self-paced sessions.
            /// </summary>
            public Question CurrentQuestion { get; set; }

            /// <summary>
            /// Null means no result has been sent yet during the current Login.
            /// </summary>
            public LoginResult? PendingLogin { get; set; }

            public Feedback PendingFeedback { get; set; }
        }
    }
}
