/*
 * Drives the channel properties dialog through its real window. Each test builds a dialog on a
 * Channel, opens it modally with the harness's Open, and checks either controls reached by their
 * private field names or the values the dialog writes back to the channel. Assertions inside the
 * callback run once the dialog is shown, so they see the dialog after its own loading. Checks
 * placed after Open see what is left on the channel once the dialog has closed. Every test shares
 * the one service the harness starts the first time its data is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using XSplit.ControlLibrary;
using Xunit;
using static Galnenor.Tests.Harness;

namespace Galnenor.Tests
{
    public class DialogTests
    {
        [Fact]
        public void NewChannelOpensSignedOutWithAutomaticServerAndRtmp()
        {
            // A fresh Channel carries no login, so the dialog shows the signed-out prompt and RTMP
            // is selected. The server list holds only the automatic entry and is disabled while
            // signed out.
            var props = NewProps(new Channel());
            Open(props, () =>
            {
                Assert.Equal("Click Authorize", Field<TextBox>(props, "txtUsername").Text);
                Assert.Equal("Authorize", Field<Label>(props, "lblAuthorize").Text);
                var servers = Field<ComboBoxPing>(props, "cboIngestWithPing");
                // Items are key/value pairs, so comparing just their keys with a one-element array
                // proves the automatic label is the only entry.
                Assert.Equal(new[] { props.AutoIngestLabel }, servers.Items.Cast<KeyValuePair<string, string>>().Select(item => item.Key));
                Assert.False(servers.Enabled);
                Assert.True(Field<RadioButton>(props, "rbRtmp").Checked);
            });
        }

        [Fact]
        public void SrtTurnsOffStreamDelayAndBandwidthTest()
        {
            var props = NewProps(new Channel());
            Open(props, () =>
            {
                var streamDelay = Field<CheckBox>(props, "chkStreamDelay");
                var bandwidthTest = Field<Panel>(props, "pnlBwTest");
                // The delay is checked first so that the later assertion shows choosing SRT clears
                // it, not merely that it was never set.
                streamDelay.Checked = true;

                Field<RadioButton>(props, "rbSrt").Checked = true;
                Assert.False(streamDelay.Checked);
                Assert.False(streamDelay.Enabled);
                Assert.False(bandwidthTest.Enabled);

                // Going back to RTMP re-enables both controls, but the delay's checked state is
                // not restored and is not asserted.
                Field<RadioButton>(props, "rbRtmp").Checked = true;
                Assert.True(streamDelay.Enabled);
                Assert.True(bandwidthTest.Enabled);
            });
        }

        [Fact]
        public void NewChannelStartsFromDefaultsAndRaisesBufferSize()
        {
            // Opening replaces these values. The commands reset to the default and the preset
            // follows them, and the 5000k buffer rises to 8000k, which is double the 4000k
            // bitrate.
            var added = new Channel { CodecCommands = "profile=high", MaxBitrate = "4000k", BufferSize = "5000k" };
            Open(NewProps(added), () => { });
            Assert.Equal(Channel.DefaultCodecCommands, added.CodecCommands);
            Assert.Equal("default&profile:main&keyint:2", added.Preset);
            Assert.Equal("8000k", added.BufferSize);

            // A pre-installed channel takes the service defaults before the buffer rule.
            var preInstalled = new Channel { Name = "Galnenor.io", IsPreInstalled = true, MaxBitrate = "4500k", BufferSize = "20000k" };
            Open(NewProps(preInstalled), () => { });
            // The pre-installed channel's 4500k and 20000k are overwritten by 3000k and 6000k. The
            // same doubling holds here, even though the buffer ends up lower than it started.
            Assert.Equal("3000k", preInstalled.MaxBitrate);
            Assert.Equal("6000k", preInstalled.BufferSize);
        }

        [Fact]
        public void EditedChannelKeepsItsCommandsUntilTheUserChangesCodec()
        {
            // A named channel with its own commands is not reset to the defaults when it opens.
            var channel = new Channel { Name = "Galnenor.io - someone", CodecCommands = "profile=high bframes=0", BufferSize = "9000k" };
            var props = NewProps(channel);
            Open(props, () =>
            {
                Assert.Equal("profile=high bframes=0", channel.CodecCommands);
                // The preset mirrors the commands: "profile=high bframes=0" becomes
                // "default&profile:high&bframes:0", with each key=value turned into key:value and
                // joined by & after "default".
                Assert.Equal("default&profile:high&bframes:0", channel.Preset);
                Assert.Equal("Extra parameters set", Field<Label>(props, "lblNVExtra").Text);

                // Picking another codec index resets both the commands and the preset to the same
                // pair a new channel gets.
                Field<ComboBox>(props, "cboCodec").SelectedIndex = 1;
                Assert.Equal(Channel.DefaultCodecCommands, channel.CodecCommands);
                Assert.Equal("default&profile:main&keyint:2", channel.Preset);
            });
            // The buffer size is never lowered.
            Assert.Equal("9000k", channel.BufferSize);
        }
    }
}
