/*
 * Holds an empty class implementing ILorvatorWebServices and PresentationStatus, a data contract
 * that GetPresentationStatus returns to report question counts, response and login counts, and
 * PresentationState flags.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;

using Lorvator.Activation;
using Lorvator.ActionPoint;
using Lorvator.ActionPoint.Forms.PopUps;
using Lorvator.Languages;
using Lorvator.Data;
using Lorvator.Collaboration;
using Lorvator.Data.Answers;
using Lorvator.Shared;
using Lorvator.Remotes;
using LorvatorLicensing;

namespace Lorvator.Services
{
    /// <summary>
    /// Implements ILorvatorWebServices, a contract whose members are not declared in this file, so
    /// this class adds no operations of its own.
    /// </summary>
    public class LorvatorWebService : ILorvatorWebServices
    {
        /// <summary>
        /// A public parameterless constructor lets the service host create instances without
        /// arguments.
        /// </summary>
        public LorvatorWebService() { }
    }

    [DataContract]
    public class PresentationStatus
    {
        /// <summary>
        /// Starts every count at zero, the state at None and SessionID at null.
        /// </summary>
        public PresentationStatus()
        {
            QuestionNumber = 0;
            SpontaneousQuestionNumber = 0;
            PresentationState = PresentationState.None;
            Questions = 0;
            SessionID = null;
            NumberOfResponsesToCurrentQuestion = 0;
            NumberOfLoggedInParticipants = 0;
        }

        [DataMember]
        public int Questions { get; set; }

        [DataMember]
        public int QuestionNumber { get; set; }

        [DataMember]
        public int SpontaneousQuestionNumber { get; set; }

        /// <summary>
        /// A flags value, so combined bits travel in one field, e.g. Posing | Normal = 0x02 | 0x40
        /// = 0x42.
        /// </summary>
        [DataMember]
        public PresentationState PresentationState { get; set; }

        [DataMember]
        public string SessionID { get; set; }

        [DataMember]
        public int NumberOfResponsesToCurrentQuestion { get; set; }

        [DataMember]
        public int NumberOfLoggedInParticipants { get; set; }
    }
}
