/*
 * Implements the streaming-service properties dialog as a subclass of the XSplit
 * channel-properties form. OAuth-style authorization lives in the GalnenorAuth object held in
 * oauth, which is also handed to the base as StreamAuth; the authorize label toggles it, and the
 * dialog then refetches channels and ingest servers. SetChannelToUi loads channel data into the
 * controls behind a LoadingPanel, and Save writes the chosen server, service type (RTMP or SRT)
 * and names back to the Channel. The programmaticChange flag is true from OnLoad until OnShown, so
 * codec and preset changes made while loading are not treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Extensions;
using Galnenor.ApiBase;
using XSplit.CommonUtils;
using SplitMediaLabs.Xsplit.AddinFramework.Properties;

namespace Galnenor
{
    /// <summary>
    /// Properties dialog.
    /// </summary>
    public class GalnenorProps : SplitMediaLabs.StreamingSdk.ChannelPropsForm1
    {
        private const string AVerMediaHwEncoderKey = "libh264aver";

        /// <summary>
        /// Service name, menu label and icon are static, so they can be read without creating the
        /// dialog; MenuName is also used as the prefix of the channel name and display name.
        /// </summary>
        public static string ServiceName = "Galnenor";
        public static string MenuName = "Galnenor.io";
        public static Bitmap ServiceIcon = Galnenor.Properties.Resources.galnenor_16x16;

        private System.ComponentModel.IContainer components;
        protected Panel pnlAuthorize;
        protected Label lblAuthorize;
        private Label lblServer;
        private ComboBoxPing cboIngestWithPing;
        private FlowLayoutPanel flpServiceType;
        private RadioButton rbRtmp;
        private RadioButton rbSrt;
        private Label lblServiceType;

        /// <summary>
        /// A new Guid is built from the same literal on each call, so every access yields an equal
        /// value.
        /// </summary>
        public override Guid _serviceId {
            get {
                return new Guid("219850AE-A5C1-45ED-9B22-9AEDBF0E4A1A");
            }
        }

        /// <summary>
        /// True here, so GetKbitAudio always divides by 1000.
        /// </summary>
        protected override bool UseKbitAudioRate { get { return true; } }

        #region Languages

        /// <summary>
        /// This localized text is the "automatic server" entry of cboIngestWithPing, and Save
        /// compares the combo text against it to decide whether a specific server was chosen.
        /// </summary>
        internal string AutoIngestLabel { get { return GetLocalizedText("AutoRTMPServer"); } }
        #endregion

        /// <summary>
        /// Constructor when xsplit loads it and it wants to know what kind of channel it wants to create.
        /// </summary>
        public GalnenorProps()
        {
            // In the designer the method returns right after the controls are built, so no auth
            // object or handlers are created there.
            InitializeComponent();
            if (base.DesignMode)
            {
                return;
            }
            this._serviceName = GalnenorProps.ServiceName;
            Api.ShowDebugMessages = true;
            SetPluginDefaults();
            // The same GalnenorAuth instance is kept in oauth and given to the base as StreamAuth;
            // Dispose clears the base reference.
            base.StreamAuth = this.oauth = new GalnenorAuth(this);

            //XSplit won't let us edit or delete the password (because it's populated by our StreamAuth code).
            this.txtUsername.Validated -= txtUsername_Validated;
            // Removing these base handlers stops edits to the username box from reaching the base
            // logic, since the username comes from the auth object.
            this.txtUsername.TextChanged -= txtUsername_TextChanged;

            // The authorize label is styled and wired like a button, and a click toggles
            // authorization.
            SetDefaultButtonBehavior(lblAuthorize);
            lblAuthorize.Click += btnGetAuth2_Click;
        }

        /// <summary>
        /// Encapsulate the default XSplit setup so that we can revert it in our other constructor.
        /// </summary>
        private void SetPluginDefaults()
        {
            this.cboIngest.Visible = false;
        }

        /// <summary>
        /// Disable a combo box.
        /// XSplit enables draw mode for each of its combo boxes, but we need to draw our combo boxes as normal.
        /// If we were to leave them in draw mode, XSplit will throw an exception when the Properties dialog is shown.
        /// </summary>
        private void DisableComboBox(ComboBox comboBox)
        {
            comboBox.DrawMode = DrawMode.Normal;
            //XSplit doesn't assign events like this when draw mode is normal, so we need to unassign them.
            comboBox.DrawItem -= this.PresetComboBox_DrawItem;
            comboBox.DropDownClosed -= this.PresetComboBox_DropDownClosed;
            //Since XSplit won't force this, we need to disable it
            comboBox.Enabled = false;
        }

        /// <summary>
        /// Called when XSplit loads the plugin for the channel.
        /// </summary>
        /// <param name="args"></param>
        public GalnenorProps(ChannelPropsArgs args)
            : this()
        {
            // A null args leaves Host, Channel and the debug flags untouched.
            if (args != null)
            {
                this.Host = args.AddinHost;
                this.Channel = args.Channel;
                // Each debug flag is on only when its property equals 1; any other value leaves it
                // false.
                devDebug = args.GetIntegerProperty("devDebug") == 1;
                pvDebug = args.GetIntegerProperty("pvDebug") == 1;
            }
        }

        internal GalnenorAuth oauth;

        internal void CustomFixChannelSettings(Channel channel)
        {
            if (channel == null)
            {
                return;
            }
            // Preinstalled channels take their values from ChannelDefaults2 before the buffer size
            // is adjusted.
            if (channel.IsPreInstalled)
            {
                // We need to set this at this point, because we use Live Defaults.
                channel.CopyFrom2(this.ChannelDefaults2);
            }

            FixBufferSize(channel);
        }

        /// <summary>
        /// Raises BufferSize to at least MaxBitrate times the base multiplier, with both values
        /// stored as strings with a "k" suffix. A failed parse leaves the value at 0. With
        /// MaxBitrate "3000k", a multiplier of 2 and BufferSize "4000k", doubledMax is 6000 and
        /// BufferSize becomes "6000k"; a BufferSize of "8000k" would be kept.
        /// </summary>
        private void FixBufferSize(Channel channel)
        {
            decimal doubledMax;
            decimal.TryParse(channel.MaxBitrate.Replace("k", ""), out doubledMax);
            doubledMax = base.MaxBitrateToBufferSizeMultiplier * doubledMax;

            decimal bufferSize;
            decimal.TryParse(channel.BufferSize.Replace("k", ""), out bufferSize);

            if (bufferSize < doubledMax)
            {
                // The "0k" format writes the whole number with a literal k, rounding any fraction.
                channel.BufferSize = doubledMax.ToString("0k");
            }
        }

        /// <summary>
        /// Called right before the dialog is displayed.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            // Set before base.OnLoad so that everything the base load triggers, including
            // SetChannelToUi, sees a programmatic change; OnShown clears it.
            this.programmaticChange = true;

            base.OnLoad(e);

            // Runs after the base load, so the audio codec combo ends up in normal draw mode and
            // disabled whatever the base set.
            this.DisableComboBox(this.cboAudioCodec);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.programmaticChange = false;
        }

        /// <summary>
        /// Populates the displayed controls with channel data.
        /// </summary>
        protected override void SetChannelToUi()
        {
            using (new LoadingPanel(this))
            {

                // The channel's stored username seeds the auth object only when it has none yet,
                // so an existing authorization is not overwritten.
                if (string.IsNullOrEmpty(this.oauth.Username))
                {
                    this.oauth.Username = this.Channel.Username;
                }

                this.oauth.LoadTokenCredentials();
                try
                {
                    bool checkPort443Passed = true;
                    // While the dialog is still loading, the port check is queued with BeginInvoke
                    // so it runs once the controls exist; in that case checkPort443Passed stays
                    // true and loading continues.
                    if (programmaticChange)
                    {
                        //Move to back of the run-loop so the interface controls are available.
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            CheckPort443(true);
                        }));
                    }
                    else
                    {
                        checkPort443Passed = CheckPort443(true);
                    }
                    if (!checkPort443Passed)
                    {
                        // Returning here still runs the finally block, so the codec combo,
                        // authorized state and codec handler are set up even when the port check
                        // fails.
                        return;
                    }
                    base.SetChannelToUi();

                    // Passing false restores the stored custom preset for the selected codec
                    // instead of resetting to defaults.
                    chkFtl_CheckedChanged(null, EventArgs.Empty, false);

                    RefreshIngestList();
                }
                catch (Galnenor.ApiBase.ApiException ex)
                {
                    // An API failure drops the saved authorization before showing the message, so
                    // the dialog falls back to the unauthorized state.
                    this.oauth.Deauthorize();
                    ShowError(ex.Message);
                    return;
                }
                finally
                {
                    // The codec combo is enabled only when there is more than one codec to choose
                    // from.
                    this.cboCodec.Enabled = this.cboCodec.Items.Count > 1;
                    this.RefreshUIAuthorizedState();
                    // The codec handler is attached only after the base load has filled the combo.
                    this.cboCodec1.SelectedIndexChanged += this.cboCodec1_SelectedIndexChanged;
                }

                // Set Ingest to custom url and stream key
                if (!string.IsNullOrEmpty(this.Channel.StreamChannel))
                {
                    // Only the exact string "srt" selects SRT; a false value leaves the RTMP
                    // button as it is.
                    Boolean isSrt = "srt".Equals(Channel.ServiceType);
                    rbSrt.Checked = isSrt;
                    if (!string.IsNullOrEmpty(this.Channel.PreferredRtmpUrl))
                    {
                        // An empty stored URL selects the automatic entry instead.
                        cboIngestWithPing.SelectedValue = this.Channel.PreferredRtmpUrl;
                    }
                    else
                    {
                        cboIngestWithPing.SelectedValue = this.AutoIngestLabel;
                    }
                }

            }
        }

        /// <summary>
        /// Resolves to the Form overload with checkPort443 false, so the message is shown
        /// asynchronously with the dialog title.
        /// </summary>
        internal void ShowError(string message)
        {
            ShowError(this, message, this.Text, null, false);
        }

        internal void ShowError(IWin32Window owner, string message, string title)
        {
            frmMessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal DialogResult ShowError(
            string message
            , string title
            , MessageBoxButtons? mbb = null
            , MessageBoxIcon? mbi = null
        )
        {
            return ShowError(
                this
                , message
                , title
                , mbb
                , mbi
           );
        }

        internal DialogResult ShowError(
            IWin32Window owner
            , string message
            , string title
            , MessageBoxButtons? mbb = null
            , MessageBoxIcon? mbi = null
        )
        {
            return ShowError(
               owner
               , message
               , title
               , mbb
               , null
               , mbi
               , null
           );
        }

        /// <summary>
        /// The most general overload, which all DialogResult overloads end in. InvokeIfRequired
        /// runs the box on the UI thread and waits for it, so dr holds the button the user pressed;
        /// it stays None if nothing set it.
        /// </summary>
        internal DialogResult ShowError(
            IWin32Window owner
            , string message
            , string title
            , MessageBoxButtons? mbb = null
            , string otherButtons = null
            , MessageBoxIcon? mbi = null
            , DialogResult? closeButtonResult = null
        )
        {
            DialogResult dr = DialogResult.None;
            string sresult = null;
            this.InvokeIfRequired(() =>
            {
                dr = frmMessageBox.Show(
                    (short)1
                    , owner
                    , message
                    , title
                    , null
                    , mbb
                    , otherButtons
                    , mbi
                    , null
                    , true
                    , null
                    , null
                    , ref sresult
                    , closeButtonResult
                );
            });
            return dr;
        }

        /// <summary>
        /// Unlike the overloads that return a DialogResult, this one queues the message and returns
        /// at once. With checkPort443 set, the message is shown only if the port check passes; the
        /// check itself may prompt the user.
        /// </summary>
        internal void ShowError(Form owner, string message, string title = null, MessageBoxIcon? icon = null, bool checkPort443 = false)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (!checkPort443 || CheckPort443Int(true))
                {
                    // A null title falls back to the dialog's own caption.
                    ShowError(owner, message, title ?? this.Text, null, icon);
                }
            });
        }

        internal void ShowErrorForResponse(Response obj, string defaultMessage)
        {
            String message = GetErrorForResponse(obj, defaultMessage);
            Utility.WriteToDebugView(message);
            ShowError(message);
        }

        internal static string GetErrorForResponse(Response obj, string defaultMessage)
        {
            return ResponseHelper.GetErrorMessageOrDefault(obj, defaultMessage);
        }

        /// <summary>
        /// Validation needs the base checks, a valid authorization and, only if those pass, an open
        /// port 443; the &amp;&amp; short-circuits the port check otherwise.
        /// </summary>
        protected override bool OnBeforeValidate()
        {
            //XSplit seems to check that the password is greater than 1 character before saving the channel.
            this.txtPassword.Text = Constants.NULL_PLACEHOLDER;

            bool result = base.OnBeforeValidate();
            if (!oauth.CheckAuthorizationState())
            {
                result = false;
            }
            return result && base.CheckPort443(true);
        }

        /// <summary>
        /// Called when the plugin wants to persist channel data.
        /// </summary>
        protected override void Save()
        {
            base.Save();

            //Both Save and SetUiToChannel can be called when XSplit opens the properties.
            //Check the interface state when this is called.
            if (this.Channel != null)
            {
                // The display name and the channel name are both built as "menu - username".
                SetChannelDisplayName(MenuName, this.Channel, true);

                Boolean isAuto = AutoIngestLabel.Equals(cboIngestWithPing.Text);
                // An empty string means automatic server selection, used when nothing is selected
                // or the automatic entry is shown.
                this.Channel.PreferredRtmpUrl = string.IsNullOrEmpty(cboIngestWithPing.SelectedValue) | isAuto ? string.Empty : cboIngestWithPing.SelectedValue;

                if (rbSrt.Checked)
                {
                    this.Channel.RtmpUrl = null;
                    this.Channel.StreamName = null;
                    this.Channel.ServiceType = "srt";
                    string url = string.IsNullOrEmpty(cboIngestWithPing.SelectedValue) | isAuto ? string.Empty : cboIngestWithPing.SelectedValue;
                    // Automatic selection uses the SRT URL from the stream key as it is.
                    if (string.IsNullOrEmpty(url))
                    {
                        this.Channel.ServerUrl = oauth.StreamKeyObject.srtUrl;
                    }
                    else
                    {
                        UriBuilder uriBuilder = new UriBuilder(oauth.StreamKeyObject.srtUrl);
                        Uri uri = new Uri(url);
                        uriBuilder.Host = uri.Host;
                        this.Channel.ServerUrl = uriBuilder.ToString();
                    }
                }
                else
                {
                    // RTMP uses the preferred URL directly and clears ServerUrl; cboStreamChannel
                    // needs a selected value here.
                    this.Channel.RtmpUrl = this.Channel.PreferredRtmpUrl;
                    this.Channel.StreamName = this.cboStreamChannel.SelectedValue.ToString();
                    this.Channel.ServiceType = "rtmp";
                    this.Channel.ServerUrl = null;
                }
                this.Channel.Link = "https://galnenor.io/channel";
                this.Channel.Name = String.Format("{0} - {1}", MenuName, oauth.Username);
                this.Channel.SetRtmpConfig("useFtl", "0");
            }

            // User data is saved even when no channel is attached.
            oauth.SaveUserData();
        }

        /// <summary>
        /// After toggling authorization, the credentials are copied to the channel and the hidden
        /// text boxes, and fetchChannels is set so that FetchChannels2 reloads the channel list;
        /// the ingest list and the UI state are then refreshed. Channel must not be null here.
        /// </summary>
        private void btnGetAuth2_Click(object sender, EventArgs e)
        {
            this.oauth.ToggleAuthorization(this);

            this.Channel.Username = this.oauth.Username;
            this.txtUsername.Text = this.oauth.Username ?? String.Empty;
            this.txtPassword.Text = this.oauth.Password ?? String.Empty;

            this.fetchChannels = true;
            this.oauth.LoadTokenCredentials();
            
            this.FetchChannels2();
            RefreshIngestList();
            this.RefreshUIAuthorizedState();
        }

        internal bool FetchChannels
        {
            get { return fetchChannels; }
        }

        /// <summary>
        /// Toggles display state based on if plugin is authorized.
        /// </summary>
        private void RefreshUIAuthorizedState()
        {
            if (oauth.HasSavedAuthorization)
            {
                this.txtUsername.Text = oauth.Username;
                this.lblAuthorize.Text = this.GetLocalizedText("lblDeauthorize");
                this.cboStreamChannel.Enabled = true;
                this.cboIngestWithPing.Enabled = true;
            }
            else
            {
                txtUsername.Text = this.GetLocalizedText("lblClickAuthorize");
                this.lblAuthorize.Text = this.GetLocalizedText("btnAuthorize");
                this.cboStreamChannel.Enabled = false;
                this.cboIngestWithPing.Enabled = false;
            }
        }

        /// <summary>
        /// Populates UI with available channels
        /// </summary>
        private void RefreshIngestList()
        {
            var data = new BindingSource { DataSource = cboIngest.DataSource };
            var ingest_servers = data.List.OfType<KeyValuePair<string, string>>();
            Dictionary<string, string> dictionary = ingest_servers.ToDictionary(pair => pair.Key, pair => pair.Value);

            // Pings started for the previous list are stopped before the data source is replaced.
            cboIngestWithPing.killHiddenPings();

            cboIngestWithPing.BeginUpdate();
            cboIngestWithPing.DataSource = dictionary;
            cboIngestWithPing.EndUpdate();
            // Rebinding always resets the combo to the automatic entry; SetChannelToUi reapplies a
            // saved choice afterwards.
            cboIngestWithPing.Text = AutoIngestLabel;
        }

        private void comboBoxPing1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Every keystroke is swallowed, so the ingest combo can only be changed with the
            // mouse.
            e.Handled = true;
        }

        private void SetDefaultButtonBehavior(Control button)
        {
            button.BackgroundImage = Resources.button_bg;
            button.MouseDown += new MouseEventHandler(this.lbl_MouseDown);
            button.Leave += new EventHandler(this.lbl_Leave);
            button.MouseHover += new EventHandler(this.lbl_MouseHover);
            button.MouseLeave += new EventHandler(this.lbl_MouseLeave);
            button.MouseUp += new MouseEventHandler(this.lbl_MouseUp);
            button.Paint += new PaintEventHandler(this.lbl_Paint);
        }

        /// <summary>
        /// Exposes the protected base port check to the Form overload of ShowError and other
        /// internal callers.
        /// </summary>
        internal bool CheckPort443Int(bool showPromptIfClosed)
        {
            return base.CheckPort443(showPromptIfClosed);
        }


        protected override void OnDeactivate(EventArgs e)
        {
            // Background pings are stopped whenever the dialog loses focus or closes.
            cboIngestWithPing.killHiddenPings();
            base.OnDeactivate(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            cboIngestWithPing.killHiddenPings();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The unescape step runs only for an empty menu name, a non-empty display name and
        /// escapeAmpersand false. The display name is then set to "menu - username" and passed to
        /// the base with a null menu name.
        /// </summary>
        public override void SetChannelDisplayName(string menuName, Channel channel, bool escapeAmpersand)
        {
            if (string.IsNullOrEmpty(menuName) && !string.IsNullOrEmpty(channel.DisplayName) && !escapeAmpersand)
            {
                // XSplit doesn't unescape ampersands when loading the channel from the database. Also, the menuName gets assigned
                // to the displayName affect, which is saved to the file. We need to unescape these.
                channel.DisplayName = channel.DisplayName.Replace("&&", "&");
            }

            channel.DisplayName = String.Format("{0} - {1}", menuName, channel.Username);
            base.SetChannelDisplayName(null, channel, escapeAmpersand);
        }

        public override string ProfileId
        {
            get
            {
                // The username is appended to the base profile id, so each account gets its own
                // profile.
                return base.ProfileId + this.Channel.Username;
            }
        }

        /// <summary>
        /// Keeps codec settings in line with this service. It disables the mode and stream-delay
        /// controls and forces a fixed audio codec value. For the listed encoders, while the codec
        /// list is not being data-bound, it restores the codec command and rebuilds the preset
        /// string. resetToDefault selects ChannelDefaults2; otherwise the entry of the base's
        /// private _customPreset array at the selected codec index is used, read through reflection
        /// and skipped if the field is not found.
        /// </summary>
        private void chkFtl_CheckedChanged(object sender, EventArgs e, bool resetToDefault)
        {
            cboMode.Enabled = lblStreamDelay.Enabled = chkStreamDelay.Enabled = false;
            this.cboAudioCodec.SelectedValue = "libw7aac";
            if ((this.isX264 || this.isNV2 || this.isNVHevc || this.isQS2 || this.isQS2Hevc) && !this.isDataBindingCodecList)
            {
                // Restore the command for the selected codec.
                System.Reflection.FieldInfo customPresetField = typeof(SplitMediaLabs.Xsplit.AddinFramework.ChannelPropsForm1).GetField("_customPreset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                string[] _customPreset = customPresetField != null ? (string[])customPresetField.GetValue(this) : null;
                if (resetToDefault)
                {
                    this.Channel.CodecCommands = this.ChannelDefaults2.CodecCommands;
                }
                else if (_customPreset != null)
                {
                    this.Channel.CodecCommands = _customPreset[this.cboCodec.SelectedIndex];
                }

                string encoder;
                Dictionary<string, string> extras = Utils.ParseEncoderParams(this.Channel.CodecCommands, out encoder);
                // The preset is the NV preset label text, then "&", then the extras parsed from
                // the codec command, formatted with the "&" and ":" arguments.
                this.Channel.Preset = this._preset = this.lblNVPreset.Text + "&" + extras.ToString("&", ":");
                // Show extras
                this.lblNVExtra.Text = this.GetLocalizedText(extras.Count == 0 ? "lblNVExtra_NoData" : "lblNVExtra_WithData");

                // Only user-driven changes write the command back into the per-codec array, so
                // loading never overwrites stored custom presets.
                if (!this.programmaticChange && _customPreset != null)
                {
                    _customPreset[this.cboCodec.SelectedIndex] = this.Channel.CodecCommands;
                }
            }
        }

        private void cboCodec1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A codec change resets to defaults only when it comes from the user and not from data
            // binding.
            chkFtl_CheckedChanged(null, null, !this.programmaticChange && !this.isDataBindingCodecList);
        }

        protected override void OnBeforeFixChannelSettings(bool isEditing, bool isAdding)
        {
            base.OnBeforeFixChannelSettings(isEditing, isAdding);
            CustomFixChannelSettings(this.Channel);
            // A newly added channel always starts from the default codec commands.
            if (isAdding)
            {
                chkFtl_CheckedChanged(null, null, true);
            }
        }

        // Helpers
        private bool isX264
        {
            get
            {
                return vCodecKey.StartsWith("libx264ext");
            }
        }

        /// <summary>
        /// Converts bits per second to kilobits with truncation: 128000 gives 128 and 128999 also
        /// gives 128.
        /// </summary>
        internal int GetKbitAudio(int abitrate)
        {
            if (!this.UseKbitAudioRate)
                return abitrate;
            return (int)(abitrate / 1000f);
        }

        /// <summary>
        /// Matches the signature of the Form overload of ShowError.
        /// </summary>
        public delegate void ShowMessageDelegate(Form owner, string message, string title = null, MessageBoxIcon? icon = null, bool checkPort443 = false);

        /// <summary>
        /// The primary UI loading panel.
        /// </summary>
        internal class LoadingPanel : IDisposable
        {
            private Form Parent;

            PictureBox _loadingIndicator;
            /// <summary>
            /// Created on first access, taking the parent's background colour at that moment.
            /// </summary>
            private PictureBox LoadingIndicator
            {
                get
                {
                    if (_loadingIndicator == null)
                    {
                        _loadingIndicator = new PictureBox
                        {
                            BackColor = this.Parent.BackColor,
                            Image = Resources.download,
                            SizeMode = PictureBoxSizeMode.CenterImage,
                            Dock = DockStyle.Fill
                        };
                    }
                    return _loadingIndicator;
                }
            }

            public LoadingPanel(Form parent)
            {
                this.Parent = parent;
                // Layout is suspended so the picture is added in a single layout pass.
                this.Parent.SuspendLayout();
                this.Parent.Controls.Add(this.LoadingIndicator);
                this.Parent.ResumeLayout();
                ShowLoadingIndicator();
            }

            protected virtual void ShowLoadingIndicator()
            {
                this.LoadingIndicator.BringToFront();
                this.LoadingIndicator.Show();
            }

            protected virtual void HideLoadingIndicator()
            {
                this.LoadingIndicator.Hide();
            }

            public void Dispose()
            {
                HideLoadingIndicator();

                // Free back up our image and indicator.
                this.Parent.SuspendLayout();
                // The image is disposed and cleared before the control is removed, freeing the
                // image as soon as loading ends.
                LoadingIndicator.Image.Dispose();
                LoadingIndicator.Image = null;
                this.Parent.Controls.Remove(this.LoadingIndicator);
                this.Parent.ResumeLayout();
                LoadingIndicator.Dispose();
            }
        }

        /// <summary>
        /// Handles CheckedChanged of both radio buttons. SRT clears and disables the stream delay
        /// and disables the bandwidth test; RTMP enables them again.
        /// </summary>
        private void rbSrt_CheckedChanged(object sender, EventArgs e)
        {
            bool isSrt = rbSrt.Checked;
            if (isSrt && this.chkStreamDelay.Checked)
            {
                this.chkStreamDelay.Checked = false;
            }
            lblTestBW.Enabled = pnlBwTest.Enabled = chkStreamDelay.Enabled = !isSrt;
        }

        protected override void Dispose(bool disposing)
        {
            // Detaching the codec handler first keeps it from firing while the base tears the
            // controls down.
            if (this.cboCodec1 != null)
            {
                this.cboCodec1.SelectedIndexChanged -= new System.EventHandler(this.cboCodec1_SelectedIndexChanged);
            }

            if (pictureBox1.Image != null)
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Image = null;
            }
            // Fix for Vendor memory leak.
            base.StreamAuth = null;

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: moves or hides the inherited base controls and adds the authorize
        /// button, the ping-capable server combo and the RTMP/SRT radio buttons, with RTMP checked
        /// by default.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlAuthorize = new System.Windows.Forms.Panel();
            this.lblAuthorize = new System.Windows.Forms.Label();
            this.lblServer = new System.Windows.Forms.Label();
            this.cboIngestWithPing = new XSplit.ControlLibrary.ComboBoxPing();
            this.flpServiceType = new System.Windows.Forms.FlowLayoutPanel();
            this.rbRtmp = new System.Windows.Forms.RadioButton();
            this.rbSrt = new System.Windows.Forms.RadioButton();
            this.lblServiceType = new System.Windows.Forms.Label();
            this.grpChannelCustom.SuspendLayout();
            this.grpChannel.SuspendLayout();
            this.grpVideoEncoding.SuspendLayout();
            this.grpAudioEncoding.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlBwTest.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).BeginInit();
            this.pnlNConfigure.SuspendLayout();
            this.pnlNExtra.SuspendLayout();
            this.pnlNBuffer.SuspendLayout();
            this.pnlNResolution.SuspendLayout();
            this.pnlNPreset.SuspendLayout();
            this.pnlNMaxKeyint.SuspendLayout();
            this.pnlNQuality.SuspendLayout();
            this.pnlStrictCBR.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).BeginInit();
            this.flpStreamDelay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).BeginInit();
            this.pnlNFPS.SuspendLayout();
            this.grpNetworkConnection.SuspendLayout();
            this.flpMultitrack.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).BeginInit();
            this.pnlAuthorize.SuspendLayout();
            this.flpServiceType.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpChannelCustom
            // 
            this.grpChannelCustom.Location = new System.Drawing.Point(71, 12);
            this.grpChannelCustom.Size = new System.Drawing.Size(601, 151);
            // 
            // txtName
            // 
            this.txtName.Size = new System.Drawing.Size(523, 20);
            // 
            // txtLink
            // 
            this.txtLink.Size = new System.Drawing.Size(523, 20);
            // 
            // txtDescription
            // 
            this.txtDescription.Size = new System.Drawing.Size(523, 20);
            // 
            // txtStreamName
            // 
            this.txtStreamName.Size = new System.Drawing.Size(368, 20);
            // 
            // txtRtmpUrl
            // 
            this.txtRtmpUrl.Size = new System.Drawing.Size(523, 20);
            // 
            // lblIngest
            // 
            this.lblIngest.Location = new System.Drawing.Point(7, -18);
            this.lblIngest.Visible = false;
            // 
            // cboIngest
            // 
            this.cboIngest.Location = new System.Drawing.Point(81, 43);
            this.cboIngest.Size = new System.Drawing.Size(340, 21);
            this.cboIngest.Visible = false;
            // 
            // grpChannel
            // 
            this.grpChannel.Controls.Add(this.flpServiceType);
            this.grpChannel.Controls.Add(this.lblServiceType);
            this.grpChannel.Controls.Add(this.cboIngestWithPing);
            this.grpChannel.Controls.Add(this.lblServer);
            this.grpChannel.Controls.Add(this.pnlAuthorize);
            this.grpChannel.Size = new System.Drawing.Size(519, 96);
            this.grpChannel.Controls.SetChildIndex(this.pnlAuthorize, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtPassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLiveUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLivePassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboIngest, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblServer, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboIngestWithPing, 0);
            this.grpChannel.Controls.SetChildIndex(this.pnlBwTest, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblServiceType, 0);
            this.grpChannel.Controls.SetChildIndex(this.flpServiceType, 0);
            // 
            // chkRecordStream
            // 
            this.chkRecordStream.Location = new System.Drawing.Point(71, 298);
            this.chkRecordStream.TabIndex = 6;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(517, 389);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(436, 389);
            // 
            // lblStreamChannel
            // 
            this.lblStreamChannel.Location = new System.Drawing.Point(5, 43);
            this.lblStreamChannel.TabIndex = 2;
            this.lblStreamChannel.Visible = false;
            // 
            // txtUsername
            // 
            this.txtUsername.Enabled = false;
            this.txtUsername.Location = new System.Drawing.Point(81, 19);
            this.txtUsername.ReadOnly = true;
            this.txtUsername.Size = new System.Drawing.Size(340, 21);
            // 
            // lblLiveUsername
            // 
            this.lblLiveUsername.Size = new System.Drawing.Size(74, 21);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(89, 192);
            this.txtPassword.Size = new System.Drawing.Size(561, 20);
            this.txtPassword.Visible = false;
            // 
            // lblLivePassword
            // 
            this.lblLivePassword.Location = new System.Drawing.Point(7, 195);
            this.lblLivePassword.Visible = false;
            // 
            // cboStreamChannel
            // 
            this.cboStreamChannel.Location = new System.Drawing.Point(71, 104);
            this.cboStreamChannel.Size = new System.Drawing.Size(444, 21);
            this.cboStreamChannel.Visible = false;
            // 
            // grpVideoEncoding
            // 
            this.grpVideoEncoding.Location = new System.Drawing.Point(71, 114);
            // 
            // grpAudioEncoding
            // 
            this.grpAudioEncoding.Location = new System.Drawing.Point(71, 191);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Galnenor.Properties.Resources.galnenor_properties_icon;
            this.pictureBox1.Location = new System.Drawing.Point(3, 11);
            this.pictureBox1.Size = new System.Drawing.Size(62, 62);
            // 
            // lnkSignUpHere
            // 
            this.lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 37);
            this.lnkSignUpHere.Location = new System.Drawing.Point(71, 365);
            this.lnkSignUpHere.Size = new System.Drawing.Size(194, 13);
            this.lnkSignUpHere.Tag = "https://xspl.it/s0x3eu";
            this.lnkSignUpHere.Text = "No Galnenor.io account? Sign up here.";
            // 
            // pnlBwTest
            // 
            this.pnlBwTest.Location = new System.Drawing.Point(424, 43);
            this.pnlBwTest.Size = new System.Drawing.Size(90, 21);
            this.pnlBwTest.TabIndex = 5;
            // 
            // lblTestBW
            // 
            this.lblTestBW.Size = new System.Drawing.Size(90, 21);
            // 
            // pnlMainBorder
            // 
            this.pnlMainBorder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMainBorder.Size = new System.Drawing.Size(525, 281);
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(474, 298);
            // 
            // flpStreamDelay
            // 
            this.flpStreamDelay.Location = new System.Drawing.Point(68, 338);
            // 
            // grpNetworkConnection
            // 
            this.grpNetworkConnection.Location = new System.Drawing.Point(71, 241);
            // 
            // btnDeleteChannel
            // 
            this.btnDeleteChannel.Location = new System.Drawing.Point(70, 389);
            // 
            // flpMultitrack
            // 
            this.flpMultitrack.Location = new System.Drawing.Point(89, 319);
            // 
            // pnlAuthorize
            // 
            this.pnlAuthorize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlAuthorize.BackColor = System.Drawing.Color.Transparent;
            this.pnlAuthorize.Controls.Add(this.lblAuthorize);
            this.pnlAuthorize.Location = new System.Drawing.Point(424, 18);
            this.pnlAuthorize.Margin = new System.Windows.Forms.Padding(0);
            this.pnlAuthorize.Name = "pnlAuthorize";
            this.pnlAuthorize.Size = new System.Drawing.Size(91, 21);
            this.pnlAuthorize.TabIndex = 49;
            // 
            // lblAuthorize
            // 
            this.lblAuthorize.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAuthorize.ForeColor = System.Drawing.Color.White;
            this.lblAuthorize.Location = new System.Drawing.Point(0, 0);
            this.lblAuthorize.Name = "lblAuthorize";
            this.lblAuthorize.Size = new System.Drawing.Size(91, 21);
            this.lblAuthorize.TabIndex = 2;
            this.lblAuthorize.Text = "Authorize";
            this.lblAuthorize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblServer
            // 
            this.lblServer.BackColor = System.Drawing.Color.Black;
            this.lblServer.ForeColor = System.Drawing.Color.White;
            this.lblServer.Location = new System.Drawing.Point(5, 43);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(74, 21);
            this.lblServer.TabIndex = 3;
            this.lblServer.Text = "Server:";
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cboIngestWithPing
            // 
            this.cboIngestWithPing.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboIngestWithPing.AutoAdjustItemHeight = false;
            this.cboIngestWithPing.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawVariable;
            this.cboIngestWithPing.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboIngestWithPing.FormattingEnabled = true;
            this.cboIngestWithPing.Location = new System.Drawing.Point(81, 43);
            this.cboIngestWithPing.Name = "cboIngestWithPing";
            this.cboIngestWithPing.PingInterval = 300;
            this.cboIngestWithPing.PingMaxSamples = 300;
            this.cboIngestWithPing.PingTimeout = 350;
            this.cboIngestWithPing.SelectedValue = "";
            this.cboIngestWithPing.SeparatorColor = System.Drawing.Color.Black;
            this.cboIngestWithPing.SeparatorMargin = 1;
            this.cboIngestWithPing.SeparatorStyle = System.Drawing.Drawing2D.DashStyle.Solid;
            this.cboIngestWithPing.SeparatorWidth = 1;
            this.cboIngestWithPing.Size = new System.Drawing.Size(340, 21);
            this.cboIngestWithPing.StartPingThreadsOnDropDown = true;
            this.cboIngestWithPing.TabIndex = 4;
            this.cboIngestWithPing.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.comboBoxPing1_KeyPress);
            // 
            // flpServiceType
            // 
            this.flpServiceType.AutoSize = true;
            this.flpServiceType.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpServiceType.Controls.Add(this.rbRtmp);
            this.flpServiceType.Controls.Add(this.rbSrt);
            this.flpServiceType.Location = new System.Drawing.Point(81, 68);
            this.flpServiceType.Margin = new System.Windows.Forms.Padding(0);
            this.flpServiceType.Name = "flpServiceType";
            this.flpServiceType.Size = new System.Drawing.Size(160, 23);
            this.flpServiceType.TabIndex = 7;
            // 
            // rbRtmp
            // 
            this.rbRtmp.AutoSize = true;
            this.rbRtmp.Checked = true;
            this.rbRtmp.Location = new System.Drawing.Point(3, 3);
            this.rbRtmp.Name = "rbRtmp";
            this.rbRtmp.Padding = new System.Windows.Forms.Padding(0, 0, 20, 0);
            this.rbRtmp.Size = new System.Drawing.Size(76, 17);
            this.rbRtmp.TabIndex = 0;
            this.rbRtmp.TabStop = true;
            this.rbRtmp.Text = "RTMP";
            this.rbRtmp.UseVisualStyleBackColor = true;
            this.rbRtmp.CheckedChanged += new System.EventHandler(this.rbSrt_CheckedChanged);
            // 
            // rbSrt
            // 
            this.rbSrt.AutoSize = true;
            this.rbSrt.Location = new System.Drawing.Point(85, 3);
            this.rbSrt.Name = "rbSrt";
            this.rbSrt.Padding = new System.Windows.Forms.Padding(0, 0, 25, 0);
            this.rbSrt.Size = new System.Drawing.Size(72, 17);
            this.rbSrt.TabIndex = 1;
            this.rbSrt.Text = "SRT";
            this.rbSrt.UseVisualStyleBackColor = true;
            this.rbSrt.CheckedChanged += new System.EventHandler(this.rbSrt_CheckedChanged);
            // 
            // lblServiceType
            // 
            this.lblServiceType.BackColor = System.Drawing.Color.Black;
            this.lblServiceType.ForeColor = System.Drawing.Color.White;
            this.lblServiceType.Location = new System.Drawing.Point(5, 68);
            this.lblServiceType.Name = "lblServiceType";
            this.lblServiceType.Size = new System.Drawing.Size(74, 20);
            this.lblServiceType.TabIndex = 6;
            this.lblServiceType.Text = "Service Type:";
            this.lblServiceType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // GalnenorProps
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 422);
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "GalnenorProps";
            this.RequiresLogin = true;
            this.SelectFlashUserAgent = false;
            this.SignUpLinkText = "No Galnenor.io account? Sign up here.";
            this.SignUpLinkUrl = "https://xspl.it/s0x3eu";
            this.Text = "Galnenor.io Properties";
            this.grpChannelCustom.ResumeLayout(false);
            this.grpChannelCustom.PerformLayout();
            this.grpChannel.ResumeLayout(false);
            this.grpChannel.PerformLayout();
            this.grpVideoEncoding.ResumeLayout(false);
            this.grpVideoEncoding.PerformLayout();
            this.grpAudioEncoding.ResumeLayout(false);
            this.grpAudioEncoding.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlBwTest.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).EndInit();
            this.pnlNConfigure.ResumeLayout(false);
            this.pnlNExtra.ResumeLayout(false);
            this.pnlNExtra.PerformLayout();
            this.pnlNBuffer.ResumeLayout(false);
            this.pnlNBuffer.PerformLayout();
            this.pnlNResolution.ResumeLayout(false);
            this.pnlNResolution.PerformLayout();
            this.pnlNPreset.ResumeLayout(false);
            this.pnlNPreset.PerformLayout();
            this.pnlNMaxKeyint.ResumeLayout(false);
            this.pnlNMaxKeyint.PerformLayout();
            this.pnlNQuality.ResumeLayout(false);
            this.pnlNQuality.PerformLayout();
            this.pnlStrictCBR.ResumeLayout(false);
            this.pnlStrictCBR.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).EndInit();
            this.flpStreamDelay.ResumeLayout(false);
            this.flpStreamDelay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).EndInit();
            this.pnlNFPS.ResumeLayout(false);
            this.pnlNFPS.PerformLayout();
            this.grpNetworkConnection.ResumeLayout(false);
            this.grpNetworkConnection.PerformLayout();
            this.flpMultitrack.ResumeLayout(false);
            this.flpMultitrack.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).EndInit();
            this.pnlAuthorize.ResumeLayout(false);
            this.flpServiceType.ResumeLayout(false);
            this.flpServiceType.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
