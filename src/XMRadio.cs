/*
 * Reads the now-playing song for a channel from the XM pad-data feed and rejects entries that are
 * not real songs. That includes entries that mention the channel or match the blocked list. The
 * blocked list is a static string loaded once by InitBlockedText from a per-user file, which is
 * created with defaults when missing. SongInfoIsAllowed reads that string and is also used by
 * SiriusXm. Network, XML and missing-element failures give a SongInfo with empty artist and title.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Net;

namespace XMScrobbler
{
	public class XMRadio
	{
        #region Variables (1)

        private static string blockedSongText;

        #endregion Variables

        #region Methods (4)

        // Public Methods (4) 

		public static SongInfo GetSongNowPlaying(string channel)
		{
			string url = "http://www.xmradio.com/padData/pad_provider.jsp?channel=" + channel;
            XElement docXml;
            try
            {
                docXml = XElement.Load(url);
            }
            catch (Exception e) when (e is System.Net.WebException || e is System.Xml.XmlException)
            {
                SongInfo s = new SongInfo();
                s.Artist = "";
                s.Title = "";
                return s;
            }

			try
			{
			  	var songs =
					from song in docXml.Elements("event")
					select new SongInfo
					           	{
					           		ChannelName = song.Element("channelname").Value,
					           		Artist = song.Element("artist").Value,
					           		Title = song.Element("songtitle").Value,
					           	};
				// Rejects an entry when title equals artist or either contains the channel name,
				// ignoring case; for example, artist "Hits Live" on channel "Hits" is dropped.
				// Only the first event counts, and no events makes First throw
				// InvalidOperationException, which is caught below.
				if (songs.First().Title == songs.First().Artist ||
                    songs.First().Title.ToLower().Contains(songs.First().ChannelName.ToLower()) ||
					songs.First().Artist.ToLower().Contains(songs.First().ChannelName.ToLower()) ||
					!SongInfoIsAllowed(songs.First()))
				{
                    SongInfo s = new SongInfo();
                    s.Artist = "";
                    s.Title = "";
                    return s;
				}
                return songs.First();
			  }
			catch (Exception e) when (e is NullReferenceException || e is InvalidOperationException)
			{
                SongInfo s = new SongInfo();
                s.Artist = "";
                s.Title = "";
                return s;
			}
		}

        public class SongInfo
        {
            public string ChannelName { get; set; }
            public string Artist { get; set; }
            public string Title { get; set; }
        }        

        public static string BlockedSongFilePath {
            get {
                // Lives under the per-user local application data folder.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XMScrobbler\\blocked.txt");
            }
        }

        public static void InitBlockedText() {
            StreamReader streamReader = null;
            StreamWriter streamWriter = null;

            try {
                if (File.Exists(BlockedSongFilePath)) {
                    // The second argument lets the reader pick the encoding from a byte-order
                    // mark.
                    streamReader = new StreamReader(BlockedSongFilePath, true);
                    blockedSongText = streamReader.ReadToEnd();
                }
                else {
                    // Written with CRLF breaks, one entry per line, so later runs read the same
                    // list back from the file. Any exception in this block is swallowed.
                    blockedSongText = "xm\r\nsirius\r\naltNation\r\nalt nation\r\nalt-nation\r\nMadison as\r\nLiquid Todd\r\nCane now!\r\nI aM mAdiSoN\r\nMadison~\r\ndownload 15\r\nJake Fogelnest\r\npmet\r\namet";
                    streamWriter = new StreamWriter(BlockedSongFilePath, false);
                    streamWriter.Write(blockedSongText);
                }

            }
            catch (Exception) {
            }
            finally {
                if (streamReader != null)
                    streamReader.Close();
                if (streamWriter != null)
                    streamWriter.Close();
            }
        }

        public static bool SongInfoIsAllowed(SongInfo songInfo) {
            bool isAllowed = true;
            if (!String.IsNullOrEmpty(blockedSongText)) {                
                // Splitting on CRLF or LF with empty entries removed means a blank line never
                // matches every song.
                String[] blockedWordsList = blockedSongText.Split(new String[] {"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);

                foreach (String word in blockedWordsList) {
                    // A case-insensitive substring test on artist or title, so the entry "live"
                    // blocks the title "Alive".
                    if (songInfo.Artist.ToLower().Contains(word.ToLower()) || songInfo.Title.ToLower().Contains(word.ToLower())) {
                        isAllowed = false;
                        break;
                    }
                }
            }

            return isAllowed;
        }

		#endregion Methods 
	}
}
