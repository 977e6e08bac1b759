/*
 * Shared setup for the UI tests: a local service started lazily, a minimal host, and helpers that
 * open the dialog modally, answer message boxes, reach private fields, raise clicks by reflection
 * and run the sign-in flow over HTTP. Data must be read before any dialog is built, because the
 * first read starts the service on a free loopback port, exports its address and applies it.
 * NewProps does that read. SaveChannel chains the pieces in order: build the props, sign in, open,
 * let the test make its choices, then click OK and require an OK result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GalnenorService;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.ControlLibrary;
using Xunit;

// Windows Forms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galnenor.Tests
{
    /// <summary>
    /// The host handed to every dialog. It reports the newer bandwidth test as in use, and
    /// GetBWStats leaves every ref argument exactly as the caller passed it.
    /// </summary>
    internal class TestHost : IAddinHost
    {
        public bool UseNewBWTest()
        {
            return true;
        }

        public void GetBWStats(ref long bytesPerSec, ref long lastSendBytesPerSec, ref long minSendBytesPerSec, ref long avgSendBytesPerSec)
        {
        }
    }

    internal static class Harness
    {
        /// <summary>
        /// Lazy defers the factory until the first Data read and runs it once for the whole test
        /// run.
        /// </summary>
        private static readonly Lazy<ServiceData> service = new Lazy<ServiceData>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            GalnenorService.Service.Start(address);
            // The variable is set before Apply is called, so Apply runs with the address already
            // exported.
            Environment.SetEnvironmentVariable(ServiceAddress.Variable, address);
            ServiceAddress.Apply();
            // The expected account and server list are read from data.json beside the test
            // binaries, not fetched from the service.
            return new JavaScriptSerializer().Deserialize<ServiceData>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
        });

        /// <summary>
        /// Starts the service stand-in once, points the plug-in at it and returns its data.
        /// </summary>
        public static ServiceData Data
        {
            get { return service.Value; }
        }

        public static GalnenorProps NewProps(Channel channel)
        {
            // Reading Data here starts the service, if it is not yet running, before any dialog is
            // constructed.
            Assert.NotNull(Data);
            return new GalnenorProps(new ChannelPropsArgs(new TestHost(), channel));
        }

        /// <summary>
        /// Shows the dialog as the host does, runs the steps once it is shown, then closes it
        /// unless the steps did.
        /// </summary>
        public static DialogResult Open(GalnenorProps props, Action steps)
        {
            // The closure captures error so that a failure inside the UI callback can be rethrown
            // on the calling thread once ShowDialog returns.
            Exception error = null;
            // BeginInvoke posts the steps to the message loop, so they run after the Shown
            // handlers finish and inside the modal loop.
            props.Shown += (sender, e) => props.BeginInvoke(new Action(() =>
            {
                try
                {
                    steps();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // A step that already closed the dialog, through OK for example, has set
                // DialogResult, so the dialog is not closed again and that result is returned.
                if (props.DialogResult == DialogResult.None)
                {
                    props.Close();
                }
            }));
            var result = props.ShowDialog();
            if (error != null)
            {
                // Capture and Throw keep the original stack trace, so a failed assert points at
                // the test line rather than at this helper.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        /// <summary>
        /// Runs the action, answering each message box it shows; returns their texts.
        /// </summary>
        public static List<string> AnswerMessages(Action action)
        {
            var messages = new List<string>();
            // A Windows Forms timer ticks on the UI thread, so it still fires while a message
            // box's own modal loop runs inside action. Every 50 ms it records and closes each open
            // box.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (var box in Application.OpenForms.OfType<frmMessageBox>().ToList())
                    {
                        // Single expects exactly one label per box and throws otherwise.
                        messages.Add(box.Controls.OfType<Label>().Single().Text);
                        box.Close();
                    }
                };
                timer.Start();
                // The timer is disposed when action returns, so boxes shown after that point are
                // not answered.
                action();
            }
            return messages;
        }

        public static T Field<T>(object owner, string name)
        {
            // The loop climbs the base types because GetField does not return private fields
            // declared on a base class. The match closest to the runtime type wins, and if no type
            // has the field a MissingFieldException is thrown.
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return (T)field.GetValue(owner);
                }
            }
            throw new MissingFieldException(name);
        }

        public static void Click(Control control)
        {
            // OnClick is protected, so it is invoked by reflection. This raises Click without any
            // mouse input and works for labels as well as buttons.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Signs in as the host's own sign-in does: a code from the service's login, handed to the
        /// plug-in.
        /// </summary>
        public static string SignIn(GalnenorProps props)
        {
            return props.oauth.ExchangeOAuthCodeToToken(NewCode());
        }

        public static string NewCode()
        {
            var request = (HttpWebRequest)WebRequest.Create(Api.WebServerAuthUrl);
            // Redirects are not followed so that the login's Location header can be read. The code
            // is the text after code= up to the next &, so ...?code=x1&state=y gives x1. If
            // nothing matches, the result is an empty string.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            {
                return Regex.Match(response.Headers[HttpResponseHeader.Location], "code=([^&]+)").Groups[1].Value;
            }
        }

        public static void ChooseServer(GalnenorProps props, string name)
        {
            var servers = Field<ComboBoxPing>(props, "cboIngestWithPing");
            // FindStringExact returns -1 for an unknown name, which clears the selection instead
            // of throwing.
            servers.SelectedIndex = servers.FindStringExact(name);
        }

        /// <summary>
        /// Signs in, opens the dialog on a new channel, makes the choices and clicks OK.
        /// </summary>
        public static GalnenorProps SaveChannel(Channel channel, Action<GalnenorProps> choose)
        {
            var props = NewProps(channel);
            // Signing in before Open means the dialog opens on a saved login.
            SignIn(props);
            Assert.Equal(DialogResult.OK, Open(props, () =>
            {
                choose(props);
                Click(Field<Button>(props, "btnOK"));
            }));
            return props;
        }
    }
}
