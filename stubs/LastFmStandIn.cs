// Last.fm part of the stand-in server: the submissions protocol 1.2.1 (handshake, now playing,
// submission), the web-service methods that src/LastFM.cs calls, and the page that authorises
// a token. Accounts and the catalogue come from standin.xml; api_key and api_sig are not checked.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace StandIn {
    public partial class StandInServer {
        private readonly Dictionary<string, XElement> sessions = new Dictionary<string, XElement>(); // handshake session id -> account
        private readonly Dictionary<string, XElement> tokens = new Dictionary<string, XElement>(); // token -> account that authorised it, or null
        private readonly List<string> records = new List<string>();

        /// <summary>What the stand-in took from its clients, each as it printed it.</summary>
        public string[] Records {
            get {
                lock (records)
                    return records.ToArray();
            }
        }

        private void Record(string format, params object[] args) {
            string line = string.Format(format, args);
            lock (records)
                records.Add(line);
            Console.WriteLine(line);
        }

        private static string Md5(string text) {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private int Handshake(NameValueCollection parameters, out string body) {
            XElement account = Find("account", "name", parameters["u"]);
            // The timestamp t is only hashed and never compared with the clock, so the BADTIME
            // reply of protocol 1.2.1 never comes from here.
            if (account == null || Md5(Md5((string)account.Attribute("password")) + parameters["t"]) != parameters["a"]) {
                body = "BADAUTH\n";
                return 200;
            }
            string sessionId = Guid.NewGuid().ToString("N");
            lock (sessions)
                sessions[sessionId] = account;
            body = "OK\n" + sessionId + "\nhttp://post.audioscrobbler.com/np_1.2\nhttp://post.audioscrobbler.com/protocol_1.2\n";
            return 200;
        }

        private int Submission(NameValueCollection parameters, bool nowPlaying, out string body) {
            XElement account;
            lock (sessions)
                sessions.TryGetValue(parameters["s"] ?? "", out account);
            if (account == null) {
                body = "BADSESSION\n";
                return 200;
            }
            if (nowPlaying)
                Record("now playing for {0}: {1} - {2}", account.Attribute("name").Value, parameters["a"], parameters["t"]);
            else
                Record("scrobble for {0}: {1} - {2}, rating {3}", account.Attribute("name").Value, parameters["a[0]"], parameters["t[0]"], parameters["r[0]"]);
            body = "OK\n";
            return 200;
        }

        private int WebService(NameValueCollection parameters, out string body) {
            object answer = null;
            string error = null;
            XElement account;
            switch ((parameters["method"] ?? "").ToLowerInvariant()) {
                case "auth.gettoken":
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens)
                        tokens[token] = null;
                    answer = new XElement("token", token);
                    break;
                case "auth.getsession":
                    lock (tokens)
                        tokens.TryGetValue(parameters["token"] ?? "", out account);
                    if (account == null)
                        error = "Unauthorized Token - This token has not been authorized";
                    else
                        answer = new XElement("session", new XElement("name", account.Attribute("name").Value), new XElement("key", account.Attribute("sessionKey").Value));
                    break;
                case "track.getinfo":
                    answer = FromCatalogue("track", parameters["track"], parameters["artist"]);
                    error = "Track not found";
                    break;
                case "artist.getinfo":
                    answer = FromCatalogue("artist", parameters["artist"], null);
                    error = "The artist you supplied could not be found";
                    break;
                case "album.getinfo":
                    answer = FromCatalogue("album", parameters["album"], parameters["artist"]);
                    error = "Album not found";
                    break;
                case "track.love":
                    account = Find("account", "sessionKey", parameters["sk"]);
                    if (account == null)
                        error = "Invalid session key - Please re-authenticate";
                    else
                        Record("love for {0}: {1} - {2}", account.Attribute("name").Value, parameters["artist"], parameters["track"]);
                    break;
                default:
                    error = "Invalid Method - No method with that name in this package";
                    break;
            }
            bool ok = answer != null || error == null;
            // A failed reply carries only the message, with no code attribute on the error element
            // as Last.fm gives.
            body = new XElement("lfm", new XAttribute("status", ok ? "ok" : "failed"), ok ? answer : new XElement("error", error)).ToString();
            return 200;
        }

        // A catalogue entry by its name and, for a track or album, its artist, in any case.
        private XElement FromCatalogue(string kind, string name, string artist) {
            return data.Element("catalogue").Elements(kind).FirstOrDefault(e =>
                string.Equals((string)e.Element("name"), name, StringComparison.OrdinalIgnoreCase) &&
                (artist == null || string.Equals((string)(e.Element("artist").Element("name") ?? e.Element("artist")), artist, StringComparison.OrdinalIgnoreCase)));
        }

        private int AuthPage(NameValueCollection parameters, bool posted, out string body) {
            string token = parameters["token"];
            bool known;
            lock (tokens)
                known = token != null && tokens.ContainsKey(token);
            if (!known) {
                body = "<html><body><p>Invalid token.</p></body></html>";
                return 404;
            }
            string message = "Sign in to allow XMScrobbler to use your account.";
            if (posted) {
                XElement account = Find("account", "name", parameters["name"]);
                if (account != null && account.Attribute("password").Value == parameters["password"]) {
                    lock (tokens)
                        tokens[token] = account;
                    Record("token authorised for {0}", account.Attribute("name").Value);
                    body = "<html><body><p>XMScrobbler may now use your account. Return to it and click OK.</p></body></html>";
                    return 200;
                }
                message = "Wrong name or password.";
            }
            body = "<html><body><p>" + message + "</p><form method=\"post\">Name <input name=\"name\"> Password <input type=\"password\" name=\"password\"> <input type=\"submit\" value=\"Allow\"></form></body></html>";
            return 200;
        }
    }
}
