using System.Runtime.Serialization;

namespace Lorvator.Shared
{
    public enum PresentationCommand
    {
        Start,
        Stop,
        Stopped,
        Pause,
    }

    public delegate void PresentationEventHandler(object sender, PresentationEventArgs e);

    /// <summary>
    /// Value carries StopEventArgs with Stop, and a bool with Pause (true: the question timed out).
    /// </summary>
    [DataContract]
    [KnownType(typeof(StopEventArgs))]
    public class PresentationEventArgs
    {
        public PresentationEventArgs(PresentationCommand command, object value)
        {
            Command = command;
            Value = value;
        }

        [DataMember]
        public PresentationCommand Command { get; set; }

        [DataMember]
        public object Value { get; set; }
    }

    [DataContract]
    public class StopEventArgs
    {
        [DataMember]
        public bool UserInitiated { get; set; }

        /// <summary>
        /// A handler of the Stop event sets this to keep the presentation running.
        /// </summary>
        [DataMember]
        public bool StopWasCancelled { get; set; }
    }
}
