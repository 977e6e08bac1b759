/*
 * Runs a sign-in in the user's external browser. It starts a local port listener and opens the
 * auth URL with the listener's port encoded into the state parameter. A modal placeholder dialog
 * stays open until the listener's callback fires. The callback stops the listener, brings the main
 * window forward, passes the posted content to ProcessAuthResult and closes the dialog. DoAuthProc
 * then copies the stored result to its out parameter.
 */
using System;
using System.Windows.Forms;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.CommonUtils;
using XSplit.ControlLibrary;
using XSplit.ControlLibrary.Classes;

namespace Galnenor
{
    class ExternalAuth : IDisposable
    {
        /// <summary>
        /// Taken from the first auth window and reused on later calls; zero means there is no
        /// window to restore.
        /// </summary>
        private IntPtr mainHandle = IntPtr.Zero;
        private const string serviceName = "galnenor";
        private CefForm cefExternalAuth;

        private GalnenorAuth oauthInst;

        /// <summary>
        /// Creates the handler on first access and wires its post callback. Dispose checks the
        /// backing field instead, so closing never creates a handler.
        /// </summary>
        private ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (externalAuthHandler == null)
                {
                    externalAuthHandler = new ExternalAuthHandler();
                    externalAuthHandler.OnAuthPostHandler = preExternalAuthHandler;
                }
                return externalAuthHandler;
            }
        }

        private ExternalAuthHandler externalAuthHandler = null;

        private void preExternalAuthHandler(string param, string content)
        {
            // Stops listening first so that no second callback arrives.
            this.ExternalAuthHandler.StopPortListener();
            if (mainHandle != IntPtr.Zero)
            {
                // The handle is passed to the host script calls as an invariant decimal string; a
                // handle of 0x1A2B becomes "6699".
                var hWnd = mainHandle.ToInt64().ToString(System.Globalization.NumberFormatInfo.InvariantInfo);

                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetState", new System.Collections.Generic.List<string>() { hWnd });
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetForegroundWindow", new System.Collections.Generic.List<string>() { hWnd });
            }
            // The result goes into the field rather than the out parameter, because DoAuthProc is
            // still blocked in ShowDialog.
            authComplete = oauthInst.ProcessAuthResult(content);
            if (cefExternalAuth != null)
            {
                // Setting DialogResult on a modal form closes it and returns control to
                // DoAuthProc. Cancel is used whatever the outcome; authComplete carries the real
                // result.
                cefExternalAuth.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
        }

        private bool authComplete = false;

        /// <summary>
        /// Returns false without opening anything when the listener yields a null or empty port.
        /// Otherwise it returns true after the dialog closes. authComplete then holds
        /// ProcessAuthResult's result, or false if the dialog closed before any callback.
        /// </summary>
        public bool DoAuthProc(GalnenorAuth oauthInst,
            System.Windows.Forms.Form authWindowForm, SplitMediaLabs.Xsplit.AddinFramework.IAddinHost host, string authUrl, out bool authComplete)
        {
            authComplete = false;
            this.authComplete = false;
            this.oauthInst = oauthInst;
            if (mainHandle == IntPtr.Zero)
            {
                mainHandle = authWindowForm.Handle;
            }
            // Stops any listener left over from an earlier attempt before starting a new one.
            this.ExternalAuthHandler.StopPortListener(false);

            string port = null;
            if (!string.IsNullOrEmpty(port = this.ExternalAuthHandler.StartPortListener(serviceName, null, StaticClass.UseExternalBrowserForAuth2)))
            {
                // state is the Base64 of the UTF-8 JSON text {"cbport":5000} for port 5000, so the
                // listener's port travels with the sign-in request.
                authUrl = XSplit.CommonUtils.Utils.AddQueryStrings(authUrl, true, true, new[]
                    {
                        string.Format("state={0}",Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Format("{{\"cbport\":{0}}}", port))))
                });
                SplitMediaLabs.Xsplit.AddinFramework.Utils.OpenLinkInBrowser(authUrl);

                cefExternalAuth = new CefForm();
                cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
                cefExternalAuth.Text = authWindowForm.Text;
                cefExternalAuth.SetInitSize(null, null, 694, 464);
                cefExternalAuth.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", serviceName);
                // Blocks until the callback closes the dialog or the user closes it.
                cefExternalAuth.ShowDialog(authWindowForm);
                // Read before cleanup. The second StopPortListener covers the case where the user
                // closed the dialog and no callback ever ran.
                authComplete = this.authComplete;
                cefExternalAuth.Dispose();
                cefExternalAuth = null;
                this.ExternalAuthHandler.StopPortListener();

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the handler only if it was ever created.
        /// </summary>
        public void Dispose()
        {
            if (externalAuthHandler != null)
            {
                externalAuthHandler.Close();
            }
        }
    }
}
