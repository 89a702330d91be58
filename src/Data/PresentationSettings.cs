/*
 * Declares the settings a presentation runs with, split into a hardware group (collaboration
 * server, screenshot option, base stations) and a session group (ID, type, roster mode, display
 * and results options). Each class fills its defaults in one SetDefaults, which both its
 * constructor and the serializer's pre-read hook call, so settings missing from a file keep those
 * defaults. FromDefaultFile reads the XML settings file and falls back to a fresh default object
 * when the file is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Lorvator.Remotes;

namespace Lorvator.Data
{
    public enum PresentationType
    {
        Normal,
        SelfPaced,
        BothSelfPacedAndLive,
        SpontaneousOnly,
    }

    public enum ParticipantListType
    {
        /// <summary>
        /// Anyone who logs in is added.
        /// </summary>
        None,
        /// <summary>
        /// Only the listed participant IDs may log in.
        /// </summary>
        ImportedList,
    }

    public enum ResultsFileType
    {
        UserChooses,
        /// <summary>
        /// The results are saved to ResultsFile when the presentation stops.
        /// </summary>
        Specified,
    }

    [DataContract]
    public class PresentationSettings
    {
        public const string DefaultFileName = "PresentationSettings.xml";

        public PresentationSettings()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            // Both groups are created here, so a file that omits one still yields a usable object.
            HardwareSettings = new HardwareSettings();
            SessionSettings = new SessionSettings();
        }

        [DataMember]
        public HardwareSettings HardwareSettings { get; set; }

        [DataMember]
        public SessionSettings SessionSettings { get; set; }

        /// <summary>
        /// Reads the settings file shipped beside the program; the defaults when it is absent.
        /// </summary>
        public static PresentationSettings FromDefaultFile()
        {
            string path = Path.Combine(ActionPoint.ActionPoint.AssemblyDirectory, DefaultFileName);
            // A missing file is not an error. A file that is present but unreadable makes
            // ReadObject throw, and nothing here catches it.
            if (!File.Exists(path))
                return new PresentationSettings();

            // The stream is closed whether ReadObject returns or throws; the cast fails if the
            // file's root holds another contract.
            using (FileStream stream = File.OpenRead(path))
                return (PresentationSettings)new DataContractSerializer(typeof(PresentationSettings)).ReadObject(stream);
        }
    }

    [DataContract]
    public class HardwareSettings
    {
        public HardwareSettings()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            // Hosts starts empty, so GetSelectedHosts returns an empty list when no base stations
            // are configured.
            Hosts = new List<BaseStation>();
        }

        [DataMember]
        public bool CollaborationEnabled { get; set; }

        [DataMember]
        public int CollaborationServerPort { get; set; }

        [DataMember]
        public string CollaborationURL { get; set; }

        /// <summary>
        /// The player sends a screenshot to web clients each time it poses a question.
        /// </summary>
        [DataMember]
        public bool DoAutomaticScreenCaptureForWebQVR { get; set; }

        /// <summary>
        /// The response-system base stations configured.
        /// </summary>
        [DataMember]
        public List<BaseStation> Hosts { get; set; }

        public List<IRemoteBase> GetSelectedHosts()
        {
            // Builds a new list on each call; the cast holds because BaseStation implements
            // IRemoteBase.
            return Hosts.Where(h => h.Selected).Cast<IRemoteBase>().ToList();
        }
    }

    [DataContract]
    public class SessionSettings
    {
        public SessionSettings()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            // Only these three differ from the type defaults. Every other flag starts false,
            // SessionID starts at 0, and the enums start at Normal, None and UserChooses.
            ShowToolbar = true;
            AllowChangedAnswers = true;
            ResultsFile = string.Empty;
        }

        [DataMember]
        public uint SessionID { get; set; }

        [DataMember]
        public string PresentationName { get; set; }

        [DataMember]
        public PresentationType PresentationType { get; set; }

        [DataMember]
        public bool RandomizeQuestionOrder { get; set; }

        [DataMember]
        public ParticipantListType ParticipantListType { get; set; }

        /// <summary>
        /// SetDefaults does not create this list, so it stays null unless it is set or read from
        /// the file.
        /// </summary>
        [DataMember]
        public ParticipantList ParticipantList { get; set; }

        [DataMember]
        public bool ShowToolbar { get; set; }

        [DataMember]
        public bool ShowLoginScreen { get; set; }

        [DataMember]
        public bool ShowProgressBar { get; set; }

        [DataMember]
        public bool ShowStartStop { get; set; }

        [DataMember]
        public ResultsFileType ResultsType { get; set; }

        [DataMember]
        public string ResultsFile { get; set; }

        [DataMember]
        public bool AllowChangedAnswers { get; set; }

        [DataMember]
        public bool UseFeedback { get; set; }
    }
}
