// Stands in for the host's SDK: the host's channel properties form, with the controls, members and
// the load, bind and save flow that the plug-in's form builds on. The host's look, connectivity
// check and ping tests are not rebuilt.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using XSplit.ControlLibrary;

namespace SplitMediaLabs.Xsplit.AddinFramework
{
    public abstract class ChannelPropsForm1 : Form
    {
        /// <summary>
        /// The host's per-profile store: one for the process.
        /// </summary>
        private static readonly Dictionary<string, object> ProfileStore = new Dictionary<string, object>();

        private static readonly Dictionary<string, string> LocalizedTexts = new Dictionary<string, string>
        {
            { "AutoRTMPServer", "Auto (best server)" },
            { "btnAuthorize", "Authorize" },
            { "lblDeauthorize", "Deauthorize" },
            { "lblClickAuthorize", "Click Authorize" },
            { "msgAuthorizeRequired", "Authorization is required: click Authorize to sign in." },
            { "msgAPIError", "The service did not complete the sign-in." },
            { "msgAuthExpiredOrInvalid", "Your login has expired or is invalid. Open the channel properties and authorize again." },
            { "BwTester_Autosel", "Selecting the best server..." },
            { "BroadcastStatus_BestServerFound", "Best server found{0}" },
            { "lblNVExtra_NoData", "No extra parameters" },
            { "lblNVExtra_WithData", "Extra parameters set" }
        };

        // Name and key of each codec the host offers.
        private static readonly List<KeyValuePair<string, string>> Codecs = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("x264", "libx264ext"),
            new KeyValuePair<string, string>("NVIDIA NVENC H.264", "nvenc2"),
            new KeyValuePair<string, string>("NVIDIA NVENC HEVC", "nvenchevc"),
            new KeyValuePair<string, string>("Intel Quick Sync H.264", "qsv2"),
            new KeyValuePair<string, string>("Intel Quick Sync HEVC", "qsvhevc")
        };

