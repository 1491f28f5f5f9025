namespace XMScrobbler.Tests {
    using Xunit;

    public class NowPlayingTests {
        public NowPlayingTests() {
            TestRun.Start();
        }

        [Fact]
        public void SiriusXmGivesTheStationsSong() {
            XMRadio.SongInfo song = SiriusXm.GetSongNowPlaying("40");
            Assert.Equal("Metallica", song.Artist);
            Assert.Equal("Master of Puppets", song.Title);
            Assert.Equal("Liquid Metal", song.ChannelName);
        }

        [Theory]
        [InlineData("forty")]
        [InlineData("999")]
        [InlineData("44")] // the metadata service answers a maintenance page
        public void SiriusXmGivesAnEmptySongForABadChannelOrFeed(string channel) {
            XMRadio.SongInfo song = SiriusXm.GetSongNowPlaying(channel);
            Assert.Equal("", song.Artist);
            Assert.Equal("", song.Title);
        }

        [Fact]
        public void SiriusXmClearsABlockedSongButKeepsItsChannel() {
            // The channel name must survive even when the blocked song's artist and title are
            // cleared.
            XMRadio.SongInfo song = SiriusXm.GetSongNowPlaying("43");
            Assert.Equal("Alt Nation", song.ChannelName);
            Assert.Equal("", song.Artist);
            Assert.Equal("", song.Title);
        }

        [Fact]
        public void XmFeedGivesTheChannelsSong() {
            XMRadio.SongInfo song = XMRadio.GetSongNowPlaying("40");
            Assert.Equal("Metallica", song.Artist);
            Assert.Equal("Master of Puppets", song.Title);
            Assert.Equal("Liquid Metal", song.ChannelName);
        }

        [Theory]
        [InlineData("44")] // title equals artist
        [InlineData("47")] // title holds the channel name
        [InlineData("45")] // between songs: no event
        [InlineData("46")] // a maintenance page
        public void XmFeedGivesAnEmptySongForChatterPromosOrNoSong(string channel) {
            XMRadio.SongInfo song = XMRadio.GetSongNowPlaying(channel);
            Assert.Equal("", song.Artist);
            Assert.Equal("", song.Title);
        }
    }
}
