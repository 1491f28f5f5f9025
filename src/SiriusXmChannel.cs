/*
 * Holds the channel table from the embedded channels.xml resource, keyed by XM channel number, for
 * SiriusXm to look up. InitChannelDictionary must run before LookupChannel can return anything but
 * null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace XMScrobbler {
    public class SiriusXmChannel {
        
        private static Dictionary<int, SiriusXmChannel> channelDictionary = new Dictionary<int, SiriusXmChannel>();

        public int SiriusChannelNumber { get; set; }
        public int XmChannelNumber { get; set; }
        public string ContentId { get; set; }
        public string DisplayName { get; set; }
        
        public static SiriusXmChannel LookupChannel(int xmChannelNumber) {
            try {
                // A number not in the table returns null instead of throwing.
                return channelDictionary[xmChannelNumber];
            }
            catch (KeyNotFoundException) {
                return null;
            }
        }
        
        public static void InitChannelDictionary() {
            Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("XMScrobbler.channels.xml");
            Collection<SiriusXmChannel> channels;
            using (XmlReader reader = XmlReader.Create(resourceStream, new XmlReaderSettings { CloseInput = true })) {
                XmlSerializer s = new XmlSerializer(typeof(Collection<SiriusXmChannel>));
                channels = (Collection<SiriusXmChannel>) s.Deserialize(reader);
            }

            foreach (var channel in channels) {
                // Add throws on a repeated XM channel number. A second call to this method fails
                // the same way because the dictionary is never cleared.
                channelDictionary.Add(channel.XmChannelNumber, channel);
            }
        }
    }
}
