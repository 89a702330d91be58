// Stand-in for the response hardware (base stations with a presenter tablet), which these machines
// do not have. A configured host is a BaseStation entry of the settings file: it reports the
// session, channel, signal, other hosts and version written there, and its presenter tablet keeps
// the mode, speaker notes and list it is sent.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lorvator.Remotes
{
    public interface IRemoteBase
    {
        uint SessionID { get; }

        RemoteStatus Status { get; }

        double Version { get; }
    }

    public class RemoteStatus
    {
        public int Channel { get; set; }

        /// <summary>
        /// The signal level on the channel.
        /// </summary>
        public int CCA { get; set; }

        /// <summary>
        /// Nonzero when another host was heard on the channel.
        /// </summary>
        public int OtherHost { get; set; }
    }

    [Flags]
    public enum TabletMode
    {
        None = 0,
        Enhanced = 1,
        Keyboard = 2,
    }

    [DataContract]
    public class KeyPress
    {
        [DataMember]
        public short RemoteID { get; set; }

        [DataMember]
        public string Key { get; set; }
    }

    [DataContract]
    public class BaseStation : IRemoteBase
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public uint SessionID { get; set; }

        [DataMember]
        public int Channel { get; set; }

        [DataMember]
        public int Signal { get; set; }

        [DataMember]
        public int OtherHost { get; set; }

        [DataMember]
        public double Version { get; set; }

        public RemoteStatus Status
        {
            get { return new RemoteStatus { Channel = Channel, CCA = Signal, OtherHost = OtherHost }; }
        }

        /// <summary>
        /// The presenter tablet attached to the base station of this name.
        /// </summary>
        public PresenterTablet Tablet
        {
            get { return PresenterTablet.Of(Name ?? string.Empty); }
        }
    }

    public class PresenterTablet
    {
        private static readonly Dictionary<string, PresenterTablet> tablets = new Dictionary<string, PresenterTablet>();

        public PresenterTablet()
        {
            List = new List<string>();
        }

        public static PresenterTablet Of(string baseStationName)
        {
            lock (tablets)
            {
                PresenterTablet tablet;
                if (!tablets.TryGetValue(baseStationName, out tablet))
                    tablets[baseStationName] = tablet = new PresenterTablet();
                return tablet;
            }
        }

        public TabletMode Mode { get; set; }

        public string SpeakerNotes { get; set; }

        public List<string> List { get; private set; }
    }
}
