/*
 * Exercises sign-in end to end against the local service: browser authorization from the dialog, a
 * refused client, sign-out, refresh of an expired saved login, and the lists and token hand-over
 * the plug-in gives the host. Logins are stored per profile through GetProfileData and
 * SetProfileData, keyed by ProfileId. Later dialogs built on the same Channel find them there,
 * which is how the refresh test carries state from one dialog to the next. Expected values come
 * from the harness's data file rather than being written into the tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SplitMediaLabs.StreamingSdk;
using XSplit.ControlLibrary;
using Xunit;
using static Galnenor.Tests.Harness;

namespace Galnenor.Tests
{
    public class SignInTests
    {
        private static long Now
        {
            // The current Unix time in seconds, the unit in which the saved expiry is compared.
            get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        [Fact]
        public void AuthorizeSignsInThroughTheBrowserAndShowsTheAccount()
        {
            var account = Data.account;
            var channel = new Channel();
            var props = NewProps(channel);
            Open(props, () =>
            {
                // Clicking the label runs the browser flow. Once it returns, the name, stream key
                // and server list all reflect the account, and the list holds each service server
                // plus the automatic entry.
                Click(Field<Label>(props, "lblAuthorize"));
                Assert.Equal(account.username, Field<TextBox>(props, "txtUsername").Text);
                Assert.Equal("Deauthorize", Field<Label>(props, "lblAuthorize").Text);
                Assert.Equal(account.username, channel.Username);
                Assert.NotNull(props.GetProfileData<string>(props.ProfileId, "access_token"));
                Assert.Equal(account.streamKey, Field<ComboBox>(props, "cboStreamChannel").SelectedValue);
                Assert.Equal(Data.servers.Count + 1, Field<ComboBoxPing>(props, "cboIngestWithPing").Items.Count);

                // A second sign-in on the same helper that the user closes is no success.
                using (var auth = new ExternalAuth())
                using (var closer = new Timer { Interval = 200 })
                {
                    bool complete;
                    // The first call uses the real login address and completes. The timer then
                    // closes the browser window of a second call to an unresolvable address, and
                    // that call must report it did not complete.
                    auth.DoAuthProc(props.oauth, props, props.Host, Api.WebServerAuthUrl, out complete);
                    Assert.True(complete);
                    closer.Tick += (sender, e) => Application.OpenForms.OfType<CefForm>().ToList().ForEach(form => form.Close());
                    closer.Start();
                    auth.DoAuthProc(props.oauth, props, props.Host, "http://signin.invalid/", out complete);
                    Assert.False(complete);
                }
            });
        }

        [Fact]
        public void RefusedSignInShowsTheErrorAndStaysSignedOut()
        {
            var authUrl = Api.WebServerAuthUrl;
            // Prefixing the client id makes the service refuse the client. The finally block
            // restores the shared address so that later tests sign in normally.
            Api.WebServerAuthUrl = authUrl.Replace("client_id=", "client_id=unknown-");
            try
            {
                var props = NewProps(new Channel());
                Open(props, () =>
                {
                    // The refusal reaches the user as a single message box holding the service's
                    // error code, and the label stays on Authorize.
                    Assert.Equal(new[] { "unauthorized_client" }, AnswerMessages(() => Click(Field<Label>(props, "lblAuthorize"))));
                    Assert.Equal("Authorize", Field<Label>(props, "lblAuthorize").Text);
                });
            }
            finally
            {
                Api.WebServerAuthUrl = authUrl;
            }
        }

        [Fact]
        public void DeauthorizeClearsTheSavedLogin()
        {
            var props = NewProps(new Channel());
            SignIn(props);
            var profileId = props.ProfileId;
            Open(props, () =>
            {
                // The dialog opens already signed in, so this click signs out.
                Click(Field<Label>(props, "lblAuthorize"));
                Assert.Equal("Authorize", Field<Label>(props, "lblAuthorize").Text);
            });
            // These are checked after the dialog closes, through the saved ProfileId: both tokens
            // and the channel's username are gone.
            Assert.Null(props.GetProfileData<string>(profileId, "access_token"));
            Assert.Null(props.GetProfileData<string>(profileId, "refresh_token"));
            Assert.Null(props.Channel.Username);
        }

        [Fact]
        public void SavedLoginIsRefreshedWhenExpiredAndDroppedWithItsRefreshToken()
        {
            var channel = new Channel();
            var first = NewProps(channel);
            SignIn(first);
            var profileId = first.ProfileId;
            var oldToken = first.GetProfileData<string>(profileId, "access_token");
            // An expiry of 1 lies long in the past, so the next dialog on the same channel must
            // refresh. It stays signed in with a new token and an expiry in the future.
            first.SetProfileData(profileId, "expires", 1);

            var reopened = NewProps(channel);
            Open(reopened, () => Assert.Equal("Deauthorize", Field<Label>(reopened, "lblAuthorize").Text));
            Assert.NotEqual(oldToken, reopened.GetProfileData<string>(profileId, "access_token"));
            Assert.True(reopened.GetProfileData<int>(profileId, "expires") > Now);

            // With the refresh token also past its expiry, the login cannot be renewed, so the
            // third dialog opens signed out.
            reopened.SetProfileData(profileId, "expires", 1);
            reopened.SetProfileData(profileId, "refreshTokenExpiresEpoch", 1);
            var expired = NewProps(channel);
            Open(expired, () => Assert.Equal("Authorize", Field<Label>(expired, "lblAuthorize").Text));
        }

        [Fact]
        public void ServersAndStreamKeyComeFromTheServiceOnceSignedIn()
        {
            var signedOut = NewProps(new Channel());
            // While signed out, the targets hold only the automatic entry and there are no
            // channels at all.
            Assert.Equal(new[] { signedOut.AutoIngestLabel }, signedOut.oauth.GetRtmpTargets().Keys);
            Assert.Null(signedOut.oauth.GetChannels());

            var props = NewProps(new Channel());
            SignIn(props);
            // Once signed in, the targets map the automatic label to itself and each server name
            // to its RTMP URL. The single channel maps the automatic label to the account's stream
            // key.
            var expected = new Dictionary<string, string> { { props.AutoIngestLabel, props.AutoIngestLabel } };
            Data.servers.ForEach(server => expected.Add(server.name, server.rtmpUrl));
            Assert.Equal(expected, props.oauth.GetRtmpTargets());
            Assert.Equal(new Dictionary<string, string> { { props.AutoIngestLabel, Data.account.streamKey } }, props.oauth.GetChannels());
        }

        [Fact]
        public void CodeExchangeAndTokenDetailsHandOverTheLogin()
        {
            var json = new JavaScriptSerializer();
            var props = NewProps(new Channel());
            // The exchange returns JSON with username, token and storageId, and storageId is
            // itself JSON holding userId.
            var token = json.Deserialize<Dictionary<string, string>>(SignIn(props));
            Assert.Equal(Data.account.username, token["username"]);
            Assert.Equal(props.GetProfileData<string>(props.ProfileId, "access_token"), token["token"]);
            Assert.Equal(Data.account.id.ToString(), json.Deserialize<Dictionary<string, string>>(token["storageId"])["userId"]);

            // Handing storageId back returns the same token, while a storageId built by hand with
            // userId 1 returns null.
            var again = json.Deserialize<Dictionary<string, string>>(props.oauth.GetTokenDetails3(token["storageId"]));
            Assert.Equal(token["token"], again["token"]);
            Assert.Null(props.oauth.GetTokenDetails3(json.Serialize(new { userId = "1", username = Data.account.username })));

            // The host may hand over a login before any channel exists.
            var noChannel = NewProps(null);
            Assert.Equal(Data.account.username, json.Deserialize<Dictionary<string, string>>(SignIn(noChannel))["username"]);
            Assert.NotNull(noChannel.GetProfileData<string>(noChannel.ProfileId, "access_token"));

            Open(props, () =>
            {
                // An unusable code returns null and shows one message box whose text starts with
                // the authentication error.
                var messages = AnswerMessages(() => Assert.Null(props.oauth.ExchangeOAuthCodeToToken("not-a-code")));
                Assert.StartsWith("An error is preventing you from authenticating.", messages.Single());
            });
        }
    }
}
