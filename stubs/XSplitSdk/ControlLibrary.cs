// Stands in for the host's SDK (control library and common utilities): the controls, dialogs and
// helpers the plug-in calls. The host's embedded browser and ping tests are not rebuilt.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace XSplit.CommonUtils
{
    public static class Utils
    {
        /// <summary>
        /// Appends "key=value" pairs with '?' or '&'.
        /// </summary>
        public static string AddQueryStrings(string url, bool escapeValues, bool skipEmptyValues, string[] queryStrings)
        {
            foreach (var pair in queryStrings.Select(query => query.Split(new[] { '=' }, 2)))
            {
                var value = pair.Length > 1 ? pair[1] : "";
                if (skipEmptyValues && value.Length == 0)
                {
                    continue;
                }
                url += (url.Contains("?") ? "&" : "?") + pair[0] + "=" + (escapeValues ? Uri.EscapeDataString(value) : value);
            }
            return url;
        }

        public static string ToString(this IDictionary<string, string> dictionary, string pairSeparator, string keyValueSeparator)
        {
            return string.Join(pairSeparator, dictionary.Select(kvp => kvp.Key + keyValueSeparator + kvp.Value));
        }
    }
}

namespace XSplit.ControlLibrary
{
    /// <summary>
    /// The host's server picker; no pings run here.
    /// </summary>
    public class ComboBoxPing : ComboBox
    {
        public bool AutoAdjustItemHeight { get; set; }
        public int PingInterval { get; set; }
        public int PingMaxSamples { get; set; }
        public int PingTimeout { get; set; }
        public Color SeparatorColor { get; set; }
        public int SeparatorMargin { get; set; }
        public DashStyle SeparatorStyle { get; set; }
        public int SeparatorWidth { get; set; }
        public bool StartPingThreadsOnDropDown { get; set; }

        /// <summary>
        /// A Dictionary of name and URL, shown by name and valued by URL.
        /// </summary>
        public new object DataSource
        {
            get { return base.DataSource; }
            set
            {
                DisplayMember = "Key";
                ValueMember = "Value";
                base.DataSource = (value as IDictionary<string, string>)?.ToList() ?? value;
            }
        }

        public new string SelectedValue
        {
            get { return base.SelectedValue as string; }
            set
            {
                if (base.DataSource != null)
                {
                    base.SelectedValue = value;
                }
            }
        }

        public void killHiddenPings()
        {
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            DrawItemText(this, e);
            base.OnDrawItem(e);
        }

        internal static void DrawItemText(ComboBox comboBox, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                TextRenderer.DrawText(e.Graphics, comboBox.GetItemText(comboBox.Items[e.Index]), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// The host's embedded browser window is not rebuilt: it shows a one-line waiting text.
    /// </summary>
    public class CefForm : Form
    {
        public void SetInitSize(Size? minimumSize, Size? maximumSize, int width, int height)
        {
            MinimumSize = minimumSize ?? Size.Empty;
            MaximumSize = maximumSize ?? Size.Empty;
            ClientSize = new Size(width, height);
        }

        public void MakeSimpleInstance(string page, string service)
        {
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Waiting for the " + service + " sign-in in your browser..." });
        }
    }

    /// <summary>
    /// The host's message box: the message, and OK.
    /// </summary>
    public class frmMessageBox : Form
    {
        private frmMessageBox(string text, string caption)
        {
            Text = caption;
            ClientSize = new Size(420, 140);
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(10) });
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var box = new frmMessageBox(text, caption))
            {
                return box.ShowDialog(owner);
            }
        }

        public static DialogResult Show(short style, IWin32Window owner, string text, string caption, string detail,
            MessageBoxButtons? buttons, string otherButtons, MessageBoxIcon? icon, Image image, bool topMost,
            string checkBoxText, string linkText, ref string result, DialogResult? closeButtonResult)
        {
            var dialogResult = Show(owner, text, caption, buttons ?? MessageBoxButtons.OK, icon ?? MessageBoxIcon.None);
            result = dialogResult.ToString();
            return dialogResult;
        }
    }
}

namespace XSplit.ControlLibrary.Classes
{
    public static class StaticClass
    {
        public static bool UseExternalBrowserForAuth2 = true;
    }

    /// <summary>
    /// The host's sign-in port listener: an HttpListener on a free 127.0.0.1 port whose POST bodies
    /// go to OnAuthPostHandler on the thread that started it.
    /// </summary>
    public class ExternalAuthHandler
    {
        private HttpListener listener;
        private SynchronizationContext context;

        public Action<string, string> OnAuthPostHandler;

        public string StartPortListener(string service, string path, bool externalBrowser)
        {
            context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/{1}", port, string.IsNullOrEmpty(path) ? "" : path.Trim('/') + "/"));
            listener.Start();
            listener.BeginGetContext(OnRequest, listener);
            return port.ToString();
        }

        private void OnRequest(IAsyncResult result)
        {
            var current = (HttpListener)result.AsyncState;
            HttpListenerContext request;
            try
            {
                request = current.EndGetContext(result);
                current.BeginGetContext(OnRequest, current);
            }
            catch (Exception)
            {
                return; // stopped
            }
            var url = request.Request.Url.ToString();
            var body = SplitMediaLabs.Xsplit.AddinFramework.Utility.GenerateStringFromStream(request.Request.InputStream);
            request.Response.Close();
            if (request.Request.HttpMethod == "POST")
            {
                context.Post(_ => OnAuthPostHandler?.Invoke(url, body), null);
            }
        }

        public void StopPortListener()
        {
            StopPortListener(true);
        }

        public void StopPortListener(bool writeToLog)
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
                if (writeToLog)
                {
                    SplitMediaLabs.Xsplit.AddinFramework.Utility.WriteToDebugView("Port listener stopped");
                }
            }
        }

        public void Close()
        {
            StopPortListener();
        }
    }
}

namespace XSplit.ControlLibrary.Extensions
{
    public static class ControlExtensions
    {
        public static void InvokeIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        public static void BeginInvokeIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
