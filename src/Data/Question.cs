/*
 * Describes one question or info slide as a data contract, with its ID, slide, type, expected
 * answer, points, images and posing state. SetDefaults gives each question one point, both when it
 * is built and when it is read back, so a file without Points scores 1. CopyTransitoryState
 * carries InputNumber and the high-quality image over from a question being replaced.
 */
using System.Drawing;
using System.Runtime.Serialization;
using Lorvator.Data.Answers;

namespace Lorvator.Data
{
    public enum QuestionType
    {
        MultipleChoice,
        TrueFalse,
        Numeric,
        Text,
        /// <summary>
        /// An info slide: never answered and never numbered.
        /// </summary>
        IF_Comment,
    }

    [DataContract]
    [KnownType(typeof(Bitmap))]
    public class Question
    {
        public Question()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Points = 1;
        }

        [DataMember]
        public int QuestionID { get; set; }

        [DataMember]
        public int SlideNumber { get; set; }

        [DataMember]
        public QuestionType Type { get; set; }

        [DataMember]
        public string QuestionText { get; set; }

        [DataMember]
        public string Answer { get; set; }

        public bool HasAnswer
        {
            // A null Answer and an empty Answer both count as no expected answer.
            get { return !string.IsNullOrEmpty(Answer); }
        }

        [DataMember]
        public int Points { get; set; }

        [DataMember]
        public AdvancedAnswer AdvancedAnswer { get; set; }

        [DataMember]
        public Image Image { get; set; }

        /// <summary>
        /// Transitory: only needed while the question is posed.
        /// </summary>
        [DataMember]
        public Image HighQualityImage { get; set; }

        [DataMember]
        public bool Repose { get; set; }

        [DataMember]
        public int InputNumber { get; set; }

        [DataMember]
        public bool IsSpontaneousQuestion { get; set; }

        [DataMember]
        public int SpontaneousQuestionNumber { get; set; }

        /// <summary>
        /// The demographic this question records, or null.
        /// </summary>
        [DataMember]
        public string Demographic { get; set; }

        /// <summary>
        /// Every other member, QuestionID and Points included, keeps this question's value; old
        /// must not be null.
        /// </summary>
        public void CopyTransitoryState(Question old)
        {
            InputNumber = old.InputNumber;
            HighQualityImage = old.HighQualityImage;
        }
    }
}
