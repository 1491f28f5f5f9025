/*
 * Checks two tables that TestRun loads once for the run: the blocked-text filter, which must
 * refuse a song whose artist or title holds a blocked entry, and the channel table, in which
 * channel 35 has a content id and 999 has no entry.
 */
namespace XMScrobbler.Tests {
    using Xunit;

    public class BlockListAndChannelTests {
        public BlockListAndChannelTests() {
            // The empty Start forces TestRun's static constructor to run first, loading the
            // tables.
            TestRun.Start();
        }

        private static bool Allowed(string artist, string title) {
            return XMRadio.SongInfoIsAllowed(new XMRadio.SongInfo { Artist = artist, Title = title });
        }

        [Fact]
        public void BlockListRefusesAnEntryInArtistOrTitleInAnyCase() {
            Assert.False(Allowed("JAKE FOGELNEST", "Interview"));
            Assert.False(Allowed("Some Band", "live on altnation"));
            Assert.True(Allowed("Pixies", "Where Is My Mind?"));
        }

        [Fact]
        public void ChannelTableIsLoadedFromTheEmbeddedFile() {
            Assert.False(string.IsNullOrEmpty(SiriusXmChannel.LookupChannel(35).ContentId));
            Assert.Null(SiriusXmChannel.LookupChannel(999));
        }
    }
}
