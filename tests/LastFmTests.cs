namespace XMScrobbler.Tests {
    using System;
    using System.IO;
    using System.Threading;
    using System.Xml.Linq;
    using Xunit;

    // LastFM keeps its session in static fields, so these tests run one after another in this class.
    public class LastFmTests {
        /// <summary>
        /// The first account element in standin.xml; the recorded lines asserted below expect its
        /// name to be xmfan.
        /// </summary>
        private readonly XElement account = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin.xml")).Element("account");
        private readonly AppSettings settings = new AppSettings();
        private string scrobbledArtist, scrobbledTrack, error;

        public LastFmTests() {
            TestRun.Start();
            // As the settings file of a user who authorised before holds it.
            settings.LastFMUsername = account.Attribute("name").Value;
            settings.LastFMPasswordHash = LastFM.md5_hex(account.Attribute("password").Value);
            settings.LastFMSessionKey = account.Attribute("sessionKey").Value;
            // Clears the static session and previous song that an earlier test may have left, so
            // each test begins with no session and no song to submit.
            LastFM.SessionId = string.Empty;
            LastFM.ResetPreviousPlayData();
        }

        private bool Update(string artist, string title, bool previousSongLoved) {
            XMRadio.SongInfo song = new XMRadio.SongInfo { Artist = artist, Title = title, ChannelName = "Liquid Metal" };
            // The channel name is fixed; the out arguments land in fields so each test can assert
            // on them after the call.
            return LastFM.Update(settings.LastFMUsername, settings.LastFMPasswordHash, song, out scrobbledArtist, out scrobbledTrack, settings, previousSongLoved, out error);
        }

        [Fact]
        public void UpdateSendsNowPlayingThenSubmitsTheSongBeforeWithItsLove() {
            Assert.True(Update("Metallica", "Master of Puppets", false));
            Assert.Contains("now playing for xmfan: Metallica - Master of Puppets", TestRun.Server.Records);
            // On the first update there is no earlier song, so nothing is submitted and the artist
            // comes back empty.
            Assert.Equal("", scrobbledArtist);

            // Lets just over 30 seconds of real time pass while the first song plays, so this test
            // takes at least that long.
            Thread.Sleep(31000);
            // The second song arrives with the first one marked as loved; the first must then be
            // submitted with rating L and also sent as track.love.
            Assert.True(Update("Slayer", "Angel of Death", true), error);
            Assert.Equal("Metallica", scrobbledArtist);
            Assert.Equal("Master of Puppets", scrobbledTrack);
            Assert.Contains("scrobble for xmfan: Metallica - Master of Puppets, rating L", TestRun.Server.Records);
            // Recorded only when the sk sent matches the account's sessionKey attribute.
            Assert.Contains("love for xmfan: Metallica - Master of Puppets", TestRun.Server.Records);
        }

        [Fact]
        public void AWrongPasswordFailsTheHandshake() {
            settings.LastFMPasswordHash = LastFM.md5_hex("wrong");
            Assert.False(Update("Metallica", "One", false));
            Assert.Equal("Last.fm handshake returned BADAUTH", error);
        }

        [Fact]
        public void ASessionIdNeverGivenIsRefused() {
            Assert.True(Update("Metallica", "One", false), error);
            LastFM.SessionId = "never-given";
            Assert.False(Update("Metallica", "Battery", false));
            Assert.Contains("BADSESSION", error);
        }
    }

    public class LastFmDetailsTests {
        public LastFmDetailsTests() {
            TestRun.Start();
        }

        [Fact]
        public void DetailsComeFromTheCatalogue() {
            LastFM.TrackInfo track = LastFM.GetTrackDetails("Metallica", "Master of Puppets");
            Assert.Equal("Master of Puppets", track.TrackName);
            Assert.Equal("Metallica", track.ArtistName);
            Assert.Equal("Master of Puppets", track.AlbumTitle);
            Assert.Equal("http://userserve-ak.last.fm/serve/174s/puppets.png", track.AlbumImgUrl);

            LastFM.ArtistInfo artist = LastFM.GetArtistDetails("Metallica");
            Assert.Equal("http://userserve-ak.last.fm/serve/126/metallica.jpg", artist.ArtistImgUrl);
            Assert.Equal("Metallica is a metal band from Los Angeles. Read more", artist.ArtistBioSummary);
            Assert.Equal(new[] { "thrash metal", "metal" }, artist.ArtistTags);
            Assert.Equal(new[] { "Megadeth", "Slayer" }, artist.SimilarArtists);

            LastFM.AlbumInfo album = LastFM.GetAlbumDetails("Master of Puppets", "Metallica");
            Assert.Equal("Metallica", album.ArtistName);
            Assert.Equal(new[] { "thrash metal", "1986" }, album.AlbumTags);
        }

        [Fact]
        public void AnUnknownTrackGivesEmptyInfo() {
            LastFM.TrackInfo track = LastFM.GetTrackDetails("Metallica", "No Such Song");
            Assert.Null(track.TrackName);
            Assert.Null(track.AlbumTitle);
        }

        [Fact]
        public void AnEntryWithoutALargeImageGivesEmptyInfo() {
            // Each of these lookups must give an object with null fields.
            Assert.Null(LastFM.GetTrackDetails("Metallica", "One").TrackName);
            Assert.Null(LastFM.GetArtistDetails("Megadeth").ArtistName);
            Assert.Null(LastFM.GetAlbumDetails("...And Justice for All", "Metallica").AlbumName);
        }
    }
}
