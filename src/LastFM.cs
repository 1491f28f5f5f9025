/*
 * Connects the scrobbler to Last.fm. Update is the per-song entry point. On first use it gets a
 * web-service session key through GetSessionKey, which includes a browser authorization step, and
 * runs the protocol handshake to fill the static session ID and the two post URLs. It then submits
 * the song remembered from its previous call and posts the current one as now playing. All state
 * is static, so the previous-play fields Update writes are read on its next call and cleared by
 * ResetPreviousPlayData. The three Get*Details methods map info XML onto the nested classes, and
 * md5_hex produces every token and signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Diagnostics;
using System.Web;
using System.IO;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace XMScrobbler
{
    class LastFM
    {
        #region Fields (9) 

        private static string apiKey = "YOUR_API_KEY";
        private static string secret = "YOUR_API_SECRET";
        private static string clientID = "YOUR_CLIENT_ID";
        /// <summary>
        /// Empty until a handshake in Update succeeds. Update handshakes only while this is null or
        /// empty, so clearing it through SessionId forces a new handshake on the next call.
        /// </summary>
        private static string sessionID = "";
        /// <summary>
        /// Filled from the third line of the handshake reply together with sessionID and
        /// submissionURL.
        /// </summary>
        private static string nowPlayingURL = "";
        private static string submissionURL = "";
        /// <summary>
        /// The song last posted as now playing, plus the epoch-second time of that post as a
        /// decimal string. Update submits it on its next call only when all three are non-empty.
        /// </summary>
        private static String previousArtist = "";
        private static String previousSongTitle = "";
        private static String previousPlayTime = "";
        #endregion Fields 

        #region Properties (1) 

        /// <summary>
        /// Setting this to null or empty makes the next Update call handshake again and refill both
        /// URLs.
        /// </summary>
        public static string SessionId
        {
            get
            {
                return LastFM.sessionID;
            }
            set
            {
                LastFM.sessionID = value;
            }
        }

        #endregion Properties 

        #region Methods (10) 

        // Public Methods (8) 

        public static void ResetPreviousPlayData()
        {
            // With these cleared, the next Update submits no earlier play and only posts its song
            // as now playing.
            LastFM.previousArtist = "";
            LastFM.previousSongTitle = "";
            LastFM.previousPlayTime = "";
        }

        /// <summary>
        /// Returns false with errorString set when the handshake fails or when a post reply lacks
        /// "OK". scrobArtist and scrobTrack are filled only when the previous song was accepted.
        /// previousSongLoved refers to that previous song, not to song.
        /// </summary>
        public static bool Update(string username, string passwordHash, XMRadio.SongInfo song, out String scrobArtist, out String scrobTrack, AppSettings settings, bool previousSongLoved, out String errorString)
        {
            scrobArtist = "";
            scrobTrack = "";
            errorString = "";
            bool success = true;

            /*
              * Check for session ID
              * Handshake to get NP and Submissions urls
              *  if any fail, return error & stop
              * Check to verify previous play & submit
              *  if fail, return error & stop
              * Send this play as NP
              * 
              * return success
              */

            //Check for and verify LastFM session ID
            if (String.IsNullOrEmpty(sessionID))
            {
                //Get session key stored in settings, if blank start token auth to get session key
                if (String.IsNullOrEmpty(settings.LastFMSessionKey))
                {
                    // Requested only when no key is stored. An empty result is stored as is, and
                    // the handshake below still runs because it uses the user name and password
                    // hash rather than this key.
                    settings.LastFMSessionKey = GetSessionKey();
                }
                //Perform handshake by generating authentication token.
                String handShakeResponse = HandShake(username, passwordHash);

                //Results are delimited by "\n"; 1st - STATUS, 2nd - SessionID, 3rd - NowPlaying URL, 4th - Submission URL.
                String[] results = handShakeResponse.Split('\n');
                // A reply of "OK", an ID and two URLs on separate lines splits into at least four
                // parts. Any other first line leaves the session empty, so this call posts
                // nothing.
                if (results.Length >= 4 && results[0] == "OK")
                {
                    sessionID = results[1];
                    nowPlayingURL = results[2];
                    submissionURL = results[3];
                }
                else
                {
                    success = false;
                    // Split always returns at least one element, so an empty reply reaches this
                    // check and gets the generic message.
                    if (string.IsNullOrEmpty(results[0]))
                        errorString = "Last.fm handshake failed";
                    else
                        errorString = "Last.fm handshake returned " + results[0];
                }
            }

            //If we got a session ID, the handshake was successful and we can proceed with updating Last.fm
            if (success && !String.IsNullOrEmpty(sessionID))
            {
                // Starts as "OK" so that, when no previous play is submitted, only the now-playing
                // reply decides success.
                String Status = "OK";
                String NowPlayingStatus;

                //Convert time to UNIX epoch time
                TimeSpan time = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
                // Whole seconds since 1970-01-01 UTC. This value also becomes previousPlayTime for
                // the next call.
                UInt32 epochTime = (uint)time.TotalSeconds;

                //Submit previous track if it played for more than 30 seconds
                if (LastFM.previousArtist != "" && LastFM.previousSongTitle != "" && LastFM.previousPlayTime != "")
                {
                    // Seconds since the previous song was posted. For example, posted at 1000 and
                    // now 1045 gives 45, which is submitted; 30 or less skips the submission
                    // without any error.
                    UInt32 diff = epochTime - UInt32.Parse(LastFM.previousPlayTime);
                    if (diff > 30)
                    {
                        string love = "";
                        if (previousSongLoved == true)
                            love = "L";

                        // Keys and values pair by position, so both arrays must keep the same
                        // length and order. i[0] carries the previous post time, o[0] is "R", and
                        // r[0] is "L" when loved or blank otherwise.
                        String[] submissionKeys = new String[] { "s", "a[0]", "t[0]", "i[0]", "o[0]", "r[0]", "l[0]", "b[0]", "n[0]", "m[0]" };
                        String[] submissionValues = new String[] { sessionID, LastFM.previousArtist, LastFM.previousSongTitle, LastFM.previousPlayTime, "R", love, "", "", "", "" };

                        Status = HttpRest.HttpPost(submissionURL, submissionKeys, submissionValues);

                        // This is a substring test, so any reply containing OK counts. Only then
                        // is the scrobbled pair reported and a loved track sent to LoveTrack with
                        // the stored session key.
                        if (Status.Contains("OK"))
                        {
                            scrobArtist = LastFM.previousArtist;
                            scrobTrack = LastFM.previousSongTitle;

                            if (previousSongLoved == true)
                            {
                                LoveTrack(LastFM.previousArtist, LastFM.previousSongTitle, settings.LastFMSessionKey);
                            }
                        }
                    }
                }

                //Send current track as "Now Playing"
                String[] npKeys = new String[] { "s", "a", "t", "b", "l", "n", "m" };
                // Pairs by position with npKeys, and the unused fields go as empty strings.
                String[] npValues = new String[] { sessionID, song.Artist, song.Title, "", "", "", "" };

                // This reply is checked only after the song is remembered below, so a failed post
                // still leaves this song for the next call to submit.
                NowPlayingStatus = HttpRest.HttpPost(nowPlayingURL, npKeys, npValues);

                //Save song as previous
                LastFM.previousArtist = song.Artist;
                LastFM.previousSongTitle = song.Title;
                LastFM.previousPlayTime = epochTime.ToString();

                if (!Status.Contains("OK") || !NowPlayingStatus.Contains("OK"))
                {
                    success = false;
                    // When both posts fail, the now-playing reply is the one reported.
                    if (!NowPlayingStatus.Contains("OK"))
                        errorString = "Last.fm returned error " + NowPlayingStatus;
                    else
                        errorString = "Last.fm returned error " + Status;
                }
            }

            return success;
        }

        // Private Methods (2) 

        private static string HandShake(string userName, string userPasswordHash)
        {
            // The token is md5_hex of the password hash followed by the same decimal timestamp
            // sent as t, so both must come from this one epoch value.
            TimeSpan time = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            UInt32 epoch = (uint)time.TotalSeconds;

            String timestamp = epoch.ToString();
            String authToken = md5_hex(userPasswordHash + timestamp);
            String handShakeURL = "http://post.audioscrobbler.com/?" + "hs=true&p=1.2.1&c=" + clientID + "&v=1.0&u=" + userName + "&t=" + timestamp + "&a=" + authToken;

            // The reply text is returned unparsed for Update to split on line breaks.
            return HttpRest.HttpGet(handShakeURL);
        }

        /// <summary>
        /// Returns a session key, or an empty string on a network error or when either reply's
        /// status is not ok. A message box blocks between the token and session requests, so the
        /// user must approve in the browser before clicking OK.
        /// </summary>
        private static string GetSessionKey()
        {
            // The signature is md5_hex of each parameter name followed by its value, in name order
            // (api_key, method), and then the secret.
            String apisig = md5_hex("api_key" + apiKey + "methodauth.getToken" + secret);
            String tokenUrl = "http://ws.audioscrobbler.com/2.0/?method=auth.getToken&api_key=" + apiKey + "&api_sig=" + apisig;
            String apiToken = "";

            // try to load the doc, returning empty string if it fails
            XElement docXml;
            try
            {
                docXml = XElement.Load(tokenUrl);
            }
            catch (System.Net.WebException)
            {
                return "";
            }

            //If last.fm API responds with "ok", build the session key URL
            if (docXml.Attribute("status").Value == "ok")
            {
                try
                {
                    IEnumerable<String> tokens =
                    from e in docXml.Elements()
                    select e.Value;

                    // The token is taken as the text of the first child element under the reply
                    // root.
                    apiToken = tokens.First();
                }
                catch (NullReferenceException)
                {
                    return "";
                }

                // Opens the authorization page for this token in the default browser.
                Process.Start("http://www.last.fm/api/auth?api_key=" + apiKey + "&token=" + apiToken);

                MessageBox.Show("A web browser window to Last.fm should automatically open. Click OK after authorizing XMScrobbler with Last.fm. ", "XMScrobbler", MessageBoxButton.OK);

                // Signed the same way with the names api_key, method and token, each followed by
                // its value, then the secret.
                apisig = md5_hex("api_key" + apiKey + "methodauth.getSessiontoken" + apiToken + secret);
                tokenUrl = "http://ws.audioscrobbler.com/2.0/?method=auth.getSession&api_key=" + apiKey + "&token=" + apiToken + "&api_sig=" + apisig;

                // try to load the doc, returning empty string if it fails
                XElement docXml2;
                try
                {
                    docXml2 = XElement.Load(tokenUrl);
                }
                catch (System.Net.WebException)
                {
                    return "";
                }

                //If last.fm API responds with "ok", get the session key from the API response
                if (docXml2.Attribute("status").Value == "ok")
                {
                    try
                    {
                        IEnumerable<String> tokens =
                        from e in docXml2.Elements("session")
                        select e.Element("key").Value;

                        // The key is the text of session/key. A missing element throws
                        // NullReferenceException, which falls through to the empty result.
                        return tokens.First();
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns a TrackInfo whose properties stay null when the request, parsing or status check
        /// fails. The object is assigned only after the whole projection succeeds, so it is never
        /// partly filled.
        /// </summary>
        public static TrackInfo GetTrackDetails(String artist, String title)
        {
            String url;
            TrackInfo trackInfo = new TrackInfo();

            // try to load the doc, returning empty track info if it fails
            XElement docXml;
            String xmlString;
            TextReader textString = null;
            // Artist and title are URL-encoded so that spaces or ampersands in names do not break
            // the query.
            url = "http://ws.audioscrobbler.com/2.0/?method=track.getinfo&api_key=" + apiKey + "&artist=" + HttpUtility.UrlEncode(artist) + "&track=" + HttpUtility.UrlEncode(title);
            try
            {
                xmlString = HttpRest.HttpGet(url);
                textString = new StringReader(xmlString);
                // The reply is fetched as text and parsed through a StringReader, which the
                // finally block closes whether parsing succeeds or not.
                docXml = XElement.Load(textString);
            }
            catch (Exception)
            {
                return trackInfo;
            }
            finally
            {
                if (textString != null)
                    textString.Close();
            }

            //If last.fm API responds with "ok", parse track information from XML response
            if (docXml.Attribute("status").Value == "ok")
            {
                try
                {
                    IEnumerable<TrackInfo> tracks =
                    from track in docXml.Elements()
                    select new TrackInfo
                    {
                        // An album element without a title, url or "large" image ends the whole
                        // parse.
                        TrackName = track.Element("name").Value,
                        TrackUrl = track.Element("url").Value,
                        ArtistName = track.Element("artist").Element("name").Value,
                        ArtistUrl = track.Element("artist").Element("url").Value,
                        AlbumTitle = track.Element("album") != null ? track.Element("album").Element("title").Value : "",
                        AlbumUrl = track.Element("album") != null ? track.Element("album").Element("url").Value : "",
                        AlbumImgUrl = track.Element("album") == null ? "" :
                            (from albumimgurl in track.Element("album").Elements("image")
                            where (string)albumimgurl.Attribute("size") == "large"
                            select albumimgurl.Value).First()
                    };

                    // First runs the lazy query. A root with no child throws
                    // InvalidOperationException, which is swallowed like a missing required
                    // element.
                    trackInfo = tracks.First();
                }
                catch (NullReferenceException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return trackInfo;
        }

        public static ArtistInfo GetArtistDetails(String artistName)
        {
            String url;
            ArtistInfo artistInfo = new ArtistInfo();

            // try to load the doc, returning empty artist info if it fails
            XElement docXml;
            String xmlString;
            TextReader textString = null;
            url = "http://ws.audioscrobbler.com/2.0/?method=artist.getinfo&api_key=" + apiKey + "&artist=" + HttpUtility.UrlEncode(artistName);
            try
            {
                xmlString = HttpRest.HttpGet(url);
                textString = new StringReader(xmlString);
                docXml = XElement.Load(textString);
            }
            catch (Exception)
            {
                return artistInfo;
            }
            finally
            {
                if (textString != null)
                    textString.Close();
            }

            //If last.fm API responds with "ok", parse artist information from XML response
            if (docXml.Attribute("status").Value == "ok")
            {
                try
                {
                    IEnumerable<ArtistInfo> artists =
                    from artist in docXml.Elements()
                    select new ArtistInfo
                    {
                        // Unlike the album fields in GetTrackDetails, the large artist image is
                        // required here: without one, First throws and no artist data is kept.
                        ArtistName = artist.Element("name").Value,
                        ArtistUrl = artist.Element("url").Value,
                        ArtistImgUrl =
                            (from artistimgurl in artist.Elements("image")
                            where (string)artistimgurl.Attribute("size") == "large"
                            select artistimgurl.Value).First(),
                       ArtistBioSummary = artist.Element("bio") != null ? artist.Element("bio").Element("summary").Value : "",
                       ArtistBioFull = artist.Element("bio") != null ? artist.Element("bio").Element("content").Value : ""
                    };

                    // Tags and similar artists are read after this assignment, so a failure there
                    // leaves the name, URLs, image and bios set but both arrays null.
                    artistInfo = artists.First();
                    // The non-greedy pattern removes each tag on its own, so "<a href=x>Bio</a>
                    // more" becomes "Bio more".
                    if (!String.IsNullOrEmpty(artistInfo.ArtistBioSummary))
                    {
                        // Removes HTML tags and &quot; entities from the summary only; the full
                        // bio is kept as returned.
                        artistInfo.ArtistBioSummary = Regex.Replace(artistInfo.ArtistBioSummary, "<.*?>", string.Empty).Replace("&quot;", "\"");
                    }
                    // Names come from tags/tag under every child of the root. A tag without a name
                    // element throws before either array is assigned.
                    IEnumerable<String> tags =
                        from tag in docXml.Elements().Elements("tags").Elements("tag")
                        select tag.Element("name").Value;
                    artistInfo.ArtistTags = tags.ToArray();
                    IEnumerable<String> simArtists =
                        from simArtist in docXml.Elements().Elements("similar").Elements("artist")
                        select simArtist.Element("name").Value;
                    artistInfo.SimilarArtists = simArtists.ToArray();
                }
                catch (NullReferenceException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return artistInfo;
        }

        public static AlbumInfo GetAlbumDetails(String albumName, String artistName)
        {
            String url;
            AlbumInfo albumInfo = new AlbumInfo();

            // try to load the doc, returning empty album info if it fails
            XElement docXml;
            String xmlString;
            TextReader textString = null;
            url = "http://ws.audioscrobbler.com/2.0/?method=album.getinfo&api_key=" + apiKey + "&album=" + HttpUtility.UrlEncode(albumName) + "&artist=" + HttpUtility.UrlEncode(artistName);
            try
            {
                xmlString = HttpRest.HttpGet(url);
                textString = new StringReader(xmlString);
                docXml = XElement.Load(textString);
            }
            catch (Exception)
            {
                return albumInfo;
            }
            finally
            {
                if (textString != null)
                    textString.Close();
            }

            //If last.fm API responds with "ok", parse album information from XML response
            if (docXml.Attribute("status").Value == "ok")
            {
                try
                {
                    IEnumerable<AlbumInfo> albums =
                    from album in docXml.Elements()
                    select new AlbumInfo
                    {
                        // Read as the artist element's whole text, unlike GetTrackDetails, which
                        // reads artist/name.
                        ArtistName = album.Element("artist").Value,
                        AlbumUrl = album.Element("url").Value,
                        AlbumName = album.Element("name").Value,
                        AlbumImgUrl =
                            (from albumimgurl in album.Elements("image")
                             where (string)albumimgurl.Attribute("size") == "large"
                             select albumimgurl.Value).First()
                    };

                    albumInfo = albums.First();

                    // Tags come from toptags here rather than tags. A failure leaves AlbumTags
                    // null while the fields above keep their values.
                    IEnumerable<String> tags =
                        from tag in docXml.Elements().Elements("toptags").Elements("tag")
                        select tag.Element("name").Value;
                    albumInfo.AlbumTags = tags.ToArray();
                }
                catch (NullReferenceException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return albumInfo;
        }


        /// <summary>
        /// The reply is discarded, so a failed love is never reported back to Update.
        /// </summary>
        public static void LoveTrack(String artist, String track, String sessionKey)
        {
            // Names go in alphabetical order (api_key, artist, method, sk, track), each followed
            // by its value, then the secret. Reordering them changes the signature.
            String apisig = md5_hex("api_key" + apiKey + "artist" + artist + "methodtrack.lovesk" + sessionKey + "track" + track + secret);
            String lovecommand = "http://ws.audioscrobbler.com/2.0/?method=track.love";

            String[] loveKeys = new String[] { "track", "artist", "api_key", "api_sig", "sk" };
            String[] loveValues = new String[] { track, artist, apiKey, apisig, sessionKey };

            HttpRest.HttpPost(lovecommand, loveKeys, loveValues);
        }



        /// <summary>
        /// Returns 32 lowercase hex digits of the MD5 of the input's UTF-8 bytes.
        /// </summary>
        public static string md5_hex(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // x2 pads each byte to two lowercase digits, so 10 becomes "0a".
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        #endregion Methods 

        #region Nested Classes (3) 

        /// <summary>
        /// Filled by GetTrackDetails. Every property is null when that call fails, and the album
        /// fields are empty strings when the reply has no album element.
        /// </summary>
        public class TrackInfo
        {
            #region Properties (7) 

            public string ArtistName { get; set; }
            public string ArtistUrl { get; set; }
            public string AlbumImgUrl { get; set; }
            public string TrackName { get; set; }
            public string TrackUrl { get; set; }
            public string AlbumTitle { get; set; }
            public string AlbumUrl { get; set; }

            #endregion Properties 
        }

        /// <summary>
        /// ArtistTags and SimilarArtists stay null, not empty, when they were not parsed.
        /// </summary>
        public class ArtistInfo
        {
            #region Properties (7) 

            public string ArtistName { get; set; }
            public string ArtistUrl { get; set; }
            public string ArtistImgUrl { get; set; }            
            public string ArtistBioSummary { get; set;}
            public string ArtistBioFull { get; set; }
            public String[] ArtistTags { get; set; }
            public String[] SimilarArtists { get; set; }

            #endregion Properties 
        }

        /// <summary>
        /// AlbumTags stays null when the tag list could not be read.
        /// </summary>
        public class AlbumInfo
        {
            #region Properties (5) 

            public string ArtistName { get; set; }
            public string AlbumName { get; set; }
            public string AlbumUrl { get; set; }
            public string AlbumImgUrl { get; set; }
            public String[] AlbumTags { get; set; }

            #endregion Properties 
        }

        #endregion Nested Classes 
    }
}
