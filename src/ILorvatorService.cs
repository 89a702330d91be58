using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Drawing;
using Lorvator.Remotes;
using System.ServiceModel.Channels;

using Lorvator.Activation;
using Lorvator.ActionPoint;
using Lorvator.ActionPoint.Forms.PopUps;
using Lorvator.Languages;
using Lorvator.Data;
using Lorvator.Collaboration;
using Lorvator.Data.Answers;
using Lorvator.Shared;
using LorvatorLicensing;

namespace Lorvator.Services
{
    #region General Service Definitions

    /// <summary>
    /// The states in which the service can exist.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// The service states are separate values, not flags, so a service is in exactly one state
        /// at a time.
        /// </summary>
        Unavailable,

        Available,

        Locked,

        /// <summary>
        /// SpontaneousOnly and ExclusiveAllowSpontaneous both leave room for spontaneous questions,
        /// in line with ServiceAccessMode.AllowSpontaneous.
        /// </summary>
        SpontaneousOnly,

        Exclusive,

        ExclusiveAllowSpontaneous,

    }

    /// <summary>
    /// The flags that are applicable while in the Posing state
    /// </summary>
    [Flags]
    public enum PresentationState
    {
        /// <summary>
        /// PresentationState is a [Flags] enum, so values may be combined, such as Posing |
        /// SelfPaced = 0x82. Test them with bitwise AND, not equality, except for None.
        /// </summary>
        None = 0x00,

        Idle = 0x01,

        /// <summary>
        /// The gap between 0x02 and 0x40 leaves bits free. Any new flag must take an unused single
        /// bit so that combinations stay distinct.
        /// </summary>
        Posing = 0x02,

        /// <summary>
        /// Normal and SelfPaced are separate bits, so a state can say the presentation mode and
        /// whether it is idle or posing at once, for example Normal | Idle = 0x41.
        /// </summary>
        Normal = 0x40,

        SelfPaced = 0x80,
    }

    /// <summary>
    /// Represents the ways in which the service can be accessed in terms of spontaneous questioning
    /// </summary>
    public enum ServiceAccessMode
    {
        /// <summary>
        /// The service is never available for any spontaneous questions.
        /// </summary>
        Exclusive,

        /// <summary>
        /// The service is available for spontaneous questions.
        /// </summary>
        AllowSpontaneous

    }

    #endregion
    /// <summary>
    /// The service interface that is published by the host.
    /// </summary>
    [ServiceContract(Namespace = "http://lorvator.com", SessionMode = SessionMode.Required, CallbackContract = typeof(ILorvatorServiceCallback))]
    [ServiceKnownType(typeof(System.Drawing.Bitmap))]
    public interface ILorvatorService
    {
        /// <summary>
        /// A simple wrapper around IsService() that is callable from service clients, since it only works from
        /// remote processes (it throws an exception when called locally). The reason this function doesn't
        /// need its own thread spawned is because each invocation creates a new instance of the service
        /// object, independant from all other instances, including the primary host instance. This function
        /// just helps to find QActionPoint in the system tray when it hangs or is not responsive.  If the
        /// call succeeds, it means QActionPoint is running, though perhaps not responsive. If the call times
        /// out or fails, it means the process (or a very, very slow PC) is waay hung.
        /// </summary>
        /// <remarks>
        /// This is a synchronous call. It will either return or timeout before any other call is processed.
        /// </remarks>
        [OperationContract(IsOneWay = false)]
        bool IsTrayStarted();

        /// <summary>
        /// This method notifies the Lorvator Service that the calling client has client-side code that implements ILorvatorServiceCallback.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Subscribe();

        /// <summary>
        /// This method notifies the Lorvator Service that the calling client no longer needs notifications about
        /// what's happening on the host. Leaving callbacks open in between significant activity is bad.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Unsubscribe();

        /// <summary>
        /// This method indicates to the Lorvator Service that a client wants to user the Lorvator Service and that it requires
        /// the indicated level of access (Shared or Exclusive).
        /// </summary>
        /// <param name="session"></param>
        /// <returns>true if it can, false if it cannot.</returns>
        [OperationContract]
        ServiceState RequestHost(Guid applicationID, string applicationName, ServiceAccessMode mode);

        /// <summary>
        /// This method indicates that a client is ready to release the host it has been using.
        /// </summary>
        /// <param name="session">The presentation to release.</param>
        [OperationContract(IsOneWay = false)]
        void ReleaseHost(Guid applicationID);

        /// <summary>
        /// This method loads a presentation (pbp file) with the specified name. This is used when a presentation slot
        /// has been specified (existing presentations in the Qwiz Tray with keyboard shortcuts CTRL+ALT+F1 --> CTRL+ALT+F9
        /// except that only those with Inserted Answer Slides will work.
        /// </summary>
        /// <param name="pbpName">The name of the pbp to load.</param>
        /// <returns>True on success, false otherwise.</returns>
        [OperationContract]
        bool StartPresentationSetup(Guid applicationID, string presentationName);

        /// <summary>
        /// This method starts a PowerPoint presentation with the specified properties. It then either starts a
        /// normal (meaning that the Lorvator Slide Player starts a PowerPoint slideshow immediately) or selfpaced
        /// (meaning that the Lorvator Slide Player does not start a PowerPoint) presentation.
        /// </summary>
        /// <param name="settings">The properties and participants to be used for this presentation.</param>
        [OperationContract(IsOneWay = true)]
        void StartPresentation(Guid applicationID, PresentationSettings settings);

        /// <summary>
        /// This method starts a PowerPoint presentation with the specified properties. It then either starts a normal (meaning
        /// that the Lorvator Slide Player starts a PowerPoint slideshow immediately) or selfpaced (meaning that the Lorvator Slide
        /// Player does not start a PowerPoint) presentation. This function passes the list of BasePresentations at
        /// initialization though; there's no need for them to be named or canned. This function is used when the slide
        /// player needs to know about a presentation but doesn't need the slide player to save the presentation as a
        /// file locally.
        /// </summary>
        /// <param name="settings">The properties and participants to be used for this presentation.</param>
        [OperationContract(IsOneWay = true)]
        void StartPresentationSelfPaced(Guid applicationID, PresentationSettings settings, List<BasePresentation> presentations);

        /// <summary>
        /// This method starts a PowerPoint presentation with the specified properties. It then either starts a normal (meaning
        /// that the Lorvator Slide Player starts a PowerPoint slideshow immediately) or selfpaced (meaning that the Lorvator Slide
        /// Player does not start a PowerPoint) presentation. Note that this function should only be used on the same machine
        /// as the Lorvator host because it takes a list of file names instead of the BasePresentations the other version does.
        /// </summary>
        /// <param name="settings">The properties and participants to be used for this presentation.</param>
        [OperationContract(IsOneWay = true)]
        void StartPresentationSelfPacedFromFiles(Guid applicationID, PresentationSettings settings, List<string> presentations);

        /// <summary>
        /// This method tells the Lorvator Service to direct all participants to make responses to the question
        /// in the specified parameters.
        /// </summary>
        /// <param name="q">Information about a question to pose.</param>
        [OperationContract(IsOneWay = true)]
        void PoseQuestion(Guid applicationID, Question q);

        /// <summary>
        /// This method inserts a Question into the Lorvator host's list of questions before presenting that question.
        /// </summary>
        /// <param name="q">The question to modify</param>
        /// <param name="index">The position of the question in the list</param>
        [OperationContract(IsOneWay = true)]
        void InsertQuestion(Guid applicationID, Question q, int index);

        /// <summary>
        /// This method modifies an existing Question on the Lorvator host's list of questions.
        /// </summary>
        /// <param name="q">The question to modify</param>
        /// <param name="index">The position of the question in the list</param>
        [OperationContract(IsOneWay = true)]
        void UpdateQuestion(Guid applicationID, Question q, int index);

        /// <summary>
        /// This method updates the answer to the CURRENTLY POSED question.  It lets the presenter change
        /// all SIMPLE types of answers before they are presented.
        /// </summary>
        /// <param name="answer">The new answer to the specified question.</param>
        [OperationContract(IsOneWay = true)]
        void UpdateQuestionSimpleAnswer(Guid applicationID, string Answer);

        /// <summary>
        /// This method updates the answer to the a question.  It lets the presence change all types of answers before they are presented.
        /// </summary>
        /// <param name="answer">The new answer to the specified question.</param>
        [OperationContract(IsOneWay = true)]
        void UpdateQuestionAnswer(Guid applicationID, AdvancedAnswer answer);

        /// <summary>
        /// This method updates the visible image screenshot on a particular slide for the question.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="slidenumber">The slide number onto which to paste the image.</param>
        [OperationContract(IsOneWay = true)]
        void UpdateQuestionImage(Guid applicationID, Image image, Image highQualityImage);

        /// <summary>
        /// This method tells the Lorvator Service to direct all participants to make responses to the question
        /// in the specified parameters. Allow the question to be spontaneous. This means the question
        /// may be of any type and is not associated with a presentation that has students ready to receive the question.
        /// The type and answer will be preserved as the host wants.
        /// </summary>
        /// <param name="q">Information about a question to pose.</param>
        [OperationContract]
        bool PoseSpontaneousQuestion(string applicationName, Question q);

        /// <summary>
        /// This method tells the Lorvator Service to direct all participants to make responses to the question
        /// in the specified parameters. Allow the question to be spontaneous. This means the question
        /// may be of any type and is not associated with a presentation that has students ready to receive the question.
        /// The type (any type) will be preserved as the host wants.
        /// </summary>
        /// <param name="q">Information about a question to pose.</param>
        [OperationContract]
        bool PoseSpontaneousQuestionWithTypeAndAnswer(string applicationName, QuestionType questionType, string answer);

        /// <summary>
        /// This method tells the Lorvator Service to go to the next question in the presentation.
        /// </summary>
        [OperationContract]
        int PresentNextQuestion(Guid applicationID);

        /// <summary>
        /// This method tells the Lorvator Service to go to the next question in the presentation.
        /// </summary>
        [OperationContract]
        int PresentPreviousQuestion(Guid applicationID, bool wrap);

        /// <summary>
        /// This method tells the Lorvator Service to force a timeout for the question currently posed
        /// and to stop capturing responses for the question.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void QuestionTimeOut(Guid applicationID);

        /// <summary>
        /// This method tells the Lorvator Service to kill the current question.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StopQuestion(Guid applicationID);

        /// <summary>
        /// This method tells the Lorvator Service to stop the presentation and run any open file.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StopPresentation(Guid applicationID);

        /// <summary>
        /// The method used to save the results of the presentation that was run so far.
        /// </summary>
        /// <param name="presentation">Contains the results to save.</param>
        /// <param name="presenter">Contains information about the presenter running the presentation.</param>
        /// <param name="filename">The name of the remote file to save it to (uses default directory defined in Lorvator.Registry).</param>
        [OperationContract(IsOneWay = true)]
        void SaveResults(Guid applicationID, string filename);

        /// <summary>
        /// This method returns the state of the service.
        /// </summary>
        /// <returns>The state.</returns>
        [OperationContract]
        ServiceState GetState(Guid applicationID);

        /// <summary>
        /// This method returns the state of the presentation the service is running.
        /// </summary>
        /// <returns>The state.</returns>
        [OperationContract]
        PresentationStatus GetPresentationStatus();

        /// <summary>
        /// This is a method meant to be called by the Lorvator class to get the latest data from the running
        /// host. This is used for the purpose of hooking into the host.
        /// </summary>
        /// <returns>The data from the host.</returns>
        [OperationContract]
        ParticipantList GetLatestData(Guid applicationID);

        /// <summary>
        /// This method is used to tell the host to show the chart screen in real mode.
        /// </summary>
        /// <param name="visible">Whether or not to show the chart-- true means the chart will be shown and false means it will be hidden.</param>
        [OperationContract(IsOneWay = true)]
        void ShowChart(Guid applicationID, bool visible);

        /// <summary>
        /// This method is used to tell the host to show the Game screen in real mode.
        /// </summary>
        /// <param name="visible">Whether or not to show the Game-- true means the game will be shown and false means it will be hidden.</param>
        [OperationContract(IsOneWay = true)]
        void ShowGame(Guid applicationID, bool visible);

        /// <summary>
        /// This method is a way of controlling the pick form.
        /// </summary>
        /// <param name="participant">The participant to pick, null to pick any participant.</param>
        [OperationContract(IsOneWay = true)]
        void PickParticipant(Guid applicationID, string participantID);

        /// <summary>
        /// This function will take the controller's event and call the specific event inside of Q Action Point.
        /// </summary>
        ///param name="e"> LorvatorTollbarEventArgs</param>
        [OperationContract(IsOneWay = true)]
        void OnToolbarEvent(Guid applicationID, LorvatorToolBarEventArgs e);

        /// <summary>
        /// This method is used only when copy screenshot is desired on the blue slide.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateScreenshot(Guid applicationID);

        /// <summary>
        /// This method updates the visible image screenshot on a particular slide for the question.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="slidenumber">The slide number onto which to paste the image.</param>
        [OperationContract(IsOneWay = true)]
        void UpdateQVRImage(Guid applicationID, Image image, Image highQualityImage, int answerSlideNumber);

        /// <summary>
        /// Sends a message back to the player to refresh chart when it is revisited
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RefreshChart(Guid applicationID);

        /// <summary>
        /// This method is used to tell the host to hide the toolbars
        /// </summary>
        /// <param name="lorvatorBar">Whether or not to hide the lorvator bar-- true means the bar will be hidden and false means it is still shown.</param>
        ///  /// <param name="pickform">Whether or not to hide the pick bar-- true means the bar will be hidden and false means it is still shown.</param>
        [OperationContract(IsOneWay = true)]
        void HideToolbars(Guid applicationID, bool lorvatorBar, bool pickform);

        /// <summary>
        /// This method is used to tell the host to show the lorvator toolbar
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ShowLorvatorToolbar(Guid applicationID);

        /// <summary>
        /// This method sets the region of the screen that the user wants to
        /// automatically upload to the Web Sync server after the inital question is posed.
        /// </summary>
        /// <param name="width">The width of the region.</param>
        /// <param name="height">The height of the region.</param>
        [OperationContract(IsOneWay = false)]
        void EnableAutomaticScreenshot(Guid applicationID, Rectangle screenShotBounds);

        /// <summary>
        /// This method sets the flag to false which toggles off the desire to
        /// automatically uploads screenshots of the Web Sync server after post of question.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void DisableAutomaticScreenshot(Guid applicationID);

        /// <summary>
        /// Gets the slide number on which the host has memorized that question can be found. Basically an ID
        /// </summary>
        /// <param name="answeID"></param>
        /// <returns></returns>
        [OperationContract]
        int QuestionAlreadyRecorded(Guid applicationID, Question q);

        /// <summary>
        /// This method clears the participants individual question answer
        /// </summary>
        /// <param name="app"></param>
        /// <param name="questionID"></param>
        [OperationContract(IsOneWay = true)]
        void ClearAnswers(Guid applicationID, int questionID);

        /// <summary>
        /// This method starts a timer on the host for the amount of time indicated by parametre.
        /// </summary>
        /// <param name="time"></param>
        [OperationContract(IsOneWay = true)]
        void StartTimer(Guid applicationID, int time);

        /// <summary>
        /// This method tells the host what to show in the QKey displays. If the second parametre
        /// is set to true it will have the value of the tablet and word ledt light buttons displaying
        /// NumLock, CapsLock, Scroll Lock to show the participants they are in keyboard mode. Otherwise,
        /// it will display CL to show they are in clear mode.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="showKeyboardLayout"></param>
        [OperationContract(IsOneWay = true)]
        void Q7SetTabletMode(Guid applicationID, bool isKeyboardMode);

        /// <summary>
        /// Sends speaker notes to the Q7 so that theycan be displayed as participants talk
        /// </summary>
        /// <param name="toShow">Notes to show</param>
        [OperationContract(IsOneWay = true)]
        void Q7ShowSpeakerNotes(Guid applicationID, string speakerNotes);

        /// <summary>
        /// Removes all the words and sentences from the Q7LIst to prepare it for a new question
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Q7ClearList(Guid applicationID);

        /// <summary>
        /// This function renumbers the answers stored in the participant map. It is useful for changing the
        /// answer linearization without reloading files from Maestro.
        /// </summary>
        /// <param name="questionID">The current ID of the answer to renumber.</param>
        /// <param name="newID">The new ID to assign the answer</param>
        [OperationContract(IsOneWay = true)]
        void RenumberQuestion(Guid applicationID, int questionID, int newID);

       /// <summary>
        /// This method will simulate a question being posed. Its used for logging purposes and
        /// its also used if someone wants to implement their own synthetic ways of testing the answers
        /// </summary>
        /// <param name="answer"></param>
        [OperationContract(IsOneWay = true)]
        void SetCurrentQuestion(Guid applicationID, Question q);

        /// <summary>
        /// This method is used to get the results file ID. This is helpful for logging and its also used for manual testing in cases
        /// we want to check with Windows Explorer
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        [OperationContract]
        Guid GetResultsFileID(Guid applicationID);

        /// <summary>
        /// This method returns true if all the questions in the presentation have been posed successfully
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        bool AllQuestionsVisited(Guid applicationID);

        /// <summary>
        /// This method adds a demographic not scrnshot related question associated to the current question. This is for SODAQUIZ_V2 compatibility
        /// </summary>
        /// <param name="application"></param>
        /// <param name="question"></param>
        [OperationContract(IsOneWay = true)]
        void AddDemographic(Guid applicationID,Question question);

        /// <summary>
        /// This method is used to set flag that we are doing next flash
        /// </summary>
        /// <param name="value"></param>
        [OperationContract(IsOneWay = true)]
        void SetDoingFlashNext(Guid applicationID,bool value);

        /// <summary>
        /// This method is used to check whether the flag that we are doing next flash is true or false
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [OperationContract]
        bool GetDoingFlashNext(Guid applicationID);

        /// <summary>
        /// This method can be used to set the flag that an instructors has sent the proceed command
        /// </summary>
        /// <param name="value"></param>
        [OperationContract(IsOneWay = true)]
        void SetIssuedProceedCommand(Guid applicationID, bool value);

        /// <summary>
        /// This method can be used to get the flag that an instructor has sent a proceed command
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [OperationContract]
        bool GetIssuedProceedCommand(Guid applicationID);

        /// <summary>
        /// This method is used to test whether or not the service is still connected.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void KeepAlive(Guid applicationID);
    }

    /// <summary>
    /// The service call back contract
    /// </summary>
    public interface ILorvatorServiceCallback
    {
        /// <summary>
        /// Callbacks are one-way, so the host does not wait for the client and a slow subscriber
        /// does not block the sender. Delivery errors are not reported back to the host.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPresentationEvent(PresentationEventArgs args);

        /// <summary>
        /// Reports toolbar status to subscribed clients. This is separate from OnToolbarEvent,
        /// which clients send to the host.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnLorvatorToolbarEvent(LorvatorToolbarStatusEventArgs args);

        /// <summary>
        /// Collaboration events go through the same callback channel as presentation events, so a
        /// client receives all three kinds only after Subscribe.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnCollaborationEvent(CollaborationEventArgs args);
    }

    /// <summary>
    /// The REST contract mirrors ILorvatorService with no session or callback. Each operation has a
    /// distinct Name so it does not clash with the SOAP operations when both are hosted together.
    /// </summary>
    [ServiceContract(Namespace = "http://lorvator.com")]
    [ServiceKnownType(typeof(System.Drawing.Bitmap))]
    public interface ILorvatorServiceRest
    {
        /// <summary>
        /// RequestHost is a GET, so the ID, name and mode travel in the query string and the enum
        /// is written as its name.
        /// </summary>
        [OperationContract(Name = "RequestHost_REST")]
        [WebGet()]
        ServiceState RequestHost(Guid applicationID, string applicationName, ServiceAccessMode mode);

        /// <summary>
        /// ReleaseHost changes state even though it is exposed through GET.
        /// </summary>
        [WebGet()]
        [OperationContract(Name = "ReleaseHost_REST")]
        void ReleaseHost(Guid applicationID);

        /// <summary>
        /// WrappedRequest is needed because an unwrapped WCF Web HTTP body can carry only one
        /// parameter, and these operations take two or more.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "StartPresentationEx_REST")]
        bool StartPresentationSetup(Guid applicationID, string presentationName);

        /// <summary>
        /// Here PresentationSettings travels in the wrapped body beside the application ID.
        /// </summary>
        [OperationContract(Name = "StartPresentation_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void StartPresentation(Guid applicationID, PresentationSettings settings);

        /// <summary>
        /// The presentations are sent in full inside the request, so the body grows with the number
        /// and size of the presentations.
        /// </summary>
        [OperationContract(Name = "StartPresentationSelfPaced_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void StartPresentationSelfPaced(Guid applicationID, PresentationSettings settings, List<BasePresentation> presentations);

        /// <summary>
        /// The file names are paths on the host machine, so they only make sense when the caller
        /// shares that file system.
        /// </summary>
        [OperationContract(Name = "StartPresentationSelfPacedFromFiles_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void StartPresentationSelfPacedFromFiles(Guid applicationID, PresentationSettings settings, List<string> presentations);

        /// <summary>
        /// The SOAP PoseQuestion is one-way. This REST form has no IsOneWay, so the caller waits
        /// for the reply.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "PoseQuestion_REST")]
        void PoseQuestion(Guid applicationID, Question q);

        /// <summary>
        /// The index gives the position in the host's question list. Its range is checked, if at
        /// all, by the service implementation.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "InsertQuestion_REST")]
        void InsertQuestion(Guid applicationID, Question q, int index);

        [OperationContract(Name = "UpdateQuestion_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void UpdateQuestion(Guid applicationID, Question q, int index);

        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "UpdateQuestionSimpleAnswer_REST")]
        void UpdateQuestionSimpleAnswer(Guid applicationID, string answer);

        [OperationContract(Name = "UpdateQuestionAnswer_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void UpdateQuestionAnswer(Guid applicationID, AdvancedAnswer answer);

        /// <summary>
        /// Both images go in the body, and Bitmap is declared as a known type so that Image
        /// parameters can be serialized.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "UpdateQuestionImage_REST")]
        void UpdateQuestionImage(Guid applicationID, Image image, Image highQualityImage);

        /// <summary>
        /// This is the only form keyed by applicationName and not applicationID, so a caller can
        /// pose a question without first getting an ID.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "PoseSpontaneousQuestion_REST")]
        bool PoseSpontaneousQuestion(string applicationName, Question q);

        /// <summary>
        /// This overloads PoseSpontaneousQuestion. The Name PoseSpontaneousQuestion2_REST keeps it
        /// apart from the other one, because WCF needs a unique name per operation. It matches
        /// PoseSpontaneousQuestionWithTypeAndAnswer on the SOAP side.
        /// </summary>
        [OperationContract(Name = "PoseSpontaneousQuestion2_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        bool PoseSpontaneousQuestion(string applicationName, QuestionType type, string answer);

        /// <summary>
        /// This is POST even though it only takes an ID, because moving to the next question
        /// changes host state.
        /// </summary>
        [OperationContract(Name = "PresentNextQuestion_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        int PresentNextQuestion(Guid applicationID);

        /// <summary>
        /// The wrap flag is sent as a body member alongside the ID.
        /// </summary>
        [OperationContract(Name = "PresentPreviousQuestion_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        int PresentPreviousQuestion(Guid applicationID, bool wrap);

        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "QuestionTimeOut_REST")]
        void QuestionTimeOut(Guid applicationID);

        [OperationContract(Name = "StopQuestion_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void StopQuestion(Guid applicationID);

        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "StopPresentation_REST")]
        void StopPresentation(Guid applicationID);

        /// <summary>
        /// SaveResults is a GET, so the filename is part of the URL and has to be URL-encoded by
        /// the caller.
        /// </summary>
        [OperationContract(Name = "SaveResults_REST")]
        [WebGet()]
        void SaveResults(Guid applicationID, string filename);

        [WebGet()]
        [OperationContract(Name = "GetState_REST")]
        ServiceState GetState(Guid applicationID);

        /// <summary>
        /// This is the only operation with no application ID, so any caller can read the status.
        /// </summary>
        [OperationContract(Name = "GetPresentationStatus_REST")]
        [WebGet()]
        PresentationStatus GetPresentationStatus();

        [WebGet()]
        [OperationContract(Name = "GetLatestData_REST")]
        ParticipantList GetLatestData(Guid applicationID);

        /// <summary>
        /// The bool is sent in the query string as "true" or "false".
        /// </summary>
        [OperationContract(Name = "ShowChart_REST")]
        [WebGet()]
        void ShowChart(Guid applicationID, bool visible);

        [OperationContract(Name = "ShowGame_REST")]
        [WebGet()]
        void ShowGame(Guid applicationID, bool visible);

        /// <summary>
        /// The participant ID is a query string value.
        /// </summary>
        [OperationContract(Name = "PickParticipant_REST")]
        [WebGet()]
        void PickParticipant(Guid applicationID, string participantID);

        /// <summary>
        /// The toolbar event arguments are a complex type, which a GET query string cannot carry,
        /// so this uses the body.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "OnToolbarEvent_REST")]
        void OnToolbarEvent(Guid applicationID, LorvatorToolBarEventArgs e);

        [OperationContract(Name = "UpdateScreenshot_REST")]
        [WebGet()]
        void UpdateScreenshot(Guid applicationID);

        /// <summary>
        /// answerSlideNumber picks which slide gets the image.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "UpdateQVRImage_REST")]
        void UpdateQVRImage(Guid applicationID, Image image, Image highQualityImage, int answerSlideNumber);

        [OperationContract(Name = "RefreshChart_REST")]
        [WebGet()]
        void RefreshChart(Guid applicationID);

        [WebGet()]
        [OperationContract(Name = "HideToolbars_REST")]
        void HideToolbars(Guid applicationID, bool lorvatorBar, bool pickform);

        [OperationContract(Name = "ShowLorvatorToolbar_REST")]
        [WebGet()]
        void ShowLorvatorToolbar(Guid applicationID);

        /// <summary>
        /// A Rectangle is not a simple query-string type for WebGet, so passing it this way depends
        /// on a query string converter that can handle it.
        /// </summary>
        [WebGet()]
        [OperationContract(Name = "EnableAutomaticScreenshot_REST")]
        void EnableAutomaticScreenshot(Guid applicationID, Rectangle screenShotBounds);

        [OperationContract(Name = "DisableAutomaticScreenshot_REST")]
        [WebGet()]
        void DisableAutomaticScreenshot(Guid applicationID);

        /// <summary>
        /// This differs from the SOAP form, which takes a Question. Here the question is named by
        /// an int ID, so one implementation must serve both signatures.
        /// </summary>
        [WebGet()]
        [OperationContract(Name = "QuestionAlreadyRecorded_REST")]
        int QuestionAlreadyRecorded(Guid applicationID, int questionID);

        /// <summary>
        /// This is POST, not GET, because clearing answers deletes data.
        /// </summary>
        [OperationContract(Name = "ClearAnswers_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void ClearAnswers(Guid applicationID, int questionID);

        /// <summary>
        /// How the time value is interpreted is decided by the implementation.
        /// </summary>
        [WebGet()]
        [OperationContract(Name = "StartTimer_REST")]
        void StartTimer(Guid applicationID, int time);

        [WebGet()]
        [OperationContract(Name = "Q7SetTabletMode_REST")]
        void Q7SetTabletMode(Guid applicationID, bool isKeyboardMode);

        /// <summary>
        /// The speaker notes go in the URL, so long notes are limited by URL length.
        /// </summary>
        [WebGet()]
        [OperationContract(Name = "Q7ShowSpeakerNotes_REST")]
        void Q7ShowSpeakerNotes(Guid applicationID, string speakerNotes);

        [OperationContract(Name = "Q7ClearList_REST")]
        [WebGet()]
        void Q7ClearList(Guid applicationID);

        /// <summary>
        /// Both the old and the new question IDs go in the body.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "RenumberQuestion_REST")]
        void RenumberQuestion(Guid applicationID, int questionID, int newID);

        [OperationContract(Name = "SetCurrentQuestion_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void SetCurrentQuestion(Guid applicationID, Question q);

        [WebGet()]
        [OperationContract(Name = "GetResultsFileID_REST")]
        Guid GetResultsFileID(Guid applicationID);

        [OperationContract(Name = "AllQuestionsVisited_REST")]
        [WebGet()]
        bool AllQuestionsVisited(Guid applicationID);

        [OperationContract(Name = "AddDemographic_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void AddDemographic(Guid applicationID, Question question);
        
        /// <summary>
        /// The set operation is POST and the matching get is GET. Together they read and write the
        /// same flag for an application.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract(Name = "SetDoingFlashNext_REST")]
        void SetDoingFlashNext(Guid applicationID, bool value);
        
        [WebGet()]
        [OperationContract(Name = "GetDoingFlashNext_REST")]
        bool GetDoingFlashNext(Guid applicationID);

        /// <summary>
        /// SetIssuedProceedCommand pairs with GetIssuedProceedCommand the same way.
        /// </summary>
        [OperationContract(Name = "SetIssuedProceedCommand_REST")]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void SetIssuedProceedCommand(Guid applicationID, bool value);

        [OperationContract(Name = "GetIssuedProceedCommand_REST")]
        [WebGet()]
        bool GetIssuedProceedCommand(Guid applicationID);
    }
}
