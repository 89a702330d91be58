using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace Lorvator.Data.Answers
{
    /// <summary>
    /// The correct answers of a question and how a response is judged against them.
    /// </summary>
    [DataContract]
    public class AdvancedAnswer
    {
        [DataMember]
        public QuestionType Type { get; set; }

        [DataMember]
        public int SinglePointValue { get; set; }

        [DataMember]
        public List<string> CorrectAnswers { get; set; }

        public bool IsCorrect(string response)
        {
            if (CorrectAnswers == null || response == null)
                return false;
            string given = Normalize(Type, response);
            return given != null && CorrectAnswers.Any(a => Normalize(Type, a) == given);
        }

        /// <summary>
        /// Brings an answer text to the form in which the question type compares it, or null when
        /// the text is no answer of that type.
        /// </summary>
        internal static string Normalize(QuestionType type, string text)
        {
            text = text.Trim();
            switch (type)
            {
                case QuestionType.MultipleChoice:
                    var letters = text.ToUpperInvariant().Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().OrderBy(l => l);
                    return string.Join(",", letters);
                case QuestionType.TrueFalse:
                    return text.Length == 0 ? null : text.Substring(0, 1).ToUpperInvariant();
                case QuestionType.Numeric:
                    double value;
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value.ToString("R", CultureInfo.InvariantCulture) : null;
                default:
                    return text.ToLowerInvariant();
            }
        }
    }

    public static class AdvancedAnswerFactory
    {
        /// <summary>
        /// The question type decides how the answer text is read and how responses are compared.
        /// </summary>
        public static AdvancedAnswer Create(QuestionType type, string answer)
        {
            AdvancedAnswer advancedAnswer = new AdvancedAnswer();
            advancedAnswer.Type = type;
            advancedAnswer.SinglePointValue = 1;
            advancedAnswer.CorrectAnswers = new List<string>();
            string normalized = answer == null ? null : AdvancedAnswer.Normalize(type, answer);
            if (!string.IsNullOrEmpty(normalized))
                advancedAnswer.CorrectAnswers.Add(normalized);
            return advancedAnswer;
        }
    }
}
