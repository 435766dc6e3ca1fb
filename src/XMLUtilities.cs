using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace XMLUtilities
{
    /// <summary>
    /// The video server to connect to. IntegrationId is not read from the settings file:
    /// VxEventHandler sets it when it registers the service there as a device.
    /// </summary>
    public class VideoXpertSettings : LoginSettings
    {
        public string VxCoreAddress { get; set; }
        public int VxCorePort { get; set; }
        public int DebugLevel { get; set; }
        [XmlIgnore]
        public string IntegrationId { get; set; }
    }

    /// <summary>
    /// The access server to connect to and the instance to log into.
    /// </summary>
    public class AccessXpertSettings : LoginSettings
    {
        public string HostUrl { get; set; }
        public string InstanceName { get; set; }
    }

    /// <summary>
    /// The login to a server, as the settings file holds it.
    /// </summary>
    public abstract class LoginSettings
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public string GetUsername()
        {
            return Username;
        }

        public string GetPassword()
        {
            return Password;
        }
    }

    /// <summary>
    /// Where the IPC server, which the video server calls, listens.
    /// </summary>
    public class AccessControlServerSettings
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        public string Certificate { get; set; }
    }

    public class CustomSituations
    {
        public CustomSituation[] customSituations { get; set; }
    }

    /// <summary>
    /// A situation type that the video server must hold with these settings. SourceDeviceId
    /// USE_INTEGRATION_ID stands for this service's own device.
    /// </summary>
    public class CustomSituation
    {
        public string SituationType { get; set; }
        public string Name { get; set; }
        public int Severity { get; set; }
        public bool AckNeeded { get; set; }
        public bool AutoAcknowledge { get; set; }
        public bool Audible { get; set; }
        public bool DisplayBanner { get; set; }
        public bool ExpandBanner { get; set; }
        public bool Log { get; set; }
        public bool Notify { get; set; }
        public string SourceDeviceId { get; set; }
        /// <summary>
        /// Seconds, separated by commas, such as "60,300".
        /// </summary>
        public string SnoozeIntervals { get; set; }

        public List<int> GetSnoozeIntervals()
        {
            return SnoozeIntervals.Split( ',' ).Select( interval => int.Parse( interval.Trim() ) ).ToList();
        }

        /// <summary>
        /// True when the list holds the configured intervals, in the same order.
        /// </summary>
        public bool CompareSnoozeIntervals( List<int> intervals )
        {
            return intervals != null && GetSnoozeIntervals().SequenceEqual( intervals );
        }
    }

    public class EventConfiguration
    {
        [XmlElement( "EventMap" )]
        public EventMap[] EventMap { get; set; }
    }

    /// <summary>
    /// One access event type (ACSEvent, its key) and one video situation, joined in the Direction
    /// given: "Video", "Access" or both. An entry without ACSEvent starts on the video side.
    /// RunScripts and AckScripts hold script numbers separated by commas.
    /// </summary>
    public class EventMap
    {
        public string ACSEvent { get; set; }
        public string Direction { get; set; }
        public VxSituation VxSituation { get; set; }
        public string RunScripts { get; set; }
        public string AckScripts { get; set; }
    }

    /// <summary>
    /// Toward video, the properties are added to the injected event. From video, they must match
    /// the event's properties, and AckState, where given, its acknowledgement state.
    /// </summary>
    public class VxSituation
    {
        public string Type { get; set; }
        public string AckState { get; set; }
        public VxSituationProperty[] properties { get; set; }
    }

    public class VxSituationProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CameraAssociations
    {
        [XmlElement( "CameraAssociation" )]
        public CameraAssociation[] CameraAssociation { get; set; }
    }

    /// <summary>
    /// A camera for an access event type, from every reader or, with ACSPeripheral, from that
    /// reader alone.
    /// </summary>
    public class CameraAssociation
    {
        public string ACSEvent { get; set; }
        public string ACSPeripheral { get; set; }
        public string CameraId { get; set; }
    }

    public class Scripts
    {
        public Script[] scriptArray { get; set; }
    }

    public class Script
    {
        public string Number { get; set; }
        public Action[] Actions { get; set; }
    }

    /// <summary>
    /// One step of a script. Name is SetLayout, DisplayCamera, DisconnectCamera, GotoPreset,
    /// RunPattern or Bookmark; monitors and cameras are given by number, cells from 1.
    /// </summary>
    public class Action
    {
        public string Name { get; set; }
        public string Monitor { get; set; }
        public string Layout { get; set; }
        public string Cell { get; set; }
        public string Camera { get; set; }
        public string PreviousSeconds { get; set; }
        public string Preset { get; set; }
        public string Pattern { get; set; }
        public string Description { get; set; }
    }
}
