/*
 * Collects file transfer log entries from any thread and sends them in batches to a remote logging
 * HTTP API from a single worker thread. Init creates the singleton, whose constructor starts the
 * worker. LogMsg queues entries into a BlockingCollection, and Close cancels a token, after which
 * the worker stops blocking and exits once the queue is empty. The worker requests a log session
 * id while Settings holds none, then posts up to 50 entries per request as a JSON array. After
 * requesting a session id itself, it posts a session end notice before disposing its HttpClient.
 */
using Communications.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Communications.LogRecordAPI
{
    /// <summary>
    /// Payload of one log entry; its property names become the JSON keys of each array element
    /// posted to the log API.
    /// </summary>
    public class FTULogMessage
    {
        public string file_name { get; set; }
        public string file_size { get; set; }
        public string transferred_size { get; set; }
        public string transfer_type { get; set; }
        public string transfer_status { get; set; }
        public ViewerType viewer_type { get; set; }
        public string machine_id { get; set; }
        public string host_name { get; set; }
        public string host_ip { get; set; }
        public string viewer_name { get; set; }
    }

    /// <summary>
    /// Shape of the session fetch reply; only message.log_session_id is read.
    /// </summary>
    public class FTUFetchSessionIdResponse
    {
        public string status { get; set; }

        public int code { get; set; }

        public Message message { get; set; }
    }

    public class Message
    {
        public string log_session_id { get; set; }
    }

    /// <summary>
    /// Parameters of the session id request, sent as the query string of a POST.
    /// </summary>
    public class FTUFetchSessionRequest
    {
        public string connection_type { get; set; }

        public int is_performance_session { get; set; }

        public string viewer_username { get; set; }

        public string host_username { get; set; }

        public string machine_id { get; set; }
        public string host_name { get; set; }

        public string host_ip { get; set; }

        public string viewer_ip { get; set; }

        public int viewer_type { get; set; }

        public string token { get; set; }

        public string ft_log { get; set; }
        public string start_time { get; set; }

        /// <summary>
        /// Every value, numbers included, is turned into a string with Convert.ToString and escaped
        /// with Uri.EscapeDataString, so null fields become empty parameters. host_username fills
        /// both token_owner and host_machine_owner_pt, and viewer_username goes out as username.
        /// The thirteen array items must stay in the order of the thirteen placeholders.
        /// </summary>
        public string ToQueryString()
        {
            return string.Format("connection_type={0}&is_performance_session={1}&username={2}&host_machine_id={3}&host_name={4}&host_public_ip={5}&viewer_ip={6}&viewer_type={7}&token={8}&token_owner={9}&host_machine_owner_pt={10}&ft_log={11}&start_time={12}",
    new object[] { connection_type, is_performance_session, viewer_username, machine_id, host_name, host_ip, viewer_ip, viewer_type, token, host_username, host_username, ft_log, start_time }
        .Select(value => (object)Uri.EscapeDataString(Convert.ToString(value))).ToArray());
        }
    }

    public class FTLogRecord
    {
        /// <summary>
        /// Singleton reference set by Init. Calling Init again replaces it and starts another
        /// worker thread without stopping the first.
        /// </summary>
        public static FTLogRecord _instance = null;
        /// <summary>
        /// Default endpoint template, used when Settings.Instance.LogApiUrl is null; its three
        /// angle-bracket placeholders are replaced for each request.
        /// </summary>
        private static string apiUrl = @"https://logs.example/api/v1/filetransfer/logs?session_id=<file_session_id>&token=<token>&proxy_topic=<proxy_topic>";
        ILog Log = LogManager.GetLogger("FTLogRecord");

        /// <summary>
        /// Queue between LogMsg callers and the worker thread. It is unbounded, so Add does not
        /// block.
        /// </summary>
        BlockingCollection<FTULogMsg> _blockingCollection = new BlockingCollection<FTULogMsg>();
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Set once the worker has requested a session id itself, even if that request failed. It
        /// makes the worker post a session end notice when it exits.
        /// </summary>
        private bool sessionIdNotAvailable;

        private Thread _workingThread;
        private FTLogRecord()
        {
            // ServicePointManager settings are process-wide, so these lines affect other
            // connections in the process as well.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // Close lets the worker finish.
            _workingThread = new Thread(LogMsgThreadFunction);
            _workingThread.Start();
        }

        public static void Init()
        {
            _instance = new FTLogRecord();
        }

        public void Close()
        {
            // Only signals cancellation; it does not wait for the worker to send the remaining
            // entries or the session end notice.
            _cancellationTokenSource.Cancel();
        }

        public void LogMsgThreadFunction()
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("User-Agent", "CalvaBex Windows " + getProductVersion());
            // The worker tests its own thread, which is alive while this code runs, so the loop
            // ends only through the breaks below.
            while (_workingThread.IsAlive)
            {
                try
                {
                    // A session id is requested whenever Settings holds none at the start of an
                    // iteration, which also retries after a failed fetch. host_ip falls back to
                    // LocalIp, and viewer_username to Proxy_topic, when the preferred value is
                    // blank.
                    if (string.IsNullOrWhiteSpace(Settings.Instance.Session_id))
                    {
                        sessionIdNotAvailable = true;
                        using (HttpRequestMessage requestMessage = new HttpRequestMessage())
                        {
                            FTUFetchSessionRequest fTUFetchSessionRequest = new FTUFetchSessionRequest
                            {
                                connection_type = Settings.Instance.ConnectionType,
                                host_ip = !string.IsNullOrWhiteSpace(Settings.Instance.HostIp) ? Settings.Instance.HostIp : Settings.Instance.LocalIp,
                                is_performance_session = 1,
                                host_name = Settings.Instance.LocalMachineName,
                                ft_log = "yes",
                                viewer_ip = Settings.Instance.ViewerIp,
                                machine_id = FTULogMsg.GetHostMachineId(Settings.Instance.HostMachineId),
                                viewer_username = !string.IsNullOrWhiteSpace(Settings.Instance.ViewerProxyTopic) ? Settings.Instance.ViewerProxyTopic : Settings.Instance.Proxy_topic,
                                host_username = Settings.Instance.Proxy_topic,
                                viewer_type = (int)Settings.Instance.ViewerType,
                                token = Settings.Instance.Token
                            };
                            string query = fTUFetchSessionRequest.ToQueryString();
                            // The escaped token is masked as *** in the debug line; with an empty
                            // token the query is logged unchanged.
                            Log.Debug("FetchSessionId||" + (string.IsNullOrEmpty(fTUFetchSessionRequest.token) ? query : query.Replace("token=" + Uri.EscapeDataString(fTUFetchSessionRequest.token), "token=***")));
                            requestMessage.Version = HttpVersion.Version11;
                            requestMessage.RequestUri = new Uri(Settings.Instance.SessionIdFetchUrl + "?" + query);
                            requestMessage.Method = HttpMethod.Post;
                            var requestMessage_Task = client.SendAsync(requestMessage);
                            // Waits at most five seconds. An unfinished request, a failed status
                            // or a reply without message.log_session_id leaves Session_id empty,
                            // so the next iteration asks again.
                            requestMessage_Task.Wait(5000);
                            if (requestMessage_Task.IsCompleted && requestMessage_Task.Result.IsSuccessStatusCode)
                            {
                                var result = requestMessage_Task.Result.Content.ReadAsStringAsync();
                                result.Wait(5000);
                                var fTUFetchSessionIdResponse = JsonConvert.DeserializeObject<FTUFetchSessionIdResponse>(result.Result);
                                if (fTUFetchSessionIdResponse != null && fTUFetchSessionIdResponse.message != null && fTUFetchSessionIdResponse.message.log_session_id != null)
                                {
                                    Settings.Instance.Session_id = fTUFetchSessionIdResponse.message.log_session_id;
                                }
                            }
                            Log.Debug("FetchSessionId|" + (requestMessage_Task.IsCompleted ? requestMessage_Task.Result.StatusCode.ToString() : "timeout"));
                        }
                    }
                    List<FTULogMessage> list = new List<FTULogMessage>();
                    // Before cancellation, Take blocks until an entry arrives and throws
                    // OperationCanceledException on Close, which ends the loop. After cancellation
                    // an empty queue ends the loop, while queued entries are still gathered below.
                    if (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        var msg = _blockingCollection.Take(_cancellationTokenSource.Token);
                        list.Add(msg.FTULogMessage);
                    }
                    else
                    {
                        if (_blockingCollection.Count == 0)
                        {
                            break;
                        }
                    }
                    // Tops the batch up without blocking to at most 50 entries; e.g. 120 queued
                    // entries go out as requests of 50, 50 and 20.
                    while (list.Count < 50 && _blockingCollection.TryTake(out FTULogMsg msg))
                    {
                        list.Add(msg.FTULogMessage);
                    }
                    string jsonStr = JsonConvert.SerializeObject(list);
                    Log.Debug("LogAsync|" + Settings.Instance.Session_id + "|" + jsonStr);
                    // The same batch is retried every five seconds only when sending throws, and a
                    // completed request is not retried whatever its status. Once Close is called
                    // the wait returns at once, and the failed batch is dropped.
                    while (true)
                    {
                        try
                        {
                            string url = Settings.Instance.LogApiUrl ?? apiUrl;
                            // The current Session_id goes into the endpoint as is. The token slot
                            // takes ViewerToken, or Token when it is blank, and the topic slot
                            // takes ViewerProxyTopic, or Proxy_topic; both are escaped and become
                            // empty when null.
                            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url.Replace("<file_session_id>", Settings.Instance.Session_id).Replace("<token>", Uri.EscapeDataString((!string.IsNullOrWhiteSpace(Settings.Instance.ViewerToken) ? Settings.Instance.ViewerToken : Settings.Instance.Token) ?? "")).Replace("<proxy_topic>", Uri.EscapeDataString((!string.IsNullOrWhiteSpace(Settings.Instance.ViewerProxyTopic) ? Settings.Instance.ViewerProxyTopic : Settings.Instance.Proxy_topic) ?? ""))))
                            {
                                requestMessage.Version = HttpVersion.Version11;
                                requestMessage.Content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                                var requestMessage_Task = client.SendAsync(requestMessage);
                                requestMessage_Task.Wait(5000);
                                Log.Debug("LogAsync|" + requestMessage_Task.Result.StatusCode.ToString() + "|" + Settings.Instance.Session_id + "|" + jsonStr);
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("LogAsync|" + ex.Message, ex);
                            if (_cancellationTokenSource.Token.WaitHandle.WaitOne(5000))
                                break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Warn("Exit LogMsgThreadFunction");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("LogAsync|" + ex.Message, ex);
                    // Any other error, such as one during the session fetch, pauses five seconds
                    // before the next iteration, or ends the loop if Close is called during the
                    // wait.
                    if (_cancellationTokenSource.Token.WaitHandle.WaitOne(5000))
                        break;
                }
            }
            // The end notice carries the current Session_id and the end time in UTC, and the flag
            // is cleared once the request has been made.
            if (sessionIdNotAvailable)
            {
                try
                {
                    using (HttpRequestMessage requestMessage = new HttpRequestMessage())
                    {
                        Log.Debug("SessionEnd||" + Settings.Instance.Session_id);
                        requestMessage.Version = HttpVersion.Version11;
                        requestMessage.RequestUri = new Uri(Settings.Instance.SessionIdEndUrl + $"?log_session_id={Settings.Instance.Session_id}" +
                            $"&token={Uri.EscapeDataString(Settings.Instance.Token ?? "")}" +
                            $"&token_owner={Uri.EscapeDataString(Settings.Instance.Proxy_topic ?? "")}" +
                            $"&host_machine_id={Uri.EscapeDataString(FTULogMsg.GetHostMachineId(Settings.Instance.HostMachineId))}" +
                            $"&end_time={DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")}");
                        requestMessage.Method = HttpMethod.Post;
                        var requestMessage_Task = client.SendAsync(requestMessage);
                        requestMessage_Task.Wait(5000);
                        if (requestMessage_Task.IsCompleted && requestMessage_Task.Result.IsSuccessStatusCode)
                        {
                            requestMessage_Task.Result.Content.ReadAsStringAsync().Wait(5000);
                        }
                        Log.Debug("SessionEnd|" + requestMessage_Task.Result.StatusCode.ToString());
                        sessionIdNotAvailable = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("SessionEnd|" + ex.Message, ex);
                }
            }
            client.Dispose();
        }

        /// <summary>
        /// Building FTULogMsg runs resetValues on the caller's thread, which edits the passed
        /// FTULogMessage in place before it is queued.
        /// </summary>
        public void LogMsg(string sessionId, string token, string proxyTopic, FTULogMessage fTULogMessage)
        {
            FTULogMsg fTULogMsg = new FTULogMsg(sessionId, token, proxyTopic, fTULogMessage);
            _blockingCollection.Add(fTULogMsg);
        }

        /// <summary>
        /// Returns the executing assembly's file version for the User-Agent header, or an empty
        /// string when it cannot be read.
        /// </summary>
        private string getProductVersion()
        {
            string result = string.Empty;
            try
            {
                result = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception)
            {
            }
            return result;
        }
    }

    /// <summary>
    /// Queue item that wraps one FTULogMessage together with the session values passed to LogMsg.
    /// </summary>
    class FTULogMsg
    {
        private string sessionId;
        private string token;
        private string proxyTopic;
        private FTULogMessage fTULogMessage;

        public FTULogMsg(string sessionId, string token, string proxyTopic, FTULogMessage fTULogMessage)
        {
            this.sessionId = sessionId;
            this.token = token;
            this.proxyTopic = proxyTopic;
            this.fTULogMessage = resetValues(fTULogMessage);
        }

        public string SessionId { get => sessionId; set => sessionId = value; }

        public string Token { get => token; set => token = value; }

        public string ProxyTopic { get => proxyTopic; set => proxyTopic = value; }

        public FTULogMessage FTULogMessage
        {
            get => fTULogMessage; set => fTULogMessage = value;
        }

        /// <summary>
        /// The steps run in order inside one try, so an exception skips the later ones and the
        /// object is returned as far as it was changed; a null argument comes back as null. A
        /// file_name naming an existing file is cut to its file name, e.g. C:\data\report.pdf
        /// becomes report.pdf; any other name is kept.
        /// </summary>
        private FTULogMessage resetValues(FTULogMessage fTULogMessage)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Settings.Instance.HostIp))
                {
                    fTULogMessage.host_ip = Settings.Instance.HostIp;
                }
                fTULogMessage.file_name = isValidFilePath(fTULogMessage.file_name) ? Path.GetFileName(fTULogMessage.file_name) : fTULogMessage.file_name;
                fTULogMessage.machine_id = GetHostMachineId(fTULogMessage.machine_id);
            }
            catch { }
            return fTULogMessage;
        }

        /// <summary>
        /// Returns the text between the first PH_ and the next _PV_ after it, e.g. PH_ABC123_PV_9
        /// gives ABC123. Without both markers the input is returned unchanged, and a null argument
        /// throws NullReferenceException.
        /// </summary>
        public static string GetHostMachineId(string machineId)
        {
            int prefixPos = machineId.IndexOf("PH_");
            int pos1 = prefixPos + "PH_".Length;
            int pos2 = prefixPos >= 0 ? machineId.IndexOf("_PV_", pos1) : -1;
            if (prefixPos >= 0 && pos2 >= 0)
            {
                return machineId.Substring(pos1, pos2 - pos1);
            }
            return machineId;
        }

        /// <summary>
        /// A path that File.Exists rejects, or that makes it throw, counts as not a file.
        /// </summary>
        private bool isValidFilePath(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch { }
            return false;
        }
    }
}
