using System;
using System.Runtime.Serialization;
using Lorvator.Data;

namespace Lorvator.Collaboration
{
    public enum CollaborationCommand
    {
        Screenshot,
        PoseQuestion,
        SetQuestion,
        RequestHelp,
        AnnotationReceived,
        AnswerReceived,
        ClientJoin,
        NotUnderstandReceived,
    }

    public delegate void CollaborationEventHandler(object sender, CollaborationEventArgs e);

    public delegate void ClientConnectedHandler(object sender, ClientConnectedEventArgs e);

    /// <summary>
    /// Value depends on Command: an Image (Screenshot), a Question (PoseQuestion, SetQuestion),
    /// short[] RemoteIDs (RequestHelp from the presenter), ClientHelp, ClientAnswer, ClientJoin, or
    /// the message text (AnnotationReceived, which reaches service subscribers).
    /// </summary>
    [DataContract]
    public class CollaborationEventArgs
    {
        public CollaborationEventArgs(CollaborationCommand command, object value)
        {
            Command = command;
            Value = value;
        }

        [DataMember]
        public CollaborationCommand Command { get; set; }

        [DataMember]
        public object Value { get; set; }
    }

    public interface ICommunicationClient
    {
        /// <summary>
        /// The token the client logged in with, as a string.
        /// </summary>
        string UniqueID { get; }
    }

    public enum LoginResult
    {
        Refused,
        Success,
    }

    public class ClientConnectedEventArgs
    {
        public ClientConnectedEventArgs(ICommunicationClient client)
        {
            Client = client;
            LoginResult = LoginResult.Refused;
        }

        public ICommunicationClient Client { get; private set; }

        public string ParticipantID { get; set; }

        public LoginResult LoginResult { get; set; }
    }

    public class ClientJoin
    {
        public ICommunicationClient Client { get; set; }

        public string ParticipantID { get; set; }
    }

    public class ClientAnswer
    {
        public ICommunicationClient Client { get; set; }

        public int QuestionID { get; set; }

        public string Answer { get; set; }
    }

    public class ClientAnswerResponse
    {
        public ICommunicationClient Client { get; set; }

        public bool Accepted { get; set; }

        /// <summary>
        /// Null unless the session gives feedback (UseFeedback).
        /// </summary>
        public bool? Correct { get; set; }
    }

    public class ClientHelp
    {
        public ICommunicationClient Client { get; set; }

        public bool HelpNeeded { get; set; }
    }

    /// <summary>
    /// What a web remote sees when it polls. StatusToken changes whenever any of the rest does.
    /// </summary>
    [DataContract(Namespace = "http://lorvator.com")]
    public class Status
    {
        [DataMember]
        public uint StatusToken { get; set; }

        [DataMember]
        public bool PresentationRunning { get; set; }

        [DataMember]
        public uint SessionID { get; set; }

        /// <summary>
        /// The QuestionList element that EventDataHelper built, as XML text.
        /// </summary>
        [DataMember]
        public string QuestionList { get; set; }

        [DataMember]
        public Question CurrentQuestion { get; set; }

        [DataMember]
        public bool QuestionPaused { get; set; }

        [DataMember]
        public bool IsCollaborating { get; set; }

        [DataMember]
        public bool RequestingHelp { get; set; }

        /// <summary>
        /// The latest screenshot as PNG bytes.
        /// </summary>
        [DataMember]
        public byte[] Screenshot { get; set; }
    }

    [DataContract(Namespace = "http://lorvator.com")]
    public class Feedback
    {
        [DataMember]
        public bool Accepted { get; set; }

        [DataMember]
        public bool? Correct { get; set; }
    }
}
