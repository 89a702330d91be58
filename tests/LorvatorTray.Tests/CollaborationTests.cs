/*
 * Exercises the collaboration web endpoint end to end. Each test starts a presentation through the
 * tray service and then calls the endpoint over HTTP, as a web client would. Helpers wrap login,
 * answer submission and status polling, turning the XML replies into a token, a comma-joined
 * feedback string or a name-to-value map. The tests cover session and roster checks at login, when
 * answers are taken, how the status and its token follow the presentation, message delivery to
 * callback clients, and a server that starts on demand when the settings file is absent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Lorvator.Collaboration;
using Lorvator.Data;
using Lorvator.Services;
using Xunit;
using static Lorvator.Tests.DataTests;

namespace Lorvator.Tests
{
    public class CollaborationTests : TrayTest
    {
        public CollaborationTests(TrayFixture tray) : base(tray) { }

        private static string Qvr(string operation, string query)
        {
            // Each operation is POSTed as an empty element named after it in the service's XML
            // namespace; the real arguments travel in the query string.
            return Http("POST", TrayFixture.Collaboration + operation + "?" + query, "<" + operation + " xmlns=\"http://lorvator.com\"/>");
        }

        private static Guid Login(string participantID, uint session = 7)
        {
            // The reply's text is the token. A refused login returns Guid.Empty, which is what the
            // tests check against.
            return new Guid(XElement.Parse(Qvr("Login", "ParticipantID=" + participantID + "&SessionID=" + session + "&TestNumber=0")).Value);
        }

        private static string Submit(Guid token, string answer)
        {
            XElement feedback = XElement.Parse(Qvr("SubmitAnswer", "token=" + token + "&answer=" + answer));
            // Each child of the feedback becomes one field, and a child carrying any attribute
            // reads as nil, as a null value is written with an attribute. For example, an accepted
            // correct answer gives "true,true" and a refused one gives "false,nil".
            return string.Join(",", feedback.Elements().Select(e => e.Attributes().Any() ? "nil" : e.Value));
        }

        /// <summary>
        /// The client's status as name=value for the members asked for.
        /// </summary>
        private static Dictionary<string, string> Status(Guid token)
        {
            // ToDictionary throws if a member name repeats. A member that has child elements is
            // the current question, reduced to "question " plus its QuestionID, for example
            // "question 3".
            return XElement.Parse(Qvr("UpdateStatus", "token=" + token + "&statusToken=0")).Elements()
                .ToDictionary(e => e.Name.LocalName, e => e.HasElements ? "question " + e.Elements().First(c => c.Name.LocalName == "QuestionID").Value : e.Value);
        }

        private static PresentationSettings Collaborating(PresentationType type, params Participant[] imported)
        {
            PresentationSettings settings = Settings(type, imported);
            settings.HardwareSettings.CollaborationEnabled = true;
            // With no imported participants the roster is opened to anyone; otherwise the roster
            // type that Settings chose is kept.
            if (imported.Length == 0)
                settings.SessionSettings.ParticipantListType = ParticipantListType.None;
            return settings;
        }

        [Fact]
        public void LoginsAreRefusedOutsideTheSessionAndPastTheUnlicensedLimit()
        {
            // Before any presentation starts, every login is refused.
            Assert.Equal(Guid.Empty, Login("early"));
            Ui(() => Service.StartPresentation(App, Collaborating(PresentationType.Normal)));
            // Session 8 is refused while logins with the default 7 are accepted, so the session ID
            // is checked.
            Assert.Equal(Guid.Empty, Login("c1", 8));
            List<Guid> tokens = Enumerable.Range(1, 5).Select(i => Login("c" + i)).ToList();
            Assert.DoesNotContain(Guid.Empty, tokens);
            // Five clients are admitted and the sixth is refused, which is the limit without a
            // licence.
            Assert.Equal(Guid.Empty, Login("c6"));

            // A participant flagged as collaborating logs in again, gets the same token back, and
            // its status reports the flag.
            Player.Student_Class.FindParticipant("c1").IsCollaborating = true;
            Assert.Equal(tokens[0], Login("c1"));
            Assert.Equal("true", Status(tokens[0])["IsCollaborating"]);
        }

        [Fact]
        public void AnImportedListAdmitsOnlyItsParticipants()
        {
            Ui(() => Service.StartPresentation(App, Collaborating(PresentationType.Normal, new Participant { ParticipantID = "listed" })));
            Assert.NotEqual(Guid.Empty, Login("listed"));
            Assert.Equal(Guid.Empty, Login("stranger"));
        }

        [Fact]
        public void AnswersAreTakenWhileTheQuestionIsPosedWithFeedback()
        {
            PresentationSettings settings = Collaborating(PresentationType.Normal);
            settings.SessionSettings.UseFeedback = true;
            settings.SessionSettings.AllowChangedAnswers = false;
            Ui(() => Service.StartPresentation(App, settings));
            Guid token = Login("p");
            // With no question posed, an answer is refused: it is not accepted and carries no
            // correctness.
            Assert.Equal("false,nil", Submit(token, "T"));

            Ui(() => Service.PoseQuestion(App, Q(1, QuestionType.TrueFalse, "T")));
            Ui(() => Service.UpdateQuestionSimpleAnswer(App, "F"));
            // The first answer to the posed question is taken and marked correct against the
            // updated answer F. With AllowChangedAnswers off, the second answer is refused and F
            // stays recorded.
            Assert.Equal("true,true", Submit(token, "F"));
            Assert.Equal("false,nil", Submit(token, "T"));
            Assert.Equal("F", Service.GetLatestData(App).FindParticipant("p").Answers[1]);
            // A new client's "true" is accepted but marked wrong against F.
            Assert.Equal("true,false", Submit(Login("q"), "true"));

            Ui(() => Service.StartTimer(App, 1));
            // The 1-second timer pauses the question. WaitFor polls until the status shows the
            // pause, and after that even a fresh client is refused.
            WaitFor(() => Status(token)["QuestionPaused"] == "true");
            Assert.Equal("false,nil", Submit(Login("r"), "T"));
        }

        [Fact]
        public void SelfPacedClientsAnswerTheQuestionTheyChose()
        {
            Ui(() => Service.StartPresentationSelfPaced(App, Collaborating(PresentationType.BothSelfPacedAndLive), new List<BasePresentation> { Presentation(Q(1), Q(2)) }));
            Guid token = Login("p");
            // In self-paced mode each client chooses its own question, so the answer is recorded
            // under that question's ID, 2.
            Assert.Contains("Question 2", Http("GET", TrayFixture.Collaboration + "GotoQuestion?token=" + token + "&questionNumber=2"));
            Assert.Equal("true,nil", Submit(token, "C"));
            Assert.Equal("C", Service.GetLatestData(App).FindParticipant("p").Answers[2]);
        }

        [Fact]
        public void TheStatusFollowsThePresentationAndItsTokenMovesWithEachChange()
        {
            Ui(() => Service.StartPresentation(App, Collaborating(PresentationType.Normal)));
            Guid token = Login("p");
            Func<string> statusToken = () => Status(token)["StatusToken"];
            string first = statusToken();
            Assert.Equal("true", Status(token)["PresentationRunning"]);

            // RequestHelp sets the participant's flag, and changes made directly on the
            // participant also show in the next status.
            Qvr("RequestHelp", "token=" + token + "&helpNeeded=true");
            Participant p = Player.Student_Class.FindParticipant("p");
            Assert.True(p.RequestingHelp);
            Assert.Equal("true", Status(token)["RequestingHelp"]);
            p.RequestingHelp = false;
            Assert.Equal("false", Status(token)["RequestingHelp"]);
            p.IsCollaborating = true;
            Assert.Equal("true", Status(token)["IsCollaborating"]);

            Ui(() => Service.PoseQuestion(App, Q(3)));
            Assert.Equal("question 3", Status(token)["CurrentQuestion"]);
            Ui(() => Service.StopQuestion(App));
            Assert.Equal("true", Status(token)["QuestionPaused"]);
            // The status screenshot is whichever image was given last: first a 3x2 bitmap, then a
            // capture of the whole primary screen.
            Ui(() => Service.UpdateQVRImage(App, new Bitmap(3, 2), null, 103));
            using (Image shown = Image.FromStream(new MemoryStream(Convert.FromBase64String(Status(token)["Screenshot"]))))
                Assert.Equal(new Size(3, 2), shown.Size);
            Ui(() => Service.UpdateScreenshot(App));
            using (Image shown = Image.FromStream(new MemoryStream(Convert.FromBase64String(Status(token)["Screenshot"]))))
                Assert.Equal(Screen(), shown.Size);
            // These changes move StatusToken away from its first value, which lets a client notice
            // a new status.
            Assert.NotEqual(first, statusToken());

            Ui(() => Service.StopPresentation(App));
            Assert.Equal("false", Status(token)["PresentationRunning"]);
        }

        private static Size Screen()
        {
            return System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
        }

        [Fact]
        public void MessagesReachTheOwnerAndSubscribersWithAnAutomaticScreenshot()
        {
            Callback owner = new Callback(), subscriber = new Callback();
            ILorvatorService ownerClient = SoapTests.Connect(owner), subscriberClient = SoapTests.Connect(subscriber);
            subscriberClient.Subscribe();
            // The host is released so the owner client can take it exclusively; a web client's
            // message then reaches both the owner and the subscriber callbacks.
            Ui(() => Service.ReleaseHost(App));
            Assert.Equal(ServiceState.Exclusive, ownerClient.RequestHost(App, Me, ServiceAccessMode.Exclusive));
            ownerClient.StartPresentation(App, Collaborating(PresentationType.Normal));
            ownerClient.EnableAutomaticScreenshot(App, new Rectangle(0, 0, 5, 4));
            Guid token = Login("p");
            Qvr("SendMessage", "token=" + token + "&participantID=p&Message=hello");

            WaitFor(() => owner.Of<CollaborationEventArgs>().Count == 1 && subscriber.Of<CollaborationEventArgs>().Count == 1);
            // The owner receives the sender's ID and text joined as "p: hello"; the subscriber
            // sees an AnnotationReceived command.
            Assert.Equal("p: hello", owner.Of<CollaborationEventArgs>()[0].Value);
            Assert.Equal(CollaborationCommand.AnnotationReceived, subscriber.Of<CollaborationEventArgs>()[0].Command);
            // With automatic screenshots on, the status carries a capture of the given 5x4
            // rectangle.
            using (Image shown = Image.FromStream(new MemoryStream(Convert.FromBase64String(Status(token)["Screenshot"]))))
                Assert.Equal(new Size(5, 4), shown.Size);
        }

        [Fact]
        public void AServerThatTheSettingsFileLeavesOffStartsWithThePresentationThatEnablesIt()
        {
            string file = Path.Combine(Lorvator.ActionPoint.ActionPoint.AssemblyDirectory, PresentationSettings.DefaultFileName);
            // The settings file is away only while the service is built and is restored in
            // finally, so other tests still find it even if construction throws.
            File.Move(file, file + ".away");
            LorvatorService service;
            try
            {
                service = Ui(() => new LorvatorService { TrayStarted = true });
            }
            finally
            {
                File.Move(file + ".away", file);
            }
            PresentationSettings settings = Collaborating(PresentationType.Normal);
            settings.HardwareSettings.CollaborationServerPort = 18084;
            Ui(() => service.RequestHost(App, Me, ServiceAccessMode.Exclusive));
            Ui(() => service.StartPresentation(App, settings));
            // Starting a presentation with collaboration enabled fills CollaborationURL from the
            // chosen port and opens the server there, which the login below then reaches.
            Assert.Equal("http://localhost:18084/", settings.HardwareSettings.CollaborationURL);
            Assert.Contains("guid", Http("POST", "http://localhost:18084/Login?ParticipantID=p&SessionID=7&TestNumber=0", "<Login xmlns=\"http://lorvator.com\"/>"));
            Ui(() => service.StopPresentation(App));
        }
    }
}
