using System;
using CalvaBexSuit.Common;
using System.Windows;

namespace JalveraAccessNotifier
{
    /// <summary>
    /// Backs the confirmation dialog shown before ending all sessions. The caller hooks YesClick.
    /// </summary>
    public class MessageboxViewModel
    {
        public Action<object> YesClick;

        public DelegateCommand YesCommand { get; set; }

        public string Title { get; set; }

        public Visibility ConfirmationHelp { get; set; }

        public string TextMessage { get; set; }

        public string Icon { get; set; }

        public MessageboxViewModel()
        {
            RegisterEvents(true);
            getvalues();
        }

        public void RegisterEvents(bool isRegister)
        {
            if (isRegister)
            {
                // The command parameter is handed to YesClick unchanged.
                YesCommand = new DelegateCommand(delegate (object x)
                {
                    OnYesClicked(x);
                });

            }
            else
            {
                YesCommand = null;
            }
        }
        private void OnYesClicked(object x)
        {
            // With no handler attached, Yes does nothing.
            if (YesClick != null)
            {
                YesClick(x);
            }
        }
        /// <summary>
        /// Only drops the command. YesClick handlers stay attached.
        /// </summary>
        public void Dispose()
        {
            RegisterEvents(false);
        }
        private void getvalues()
        {
            TextMessage = ResourceLoader.Instance.LoadString("DoYouWantToCloseAllSessions");
            Icon = "/Icons/rpcicon.png";
        }
    }
}
