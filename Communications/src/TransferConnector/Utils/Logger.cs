using System;
using System.Windows.Forms;

namespace TransferConnector.Utils
{
    public class Logger
    {
        private static log4net.ILog log4NetLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static Logger _instance = new Logger();
        public static Logger Instance
        {
            get { return _instance; }

        }
        private Logger() { }

        public void Log(string message)
        {
            log4NetLogger.Info(message);
            if (Control != null)
            {
                try
                {
                    Control.BeginInvoke(new Action(() =>
                    {
                        Control.AppendText(string.Format("{0:T}: {1}\r\n",
                            DateTime.Now,
                            message));
                        Control.SelectionStart = Control.Text.Length - 1;
                    }));
                }
                catch { }
            }
        }
        public TextBox Control { get; set; }

    }
}
