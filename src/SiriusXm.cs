/*
 * Finds the song playing on a Sirius XM channel number. It maps the number through SiriusXmChannel
 * to a content ID, reads the service's current date feed, shifts that time by the feed's zone
 * label, and loads the metadata XML for that minute. Any failure along the way returns a SongInfo
 * with empty artist and title, as does a song that XMRadio.SongInfoIsAllowed rejects.
 * SiriusXmChannel.InitChannelDictionary must have run first, or every lookup misses.
 */
using System;
using System.Xml.Linq;
using System.Net;

namespace XMScrobbler {
    public class SiriusXm {
        public static XMRadio.SongInfo GetSongNowPlaying(string channel) {
            XMRadio.SongInfo songInfo = new XMRadio.SongInfo();
            songInfo.Artist = string.Empty;
            songInfo.Title = string.Empty;
            
            Int32 channelNo;
            if (!Int32.TryParse(channel, out channelNo))
                return songInfo;
            
            SiriusXmChannel sxmChannel = SiriusXmChannel.LookupChannel(channelNo);
            if (sxmChannel == null || string.IsNullOrEmpty(sxmChannel.ContentId))
                return songInfo;
            
            string curDateTimeTzRaw = HttpRest.HttpGet("http://www.siriusxm.com/sxm_date_feed.tzi");
            // The feed is read as a date-time and a zone label separated by a comma. Fewer than
            // two parts means there is no usable time.
            string[] curDateTimeTz = curDateTimeTzRaw.Split(',');
            if (curDateTimeTz.Length < 2)
                return songInfo;
            
            DateTime curDateTime;
            try {
                curDateTime = DateTime.ParseExact(curDateTimeTz[0], "ddMMyyyyHHmmss", null);
            }
            catch (ArgumentNullException) {
                return songInfo;
            }
            catch (FormatException) {
                return songInfo;
            }
            // Adds the zone's hour offset, so 14:05 EDT becomes 18:05. An unknown label adds
            // nothing.
            DateTime shiftedTime = curDateTime.AddHours(GetTzOffset(curDateTimeTz[1]));
            // Month, day, hour and minute each take two digits and the seconds are fixed at 00;
            // the year is not part of the URL.
            string songInfoUrl = string.Format("http://www.siriusxm.com/metadata/pdt/en-us/xml/channels/{0}/timestamp/{1:D2}-{2:D2}-{3:D2}:{4:D2}:00", sxmChannel.ContentId, shiftedTime.Month, shiftedTime.Day, shiftedTime.Hour, shiftedTime.Minute);
            XElement docXml;
            try {
                docXml = XElement.Load(songInfoUrl);
            }
            catch (WebException) {
                return songInfo;
            }
            catch (System.Xml.XmlException) {
                return songInfo;
            }

            string webResult;
            try {
                // A missing element anywhere in these chains throws before songInfo is replaced,
                // so the empty result is returned. Any message other than "Successful request"
                // also leaves it empty.
                webResult = docXml.Element("messages").Element("message").Value;
                if (webResult == "Successful request") {
                    songInfo = new XMRadio.SongInfo {
                        Artist = docXml.Element("metaData").Element("currentEvent").Element("artists").Element("name").Value,
                        Title = docXml.Element("metaData").Element("currentEvent").Element("song").Element("name").Value,
                        ChannelName = docXml.Element("metaData").Element("channelName").Value
                    };

                    if (!XMRadio.SongInfoIsAllowed(songInfo)) {
                        songInfo.Artist = string.Empty;
                        songInfo.Title = string.Empty;
                    }
                }
            }
            catch (NullReferenceException) {
            }

            return songInfo;
        }

        /// <summary>
        /// Maps the listed US zone labels to hour offsets and returns 0 for any other label.
        /// </summary>
        private static int GetTzOffset(string tz) {
            switch (tz) {
                case "EDT":
                    return 4;
                case "EST":
                    return 5;
                case "CDT":
                    return 5;
                case "CST":
                    return 6;
                case "MDT":
                    return 6;
                case "MST":
                    return 7;
                case "PDT":
                    return 7;
                case "PST":
                    return 8;
                default:
                    return 0;
            }
        }
    }
}
