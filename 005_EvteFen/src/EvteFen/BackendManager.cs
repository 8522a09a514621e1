/*
 * Declares a backend manager built on EvteFenManagerBase. Login hands a fixed custom-scheme URI to
 * Process.Start, so the operating system opens whatever is registered for that scheme. Callback
 * receives the parameters the Customer Portal sends back and records them in the trace log.
 */
using System;
using System.Diagnostics;
using Zalbevan;

namespace EvteFen
{
    using EvteFen = Zalbevan.EvteFen;

    // *****************************************************************************

    public class BackendAccountStatusChangedEventArgs : EventArgs
    {
    }

    // *****************************************************************************

    public class ZalbevanBackendManager : EvteFenManagerBase
    {
        public event EventHandler<BackendAccountStatusChangedEventArgs> AccountStatusChanged;


        /// <summary>
        /// Both dependencies go straight to EvteFenManagerBase; this class keeps no state of its
        /// own.
        /// </summary>
        public ZalbevanBackendManager(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Returns at once without waiting for the launched handler.
        /// </summary>
        public void Login() => Process.Start("zalbevan000zalbevanaccount://q?action=account");
        public void Logout()
        {
        }

        // singular callback entrypoint for Zalbevan's own Customer Portal, i.e. Backend
        public void Callback(string parameters)
        {
            // The parameters are only logged here; nothing is parsed or acted on.
            Tracer.Trace("ZalbevanBackendManager.Callback() to handle parameters " + parameters + " from Zalbevan Customer Portal.");
        }

    }
}
