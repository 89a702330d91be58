/*
 * Exercises the presentation data the tray service handles: loading saved presentations from
 * files, shuffling, editing and renumbering a question list while participants' answers follow
 * their questions, judging answers per question type, scoring into a results file, and falling
 * back to default settings. The static builders Q, Presentation, Answered and Settings create the
 * in-memory objects that each test hands to Service, and PlayerTests pulls them in with using
 * static. Each test then reads the outcome from Player, from the participants it built or from the
 * files it wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Lorvator.Data;
using Lorvator.Data.Answers;
using Lorvator.Languages;
using Lorvator.Services;
using Xunit;

namespace Lorvator.Tests
{
    public class DataTests : TrayTest
    {
        public DataTests(TrayFixture tray) : base(tray) { }

        /// <summary>
        /// The slide number is derived as id + 100, so Q(1) sits on slide 101, the value
        /// PlayerTests expects QuestionAlreadyRecorded to return for a posed Q(1); the text
        /// "Question n" lets assertions tell questions apart after renumbering.
        /// </summary>
        public static Question Q(int id, QuestionType type = QuestionType.MultipleChoice, string answer = null)
        {
            return new Question { QuestionID = id, SlideNumber = id + 100, Type = type, Answer = answer, QuestionText = "Question " + id };
        }

        public static BasePresentation Presentation(params Question[] questions)
        {
            return new BasePresentation { QuestionList = questions.ToList() };
        }

        /// <summary>
        /// Answers are keyed by question ID; the tests keep the participant and read its Answers
        /// afterwards to see how the service rekeyed or cleared them.
        /// </summary>
        public static Participant Answered(string id, Dictionary<int, string> answers)
        {
            return new Participant { ParticipantID = id, Name = id, Answers = answers };
        }

        /// <summary>
        /// Settings for a presentation whose class is the given participants.
        /// </summary>
        public static PresentationSettings Settings(PresentationType type, params Participant[] participants)
        {
            PresentationSettings settings = new PresentationSettings();
            settings.SessionSettings.PresentationType = type;
            // A presentation started with these settings is expected to report this ID as the
            // string "7" in its status.
            settings.SessionSettings.SessionID = 7;
            settings.SessionSettings.ParticipantListType = ParticipantListType.ImportedList;
            settings.SessionSettings.ParticipantList = new ParticipantList { Participants = participants.ToList() };
            return settings;
        }

        /// <summary>
        /// Three files are loaded: two serialized presentations with an unreadable one between
        /// them. A call with an unknown application ID must leave every file in place, and the
        /// owner's call loads both presentations, skips the bad file and deletes all three. The
        /// expected IDs show positional renumbering that passes over comments: 9, 5 (comment), 7
        /// become 1, 5, 3, while the presentation with NumberInfoQuestionsInSelfPaced off keeps its
        /// 4.
        /// </summary>
        [Fact]
        public void TheOwnersSavedPresentationsLoadNumberedForSelfPacedAndTheFilesAreDeleted()
        {
            BasePresentation kept = Presentation(Q(4));
            kept.NumberInfoQuestionsInSelfPaced = false;
            List<string> files = new[] { Presentation(Q(9), Q(5, QuestionType.IF_Comment), Q(7)), kept }.Select(p =>
            {
                string file = Path.GetTempFileName();
                using (FileStream stream = File.Create(file))
                    new DataContractSerializer(typeof(BasePresentation)).WriteObject(stream, p);
                return file;
            }).ToList();
            string notAPresentation = Path.GetTempFileName();
            // This XML parses but is no BasePresentation, so the loader has to get past it, and it
            // is still expected to be deleted.
            File.WriteAllText(notAPresentation, "<nothing/>");
            files.Insert(1, notAPresentation);

            Ui(() => Service.StartPresentationSelfPacedFromFiles(Guid.NewGuid(), Settings(PresentationType.SelfPaced), files));
            Assert.All(files, f => Assert.True(File.Exists(f)));

            Ui(() => Service.StartPresentationSelfPacedFromFiles(App, Settings(PresentationType.SelfPaced), files));

            Assert.All(files, f => Assert.False(File.Exists(f)));
            Assert.Equal(new[] { "1,5,3", "4" }, Player.Presentations.Select(p => string.Join(",", p.Questions.Select(q => q.QuestionID))).ToArray());
            Assert.Equal(PresentationState.SelfPaced | PresentationState.Idle, Service.GetPresentationStatus().PresentationState);
            Assert.Equal("Loading presentations...", ReadCsv.SharedLocalizer.GetStringID(962));
        }

        /// <summary>
        /// A shuffle leaves thirty questions in order with a chance of only 1 in 30!, so the first
        /// assertion checks that the order changed and the second that it is still a permutation of
        /// 1 to 30.
        /// </summary>
        [Fact]
        public void RandomizingShufflesASinglePresentationWhenItLoads()
        {
            PresentationSettings settings = Settings(PresentationType.Normal);
            settings.SessionSettings.RandomizeQuestionOrder = true;
            BasePresentation presentation = Presentation(Enumerable.Range(1, 30).Select(i => Q(i)).ToArray());
            Ui(() => Service.StartPresentationSelfPaced(App, settings, new List<BasePresentation> { presentation }));

            List<int> order = Player.CurrentPresentation.Questions.Select(q => q.QuestionID).ToList();
            Assert.NotEqual(Enumerable.Range(1, 30), order);
            Assert.Equal(Enumerable.Range(1, 30), order.OrderBy(i => i));
        }

        /// <summary>
        /// Trace: the list starts as 1, 2 with answers 1=A, 2=B. Inserting at -5 puts the new
        /// question first and moves the others to 2 and 3 with A and B; a comment inserted at 99 is
        /// appended with ID 0. Posing position 1 (the old question 1) and renumbering 2 to 6 moves
        /// its answer to key 6, which ClearAnswers then removes.
        /// </summary>
        [Fact]
        public void EditingTheListRenumbersAndAnswersFollowTheirQuestion()
        {
            Participant p = Answered("p1", new Dictionary<int, string> { { 1, "A" }, { 2, "B" } });
            Ui(() => Service.StartPresentationSelfPaced(App, Settings(PresentationType.Normal, p), new List<BasePresentation> { Presentation(Q(1), Q(2)) }));

            Ui(() => Service.InsertQuestion(App, Q(0), -5));
            Ui(() => Service.InsertQuestion(App, Q(0, QuestionType.IF_Comment), 99));
            Func<string> ids = () => string.Join(",", Player.CurrentPresentation.Questions.Select(q => q.QuestionID));
            Assert.Equal("1,2,3,0", ids());
            Assert.Equal("2=A,3=B", string.Join(",", p.Answers.OrderBy(a => a.Key).Select(a => a.Key + "=" + a.Value)));

            Ui(() => Service.PoseQuestion(App, Player.CurrentPresentation.Questions[1]));
            Ui(() => Service.RenumberQuestion(App, 2, 6));
            Assert.Equal(6, Player.Student_Class.Questions.Single().QuestionID);
            Assert.Equal("A", p.Answers[6]);
            Ui(() => Service.ClearAnswers(App, 6));
            Assert.Equal("3=B", string.Join(",", p.Answers.Select(a => a.Key + "=" + a.Value)));

            // Replacing position 0 with a comment gives it ID 0 and renumbers the rest down to 0,
            // 1, 2, 0; replacing at 99 lands on the last entry, the trailing comment, and numbers
            // it 3.
            Ui(() => Service.UpdateQuestion(App, Q(0, QuestionType.IF_Comment), 0));
            Assert.Equal("0,1,2,0", ids());
            Ui(() => Service.UpdateQuestion(App, Q(8), 99));
            Assert.Equal("Question 8", Player.CurrentPresentation.Questions[3].QuestionText);
            Assert.Equal("0,1,2,3", ids());

            // Only the posed question is in the latest data, and it keeps its original text after
            // being renumbered.
            ParticipantList latest = Service.GetLatestData(App);
            Assert.Equal("p1", latest.Participants.Single().ParticipantID);
            Assert.Equal("Question 1", latest.Questions.Single().QuestionText);
        }

        /// <summary>
        /// The comment takes the place of question 1, so the old question 1's T is dropped and the
        /// later answers move down with their questions: F to 1, T to 2.
        /// </summary>
        [Fact]
        public void AQuestionMadeACommentLeavesTheNextAnswersWithTheirQuestions()
        {
            Participant p = Answered("p1", new Dictionary<int, string> { { 1, "T" }, { 2, "F" }, { 3, "T" } });
            Ui(() => Service.StartPresentationSelfPaced(App, Settings(PresentationType.Normal, p), new List<BasePresentation> { Presentation(Q(1), Q(2), Q(3)) }));

            Ui(() => Service.UpdateQuestion(App, Q(0, QuestionType.IF_Comment), 0));
            Assert.Equal("0,1,2", string.Join(",", Player.CurrentPresentation.Questions.Select(q => q.QuestionID)));
            Assert.Equal("1=F,2=T", string.Join(",", p.Answers.OrderBy(a => a.Key).Select(a => a.Key + "=" + a.Value)));
        }

        /// <summary>
        /// Expected rules: multiple choice ignores case, spaces and order but needs every listed
        /// choice; true/false accepts a lower-case "t" for "True"; numeric treats 3.50 and 3.5 as
        /// equal and a word as wrong; text ignores case and a leading space; an empty key does not
        /// accept even an empty response.
        /// </summary>
        [Fact]
        public void EachQuestionTypeJudgesResponsesInItsOwnWay()
        {
            AdvancedAnswer multiple = AdvancedAnswerFactory.Create(QuestionType.MultipleChoice, "c, A");
            Assert.True(multiple.IsCorrect("A,C"));
            Assert.False(multiple.IsCorrect("A"));
            Assert.True(AdvancedAnswerFactory.Create(QuestionType.TrueFalse, "True").IsCorrect("t"));
            Assert.False(AdvancedAnswerFactory.Create(QuestionType.TrueFalse, "T").IsCorrect("F"));
            Assert.True(AdvancedAnswerFactory.Create(QuestionType.Numeric, "3.50").IsCorrect("3.5"));
            Assert.False(AdvancedAnswerFactory.Create(QuestionType.Numeric, "3.5").IsCorrect("three"));
            Assert.True(AdvancedAnswerFactory.Create(QuestionType.Text, "Paris").IsCorrect(" paris"));
            Assert.False(AdvancedAnswerFactory.Create(QuestionType.Text, "").IsCorrect(""));
        }

        /// <summary>
        /// The question has only a plain Answer of B and 3 points, so "b" earns 3 and "A" earns 0,
        /// listed in participant order, and the file carries the ResultsFileID the service reports.
        /// </summary>
        [Fact]
        public void AQuestionWithOnlyASimpleAnswerIsScoredWithItsPoints()
        {
            Participant right = Answered("right", new Dictionary<int, string> { { 1, "b" } });
            Participant wrong = Answered("wrong", new Dictionary<int, string> { { 1, "A" } });
            Ui(() => Service.StartPresentation(App, Settings(PresentationType.Normal, right, wrong)));
            Question q = Q(1, QuestionType.MultipleChoice, "B");
            q.Points = 3;
            Ui(() => Service.PoseQuestion(App, q));
            string file = Path.GetTempFileName();
            Ui(() => Service.SaveResults(App, file));

            XElement results = XElement.Load(file);
            Assert.Equal(Service.GetResultsFileID(App).ToString(), (string)results.Attribute("ResultsFileID"));
            Assert.Equal(new[] { "3", "0" }, results.Descendants("Participant").Select(p => (string)p.Attribute("Points")).ToArray());
        }

        [Fact]
        public void WithoutASettingsFileTheDefaultsApply()
        {
            string file = Path.Combine(Lorvator.ActionPoint.ActionPoint.AssemblyDirectory, PresentationSettings.DefaultFileName);
            // The settings file beside the assembly is moved aside so that FromDefaultFile finds
            // nothing, and the finally block moves it back for the tests that follow.
            File.Move(file, file + ".away");
            try
            {
                PresentationSettings settings = PresentationSettings.FromDefaultFile();
                Assert.False(settings.HardwareSettings.CollaborationEnabled);
                Assert.Empty(settings.HardwareSettings.Hosts);
                Assert.True(settings.SessionSettings.ShowToolbar);
            }
            finally
            {
                File.Move(file + ".away", file);
            }
            // With the file back in place, its SessionID of 7 is read again, compared as the
            // unsigned 7u.
            Assert.Equal(7u, PresentationSettings.FromDefaultFile().SessionSettings.SessionID);
        }
    }
}
