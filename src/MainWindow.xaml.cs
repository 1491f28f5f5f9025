namespace XMScrobbler {
    using System;
    using System.Windows;
    using System.IO;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using System.Windows.Media.Imaging;
    using System.ComponentModel;
    using System.Windows.Input;
    using windows = System.Windows;
    using System.Xml.Serialization;

    // Container for the app settings.
    public class AppSettings
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor and writes only the public
        /// get/set properties.
        /// </summary>
        public AppSettings()
        {
        }

        public string XMDefaultChannel { get; set; }
        public string LastFMUsername { get; set; }
        public string LastFMSessionKey { get; set; }
        public string LastFMPasswordHash { get; set; }

        public void SaveAppSettings() {
            StreamWriter configWriter = null;
            try {
                string localAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XMScrobbler");
                XmlSerializer xmlSer = new XmlSerializer(typeof(AppSettings));
                // The XMScrobbler folder is created in MainWindow_Loaded. If it is missing, the
                // write fails and only a message box is shown. false overwrites the whole file.
                configWriter = new StreamWriter(localAppData + "\\app.config", false);
                xmlSer.Serialize(configWriter, this);
            } catch (Exception e) {
                windows.MessageBox.Show(e.Message);
            } finally {
                if (configWriter != null)
                    configWriter.Close();
            }
        }

        public void LoadAppSettings() {
            XmlSerializer serializer = null;
            FileStream serializationStream = null;
            try {
                string localAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XMScrobbler");
                serializer = new XmlSerializer(typeof(AppSettings));
                System.IO.FileInfo configFile = new FileInfo(localAppData + "\\app.config");
                if (configFile.Exists) {
                    serializationStream = configFile.OpenRead();
                    // Values are copied into this instance because the window already holds it. If
                    // there is no file, every property stays null.
                    AppSettings savedAppSettings = (AppSettings)serializer.Deserialize(serializationStream);
                    this.XMDefaultChannel = savedAppSettings.XMDefaultChannel;
                    this.LastFMUsername = savedAppSettings.LastFMUsername;
                    this.LastFMSessionKey = savedAppSettings.LastFMSessionKey;
                    this.LastFMPasswordHash = savedAppSettings.LastFMPasswordHash;
                }
            } catch (Exception e) {
                windows.MessageBox.Show(e.Message);
            } finally {
                if (serializationStream != null)
                    serializationStream.Close();
            }
        }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private const int updateInterval = 30; // seconds
        private string nowPlayingArtist = "";
        private string nowPlayingTrack = "";
        private System.Windows.Threading.DispatcherTimer timerUpdateSong;
        /// <summary>
        /// This is null until Loaded runs, and every handler below depends on it.
        /// </summary>
        public AppSettings appSettings;

        public MainWindow() {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            // Closed is used so the settings are saved once, when the window is gone.
            this.Closed += new EventHandler(MainWindow_UnLoaded);
            labelNowPlayingDetails.Content = "";
            labelScrobbledDetails.Content = "";
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            // Ensure existence of local app data directory
            string localAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XMScrobbler");
            try {
                if (!System.IO.Directory.Exists(localAppData))
                    System.IO.Directory.CreateDirectory(localAppData);
            } catch (Exception) { /* ignore if cant */}

            // Read all configuration / previously saved records.
            appSettings = new AppSettings();
            appSettings.LoadAppSettings();

            // If we dont have a last fm username/password, display the options panel.
            // Also disable the ability to Scrobble unless we have username/password.
            if (string.IsNullOrEmpty(appSettings.LastFMUsername) || string.IsNullOrEmpty(appSettings.LastFMPasswordHash)) {
                this.expanderOptions.IsExpanded = true;
                // Scrobbling stays disabled until buttonSaveOptions_Click sees both a username and
                // a hash.
                checkBoxScrobble.IsEnabled = false;
            }
            textBoxLastFMUsername.Text = appSettings.LastFMUsername;

            // Set the default XM channel in the channel number textbox.
            if (!string.IsNullOrEmpty(appSettings.XMDefaultChannel))
                textBoxChannelNumber.Text = appSettings.XMDefaultChannel;
            else {
                // The fallback is stored in the settings so it is written on close even if the box
                // is never edited.
                appSettings.XMDefaultChannel = "35"; // default channel
                textBoxChannelNumber.Text = "35";
            }

            // Initialize the blocked items from a text file (for hiding advertisements and banned Artist/Title due to limited playlist rotation)
            XMRadio.InitBlockedText();
            // Initialise the dictionary of channels for SX
            SiriusXmChannel.InitChannelDictionary();

            // Timer for updating info in the app.
            timerUpdateSong = new System.Windows.Threading.DispatcherTimer();
            // The channel is polled every 30 seconds, and each tick does a blocking web request on
            // the UI thread.
            timerUpdateSong.Interval = TimeSpan.FromSeconds(updateInterval);
            timerUpdateSong.Tick += new EventHandler(timerUpdateSong_TimerCallback);
        }

        public void MainWindow_UnLoaded(object sender, EventArgs e) {
            // Save last used XM channel so it loads faster next time.
            appSettings.XMDefaultChannel = textBoxChannelNumber.Text;
            appSettings.SaveAppSettings();
        }

        // When checked, check the XM Radio for current song being played (setup update timer)
        //if another song is already being played, send its play data to last fm (scrobble) and update song display.
        private void checkBoxScrobble_Checked(object sender, RoutedEventArgs e) {
            // check that the text box has the correct XM channel in it.
            if (textBoxChannelNumber.Text != "") {
                // This may take time, set the Wait cursor.
                this.Cursor = Cursors.Wait;

                // An empty Title means no song could be read. Nothing is sent, but polling still
                // starts.
                XMRadio.SongInfo song = GetSongNowPlaying(textBoxChannelNumber.Text);
                // This reaches last.fm only when credentials exist; UpdateLastFMandUI checks them
                // again.
                if (song.Title != "") {
                    UpdateLastFMandUI(song);
                }
                timerUpdateSong.Start();

                // Reset cursor back to normal (its bad practice to show the wait cursor for a long time - Finished with webrequest update.
                this.Cursor = Cursors.Arrow;
            }

            // Dont allow XM Channel to change while scrobbling.
            textBoxChannelNumber.IsEnabled = false;
        }

        // Stop Updating +  Scrobbling.
        private void checkBoxScrobble_Unchecked(object sender, RoutedEventArgs e) {
            timerUpdateSong.Stop();
            // Update UI to reflect no scrobbling.
            labelNowPlaying.Content = "Now Playing";
            // Clearing the label makes the first poll after re-checking count as a new song.
            labelNowPlayingDetails.Content = "";
            // Reset current scrobbler playing info to allow scrobbling from scratch again.
            LastFM.ResetPreviousPlayData();
            // Able to change channel while not scrobbling.
            textBoxChannelNumber.IsEnabled = true;
        }

        // update timer, call function to get song info and update UI accordingly
        private void timerUpdateSong_TimerCallback(object sender, EventArgs e) {
            GetXmSongAndUpdateLFM();
        }

        private void GetXmSongAndUpdateLFM() {
            // This may take time, set the Wait cursor.
            this.Cursor = Cursors.Wait;

            XMRadio.SongInfo song = GetSongNowPlaying(textBoxChannelNumber.Text);

            // If the UI artist/track text is the same as the xm radio artist/track - dont take any action.
            // Otherwise present the new song and scrobble the last one.
            if (song.Title != "" && labelNowPlayingDetails.Content.ToString() != song.Artist + " - " + song.Title) {
                UpdateLastFMandUI(song);
            }

            // Reset cursor back to normal (its bad practice to show the wait cursor for a long time - Finished with webrequest update.
            this.Cursor = Cursors.Arrow;
        }

        // update last.fm with song that is currently playing (then display)
        private void UpdateLastFMandUI(XMRadio.SongInfo song) {
            if (!string.IsNullOrEmpty(appSettings.LastFMUsername) && !string.IsNullOrEmpty(appSettings.LastFMPasswordHash)) {
                // return values for a song
                string scrobbledAlbumArtist; // Used in event of scrobbling a song we didnt mention first.
                string scrobbledSongName;
                string reply;

                // Update UI with latest song
                this.labelNowPlaying.Content = "Now Playing on " + song.ChannelName;
                this.labelNowPlayingDetails.Content = song.Artist + " - " + song.Title;

                // remember for details area
                nowPlayingArtist = song.Artist;
                nowPlayingTrack = song.Title;
                // IsChecked is nullable. The cast assumes the box is never in the indeterminate
                // state.
                bool love = (bool)checkBoxLoved.IsChecked;
                // call scrobbler
                if (LastFM.Update(appSettings.LastFMUsername, appSettings.LastFMPasswordHash, song, out scrobbledAlbumArtist, out scrobbledSongName, appSettings, love, out reply)) {
                    // The out values are empty when nothing was scrobbled on this update, and then
                    // the previous scrobbled text stays.
                    if (scrobbledAlbumArtist != "" && scrobbledSongName != "") {
                        this.labelScrobbledDetails.Content = scrobbledAlbumArtist + " - " + scrobbledSongName;
                    }
                } else {
                    this.labelNowPlaying.Content = "!! " + reply + " !!";
                    this.labelNowPlayingDetails.Content = "";
                    // If error was due to the session going bad - re - authenticate next scrobble/love attempt.
                    if (reply.Contains("BADSESSION")) {
                        LastFM.SessionId = string.Empty;
                        LastFM.ResetPreviousPlayData();
                    }
                }
                // A love applies to one update only.
                checkBoxLoved.IsChecked = false; // Reset Love button.

                // update album/artist details area with info from last.fm
                UpdateAlbumDetailsArea();
                UpdateArtistDetailsArea();
            }
        }

        private void UpdateAlbumDetailsArea() {
            if (!string.IsNullOrEmpty(nowPlayingArtist) && !string.IsNullOrEmpty(nowPlayingTrack)) {
                // get details
                LastFM.TrackInfo info = LastFM.GetTrackDetails(nowPlayingArtist, nowPlayingTrack);

                // update details panel
                if (!string.IsNullOrEmpty(info.AlbumImgUrl)) {
                    // The image loads from the absolute URL that last.fm returned.
                    Uri source = new Uri(info.AlbumImgUrl, UriKind.Absolute);
                    BitmapImage bitmap = new BitmapImage(source);
                    this.imageAlbumArt.Source = bitmap;
                } else {
                    this.imageAlbumArt.Source = null; // nothing
                }
                this.labelDetailsAlbum.Content = info.AlbumTitle;
                this.labelDetailsArtist.Content = info.ArtistName;
                this.labelDetailsTrack.Content = info.TrackName;
            }
        }

        private void UpdateArtistDetailsArea() {
            string HTML_EMPTY = @"<html><head><style>body {font:10pt Verdana; color:white;}</style></head><body bgcolor=""black"">&nbsp;</body></html>";
            if (!string.IsNullOrEmpty(nowPlayingArtist)) {
                // get details from last.fm
                LastFM.ArtistInfo info = LastFM.GetArtistDetails(nowPlayingArtist);
                // write details to UI component
                if (!string.IsNullOrEmpty(info.ArtistBioSummary) || !string.IsNullOrEmpty(info.ArtistImgUrl)) {
                    // The image floats beside the text only when there is a bio to wrap around it.
                    string marginTag = string.IsNullOrEmpty(info.ArtistBioSummary) ? "" : @"style=""display:inline""  align=""left""";
                    // Braces in the CSS are doubled because this is a format string. The URLs and
                    // the artist name are encoded, but the bio summary is inserted as markup.
                    string html = string.Format(@"<html><head><style>body {{font:10pt Verdana; color:white;}}</style></head><body bgcolor=""black""><b><a href=""{0}"" target=""_blank"">{1}</a></b><br><br><img border=""0"" {2} src=""{3}"">{4}<br>",
                        System.Web.HttpUtility.HtmlAttributeEncode(info.ArtistUrl), System.Web.HttpUtility.HtmlEncode(nowPlayingArtist), marginTag,
                        System.Web.HttpUtility.HtmlAttributeEncode(info.ArtistImgUrl), info.ArtistBioSummary);

                    // if we have tags, add them
                    if (info.ArtistTags.Length > 0) {
                        html += "<hr>Tags: <ul>";
                        foreach (string tag in info.ArtistTags)
                            html += "<li>" + System.Web.HttpUtility.HtmlEncode(tag);
                        html += "</ul>";
                    }

                    // if we have similar artists, add them
                    if (info.SimilarArtists.Length > 0) {
                        html += "<hr>Similar: <ul>";
                        foreach (string artist in info.SimilarArtists)
                            html += "<li>" + System.Web.HttpUtility.HtmlEncode(artist);
                        html += "</ul>";
                    }

                    // end html
                    html += "</body></html>";
                    browerArtist.NavigateToString(html);
                } else {
                    browerArtist.NavigateToString(HTML_EMPTY);
                }
            } else {
                browerArtist.NavigateToString(HTML_EMPTY);
            }
        }

        // save button pressed, update username/password from user input and verify new credentials.
        private void buttonSaveOptions_Click(object sender, RoutedEventArgs e) {
            // The username is taken even if empty. The settings reach disk only on close.
            appSettings.LastFMUsername = textBoxLastFMUsername.Text;
            // An empty password box keeps the stored hash.
            if (!string.IsNullOrEmpty(passwordBoxLastFMPassword.Password))
                appSettings.LastFMPasswordHash = LastFM.md5_hex(passwordBoxLastFMPassword.Password);
            if (!string.IsNullOrEmpty(appSettings.LastFMUsername) && !string.IsNullOrEmpty(appSettings.LastFMPasswordHash)) {
                expanderOptions.IsExpanded = false;
                checkBoxScrobble.IsEnabled = true;
                // If we have scrobble active and just saved new credentials, update live.
                if (checkBoxScrobble.IsChecked == true) {
                    GetXmSongAndUpdateLFM();
                }
            }
        }

        private void buttonEditBlocked_Click(object sender, RoutedEventArgs e) {
            this.Cursor = Cursors.Wait;
            try {
                // WaitForExit blocks the UI thread until Notepad closes, so the reload below reads
                // the edited file.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start("notepad.exe", XMRadio.BlockedSongFilePath);
                process.WaitForExit();
                //restart the feeds with blocked refreshed
                XMRadio.InitBlockedText();
            }
            catch (Win32Exception) { } // couldnt launch, do nothing
            this.Cursor = Cursors.Arrow;
        }

        private XMRadio.SongInfo GetSongNowPlaying(string channel) {
            // The legacy box chooses XMRadio, and otherwise SiriusXm.
            if (checkBoxLegacy.IsChecked == true)
                return XMRadio.GetSongNowPlaying(channel);
            else
                return SiriusXm.GetSongNowPlaying(channel);
        }
    }

}
