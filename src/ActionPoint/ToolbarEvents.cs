/*
 * Declares the toolbar buttons, the choice for handling spontaneous questions, and the data
 * carried by toolbar click and status events. The event data classes are data contracts so they
 * can be serialized, and the status data can format itself as one line of text.
 */
using System.Runtime.Serialization;

namespace Lorvator.ActionPoint
{
    /// <summary>
    /// What the player does with a spontaneous question that arrives during a presentation that
    /// is not spontaneous-only.
    /// </summary>
    public enum SpontaneousQuestionAction
    {
        Ignore,
        AlwaysProcess,
    }

    public enum LorvatorToolBarButton
    {
        Next,
        Previous,
        StopQuestion,
        Chart,
        Game,
        Pick,
        Stop,
    }

    [DataContract]
    public class LorvatorToolBarEventArgs
    {
        [DataMember]
        public LorvatorToolBarButton Button { get; set; }
    }

    public delegate void LorvatorToolbarStatusEventHandler(object sender, LorvatorToolbarStatusEventArgs e);

    [DataContract]
    public class LorvatorToolbarStatusEventArgs
    {
        [DataMember]
        public int QuestionNumber { get; set; }

        [DataMember]
        public bool Posing { get; set; }

        [DataMember]
        public int Responses { get; set; }

        [DataMember]
        public int SecondsLeft { get; set; }

        public override string ToString()
        {
            // Example: QuestionNumber 3, Posing true, Responses 12 and SecondsLeft 30 give
            // "Question 3 (posing), responses: 12, seconds left: 30". When Posing is false, the "
            // (posing)" part is left out.
            return "Question " + QuestionNumber + (Posing ? " (posing)" : "") + ", responses: " + Responses + ", seconds left: " + SecondsLeft;
        }
    }
}
