// Stand-in server for SiriusXM's and XM's now-playing feeds and for Last.fm, which can't be
// reached here. Clients reach it as their HTTP proxy, so it routes each request by host and
// path; it answers from standin.xml and its own state. Usage: StandIn.exe [port] (8080).
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace StandIn {
    public partial class StandInServer {
        private readonly HttpListener listener = new HttpListener();
        private readonly XElement data;

        public static void Main(string[] args) {
            Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("Stand-in server listening; stop it with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static StandInServer Start(int port) {
            return new StandInServer(port, XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin.xml")));
        }

        private StandInServer(int port, XElement data) {
            this.data = data;
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen() {
            while (listener.IsListening) {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context) {
            int status;
            string body;
            try {
                status = Route(context.Request, out body);
            }
            catch (Exception e) {
                status = 500;
                body = e.Message;
            }
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.RawUrl, status);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = (body.StartsWith("<html") ? "text/html" : body.StartsWith("<") ? "text/xml" : "text/plain") + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private int Route(HttpListenerRequest request, out string body) {
            body = "";
            NameValueCollection parameters = new NameValueCollection(request.QueryString);
            if (request.HasEntityBody) {
                using (StreamReader reader = new StreamReader(request.InputStream)) {
                    NameValueCollection form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    foreach (string name in form)
                        parameters[name] = form[name];
                }
            }
            switch (request.Url.Host + request.Url.AbsolutePath) {
                case "www.siriusxm.com/sxm_date_feed.tzi":
                    return SiriusDateFeed(out body);
                case "www.xmradio.com/padData/pad_provider.jsp":
                    return XmPadData(parameters["channel"], out body);
                // Any request to this path is taken as a handshake: hs, p, c and v are never read
                // here, as Last.fm's handshake requires them.
                case "post.audioscrobbler.com/":
                    return Handshake(parameters, out body);
                case "post.audioscrobbler.com/np_1.2":
                    return Submission(parameters, true, out body);
                case "post.audioscrobbler.com/protocol_1.2":
                    return Submission(parameters, false, out body);
                case "ws.audioscrobbler.com/2.0/":
                    return WebService(parameters, out body);
                case "www.last.fm/api/auth":
                    return AuthPage(parameters, request.HttpMethod == "POST", out body);
            }
            if (request.Url.Host == "www.siriusxm.com")
                return SiriusMetadata(request.Url.AbsolutePath.Split('/'), out body);
            return 404;
        }

        private XElement Find(string element, string attribute, string value) {
            return data.Elements(element).FirstOrDefault(e => (string)e.Attribute(attribute) == value);
        }

        #region Radio feeds

        private int SiriusDateFeed(out string body) {
            TimeZoneInfo eastern;
            try {
                eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            }
            catch (TimeZoneNotFoundException) {
                eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eastern);
            body = now.ToString("ddMMyyyyHHmmss", CultureInfo.InvariantCulture) + "," + (eastern.IsDaylightSavingTime(now) ? "EDT" : "EST");
            return 200;
        }

        // /metadata/pdt/en-us/xml/channels/{contentId}/timestamp/{MM-dd-HH:mm:ss}, read as UTC.
        private int SiriusMetadata(string[] segments, out string body) {
            body = "";
            DateTime time;
            if (segments.Length != 9 || string.Join("/", segments.Take(6)) != "/metadata/pdt/en-us/xml/channels" || segments[7] != "timestamp" ||
                !DateTime.TryParseExact(DateTime.UtcNow.Year + "-" + segments[8], "yyyy-MM-dd-HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
                return 404;
            XElement station = Find("station", "contentId", segments[6]);
            if (station == null)
                return 404;
            body = (string)station.Attribute("siriusDown");
            if (body != null)
                return 200;
            XElement song = SongAt(station, time);
            body = new XElement("metadata",
                new XElement("messages", new XElement("message", "Successful request")),
                new XElement("metaData",
                    new XElement("channelName", (string)station.Attribute("name")),
                    new XElement("currentEvent",
                        new XElement("artists", new XElement("name", (string)song.Attribute("artist"))),
                        new XElement("song", new XElement("name", (string)song.Attribute("title")))))).ToString();
            return 200;
        }

        private int XmPadData(string channel, out string body) {
            body = "";
            XElement station = Find("station", "xm", channel);
            if (station == null)
                return 404;
            body = (string)station.Attribute("xmDown");
            if (body != null)
                return 200;
            XElement song = SongAt(station, DateTime.UtcNow);
            body = new XElement("paddata", song == null ? null :
                new XElement("event",
                    new XElement("channelname", (string)station.Attribute("name")),
                    new XElement("artist", (string)song.Attribute("artist")),
                    new XElement("songtitle", (string)song.Attribute("title")))).ToString();
            return 200;
        }

        private XElement SongAt(XElement station, DateTime utc) {
            XElement[] songs = station.Elements("song").ToArray();
            long slot = (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds / (int)data.Attribute("songSeconds");
            return songs.Length == 0 ? null : songs[(int)(slot % songs.Length)];
        }

        #endregion Radio feeds
    }
}
