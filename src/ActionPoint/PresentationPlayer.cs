/*
 * Runs a question session over one or more presentations. Run starts it; the toolbar buttons and
 * the Present methods step through the questions in order across presentations; Stop saves the
 * results and closes the windows. Posing a question records it in Student_Class and tells
 * collaboration clients through CollaborationEvent. Client logins and answers come back through
 * the CollaborationClient methods, which seat participants in QVRSeatMap and store their responses
 * keyed by question ID or by spontaneous number. Before each new question the outgoing question's
 * responses are counted into a per-question XML chart and scored against its AdvancedAnswer; those
 * charts and scores feed the chart window, the game ranking and the results file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Lorvator.Collaboration;
using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Remotes;
using Lorvator.Shared;

namespace Lorvator.ActionPoint
{
    /// <summary>
    /// Plays one presentation, or several together: poses their questions, takes the
    /// participants' answers, scores them, draws charts and saves the results.
    /// </summary>
    public class PresentationPlayer
    {
        /// <summary>
        /// Played in list order; presentationIndex points at the presentation being played and goes
        /// past Count once the last one is done.
        /// </summary>
        private readonly List<IPresentation> presentations;
        private int presentationIndex;
        private Question currentQuestion;
        /// <summary>
        /// Every question posed in the session, read by AllQuestionsVisited.
        /// </summary>
        private readonly HashSet<Question> visited = new HashSet<Question>();
        /// <summary>
        /// One chart XML per question, keyed by ChartKey and rebuilt whenever the answers are
        /// counted.
        /// </summary>
        private readonly Dictionary<string, XElement> charts = new Dictionary<string, XElement>();
        private LorvatorToolbar toolbar;
        private ChartRendererWindow chartWindow;
        private Form pickForm;
        /// <summary>
        /// A Windows Forms timer, so while it is enabled KeepWindowsOnTop runs on the UI thread
        /// once a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer keepWindowsOnTopTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Empty until EnableAutomaticScreenshot sets it, and empty means the whole primary screen.
        /// </summary>
        private Rectangle screenShotBounds;
        private readonly Random random = new Random();

        public event PresentationEventHandler PresentationEvent;

        public event LorvatorToolbarStatusEventHandler LorvatorToolbarStatusEvent;

        public event CollaborationEventHandler CollaborationEvent;

        public PresentationPlayer(BasePresentation presentation)
            : this(new List<IPresentation> { presentation })
        {
        }

        public PresentationPlayer(List<IPresentation> presentations)
        {
            // The caller's list is kept, not copied, so the caller's later changes show up in
            // Presentations and in navigation.
            this.presentations = presentations;
            PresentationSettings = new PresentationSettings();
            Student_Class = new ParticipantList();
            QVRSeatMap = new Dictionary<string, Participant>();
            keepWindowsOnTopTimer.Tick += (sender, e) => KeepWindowsOnTop();
        }

        public PresentationSettings PresentationSettings { get; set; }

        public List<IPresentation> Presentations
        {
            get { return presentations; }
        }

        public IPresentation CurrentPresentation
        {
            // Null once presentationIndex has moved past the last presentation.
            get { return presentationIndex < presentations.Count ? presentations[presentationIndex] : null; }
        }

        public ParticipantList Student_Class { get; set; }

        /// <summary>
        /// Collaboration client UniqueID -> the participant seated there.
        /// </summary>
        public Dictionary<string, Participant> QVRSeatMap { get; private set; }

        public bool SessionStarted { get; private set; }

        public bool Running
        {
            get { return SessionStarted; }
        }

        public Guid ResultsFileID { get; private set; }

        public bool IsPosing { get; private set; }

        public int QuestionNumber { get; set; }

        public int InputNumber { get; set; }

        public int SpontaneousQuestionNumber { get; private set; }

        public bool IsSpontaneousQuestion
        {
            get { return currentQuestion != null && currentQuestion.IsSpontaneousQuestion; }
        }

        public bool TreatSpontaneousQuestionsAsNormal { get; set; }

        public SpontaneousQuestionAction SpontaneousQuestionAction { get; set; }

        public bool DoingFlashNext { get; set; }

        public bool IssuedProceedCommand { get; set; }

        public bool AutomaticScreenShotsEnabled { get; private set; }

        public Question CurrentQuestion
        {
            get { return currentQuestion; }
            // Unlike PoseQuestion, setting this only tells collaboration clients; it does not mark
            // the question visited, record it or start taking answers.
            set
            {
                currentQuestion = value;
                OnCollaborationEvent(CollaborationCommand.SetQuestion, value);
            }
        }

        public bool AllQuestionsVisited
        {
            get
            {
                // The questions are gathered from all presentations; when there are none at all
                // the result is false.
                List<Question> all = presentations.SelectMany(p => p.Questions).ToList();
                return all.Count > 0 && all.All(visited.Contains);
            }
        }

        public LorvatorToolbar LorvatorToolbar
        {
            get { return toolbar; }
            set
            {
                // Handlers are moved from the old toolbar to the new one, so each click is handled
                // only once.
                if (toolbar != null)
                {
                    toolbar.LorvatorToolBarEvent -= LorvatorToolbar_LorvatorToolBarEvent;
                    toolbar.TimerEvent -= LorvatorToolbar_TimerEvent;
                }
                toolbar = value;
                toolbar.LorvatorToolBarEvent += LorvatorToolbar_LorvatorToolBarEvent;
                toolbar.TimerEvent += LorvatorToolbar_TimerEvent;
            }
        }

        public bool IsSelfPaced()
        {
            return PresentationSettings.SessionSettings.PresentationType == PresentationType.SelfPaced;
        }

        /// <summary>
        /// Starts the session: a new results file ID, the toolbar shown, Start raised.
        /// </summary>
        public bool Run()
        {
            // A second Run while the session is started does nothing and returns false, and
            // ResultsFileID stays the same.
            if (SessionStarted)
                return false;

            ResultsFileID = Guid.NewGuid();
            SessionStarted = true;
            // A windowed toolbar is made only when none was assigned; assigning a
            // LorvatorToolbarProxy before Run keeps the session windowless.
            if (toolbar == null)
                LorvatorToolbar = new LorvatorToolbar();
            toolbar.ShowToolbar();
            UpdateToolbarStatus();
            OnPresentationEvent(PresentationCommand.Start, null);
            return true;
        }

        public bool Stop(bool userInitiated, string resultsFile)
        {
            return Stop(userInitiated, false, false, resultsFile, false);
        }

        /// <summary>
        /// Raises Stop and saves the results (to resultsFile, or to ResultsFile when ResultsType is
        /// Specified). Returns false only when a handler cancelled the stop and mustClose is off.
        /// With keepAlive the session stays running and its windows stay open.
        /// </summary>
        public bool Stop(bool userInitiated, bool mustClose, bool askToSave, string resultsFile, bool keepAlive)
        {
            // Handlers see Stop first and may set StopWasCancelled; mustClose overrides a cancel.
            StopEventArgs args = new StopEventArgs { UserInitiated = userInitiated };
            OnPresentationEvent(PresentationCommand.Stop, args);
            if (args.StopWasCancelled && !mustClose)
                return false;

            // Answering is closed and the countdown stopped before anything is saved.
            StopQuestion();
            // An empty resultsFile falls back to the configured file only when ResultsType is
            // Specified; otherwise no file is written.
            if (string.IsNullOrEmpty(resultsFile) && PresentationSettings.SessionSettings.ResultsType == ResultsFileType.Specified)
                resultsFile = PresentationSettings.SessionSettings.ResultsFile;
            if (!string.IsNullOrEmpty(resultsFile))
                SaveResults(resultsFile);

            if (!keepAlive)
            {
                SessionStarted = false;
                keepWindowsOnTopTimer.Enabled = false;
                // The toolbar is disposed but stays in its field; the chart and pick windows are
                // set to null, so ChartWindow and PickStudent make new ones.
                foreach (Form form in new Form[] { toolbar, chartWindow, pickForm })
                {
                    if (form != null)
                        form.Dispose();
                }
                chartWindow = null;
                pickForm = null;
            }
            return true;
        }

        /// <summary>
        /// Makes q the current question and takes answers to it.
        /// </summary>
        public void PoseQuestion(Question q)
        {
            // This writes the field rather than CurrentQuestion, so SetQuestion is not raised;
            // PoseQuestion is raised further down instead.
            currentQuestion = q;
            visited.Add(q);
            // IF_Comment entries are shown but take no answers and are not recorded among the
            // questions asked.
            IsPosing = q.Type != QuestionType.IF_Comment;
            if (IsPosing)
            {
                // Spontaneous and normal questions are recorded in separate lists, and the
                // Contains check keeps a re-posed question from being listed twice.
                List<Question> record = q.IsSpontaneousQuestion ? Student_Class.SpontaneousQuestions : Student_Class.Questions;
                if (!record.Contains(q))
                    record.Add(q);
            }
            OnCollaborationEvent(CollaborationCommand.PoseQuestion, q);
            // When this hardware setting is on, clients also get a capture of the screen.
            if (PresentationSettings.HardwareSettings.DoAutomaticScreenCaptureForWebQVR)
                SendScreenShotToClients();
            UpdateToolbarStatus();
        }

        public void StopQuestion()
        {
            // Closes answering: CollaborationClientAnswerReceived then ignores the current
            // question, unless a self-paced client names a question itself.
            IsPosing = false;
            if (toolbar != null)
                toolbar.StopTimer();
            UpdateToolbarStatus();
        }

        public int PresentNextQuestion()
        {
            // CurrentIndex is -1 when the current question is not in the current presentation, so
            // in that case the first question comes next.
            int index = CurrentIndex() + 1;
            // While the index is past the end, play moves on to the following presentation, empty
            // ones included. Example: with questions 0 to 2 and index 3, presentationIndex goes up
            // by one and index becomes 0.
            while (CurrentPresentation != null && index >= CurrentPresentation.Questions.Count)
            {
                presentationIndex++;
                index = 0;
            }
            // Once play is past the last presentation, the index is set back to the last one so
            // CurrentPresentation stays usable, Stopped is raised and -1 is returned.
            if (CurrentPresentation == null)
            {
                presentationIndex = presentations.Count - 1;
                OnPresentationEvent(PresentationCommand.Stopped, null);
                return -1;
            }
            return Present(CurrentPresentation.Questions[index]);
        }

        public int PresentPreviousQuestion(bool wrap)
        {
            // Steps back only within the current presentation and never crosses into the one
            // before.
            List<Question> questions = CurrentPresentation.Questions;
            int index = CurrentIndex() - 1;
            // Example: from the first question the index is -1; with wrap it becomes the last
            // question, and without wrap the call returns -1.
            if (index < 0 && wrap)
                index = questions.Count - 1;
            if (index < 0 || index >= questions.Count)
                return -1;
            return Present(questions[index]);
        }

        private int CurrentIndex()
        {
            return CurrentPresentation == null ? -1 : CurrentPresentation.Questions.IndexOf(currentQuestion);
        }

        /// <summary>
        /// Poses a question of the presentation as LorvatorService poses one: the outgoing
        /// question's chart is saved, a first pose gets the next input number.
        /// </summary>
        private int Present(Question q)
        {
            // An answer key is built once, from the question's simple answer, when it has one.
            if (q.AdvancedAnswer == null && q.HasAnswer)
                q.AdvancedAnswer = CreateAnswer(q);
            // Here InputNumber, QuestionNumber and the spontaneous flag still describe the
            // outgoing question, so its chart and points are finished before q replaces it; when
            // no question matches, nothing is saved.
            SaveGraphXmlAndPoints(InputNumber, QuestionNumber, IsSpontaneousQuestion, SpontaneousQuestionNumber);
            // Only the first pose hands out a number: with InputNumber at 4, q becomes input 5 and
            // gets an empty chart, and posing it again keeps 5. Comment entries get no number.
            if (q.InputNumber == 0 && q.Type != QuestionType.IF_Comment)
            {
                InputNumber++;
                q.InputNumber = InputNumber;
                CreateFlashQuestion(q);
            }
            // QuestionNumber is set before PoseQuestion so that the toolbar status shows the new
            // question.
            QuestionNumber = q.QuestionID;
            PoseQuestion(q);
            return q.QuestionID;
        }

        private static AdvancedAnswer CreateAnswer(Question q)
        {
            // SinglePointValue is the score a correct response earns in ScorePoints.
            AdvancedAnswer answer = AdvancedAnswerFactory.Create(q.Type, q.Answer);
            answer.SinglePointValue = q.Points;
            return answer;
        }

        /// <summary>
        /// What responses to q are judged against: its AdvancedAnswer, else one made from its simple
        /// answer, else null.
        /// </summary>
        private static AdvancedAnswer AnswerOf(Question q)
        {
            // Unlike Present, this does not store a newly built answer on q, so one is built again
            // on each call.
            return q.AdvancedAnswer ?? (q.HasAnswer ? CreateAnswer(q) : null);
        }

        private static int NextQuestionID(IEnumerable<Question> questions)
        {
            // Example: IDs 3 and 7 give 8, and an empty sequence gives 1.
            return questions.Select(q => q.QuestionID).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// The slide number of the question with this ID when it was posed before, else 0.
        /// </summary>
        public int QuestionAlreadyRecorded(int questionID)
        {
            // Searches only the recorded questions, so the ID of a question that was never posed
            // returns 0.
            Question q = Student_Class.Questions.FirstOrDefault(r => r.QuestionID == questionID);
            return q == null ? 0 : q.SlideNumber;
        }

        public int QuestionAlreadyRecorded(Question question)
        {
            // Matches with Contains, which uses the question's equality, not its ID.
            return Student_Class.Questions.Contains(question) ? question.SlideNumber : 0;
        }

        /// <summary>
        /// Records q with the questions asked, so its answers are saved with the results.
        /// </summary>
        public void AddDemographic(Question q)
        {
            if (!Student_Class.Questions.Contains(q))
                Student_Class.Questions.Add(q);
        }

        /// <summary>
        /// Creates and poses a numbered spontaneous question, unless it arrives during a presentation
        /// that is not spontaneous-only and such questions are not processed.
        /// </summary>
        public void AskSpontaneousSurveyQuestion(QuestionType type, Image image, string text, string answer)
        {
            // Spontaneous-only sessions always accept these questions; other sessions accept them
            // only when SpontaneousQuestionAction is AlwaysProcess.
            if (PresentationSettings.SessionSettings.PresentationType != PresentationType.SpontaneousOnly
                && SpontaneousQuestionAction != SpontaneousQuestionAction.AlwaysProcess)
                return;

            // The counter goes up even when the question is filed as a normal one below.
            SpontaneousQuestionNumber++;
            Question q = new Question { Type = type, Image = image, QuestionText = text, Answer = answer };
            // As a normal question it gets the next free ID and joins the current presentation,
            // where navigation can reach it; otherwise it is keyed by its spontaneous number.
            if (TreatSpontaneousQuestionsAsNormal && CurrentPresentation is BasePresentation)
            {
                q.QuestionID = NextQuestionID(CurrentPresentation.Questions);
                ((BasePresentation)CurrentPresentation).AddQuestion(q);
            }
            else
            {
                q.IsSpontaneousQuestion = true;
                q.SpontaneousQuestionNumber = SpontaneousQuestionNumber;
            }
            // Present saves the outgoing question's chart and then poses this one.
            Present(q);
        }

        /// <summary>
        /// Ends the spontaneous question that is current, and numbers the next from 1.
        /// </summary>
        public void ClearSpontaneousQuestionList()
        {
            // Only a current spontaneous question is dropped; a normal question stays current.
            if (IsSpontaneousQuestion)
                currentQuestion = null;
            SpontaneousQuestionNumber = 0;
        }

        /// <summary>
        /// Files the spontaneous questions and their answers as normal ones, so they are saved as
        /// such.
        /// </summary>
        public void MoveSpontaneousAnswers()
        {
            foreach (Question q in Student_Class.SpontaneousQuestions)
            {
                // Read before the renumbering, because participants' spontaneous answers are keyed
                // by this number.
                int number = q.SpontaneousQuestionNumber;
                // Each moved question gets the ID after the highest recorded so far, and Questions
                // grows as the loop runs. Example: with IDs 1 to 4 recorded, spontaneous questions
                // 1 and 2 become IDs 5 and 6.
                q.QuestionID = NextQuestionID(Student_Class.Questions);
                q.IsSpontaneousQuestion = false;
                Student_Class.Questions.Add(q);
                foreach (Participant p in Student_Class.Participants)
                {
                    string response;
                    // A participant who did not answer gets no entry.
                    if (p.SpontaneousAnswers.TryGetValue(number, out response))
                        p.Answers[q.QuestionID] = response;
                }
            }
            // Cleared only after the loop, because the loop reads these lists.
            Student_Class.SpontaneousQuestions.Clear();
            foreach (Participant p in Student_Class.Participants)
                p.SpontaneousAnswers.Clear();
        }

        private Question FindQuestion(int questionID, bool isSpontaneous, int spontaneousNumber)
        {
            // Spontaneous questions are looked up by number among those recorded, since they have
            // no ID in any presentation.
            if (isSpontaneous)
                return Student_Class.SpontaneousQuestions.FirstOrDefault(q => q.SpontaneousQuestionNumber == spontaneousNumber);
            // Normal questions are looked up in the recorded list first, then in the first
            // presentation that knows the ID.
            return Student_Class.Questions.FirstOrDefault(q => q.QuestionID == questionID)
                ?? presentations.Select(p => p.GetQuestion(questionID)).FirstOrDefault(q => q != null);
        }

        private static string ChartKey(int questionID, bool isSpontaneous, int spontaneousNumber)
        {
            // The prefix keeps spontaneous question 3 and question ID 3 apart, as S3 and Q3.
            return isSpontaneous ? "S" + spontaneousNumber : "Q" + questionID;
        }

        private string ResponseOf(Participant p, Question q)
        {
            string response;
            if (q.IsSpontaneousQuestion)
                p.SpontaneousAnswers.TryGetValue(q.SpontaneousQuestionNumber, out response);
            else
                p.Answers.TryGetValue(q.QuestionID, out response);
            return response;
        }

        /// <summary>
        /// Sets each participant's points for a normal question: its single point value when the
        /// response is correct, else 0.
        /// </summary>
        private void ScorePoints(Question q)
        {
            AdvancedAnswer answer = AnswerOf(q);
            // Spontaneous questions and questions with no answer key are never scored.
            if (q.IsSpontaneousQuestion || answer == null)
                return;
            foreach (Participant p in Student_Class.Participants)
            {
                string response = ResponseOf(p, q);
                // Participants who have not answered get no points entry. Example: on a question
                // worth 10, a correct response stores 10 and a wrong one stores 0.
                if (response != null)
                    p.Points[q.QuestionID] = answer.IsCorrect(response) ? answer.SinglePointValue : 0;
            }
        }

        /// <summary>
        /// Counts the answers per choice into the question's chart XML and sets the points for it.
        /// </summary>
        public void SaveGraphXmlAndPoints(int inputNumber, int questionID, bool isSpontaneous, int spontaneousNumber)
        {
            Question q = FindQuestion(questionID, isSpontaneous, spontaneousNumber);
            if (q == null)
                return;

            // Example: on a multiple-choice question, responses A and A,C give A=2 and C=1;
            // participants without a response add nothing.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Participant p in Student_Class.Participants)
            {
                string response = ResponseOf(p, q);
                if (response == null)
                    continue;
                // Normalize may return null, and then the raw response is counted.
                string normalized = AdvancedAnswer.Normalize(q.Type, response) ?? response;
                // Only multiple-choice responses are split into comma-separated choices, and each
                // choice is counted once.
                IEnumerable<string> choices = q.Type == QuestionType.MultipleChoice ? normalized.Split(',') : new[] { normalized };
                foreach (string choice in choices)
                {
                    int count;
                    counts.TryGetValue(choice, out count);
                    counts[choice] = count + 1;
                }
            }
            // Replaces any earlier chart for the question, and the choices are written sorted by
            // label.
            charts[ChartKey(questionID, isSpontaneous, spontaneousNumber)] = new XElement("Chart",
                new XAttribute("QuestionID", questionID), new XAttribute("InputNumber", inputNumber),
                counts.OrderBy(c => c.Key).Select(c => new XElement("Choice", new XAttribute("Label", c.Key), new XAttribute("Value", c.Value))));
            // Points are brought up to date with every count.
            ScorePoints(q);
        }

        /// <summary>
        /// Starts the question's chart empty.
        /// </summary>
        public void CreateFlashQuestion(Question q)
        {
            // The chart has no Choice elements until the answers are counted.
            charts[ChartKey(q.QuestionID, q.IsSpontaneousQuestion, q.SpontaneousQuestionNumber)] = new XElement("Chart",
                new XAttribute("QuestionID", q.QuestionID), new XAttribute("InputNumber", q.InputNumber));
        }

        /// <summary>
        /// Redraws the open chart window with the question's saved chart.
        /// </summary>
        public void RefreshFlashGraphPicture(int inputNumber, int questionID, int slideNumber, bool isSpontaneous, int spontaneousNumber)
        {
            XElement chart;
            // Nothing happens unless the chart window exists and is visible and the question has a
            // chart.
            if (chartWindow != null && chartWindow.Visible && charts.TryGetValue(ChartKey(questionID, isSpontaneous, spontaneousNumber), out chart))
                chartWindow.ShowData(chart);
        }

        public void ShowFlashGraph()
        {
            if (currentQuestion == null)
                return;
            // Counting again first makes the chart include answers received since the last count.
            SaveGraphXmlAndPoints(currentQuestion.InputNumber, currentQuestion.QuestionID, currentQuestion.IsSpontaneousQuestion, currentQuestion.SpontaneousQuestionNumber);
            XElement chart;
            if (charts.TryGetValue(ChartKey(currentQuestion.QuestionID, currentQuestion.IsSpontaneousQuestion, currentQuestion.SpontaneousQuestionNumber), out chart))
                ChartWindow().ShowData(chart);
        }

        /// <summary>
        /// Hides the chart window, which the game shares.
        /// </summary>
        public void HideFlashGraph()
        {
            // The window is hidden, not disposed, so ShowFlashGraph and ShowFlashGame use it
            // again.
            if (chartWindow != null)
                chartWindow.Hide();
        }

        /// <summary>
        /// Shows the participants ranked by their points.
        /// </summary>
        public void ShowFlashGame()
        {
            // Every recorded question is scored again so the totals are current before ranking.
            foreach (Question q in Student_Class.Questions)
                ScorePoints(q);
            // Each total is the sum of a participant's per-question points, highest first; a
            // participant with no name is shown by its ID.
            ChartWindow().ShowData(new XElement("Game",
                Student_Class.Participants.OrderByDescending(p => p.Points.Values.Sum()).Select(p =>
                    new XElement("Participant", new XAttribute("Label", p.Name ?? p.ParticipantID), new XAttribute("Value", p.Points.Values.Sum())))));
        }

        private ChartRendererWindow ChartWindow()
        {
            // Made on first use, and again after Stop or the user has disposed it.
            if (chartWindow == null || chartWindow.IsDisposed)
                chartWindow = new ChartRendererWindow();
            return chartWindow;
        }

        /// <summary>
        /// Writes the results file: the questions asked and every participant with answers and
        /// points.
        /// </summary>
        public void SaveResults(string file)
        {
            // Scored first so the Points written below are current.
            foreach (Question q in Student_Class.Questions)
                ScorePoints(q);
            // Spontaneous questions not yet moved are written after the normal ones, with their
            // number in Spontaneous (0 for normal ones). An answer without a points entry is
            // written with 0 points, and an existing file is replaced.
            new XElement("Results",
                new XAttribute("ResultsFileID", ResultsFileID),
                new XAttribute("SessionID", PresentationSettings.SessionSettings.SessionID),
                new XAttribute("PresentationName", PresentationSettings.SessionSettings.PresentationName ?? string.Empty),
                new XElement("Questions", Student_Class.Questions.Concat(Student_Class.SpontaneousQuestions).Select(q =>
                    new XElement("Question", new XAttribute("QuestionID", q.QuestionID), new XAttribute("SlideNumber", q.SlideNumber),
                        new XAttribute("Type", q.Type), new XAttribute("Spontaneous", q.SpontaneousQuestionNumber),
                        new XAttribute("Answer", q.Answer ?? string.Empty), q.QuestionText))),
                new XElement("Participants", Student_Class.Participants.Select(p =>
                    new XElement("Participant", new XAttribute("ParticipantID", p.ParticipantID ?? string.Empty),
                        new XAttribute("Name", p.Name ?? string.Empty), new XAttribute("RemoteID", p.RemoteID),
                        new XAttribute("Points", p.Points.Values.Sum()),
                        p.Answers.Select(a => new XElement("Answer", new XAttribute("QuestionID", a.Key),
                            new XAttribute("Points", p.Points.ContainsKey(a.Key) ? p.Points[a.Key] : 0), a.Value)),
                        p.SpontaneousAnswers.Select(a => new XElement("SpontaneousAnswer", new XAttribute("Number", a.Key), a.Value))))))
                .Save(file);
        }

        public void LorvatorToolbar_LorvatorToolBarEvent(object sender, LorvatorToolBarEventArgs e)
        {
            // Previous does not wrap. Stop passes no results file, so the configured one is used
            // only when ResultsType is Specified.
            switch (e.Button)
            {
                case LorvatorToolBarButton.Next:
                    PresentNextQuestion();
                    break;
                case LorvatorToolBarButton.Previous:
                    PresentPreviousQuestion(false);
                    break;
                case LorvatorToolBarButton.StopQuestion:
                    StopQuestion();
                    break;
                case LorvatorToolBarButton.Chart:
                    ShowFlashGraph();
                    break;
                case LorvatorToolBarButton.Game:
                    ShowFlashGame();
                    break;
                case LorvatorToolBarButton.Pick:
                    PickStudent();
                    break;
                case LorvatorToolBarButton.Stop:
                    Stop(true, "");
                    break;
            }
        }

        /// <summary>
        /// The question's time is up: answers are no longer taken, and Pause is raised with true.
        /// </summary>
        public void LorvatorToolbar_TimerEvent(object sender, EventArgs e)
        {
            StopQuestion();
            OnPresentationEvent(PresentationCommand.Pause, true);
        }

        public void StartTimer(int seconds)
        {
            // Without a toolbar there is no countdown, so TimerEvent never comes.
            if (toolbar != null)
                toolbar.StartTimer(seconds);
        }

        public void HideAll(bool hideToolbar, bool hidePickForm)
        {
            if (hideToolbar && toolbar != null)
                toolbar.Hide();
            if (hidePickForm && pickForm != null)
                pickForm.Hide();
        }

        public void ShowLorvatorToolbar()
        {
            if (toolbar != null)
                toolbar.ShowToolbar();
        }

        public void SetKeepWindowsOnTopTimerEnabled(bool enabled)
        {
            // The timer stays off outside a session, whatever is asked.
            keepWindowsOnTopTimer.Enabled = enabled && SessionStarted;
        }

        private void KeepWindowsOnTop()
        {
            if (toolbar != null && toolbar.Visible)
                toolbar.BringToFront();
        }

        /// <summary>
        /// Picks a random logged-in participant and shows it in the pick window.
        /// </summary>
        public void PickStudent()
        {
            // Only participants marked LoggedIn can be picked; when there are none, nothing is
            // shown.
            List<Participant> loggedIn = Student_Class.Participants.Where(p => p.LoggedIn).ToList();
            if (loggedIn.Count == 0)
                return;
            // Next(count) returns a value from 0 to count-1, so each logged-in participant can be
            // picked.
            Participant picked = loggedIn[random.Next(loggedIn.Count)];
            // The pick window is reused while it exists and made again after Stop has disposed it.
            if (pickForm == null || pickForm.IsDisposed)
                pickForm = new Form { Size = new Size(300, 100) };
            pickForm.Text = picked.Name ?? picked.ParticipantID;
            pickForm.Show();
        }

        /// <summary>
        /// The command-file vocabulary the player handles: ShowChart / FlashGraph and StopQuestion.
        /// </summary>
        public void ProcessCommand(XmlNode node)
        {
            // A node without a Command attribute throws, and unknown commands are ignored.
            switch (node.Attributes["Command"].Value)
            {
                case "ShowChart":
                case "FlashGraph":
                    // The inner text must read true or false in any letter case; other text makes
                    // bool.Parse throw a FormatException.
                    if (bool.Parse(node.InnerText))
                        ShowFlashGraph();
                    else
                        HideFlashGraph();
                    break;
                case "StopQuestion":
                    StopQuestion();
                    break;
            }
        }

        public void EnableAutomaticScreenshot(Rectangle bounds)
        {
            // These bounds apply to every later capture, including the ones PoseQuestion takes;
            // DisableAutomaticScreenshot clears only the flag, not the bounds.
            screenShotBounds = bounds;
            AutomaticScreenShotsEnabled = true;
        }

        public void DisableAutomaticScreenshot()
        {
            AutomaticScreenShotsEnabled = false;
        }

        public void TakeAutomaticScreenShot()
        {
            SendScreenShotToClients();
        }

        /// <summary>
        /// Captures the screen area set for automatic screenshots (the whole screen when none is)
        /// and hands it to collaboration clients.
        /// </summary>
        public void SendScreenShotToClients()
        {
            // A default Rectangle is empty, so captures cover the primary screen until bounds are
            // set.
            Rectangle bounds = screenShotBounds.IsEmpty ? Screen.PrimaryScreen.Bounds : screenShotBounds;
            // The bitmap is handed to the collaboration event and is not disposed here.
            Bitmap image = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics graphics = Graphics.FromImage(image))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            OnCollaborationEvent(CollaborationCommand.Screenshot, image);
        }

        public void UpdateQuestionImage(Image image, Image highQualityImage)
        {
            // currentQuestion must be set before this is called.
            currentQuestion.Image = image;
            currentQuestion.HighQualityImage = highQualityImage;
            OnCollaborationEvent(CollaborationCommand.Screenshot, image);
        }

        public void SendQVRImage(Image image, Image highQualityImage, int slideNumber)
        {
            // Matches by slide number in the current presentation only, and clients get the image
            // even when no question matches.
            Question q = CurrentPresentation == null ? null : CurrentPresentation.Questions.FirstOrDefault(r => r.SlideNumber == slideNumber);
            if (q != null)
            {
                q.Image = image;
                q.HighQualityImage = highQualityImage;
            }
            OnCollaborationEvent(CollaborationCommand.Screenshot, image);
        }

        /// <summary>
        /// Logs the participant in (with an imported list only the listed IDs, else a new participant
        /// with the next RemoteID) and seats it.
        /// </summary>
        public void CollaborationClientConnected(ClientConnectedEventArgs e)
        {
            // A participant already known keeps its record and its RemoteID.
            Participant participant = Student_Class.FindParticipant(e.ParticipantID);
            if (participant == null)
            {
                // With an imported list, IDs not on the list are refused and not seated.
                if (PresentationSettings.SessionSettings.ParticipantListType == ParticipantListType.ImportedList)
                {
                    e.LoginResult = LoginResult.Refused;
                    return;
                }
                participant = new Participant { ParticipantID = e.ParticipantID, Name = e.ParticipantID };
                // Next RemoteID: with RemoteIDs 1 and 4 taken, the newcomer gets 5, and the first
                // participant gets 1.
                participant.RemoteID = (short)(Student_Class.Participants.Select(p => (int)p.RemoteID).DefaultIfEmpty(0).Max() + 1);
                Student_Class.Participants.Add(participant);
                Student_Class.SubscribeParticipantPropertyChanges();
            }
            participant.LoggedIn = true;
            // Seats are keyed by the client connection, so the same participant connecting from
            // another client adds a second seat.
            QVRSeatMap[e.Client.UniqueID] = participant;
            e.LoginResult = LoginResult.Success;
            UpdateToolbarStatus();
        }

        public void CollaborationClientReconnected(ClientConnectedEventArgs e)
        {
            // Handled like a first connection, so the participant is found again by ID and seated
            // again.
            CollaborationClientConnected(e);
        }

        /// <summary>
        /// Records the answer for the posed question (self-paced: the question the client names).
        /// Null when no question takes answers.
        /// </summary>
        public ClientAnswerResponse CollaborationClientAnswerReceived(ClientAnswer clientAnswer)
        {
            Participant participant;
            // Answers from clients that were never seated are dropped.
            if (!QVRSeatMap.TryGetValue(clientAnswer.Client.UniqueID, out participant))
                return null;

            Question q = IsPosing ? currentQuestion : null;
            PresentationType type = PresentationSettings.SessionSettings.PresentationType;
            // Self-paced clients name the question they answer; an ID of 0 falls back to the posed
            // question.
            if (clientAnswer.QuestionID != 0 && (type == PresentationType.SelfPaced || type == PresentationType.BothSelfPacedAndLive))
                q = presentations.Select(p => p.GetQuestion(clientAnswer.QuestionID)).FirstOrDefault(r => r != null);
            if (q == null || q.Type == QuestionType.IF_Comment)
                return null;

            SessionSettings session = PresentationSettings.SessionSettings;
            Dictionary<int, string> answers = q.IsSpontaneousQuestion ? participant.SpontaneousAnswers : participant.Answers;
            int key = q.IsSpontaneousQuestion ? q.SpontaneousQuestionNumber : q.QuestionID;
            ClientAnswerResponse response = new ClientAnswerResponse { Client = clientAnswer.Client };
            // Unless changes are allowed, a second answer to the same question is refused by
            // returning the response without Accepted set.
            if (answers.ContainsKey(key) && !session.AllowChangedAnswers)
                return response;

            // When changes are allowed, the new answer replaces the earlier one.
            answers[key] = clientAnswer.Answer;
            // Recording the question here lets answers to self-paced questions that were never
            // posed reach the results.
            if (!Student_Class.Questions.Contains(q) && !q.IsSpontaneousQuestion)
                Student_Class.Questions.Add(q);
            response.Accepted = true;
            AdvancedAnswer answer = AnswerOf(q);
            // Correct is set only when feedback is on and the question has an answer key;
            // otherwise it is left unset.
            if (session.UseFeedback && answer != null)
                response.Correct = answer.IsCorrect(clientAnswer.Answer);
            UpdateToolbarStatus();
            return response;
        }

        public void CollaborationClientHelpRequestReceived(ClientHelp clientHelp)
        {
            Participant participant;
            // Help requests from clients that are not seated are ignored.
            if (QVRSeatMap.TryGetValue(clientHelp.Client.UniqueID, out participant))
                participant.RequestingHelp = clientHelp.HelpNeeded;
        }

        private IEnumerable<PresenterTablet> Tablets()
        {
            // Only the selected hosts that are BaseStations supply a presenter tablet.
            return PresentationSettings.HardwareSettings.GetSelectedHosts().OfType<BaseStation>().Select(h => h.Tablet);
        }

        public void SetTabletMode(TabletMode mode, int page)
        {
            foreach (PresenterTablet tablet in Tablets())
                tablet.Mode = mode;
        }

        public void ShowSpeakerNotes(string notes)
        {
            foreach (PresenterTablet tablet in Tablets())
                tablet.SpeakerNotes = notes;
        }

        public void ClearTabletList()
        {
            foreach (PresenterTablet tablet in Tablets())
                tablet.List.Clear();
        }

        private void UpdateToolbarStatus()
        {
            if (toolbar == null)
                return;
            // Responses counts the participants who answered the current question, even after
            // posing has stopped.
            toolbar.UpdateStatus(new LorvatorToolbarStatusEventArgs
            {
                QuestionNumber = QuestionNumber,
                Posing = IsPosing,
                Responses = currentQuestion == null ? 0 : Student_Class.Participants.Count(p => ResponseOf(p, currentQuestion) != null),
            });
        }

        /// <summary>
        /// LorvatorToolbarProxy calls this to pass each status on to the host.
        /// </summary>
        internal void OnLorvatorToolbarStatus(LorvatorToolbarStatusEventArgs e)
        {
            if (LorvatorToolbarStatusEvent != null)
                LorvatorToolbarStatusEvent(this, e);
        }

        private void OnPresentationEvent(PresentationCommand command, object value)
        {
            if (PresentationEvent != null)
                PresentationEvent(this, new PresentationEventArgs(command, value));
        }

        private void OnCollaborationEvent(CollaborationCommand command, object value)
        {
            if (CollaborationEvent != null)
                CollaborationEvent(this, new CollaborationEventArgs(command, value));
        }
    }
}
