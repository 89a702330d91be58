/*
 * Builds the XML question list handed to web remotes. The session flags become attributes of the
 * root, and each question of the presentation becomes one child element, in the order the
 * presentation lists them.
 */
using System.Xml.Linq;
using Lorvator.Data;

namespace Lorvator.ActionPoint.VirtualPresentation
{
    public static class EventDataHelper
    {
        /// <summary>
        /// The question list that web remotes get for a self-paced session, e.g.
        /// &lt;QuestionList AllowChangedAnswers="true" UseFeedback="false"&gt;&lt;Question ID="1"
        /// Type="MultipleChoice" SlideNumber="2" Text="..." /&gt;&lt;/QuestionList&gt;.
        /// </summary>
        public static XElement CreateSendPresentationEventData(IPresentation presentation, bool allowChangedAnswers, bool useFeedback)
        {
            var questionList = new XElement("QuestionList",
                new XAttribute("AllowChangedAnswers", allowChangedAnswers),
                new XAttribute("UseFeedback", useFeedback));

            // A null presentation still yields a valid list: the root element with its two flags
            // and no Question children.
            if (presentation == null)
                return questionList;

            foreach (Question question in presentation.Questions)
            {
                questionList.Add(new XElement("Question",
                    new XAttribute("ID", question.QuestionID),
                    new XAttribute("Type", question.Type),
                    new XAttribute("SlideNumber", question.SlideNumber),
                    new XAttribute("Text", question.QuestionText ?? string.Empty)));
            }

            return questionList;
        }
    }
}
