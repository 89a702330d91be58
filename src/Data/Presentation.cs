/*
 * Keeps a presentation's questions in two lists: QuestionList, which is serialized, and a private
 * working list exposed as Questions. Every mutator edits the working list and then copies it whole
 * into a new QuestionList, so the serialized copy follows each change.
 * CopyQuestionListToPresentationList copies in the other direction after a read. Lookups search
 * the working list by question ID, optionally together with the slide number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lorvator.Data
{
    public interface IPresentation
    {
        List<Question> Questions { get; }

        Question GetQuestion(int questionID);

        Question GetQuestion(int questionID, int slideNumber);
    }

    /// <summary>
    /// QuestionList is what is serialized; Questions is the list the player works on. After
    /// deserializing, CopyQuestionListToPresentationList fills Questions.
    /// </summary>
    [DataContract]
    public class BasePresentation : IPresentation
    {
        private List<Question> questions;

        public BasePresentation()
        {
            QuestionList = new List<Question>();
            NumberInfoQuestionsInSelfPaced = true;
        }

        [DataMember]
        public List<Question> QuestionList { get; set; }

        [DataMember]
        public bool NumberInfoQuestionsInSelfPaced { get; set; }

        public List<Question> Questions
        {
            // Created lazily, because deserialization skips the constructor and never sets this
            // unserialized field.
            get { return questions ?? (questions = new List<Question>()); }
        }

        public void CopyQuestionListToPresentationList()
        {
            // Copies the list but not the questions it holds; a null QuestionList yields an empty
            // working list.
            questions = new List<Question>(QuestionList ?? new List<Question>());
        }

        private void CopyPresentationListToQuestionList()
        {
            QuestionList = new List<Question>(Questions);
        }

        public Question GetQuestion(int questionID)
        {
            return Questions.FirstOrDefault(q => q.QuestionID == questionID);
        }

        public Question GetQuestion(int questionID, int slideNumber)
        {
            // Both values must match, so a matching ID on another slide yields null.
            return Questions.FirstOrDefault(q => q.QuestionID == questionID && q.SlideNumber == slideNumber);
        }

        public void AddQuestion(Question q)
        {
            Questions.Add(q);
            CopyPresentationListToQuestionList();
        }

        public void InsertQuestion(int index, Question q)
        {
            Questions.Insert(index, q);
            CopyPresentationListToQuestionList();
        }

        public void SetQuestion(int index, Question q)
        {
            Questions[index] = q;
            CopyPresentationListToQuestionList();
        }

        public void RandomizeQuestions()
        {
            Random random = new Random();
            // Orders by a random key drawn once per question. The result is a new list that
            // replaces the field, so a Questions reference taken earlier no longer follows the
            // working list.
            questions = Questions.OrderBy(q => random.Next()).ToList();
            CopyPresentationListToQuestionList();
        }
    }
}
