using System;
using System.Threading;
using System.Security.Policy;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Raises SetTopmost each time another process signals the global scribbler launch event.
    /// </summary>
    public static class EventListener
    {
        public static Action SetTopmost;

        /// <summary>
        /// The exit flag the listener loops on; setting it ends the loop within a second.
        /// </summary>
        public static bool IsAppExit
        {
            get { return Global.isAppExit; }
            set { Global.isAppExit = value; }
        }

        /// <summary>
        /// Runs on a background thread, so it never keeps the process alive after the window
        /// closes.
        /// </summary>
        public static void StartWaitforScribblerLaunchThread()
        {
            Thread worker = new Thread(new ParameterizedThreadStart(x =>
            {
                waitforScribblerLaunch();
            }))
            {
                IsBackground = true
            };
            worker.Start(); // Start the actual work
        }
        private static void waitforScribblerLaunch()
        {
            try
            {
                bool created = false;
                // The Global\ prefix puts the event in the namespace shared by all sessions. The
                // security passed here applies only if this call creates the event.
                EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    "Global\\ScribblerAppLaunchNotifyEventForNotifier",out  created, GetEventWaitHandleSecurity());
                WaitHandle[] waitHandles = new WaitHandle[] { eventWaitHandle};
                while (Global.isAppExit == false)
                {
                    // Index 0 means the event fired, while a timeout returns
                    // WaitHandle.WaitTimeout. The one-second timeout lets the loop see
                    // Global.isAppExit.
                    if (WaitHandle.WaitAny(waitHandles, 1000) == 0)
                    {
                        onScribblerLaunched();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void onScribblerLaunched()
        {
            if (SetTopmost != null)
            {
                SetTopmost();
            }
        }

        /// <summary>
        /// Gives the World SID full control so processes under other accounts can open and signal
        /// the event.
        /// </summary>
        private static EventWaitHandleSecurity GetEventWaitHandleSecurity()
        {
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
EventWaitHandleRights.FullControl, AccessControlType.Allow);

            EventWaitHandleSecurity eventWaitHandleSecurity = new EventWaitHandleSecurity();
            eventWaitHandleSecurity.AddAccessRule(rule);
            return eventWaitHandleSecurity;
        }
    }
}
