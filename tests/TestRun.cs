namespace XMScrobbler.Tests {
    // What the program does once at its start, done once for the whole test run.
    public static class TestRun {
        static TestRun() {
            XMRadio.InitBlockedText();
            SiriusXmChannel.InitChannelDictionary();
        }

        public static void Start() { }
    }
}
