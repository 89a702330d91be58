/*
 * Declares two web-callable WCF service contracts in the lorvator.com namespace, one for
 * participants and one for instructors, with no session mode and no callback contract. In each
 * contract, Login returns a Guid, and every other operation takes a Guid token as its first
 * argument. Operations marked WebInvoke use a wrapped request body, so several named parameters
 * can travel in one message. WebGet operations have no UriTemplate, so they take their parameters
 * from the query string.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lorvator.Remotes;

using Lorvator.ActionPoint;
using Lorvator.Languages;
using Lorvator.Data;
using Lorvator.Collaboration;
using Lorvator.Data.Answers;
using Lorvator.Shared;
using Lorvator.Activation;

namespace Lorvator.Services.Interfaces
{
    /// <summary>
    /// Participant operations. The interface has no access modifier, so it is internal to its
    /// assembly.
    /// </summary>
    [ServiceContract(Namespace = "http://lorvator.com")]
    interface ILorvatorQVRClient
    {
        /// <summary>
        /// The participant login needs a participant ID plus session and test numbers, all sent as
        /// named fields of one wrapped body.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Guid Login(string ParticipantID, uint SessionID, uint TestNumber);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Status UpdateStatus(Guid token, uint statusToken);

        /// <summary>
        /// Not marked one-way, so the caller waits for the Feedback reply.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        Feedback SubmitAnswer(Guid token, string answer);

        [OperationContract]
        [WebGet()]
        Question GotoQuestion(Guid token, uint questionNumber);

        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        void SendMessage(Guid token, string participantID, string Message);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void RequestHelp(Guid token, bool helpNeeded);
    }

    [ServiceContract(Namespace = "http://lorvator.com")]
    interface ILorvatorQVRInstructor
    {
        /// <summary>
        /// The instructor login takes only a passkey, unlike the participant Login above.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        Guid Login(string passkey);

        [WebGet]
        [OperationContract]
        void SendInstructorKeyPress(Guid token, KeyPress keyPress);

        [OperationContract]
        [WebGet()]
        void ShowChart(Guid token, bool visible);

        [WebGet]
        [OperationContract]
        void ShowGame(Guid token, bool visible);

        [WebGet()]
        [OperationContract]
        Participant PickParticipant(Guid token);

        /// <summary>
        /// The wire name matches the participant UpdateStatus, but this one returns a
        /// ParticipantList, not a Status.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        ParticipantList UpdateStatus(Guid token, uint statusToken);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void SendMessage(Guid token, string participantID, string Message);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void ClearHelp(Guid token, string participantID);
    }
}
