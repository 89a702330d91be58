/*
 * Holds the class roster and its answers as data contracts. Each Participant keeps answers and
 * points keyed by question ID, and ParticipantList gathers the participants with the questions and
 * spontaneous questions asked. Constructors and the serializer's OnDeserializing hook share one
 * SetDefaults, so the collections start non-null whether an object is built in code or read back.
 * Changes to IsCollaborating and RequestingHelp are raised by the participant and, once
 * SubscribeParticipantPropertyChanges has run, forwarded by the list as one event naming both the
 * participant and the property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Lorvator.Data
{
    [DataContract]
    public class Participant : INotifyPropertyChanged
    {
        private bool isCollaborating;
        private bool requestingHelp;

        public Participant()
        {
            // The serializer does not run constructors, so SetDefaults is called here for new
            // objects and by the OnDeserializing hook for objects that are read back.
            SetDefaults(default(StreamingContext));
        }

        /// <summary>
        /// Runs before members are read, so dictionaries present in the data replace these empty
        /// ones, and absent members keep them.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Answers = new Dictionary<int, string>();
            SpontaneousAnswers = new Dictionary<int, string>();
            Points = new Dictionary<int, int>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public string ParticipantID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public short RemoteID { get; set; }

        /// <summary>
        /// Question ID -> response text.
        /// </summary>
        [DataMember]
        public Dictionary<int, string> Answers { get; set; }

        /// <summary>
        /// Spontaneous question number -> response text.
        /// </summary>
        [DataMember]
        public Dictionary<int, string> SpontaneousAnswers { get; set; }

        /// <summary>
        /// Question ID -> points scored for it.
        /// </summary>
        [DataMember]
        public Dictionary<int, int> Points { get; set; }

        [DataMember]
        public bool LoggedIn { get; set; }

        [DataMember]
        public bool CanCollaborate { get; set; }

        /// <summary>
        /// Only this setter and the RequestingHelp setter raise PropertyChanged; changes to other
        /// members, or to the dictionaries' contents, are not announced.
        /// </summary>
        [DataMember]
        public bool IsCollaborating
        {
            get { return isCollaborating; }
            // Raises the event even when the value is unchanged.
            set { isCollaborating = value; OnPropertyChanged("IsCollaborating"); }
        }

        [DataMember]
        public bool RequestingHelp
        {
            get { return requestingHelp; }
            set { requestingHelp = value; OnPropertyChanged("RequestingHelp"); }
        }

        private void OnPropertyChanged(string name)
        {
            // The event is null until a handler subscribes; the check keeps a raise with no
            // listeners from throwing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public class ParticipantPropertyChangedEventArgs
    {
        public ParticipantPropertyChangedEventArgs(Participant participant, string propertyName)
        {
            Participant = participant;
            PropertyName = propertyName;
        }

        public Participant Participant { get; private set; }

        public string PropertyName { get; private set; }
    }

    /// <summary>
    /// The class: its participants with their answers, and the questions asked, which together
    /// make the results.
    /// </summary>
    [DataContract]
    public class ParticipantList
    {
        public delegate void ParticipantPropertyChangedEventHandler(ParticipantList sender, ParticipantPropertyChangedEventArgs e);

        public event ParticipantPropertyChangedEventHandler ParticipantPropertyChangedEvent;

        public ParticipantList()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Participants = new List<Participant>();
            Questions = new List<Question>();
            SpontaneousQuestions = new List<Question>();
        }

        [DataMember]
        public List<Participant> Participants { get; set; }

        [DataMember]
        public List<Question> Questions { get; set; }

        [DataMember]
        public List<Question> SpontaneousQuestions { get; set; }

        public int CurrentParticipants
        {
            // Counts only participants flagged LoggedIn, so listed but absent ones are left out.
            get { return Participants.Count(p => p.LoggedIn); }
        }

        public int NumberOfCollaborators
        {
            get { return Participants.Count(p => p.CanCollaborate); }
        }

        public Participant FindParticipant(string participantID)
        {
            // Compares IDs with ==, which is ordinal and case-sensitive, and returns the first
            // match or null; with duplicate IDs, later entries are never found.
            return Participants.FirstOrDefault(p => p.ParticipantID == participantID);
        }

        public int GetNumberOfAnswersForQuestionWithID(int questionID)
        {
            // Counts participants holding any answer for the ID, whatever its text, including an
            // empty one.
            return Participants.Count(p => p.Answers.ContainsKey(questionID));
        }

        public void ClearAnswer(int questionID)
        {
            // Removes both the answer and its points so the two dictionaries stay keyed alike; a
            // question nobody answered changes nothing.
            foreach (Participant p in Participants)
            {
                p.Answers.Remove(questionID);
                p.Points.Remove(questionID);
            }
        }

        public void ReplaceQuestionIDInAnswers(int oldID, int newID)
        {
            foreach (Participant p in Participants)
            {
                string answer;
                // Moves the answer only if one exists, overwriting any answer already under newID.
                // For example, moving 4 to 9 when 9 was also answered keeps only the text that
                // came from 4.
                if (p.Answers.TryGetValue(oldID, out answer))
                {
                    p.Answers.Remove(oldID);
                    p.Answers[newID] = answer;
                }
                int points;
                // Points are moved separately, since a participant can hold points without an
                // answer or an answer without points.
                if (p.Points.TryGetValue(oldID, out points))
                {
                    p.Points.Remove(oldID);
                    p.Points[newID] = points;
                }
            }
        }

        /// <summary>
        /// Safe to call again after participants are added: each is subscribed once.
        /// </summary>
        public void SubscribeParticipantPropertyChanges()
        {
            // Removing a handler that was never attached does nothing, so the -= then += pair
            // leaves exactly one handler. Participants added later are not subscribed until this
            // runs again.
            foreach (Participant p in Participants)
            {
                p.PropertyChanged -= Participant_PropertyChanged;
                p.PropertyChanged += Participant_PropertyChanged;
            }
        }

        private void Participant_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ParticipantPropertyChangedEvent != null)
                ParticipantPropertyChangedEvent(this, new ParticipantPropertyChangedEventArgs(sender as Participant, e.PropertyName));
        }
    }
}