        private static readonly List<KeyValuePair<string, string>> AudioCodecs = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("AAC", "libw7aac")
        };

        // The codec commands of each codec, in the order of the codec list.
        private string[] _customPreset;
        private Channel channel;
        private StreamAuth streamAuth;

        protected GroupBox grpChannelCustom = new GroupBox(), grpChannel = new GroupBox(), grpVideoEncoding = new GroupBox(),
            grpAudioEncoding = new GroupBox(), grpNetworkConnection = new GroupBox();
        protected TextBox txtName = new TextBox(), txtLink = new TextBox(), txtDescription = new TextBox(), txtStreamName = new TextBox(),
            txtRtmpUrl = new TextBox(), txtUsername = new TextBox(), txtPassword = new TextBox();
        protected Label lblIngest = new Label(), lblStreamChannel = new Label(), lblLiveUsername = new Label(), lblLivePassword = new Label(),
            lblChannel = new Label(), lblTestBW = new Label(), lblVersion = new Label(), lblStreamDelay = new Label(),
            lblNVPreset = new Label(), lblNVExtra = new Label();
        protected ComboBox cboIngest = new ComboBox(), cboStreamChannel = new ComboBox(), cboCodec = new ComboBox(),
            cboAudioCodec = new ComboBox(), cboMode = new ComboBox();
        protected ComboBox cboCodec1
        {
            get { return cboCodec; }
        }

        protected CheckBox chkRecordStream = new CheckBox(), chkStreamDelay = new CheckBox();
        protected Button btnOK = new Button(), btnCancel = new Button(), btnDeleteChannel = new Button();
        protected PictureBox pictureBox1 = new PictureBox(), pictureBox2 = new PictureBox(), pbMultitrack = new PictureBox();
        protected LinkLabel lnkSignUpHere = new LinkLabel();
        protected Panel pnlBwTest = new Panel(), pnlNConfigure = new Panel(), pnlNExtra = new Panel(), pnlNBuffer = new Panel(),
            pnlNResolution = new Panel(), pnlNPreset = new Panel(), pnlNMaxKeyint = new Panel(), pnlNQuality = new Panel(),
            pnlStrictCBR = new Panel(), pnlNFPS = new Panel(), pnlMainBorder = new Panel();
        protected NumericUpDown numMaxBitrate = new NumericUpDown(), numMaxBitrate2 = new NumericUpDown(), numStreamDelay = new NumericUpDown();
        protected FlowLayoutPanel flpStreamDelay = new FlowLayoutPanel(), flpMultitrack = new FlowLayoutPanel();

        protected string _serviceName;
        protected string _preset;
        protected string vCodecKey = Codecs[0].Value;
        protected bool programmaticChange, fetchChannels, isDataBindingCodecList, isNV2, isNVHevc, isQS2, isQS2Hevc, devDebug, pvDebug;

        protected ChannelPropsForm1()
        {
            BackColor = Color.FromArgb(45, 45, 48);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            grpChannelCustom.Visible = false;
            grpChannel.SetBounds(71, 12, 519, 96);
            grpChannel.Text = "Channel";
            Place(grpChannel, lblLiveUsername, 5, 19, 74, "Account:");
            Place(grpChannel, txtUsername, 81, 19, 340, null);
            Place(grpChannel, lblIngest, 5, 43, 74, "Server:");
            Place(grpChannel, cboIngest, 81, 43, 340, null);
            Place(grpChannel, lblStreamChannel, 5, 68, 74, "Channel:");
            Place(grpChannel, cboStreamChannel, 81, 68, 340, null);
            Place(grpChannel, lblLivePassword, 5, 92, 74, "Password:").Visible = false;
            Place(grpChannel, txtPassword, 81, 92, 340, null).Visible = false;
            Place(grpChannel, lblChannel, 5, 92, 74, null).Visible = false;
            Place(grpChannel, pnlBwTest, 424, 43, 90, null);
            Place(pnlBwTest, lblTestBW, 0, 0, 90, "Test bandwidth");

            grpVideoEncoding.SetBounds(71, 114, 519, 72);
            grpVideoEncoding.Text = "Video encoding";
            Place(grpVideoEncoding, cboCodec, 10, 18, 240, null);
            Place(grpVideoEncoding, numMaxBitrate, 260, 18, 80, null).Maximum = 100000;
            Place(grpVideoEncoding, pnlNPreset, 10, 44, 240, null);
            Place(pnlNPreset, lblNVPreset, 0, 0, 240, "default");
            Place(grpVideoEncoding, pnlNExtra, 260, 44, 240, null);
            Place(pnlNExtra, lblNVExtra, 0, 0, 240, null);
            foreach (var hidden in new Control[] { pnlNConfigure, pnlNBuffer, pnlNResolution, pnlNMaxKeyint, pnlNQuality, pnlStrictCBR, pnlNFPS, pictureBox2, numMaxBitrate2 })
            {
                Place(grpVideoEncoding, hidden, 0, 0, 10, null).Visible = false;
            }
            grpAudioEncoding.SetBounds(71, 191, 519, 46);
            grpAudioEncoding.Text = "Audio encoding";
            Place(grpAudioEncoding, cboAudioCodec, 10, 16, 240, null);
            grpNetworkConnection.SetBounds(71, 241, 519, 50);
            grpNetworkConnection.Text = "Network";

            flpStreamDelay.AutoSize = flpMultitrack.AutoSize = true;
            flpStreamDelay.WrapContents = false;
            flpStreamDelay.Controls.AddRange(new Control[] { chkStreamDelay, numStreamDelay, lblStreamDelay, cboMode });
            chkStreamDelay.Text = "Stream delay";
            chkStreamDelay.AutoSize = true;
            lnkSignUpHere.LinkColor = Color.LightSkyBlue;
            lblStreamDelay.Text = "seconds";
            flpMultitrack.Controls.Add(pbMultitrack);
            chkRecordStream.Text = "Record stream";
            chkRecordStream.AutoSize = true;
            lblVersion.Text = "1.0";
            pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            btnOK.Text = "OK";
            btnCancel.Text = "Cancel";
            btnDeleteChannel.Text = "Delete";
            btnCancel.DialogResult = DialogResult.Cancel;
            foreach (var button in new[] { btnOK, btnCancel, btnDeleteChannel })
            {
                button.ForeColor = Color.Black;
                button.BackColor = SystemColors.Control;
                button.Location = new Point(0, 389);
            }
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { btnOK, btnCancel, btnDeleteChannel, lnkSignUpHere, grpChannelCustom, grpChannel, grpVideoEncoding,
                grpAudioEncoding, grpNetworkConnection, chkRecordStream, lblVersion, pictureBox1, flpMultitrack, flpStreamDelay, pnlMainBorder });
            pnlMainBorder.Location = new Point(68, 9);

            foreach (var comboBox in new[] { cboCodec, cboAudioCodec, cboMode })
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                comboBox.DrawMode = DrawMode.OwnerDrawFixed;
                comboBox.DrawItem += PresetComboBox_DrawItem;
                comboBox.DropDownClosed += PresetComboBox_DropDownClosed;
            }
            cboCodec.SelectedIndexChanged += cboCodec_SelectedIndexChanged;
            txtUsername.Validated += txtUsername_Validated;
            txtUsername.TextChanged += txtUsername_TextChanged;
            lnkSignUpHere.LinkClicked += (sender, e) => global::SplitMediaLabs.Xsplit.AddinFramework.Utils.OpenLinkInBrowser(SignUpLinkUrl);
            btnOK.Click += btnOK_Click;
        }

        private static T Place<T>(Control parent, T control, int x, int y, int width, string text) where T : Control
        {
            control.SetBounds(x, y, width, 21);
            if (text != null)
            {
                control.Text = text;
            }
            parent.Controls.Add(control);
            return control;
        }

        public IAddinHost Host { get; set; }

        /// <summary>
        /// The form and its StreamAuth share one channel: setting it hands it to the StreamAuth, and
        /// a channel the StreamAuth makes is the form's too.
        /// </summary>
        public Channel Channel
        {
            get { return streamAuth != null ? streamAuth.Channel : channel; }
            set
            {
                channel = value;
                if (streamAuth != null)
                {
                    streamAuth.Channel = value;
                }
            }
        }

        public StreamAuth StreamAuth
        {
            get { return streamAuth; }
            set
            {
                streamAuth = value;
                if (value != null)
                {
                    value.Channel = channel;
                }
            }
        }

        public abstract Guid _serviceId { get; }

        protected virtual bool UseKbitAudioRate
        {
            get { return false; }
        }

        public bool RequiresLogin { get; set; }
        public bool SelectFlashUserAgent { get; set; }
        public string SignUpLinkUrl { get; set; }

        public string SignUpLinkText
        {
            get { return lnkSignUpHere.Text; }
            set { lnkSignUpHere.Text = value; }
        }

        /// <summary>
        /// The service's default channel settings.
        /// </summary>
        protected virtual Channel ChannelDefaults2
        {
            get { return new Channel(); }
        }

        protected decimal MaxBitrateToBufferSizeMultiplier
        {
            get { return 2; }
        }

        public virtual string ProfileId
        {
            get { return _serviceName + "/"; }
        }

        public string GetLocalizedText(string key)
        {
            string text;
            return LocalizedTexts.TryGetValue(key, out text) ? text : key;
        }

        public T GetProfileData<T>(string profileId, string key)
        {
            lock (ProfileStore)
            {
                object value;
                return ProfileStore.TryGetValue(profileId + "/" + key, out value) && value is T ? (T)value : default(T);
            }
        }

        public void SetProfileData(string profileId, string key, object value)
        {
            lock (ProfileStore)
            {
                ProfileStore[profileId + "/" + key] = value;
            }
        }

        public void WriteLogLine(string line)
        {
            Console.WriteLine(line);
        }

        public void SetBroadcastStatusText(string key, string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// The host's connectivity check is not rebuilt: the port counts as open.
        /// </summary>
        protected bool CheckPort443(bool showPromptIfClosed)
        {
            return true;
        }

        public virtual void SetChannelDisplayName(string menuName, Channel channel, bool escapeAmpersand)
        {
            if (menuName != null)
            {
                channel.DisplayName = menuName;
            }
            if (escapeAmpersand && channel.DisplayName != null)
            {
                channel.DisplayName = channel.DisplayName.Replace("&", "&&");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var isAdding = string.IsNullOrEmpty(Channel.Name);
            OnBeforeFixChannelSettings(!isAdding, isAdding);
            SetChannelToUi();
        }

        protected virtual void OnBeforeFixChannelSettings(bool isEditing, bool isAdding)
        {
        }

        /// <summary>
        /// Binds the codec lists, the channel's account, the servers and the channels.
        /// </summary>
        protected virtual void SetChannelToUi()
        {
            isDataBindingCodecList = true;
            _customPreset = Codecs.Select(codec => Channel.CodecCommands).ToArray();
            Bind(cboCodec, Codecs);
            cboCodec.SelectedValue = vCodecKey;
            Bind(cboAudioCodec, AudioCodecs);
            isDataBindingCodecList = false;

            txtUsername.Text = Channel.Username;
            txtPassword.Text = Channel.Password;
            FetchChannels2();
        }

        /// <summary>
        /// Binds the StreamAuth's servers and channels.
        /// </summary>
        protected void FetchChannels2()
        {
            Bind(cboIngest, StreamAuth.GetRtmpTargets());
            Bind(cboStreamChannel, StreamAuth.GetChannels() ?? new Dictionary<string, string>());
            fetchChannels = false;
        }

        private static void Bind(ComboBox comboBox, IEnumerable<KeyValuePair<string, string>> items)
        {
            comboBox.DisplayMember = "Key";
            comboBox.ValueMember = "Value";
            comboBox.DataSource = items.ToList();
        }

        protected virtual bool OnBeforeValidate()
        {
            return Channel != null;
        }

        protected virtual void Save()
        {
            Channel.Password = txtPassword.Text;
            Channel.StreamChannel = cboStreamChannel.Text;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (!OnBeforeValidate())
            {
                return;
            }
            Save();
            DialogResult = DialogResult.OK;
            if (!Modal)
            {
                Close();
            }
        }

        private void cboCodec_SelectedIndexChanged(object sender, EventArgs e)
        {
            vCodecKey = cboCodec.SelectedValue as string ?? vCodecKey;
            isNV2 = vCodecKey == "nvenc2";
            isNVHevc = vCodecKey == "nvenchevc";
            isQS2 = vCodecKey == "qsv2";
            isQS2Hevc = vCodecKey == "qsvhevc";
        }

        protected void txtUsername_Validated(object sender, EventArgs e)
        {
            if (StreamAuth != null)
            {
                StreamAuth.Username = txtUsername.Text;
            }
        }

        protected void txtUsername_TextChanged(object sender, EventArgs e)
        {
            // Another account's password does not carry over.
            txtPassword.Text = "";
        }

        protected void PresetComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            ComboBoxPing.DrawItemText((ComboBox)sender, e);
        }

        protected void PresetComboBox_DropDownClosed(object sender, EventArgs e)
        {
            ((Control)sender).Invalidate();
        }

        // A label drawn as a button: a border, and a darker face while pressed.
        protected void lbl_Paint(object sender, PaintEventArgs e)
        {
            var label = (Control)sender;
            ControlPaint.DrawBorder(e.Graphics, label.ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
        }

        protected void lbl_MouseDown(object sender, MouseEventArgs e)
        {
            ((Control)sender).BackColor = Color.DimGray;
        }

        protected void lbl_MouseUp(object sender, MouseEventArgs e)
        {
            ((Control)sender).BackColor = Color.Transparent;
        }

        protected void lbl_MouseHover(object sender, EventArgs e)
        {
            ((Control)sender).Cursor = Cursors.Hand;
        }

        protected void lbl_MouseLeave(object sender, EventArgs e)
        {
            ((Control)sender).BackColor = Color.Transparent;
        }

        protected void lbl_Leave(object sender, EventArgs e)
        {
            ((Control)sender).BackColor = Color.Transparent;
        }

        /// <summary>
        /// The host's encoder command line: "key=value" pairs separated by spaces; "encoder" names
        /// the encoder, the others are its extra parameters.
        /// </summary>
        protected static class Utils
        {
            public static Dictionary<string, string> ParseEncoderParams(string commands, out string encoder)
            {
                encoder = null;
                var extras = new Dictionary<string, string>();
                foreach (var pair in (commands ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Split(new[] { '=' }, 2)))
                {
                    var value = pair.Length > 1 ? pair[1] : "";
                    if (pair[0] == "encoder")
                    {
                        encoder = value;
                    }
                    else
                    {
                        extras[pair[0]] = value;
                    }
                }
                return extras;
            }
        }
    }
}
