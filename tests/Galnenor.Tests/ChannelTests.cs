/*
 * Tests the channel properties dialog and the stream start it sets up. Each test builds a fresh
 * Channel and fills it through the dialog with the Harness helpers. It then checks the saved
 * fields, or passes the channel in a StartStreamArgs to the dialog's StreamAuth.GetRtmp. Private
 * controls and fields are reached by name through Field. Renaming rbSrt, cboIngestWithPing, btnOK
 * or streamStopSignaled therefore breaks these tests.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using XSplit.ControlLibrary;
using Xunit;
using static Galnenor.Tests.Harness;

namespace Galnenor.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Single throws if Data.servers has no entry with this name or has more than one. A
        /// renamed server fails at lookup instead of at a later compare.
        /// </summary>
        private static GalnenorService.Server Server(string name)
        {
            return Data.servers.Single(server => server.name == name);
        }

        /// <summary>
        /// An RTMP save puts the stream key in StreamName and leaves ServerUrl null. It builds Name
        /// from the account username and writes useFtl as the string "0".
        /// </summary>
        [Fact]
        public void OkSavesAnRtmpChannelOnTheChosenServer()
        {
            var channel = new Channel();
            SaveChannel(channel, props => ChooseServer(props, "Frankfurt"));
            Assert.Equal("rtmp", channel.ServiceType);
            Assert.Equal(Server("Frankfurt").rtmpUrl, channel.RtmpUrl);
            Assert.Equal(Data.account.streamKey, channel.StreamName);
            Assert.Null(channel.ServerUrl);
            Assert.Equal("Galnenor.io - " + Data.account.username, channel.Name);
            Assert.Equal(channel.Name, channel.DisplayName);
            Assert.Equal("https://galnenor.io/channel", channel.Link);
            Assert.Equal("0", channel.RtmpConfig["useFtl"]);
        }

        /// <summary>
        /// An SRT save leaves RtmpUrl and StreamName null and puts the whole target in ServerUrl.
        /// For example, the host comes from New York's rtmpUrl, and the port and query come from
        /// the account's srtUrl.
        /// </summary>
        [Fact]
        public void OkSavesAnSrtChannelAndReopensOnIt()
        {
            var channel = new Channel();
            SaveChannel(channel, props =>
            {
                Field<RadioButton>(props, "rbSrt").Checked = true;
                ChooseServer(props, "New York");
            });
            Assert.Equal("srt", channel.ServiceType);
            Assert.Null(channel.RtmpUrl);
            Assert.Null(channel.StreamName);
            // Only host, port and query are pinned, so the scheme and path of ServerUrl are not
            // constrained here.
            var account = new Uri(Data.account.srtUrl);
            var saved = new Uri(channel.ServerUrl);
            Assert.Equal(new Uri(Server("New York").rtmpUrl).Host, saved.Host);
            Assert.Equal(account.Port, saved.Port);
            Assert.Equal(account.Query, saved.Query);

            // Reopening on the saved channel must restore both the SRT choice and the New York
            // entry from what was written.
            var reopened = NewProps(channel);
            Open(reopened, () =>
            {
                Assert.True(Field<RadioButton>(reopened, "rbSrt").Checked);
                Assert.Equal("New York", Field<ComboBoxPing>(reopened, "cboIngestWithPing").Text);
            });
        }

        [Fact]
        public void OkWhileSignedOutAsksToAuthorizeAndSavesNothing()
        {
            var channel = new Channel();
            var props = NewProps(channel);
            // The array compare demands exactly one message, msgAuthorizeRequired. Open must end
            // with Cancel, and the null Name and ServiceType show nothing was written.
            Assert.Equal(DialogResult.Cancel, Open(props, () =>
                Assert.Equal(new[] { props.GetLocalizedText("msgAuthorizeRequired") }, AnswerMessages(() => Click(Field<Button>(props, "btnOK"))))));
            Assert.Null(channel.Name);
            Assert.Null(channel.ServiceType);
        }

        /// <summary>
        /// With a fixed server, GetRtmp must return that server's rtmpUrl, not the first in the
        /// list. The stop hook must set the private streamStopSignaled flag.
        /// </summary>
        [Fact]
        public void StreamStartsOnTheChosenServerAndStops()
        {
            var channel = new Channel();
            var auth = SaveChannel(channel, props => ChooseServer(props, "Frankfurt")).StreamAuth;
            var args = new StartStreamArgs(channel);
            Assert.True(auth.GetRtmp(args));
            Assert.Equal(Server("Frankfurt").rtmpUrl, args.RtmpUrl);
            Assert.Equal(Data.account.streamKey, args.StreamName);

            auth.OnBefogalneNorStop(args);
            Assert.True(Field<bool>(auth, "streamStopSignaled"));
        }

        [Fact]
        public void AutomaticServerIsPickedByTheBestServerStep()
        {
            var channel = new Channel();
            // The empty action leaves the server choice at its default. The expected first server
            // shows that this default goes through the automatic best-server step.
            var auth = SaveChannel(channel, props => { }).StreamAuth;
            var args = new StartStreamArgs(channel);
            Assert.True(auth.GetRtmp(args));
            Assert.Equal(Data.servers[0].name, args.AutoIngestName);
            Assert.Equal(Data.servers[0].rtmpUrl, args.RtmpUrl);
            Assert.Equal(Data.account.streamKey, args.StreamName);
        }

        [Fact]
        public void SrtStreamStartsOnTheAccountSrtUrl()
        {
            var channel = new Channel();
            var auth = SaveChannel(channel, props =>
            {
                Field<RadioButton>(props, "rbSrt").Checked = true;
                ChooseServer(props, "Singapore");
            }).StreamAuth;
            // An SRT start returns the SRT address in args.RtmpUrl and also writes it back to
            // channel.ServerUrl.
            var args = new StartStreamArgs(channel);
            Assert.True(auth.GetRtmp(args));
            var target = new Uri(args.RtmpUrl);
            Assert.Equal(new Uri(Server("Singapore").rtmpUrl).Host, target.Host);
            Assert.Equal(new Uri(Data.account.srtUrl).Query, target.Query);
            Assert.Equal(args.RtmpUrl, channel.ServerUrl);
        }

        [Fact]
        public void BandwidthTestNeedsNoStreamNameAndLeavesTheSrtAddress()
        {
            var rtmp = new Channel();
            var auth = SaveChannel(rtmp, props => ChooseServer(props, "Frankfurt")).StreamAuth;
            // With StreamName cleared, a normal start fails, but a bandwidth-test start
            // (xsplitbwtest true) still succeeds.
            rtmp.StreamName = null;
            Assert.False(auth.GetRtmp(new StartStreamArgs(rtmp)));
            Assert.True(auth.GetRtmp(new StartStreamArgs(rtmp, true)));

            var srt = new Channel();
            // With no server chosen, a bandwidth-test SRT start must leave ServerUrl equal to the
            // account's srtUrl itself.
            auth = SaveChannel(srt, props => Field<RadioButton>(props, "rbSrt").Checked = true).StreamAuth;
            Assert.True(auth.GetRtmp(new StartStreamArgs(srt, true)));
            Assert.Equal(Data.account.srtUrl, srt.ServerUrl);
        }

        [Fact]
        public void ExpiredLoginFailsTheStartAndClearsThePassword()
        {
            var channel = new Channel();
            var props = SaveChannel(channel, p => { });
            // Both expiry values are set to 1, long past as an epoch time, so neither token is
            // usable. The start must fail and report msgAuthExpiredOrInvalid as a
            // ShowMessageException in args.Exception instead of throwing. It must also clear the
            // channel's Password.
            props.SetProfileData(props.ProfileId, "expires", 1);
            props.SetProfileData(props.ProfileId, "refreshTokenExpiresEpoch", 1);
            var args = new StartStreamArgs(channel);
            Assert.False(props.StreamAuth.GetRtmp(args));
            Assert.IsType<ShowMessageException>(args.Exception);
            Assert.Equal(props.GetLocalizedText("msgAuthExpiredOrInvalid"), args.Exception.Message);
            Assert.Null(channel.Password);
        }
    }
}
