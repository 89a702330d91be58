/*
 * Drives PresentationPlayer through Service and checks its state: the setup dialog, posing and
 * renumbering, moving between questions, spontaneous questions, cancelled and completed stops, the
 * chart, game and pick windows, and the toolbar. Start loads one presentation built with the
 * DataTests helpers, Shown reads back what the newest open form of a type displays, and Setup
 * answers the modal setup dialog from a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Lorvator.ActionPoint;
using Lorvator.ActionPoint.Forms;
using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Services;
using Lorvator.Shared;
using Xunit;
using static Lorvator.Tests.DataTests;

namespace Lorvator.Tests
{
    public class PlayerTests : TrayTest
    {
        public PlayerTests(TrayFixture tray) : base(tray) { }

        /// <summary>
        /// The spontaneous-question tests pass this as the caller name and expect it to be accepted
        /// where "other" is refused.
        /// </summary>
        private static readonly string MyName = Path.GetFileNameWithoutExtension(Me);

        private void Start(PresentationType type, params Question[] questions)
        {
            // Every session started here goes through the self-paced entry point with a single
            // presentation, so the type argument alone picks the session kind.
            Ui(() => Service.StartPresentationSelfPaced(App, Settings(type), new List<BasePresentation> { Presentation(questions) }));
        }

        private static string Shown<T>() where T : Form
        {
            // Last takes the most recently opened form of the type and throws if none is open; a
            // hidden form yields null, a visible one its title and then each child control's text
            // joined with '|', e.g. "Chart QuestionID=1 InputNumber=1|A: 2\nB: 2".
            T form = Application.OpenForms.OfType<T>().Last();
            return form.Visible ? form.Text + "|" + string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text)) : null;
        }

        /// <summary>
        /// Starts a setup dialog and answers it with result once it shows, after changing the
        /// settings it edits.
        /// </summary>
        private bool Setup(DialogResult result)
        {
            return Ui(() =>
            {
                // A WinForms timer ticks from the UI thread's message loop, which keeps running
                // while the dialog is shown modally, so the tick can reach the dialog that the
                // blocking call below opens.
                Timer timer = new Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    PresentationSetup2 dialog = Application.OpenForms.OfType<PresentationSetup2>().FirstOrDefault();
                    // Until the dialog has opened, the tick returns and tries again 200 ms later.
                    if (dialog == null)
                        return;
                    // Disposing stops the timer, so the dialog is answered once.
                    timer.Dispose();
                    // Changing the ID before closing lets the OK test confirm that the edited
                    // settings, not the originals, were started.
                    dialog.PresentationSettings.SessionSettings.SessionID = 99;
                    // Setting DialogResult on a modal form closes it with that result.
                    dialog.DialogResult = result;
                };
                timer.Start();
                return Service.StartPresentationSetup(App, "Quiz");
            });
        }

        /// <summary>
        /// Cancel must leave no player, and OK starts a session with the edited ID 99 and the name
        /// passed in. In this normal session a spontaneous pose from the owner is expected to
        /// become an ordinary question stored as question 1.
        /// </summary>
        [Fact]
        public void TheSetupDialogStartsNothingOnCancelAndTheEditedSettingsOnOK()
        {
            Assert.False(Setup(DialogResult.Cancel));
            Assert.Null(Player);
            Assert.True(Setup(DialogResult.OK));
            Assert.Equal("99", Service.GetPresentationStatus().SessionID);
            Assert.Equal("Quiz", Player.PresentationSettings.SessionSettings.PresentationName);

            Assert.True(Ui(() => Service.PoseSpontaneousQuestionWithTypeAndAnswer(MyName, QuestionType.TrueFalse, "T")));
            Assert.False(Player.CurrentQuestion.IsSpontaneousQuestion);
            Assert.Same(Player.CurrentQuestion, Player.CurrentPresentation.GetQuestion(1));
        }

        /// <summary>
        /// Posing a same-ID copy keeps the stored question current, takes only Repose from it and
        /// numbers the first pose 1. QuestionAlreadyRecorded gives 0 for the unposed Q(2) and 101,
        /// Q(1)'s slide, for the posed one. A re-pose keeps 1, and a question not in the list is
        /// appended third and numbered 2.
        /// </summary>
        [Fact]
        public void PosingKeepsTheStoredQuestionAndNumbersItsFirstPose()
        {
            Start(PresentationType.Normal, Q(1, QuestionType.MultipleChoice, "A"), Q(2));
            Question stored = Player.CurrentPresentation.Questions[0];
            Question copy = Q(1, QuestionType.MultipleChoice, "A");
            copy.Repose = true;
            copy.QuestionText = "changed";
            copy.HighQualityImage = new Bitmap(2, 2);
            Ui(() => Service.PoseQuestion(App, copy));
            Assert.Same(stored, Player.CurrentQuestion);
            Assert.Equal(new object[] { "Question 1", true, 1, null }, new object[] { stored.QuestionText, stored.Repose, stored.InputNumber, stored.HighQualityImage });
            Assert.True(stored.AdvancedAnswer.IsCorrect("a"));
            Assert.Equal(0, Ui(() => Service.QuestionAlreadyRecorded(App, Q(2))));
            Assert.Equal(101, Ui(() => Service.QuestionAlreadyRecorded(App, Q(1))));

            Ui(() => Service.PoseQuestion(App, Q(1)));
            Assert.Equal(1, stored.InputNumber);
            Question unknown = Q(5, QuestionType.Text);
            unknown.Demographic = "Age";
            Ui(() => Service.PoseQuestion(App, unknown));
            Assert.Equal(new object[] { 3, 2, true }, new object[] { Player.CurrentPresentation.Questions.Count, unknown.InputNumber, Player.Student_Class.Questions.Contains(unknown) });

            // Selecting by ID makes the stored question current, so the answer and image updates
            // below land on it.
            Ui(() => Service.SetCurrentQuestion(App, Q(1)));
            Assert.Same(stored, Player.CurrentQuestion);
            Ui(() => Service.UpdateQuestionAnswer(App, AdvancedAnswerFactory.Create(QuestionType.MultipleChoice, "B")));
            Assert.True(stored.AdvancedAnswer.IsCorrect("B"));
            Ui(() => Service.UpdateQuestionImage(App, new Bitmap(4, 3), null));
            Assert.Equal(4, stored.Image.Width);
            Question demographic = Q(9);
            Ui(() => Service.AddDemographic(App, demographic));
            Assert.Contains(demographic, Player.Student_Class.Questions);
        }

        /// <summary>
        /// The handler is attached after Start, so only the final stop's events count. Next gives 1
        /// then 2, previous gives 1 then -1 before the first, and with 3 unseen not everything is
        /// visited. Previous with true returns 3, the last; next past the end returns -1 and stops,
        /// raising Stop then Stopped.
        /// </summary>
        [Fact]
        public void MovingPosesTheNeighboursAndPastTheEndThePresentationStops()
        {
            Callback callback = new Callback();
            Start(PresentationType.Normal, Q(1), Q(2), Q(3));
            Player.PresentationEvent += (sender, e) => callback.OnPresentationEvent(e);
            Assert.Equal(new[] { 1, 2, 1, -1 }, new[] { Service.PresentNextQuestion(App), Service.PresentNextQuestion(App),
                Service.PresentPreviousQuestion(App, false), Service.PresentPreviousQuestion(App, false) });
            Assert.False(Service.AllQuestionsVisited(App));
            Assert.Equal(3, Service.PresentPreviousQuestion(App, true));
            Assert.True(Service.AllQuestionsVisited(App));
            Assert.Equal(-1, Ui(() => Service.PresentNextQuestion(App)));
            Assert.Equal(new[] { PresentationCommand.Stop, PresentationCommand.Stopped }, callback.Of<PresentationEventArgs>().Select(e => e.Command).ToArray());
            Assert.False(Player.SessionStarted);
        }

        /// <summary>
        /// The owner's two poses are counted, the second becomes current, and a pose from "other"
        /// is refused.
        /// </summary>
        [Fact]
        public void SpontaneousQuestionsAreNumberedForTheOwnerAndRefusedToOthersInExclusiveMode()
        {
            Start(PresentationType.SpontaneousOnly);
            Assert.True(Ui(() => Service.PoseSpontaneousQuestionWithTypeAndAnswer(MyName, QuestionType.TrueFalse, "T")));
            Assert.True(Ui(() => Service.PoseSpontaneousQuestion(MyName, new Question { Type = QuestionType.Text, QuestionText = "Why?" })));
            Assert.False(Ui(() => Service.PoseSpontaneousQuestion("other", QuestionType.Text, "")));
            Assert.Equal(new object[] { 2, true, "Why?" }, new object[] { Player.SpontaneousQuestionNumber, Player.CurrentQuestion.IsSpontaneousQuestion, Player.CurrentQuestion.QuestionText });
        }

        /// <summary>
        /// Releasing the host starts a tray-owned session that takes spontaneous poses from any
        /// caller. Stopping it is expected to file the spontaneous question as ordinary question 1
        /// and move the participant's F into Answers; the last call starts a session under the
        /// service's own ID with null settings.
        /// </summary>
        [Fact]
        public void TheTraySessionTakesSpontaneousQuestionsAndItsStopFilesThemAsNormal()
        {
            Ui(() => Service.ReleaseHost(App));
            Assert.True(Ui(() => Service.PoseSpontaneousQuestion("anyone", QuestionType.TrueFalse, "T")));
            PresentationPlayer tray = Player;
            Participant p = new Participant { ParticipantID = "p" };
            p.SpontaneousAnswers[1] = "F";
            tray.Student_Class.Participants.Add(p);

            Ui(() => Service.StopPresentation());
            Assert.Null(Player);
            Assert.Equal(new object[] { 1, false, "F" }, new object[] { tray.Student_Class.Questions.Single().QuestionID, tray.Student_Class.Questions[0].IsSpontaneousQuestion, p.Answers[1] });
            Ui(() => Service.StartPresentation(LorvatorService.ServiceID, null));
        }

        /// <summary>
        /// While posing, the status shows normal mode, one question, one logged-in participant and
        /// session "7". A handler setting StopWasCancelled keeps the session running; once it is
        /// removed the stop goes through and writes the specified file with the ResultsFileID read
        /// earlier.
        /// </summary>
        [Fact]
        public void ACancelledStopKeepsThePlayerAndAStopSavesToTheSpecifiedFile()
        {
            PresentationSettings settings = Settings(PresentationType.Normal, new Participant { ParticipantID = "p", LoggedIn = true });
            settings.SessionSettings.ResultsType = ResultsFileType.Specified;
            settings.SessionSettings.ResultsFile = Path.GetTempFileName();
            Ui(() => Service.StartPresentation(App, settings));
            Ui(() => Service.PoseQuestion(App, Q(1)));
            PresentationStatus status = Service.GetPresentationStatus();
            Assert.Equal(new object[] { PresentationState.Normal | PresentationState.Posing, 1, 1, "7" },
                new object[] { status.PresentationState, status.Questions, status.NumberOfLoggedInParticipants, status.SessionID });
            Guid resultsFileID = Service.GetResultsFileID(App);

            PresentationEventHandler cancel = (sender, e) => { if (e.Command == PresentationCommand.Stop) ((StopEventArgs)e.Value).StopWasCancelled = true; };
            Player.PresentationEvent += cancel;
            Ui(() => Service.StopPresentation(App));
            Assert.True(Player.SessionStarted);
            Player.PresentationEvent -= cancel;
            Ui(() => Service.StopPresentation(App));
            Assert.Null(Player);
            Assert.Equal(resultsFileID.ToString(), (string)XElement.Load(settings.SessionSettings.ResultsFile).Attribute("ResultsFileID"));
        }

        /// <summary>
        /// For key A, "A" counts A, "B,A" counts both and "b" counts as B, giving A: 2, B: 2. In
        /// the game only "a" scores, since the others do not match the key. With only b logged in,
        /// picking opens a form titled b.
        /// </summary>
        [Fact]
        public void ChartGameAndPickShowWhatTheAnswersSay()
        {
            Participant[] participants =
            {
                Answered("a", new Dictionary<int, string> { { 1, "A" } }),
                Answered("b", new Dictionary<int, string> { { 1, "B,A" } }),
                Answered("c", new Dictionary<int, string> { { 1, "b" } }),
            };
            Ui(() => Service.StartPresentation(App, Settings(PresentationType.Normal, participants)));
            Ui(() => Service.PoseQuestion(App, Q(1, QuestionType.MultipleChoice, "A")));
            Ui(() => Service.ShowChart(App, true));
            Assert.Equal("Chart QuestionID=1 InputNumber=1|A: 2\nB: 2", Ui(() => Shown<ChartRendererWindow>()));
            Ui(() => Service.ShowGame(App, true));
            Assert.Equal("Game |a: 1\nb: 0\nc: 0", Ui(() => Shown<ChartRendererWindow>()));

            participants[1].LoggedIn = true;
            Ui(() => Service.PickParticipant(App, null));
            Assert.Equal("b|", Ui(() => Application.OpenForms.Cast<Form>().Last().Text + "|"));
        }

        [Fact]
        public void TheToolbarButtonsDriveThePlayer()
        {
            Start(PresentationType.Normal, Q(1), Q(2));
            Action<LorvatorToolBarButton> press = button => Ui(() => Service.OnToolbarEvent(App, new LorvatorToolBarEventArgs { Button = button }));
            press(LorvatorToolBarButton.Next);
            press(LorvatorToolBarButton.Next);
            press(LorvatorToolBarButton.Previous);
            // Next, Next, Previous leaves question 1 current, as the direct service calls do in
            // the navigation test.
            Assert.Equal(1, Player.CurrentQuestion.QuestionID);
            press(LorvatorToolBarButton.StopQuestion);
            Assert.False(Player.IsPosing);
            press(LorvatorToolBarButton.Chart);
            // The chart is still drawn for question 1 after posing has stopped.
            Assert.StartsWith("Chart QuestionID=1", Ui(() => Shown<ChartRendererWindow>()));
            press(LorvatorToolBarButton.Game);
            Assert.StartsWith("Game", Ui(() => Shown<ChartRendererWindow>()));

            Ui(() => Service.HideToolbars(App, true, true));
            Assert.False(Ui(() => Player.LorvatorToolbar.Visible));
            Ui(() => Service.ShowLorvatorToolbar(App));
            Assert.True(Ui(() => Player.LorvatorToolbar.Visible));
            // The timer is private, so it is read by reflection; closing the tray menu must enable
            // it and opening it must disable it.
            Timer keepOnTop = (Timer)typeof(PresentationPlayer).GetField("keepWindowsOnTopTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Player);
            Ui(() => Service.TrayMenuClosed());
            Assert.True(keepOnTop.Enabled);
            Ui(() => Service.TrayMenuOpening());
            Assert.False(keepOnTop.Enabled);

            press(LorvatorToolBarButton.Stop);
            Assert.False(Player.SessionStarted);
        }
    }
}
