using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Communications.LogRecordAPI;
using Communications.Utils;
using Tests.Transfer;
using Xunit;

namespace Tests.Library
{
    public class LogRecordTests
    {
        /// <summary>
        /// Runs the transfer log in an application domain of its own, so that its settings and
        /// worker are not those of the transfer tests.
        /// </summary>
        public class Worker : MarshalByRefObject
        {
            public bool EndsAfterClose(string[] args)
            {
                Settings.Instance.LoadFromArgs(args);
                FTLogRecord.Init();
                FTLogRecord._instance.LogMsg("", "", "", new FTULogMessage { file_name = "a.txt", transfer_status = "SUCCESS" });
                Thread.Sleep(1000);
                FTLogRecord._instance.Close();
                var worker = (Thread)typeof(FTLogRecord).GetField("_workingThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(FTLogRecord._instance);
                return worker.Join(20000);
            }
        }

        [Fact]
        public void AnUnreachableLogServerDoesNotKeepTheLogRunningAfterClose()
        {
            var server = "http://127.0.0.1:" + TransferSession.FreePort() + "/log";
            var urls = new[] { "SessionIdFetchUrl=" + server + "/session", "SessionIdEndUrl=" + server + "/end", "LogApiUrl=" + server + "/records" };
            // Without a session id, the log asks for one first and ends the session at close;
            // with one, it posts the record at once.
            foreach (var session in new[] { "Session_id=", "Session_id=known" })
            {
                var domain = AppDomain.CreateDomain("log", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    var worker = (Worker)domain.CreateInstanceAndUnwrap(typeof(Worker).Assembly.FullName, typeof(Worker).FullName);
                    Assert.True(worker.EndsAfterClose(new[] { session }.Concat(urls).ToArray()), session);
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
