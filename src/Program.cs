/*
 * Diagnoses why a tunnelled network link is failing by checking adapters, the tunnel and TCP
 * reachability of report servers and a chosen host, and by recording live connections while the
 * user starts a game. Doctor runs these checks and turns each outcome into an Ev through Emit,
 * which stores it in Report, counts fails and warnings for Verdict, and passes it to the window.
 * Report can upload events to the first report server that issues a code, from a background thread
 * that sends a batch about once a second until Finish. During a recording, EtwNet runs a kernel
 * trace session whose native callback adds up packets, bytes and retransmits per process and
 * destination. Once the session is stopped, Doctor reads those totals through Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace LanmeLio
{
    /// <summary>
    /// ETW process-flow layer — the live "who is hitting", without netstat races.
    /// Kernel-Network provider: TCP send/connect/retransmit + UDP send events per
    /// destination, owned by a real PID, with bytes.
    /// Needs admin and an x64 process (record sizes are x64 native);
    /// everything degrades silently otherwise.
    /// </summary>
    public class EtwNet
    {
        /// <summary>
        /// The name is fixed so that Start can find and stop a session with the same name left over
        /// from an earlier run.
        /// </summary>
        private const string SessionName = "DORSADEX-Doctor-Net";
        private static readonly Guid KernelNetwork = new Guid("7DD42A49-5329-4832-8DFD-43D979153A88");

        /// <summary>
        /// Running totals for one process, protocol and destination, built and updated only inside
        /// OnEvent while Flows is locked.
        /// </summary>
        public class Flow
        {
            public int Pid;
            public string Proto;
            public string Ip;
            public int Port;
            public long Pkts, Bytes, Retrans;
            public DateTime First, Last;
        }
        /// <summary>
        /// Keyed by "pid|proto|ip:port" and written from the trace pump's callback thread, so all
        /// access locks on this dictionary itself.
        /// </summary>
        public readonly Dictionary<string, Flow> Flows = new Dictionary<string, Flow>();
        public string Error;
        /// <summary>
        /// Counts every TCP or UDP event that passed the filters, including events for new keys
        /// that were dropped because of the size cap.
        /// </summary>
        public long Events;

        ulong session, trace;
        IntPtr props = IntPtr.Zero, logfile = IntPtr.Zero;
        Thread pump;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable, so the garbage collector cannot free
        /// it while native code still calls the function pointer.
        /// </summary>
        EventRecordCallback cb;
        int myPid = Process.GetCurrentProcess().Id;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void EventRecordCallback(IntPtr rec);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int StartTraceW(out ulong h, string name, IntPtr props);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int ControlTraceW(ulong h, string name, IntPtr props, uint code);
        [DllImport("advapi32.dll")]
        static extern int EnableTraceEx2(ulong h, ref Guid provider, uint ctl, byte level, ulong any, ulong all, uint timeout, IntPtr p);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ulong OpenTraceW(IntPtr logfile);
        [DllImport("advapi32.dll")]
        static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        static extern int CloseTrace(ulong h);

        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // EVENT_TRACE_PROPERTIES: fixed fields up to LoggerThreadId take 104 bytes, then the two name offsets, then the names.
        IntPtr NewProps()
        {
            // On x64 this is 104 + 8 + 8 = 120 and the block is 2168 bytes. The log-file-name
            // offset points at 120 + 1024 and the logger-name offset at 120, so each name gets a
            // 1024-byte zeroed slot.
            int namesOff = 104 + IntPtr.Size + 8;
            int size = namesOff + 2048;
            IntPtr p = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, size);                 // Wnode.BufferSize
            Marshal.WriteInt32(p, 40, 1);                   // Wnode.ClientContext = QPC clock
            Marshal.WriteInt32(p, 44, 0x00020000);          // Wnode.Flags = WNODE_FLAG_TRACED_GUID
            Marshal.WriteInt32(p, 48, 64);                  // BufferSize
            Marshal.WriteInt32(p, 64, 256);                 // LogFileMode = EVENT_TRACE_REAL_TIME_MODE
            Marshal.WriteInt32(p, 68, 1);                   // FlushTimer
            Marshal.WriteInt32(p, 104 + IntPtr.Size, namesOff + 1024);
            Marshal.WriteInt32(p, 104 + IntPtr.Size + 4, namesOff);
            return p;
        }

        public bool Start()
        {
            // Both the record offsets read in OnEvent and the structure layouts built here assume
            // 64-bit pointers. A 32-bit process therefore stops here and Error says why.
            if (IntPtr.Size != 8) { Error = "32-bit"; return false; }
            if (!IsAdmin()) { Error = "not admin"; return false; }
            try
            {
                props = NewProps();
                int rc = StartTraceW(out session, SessionName, props);
                // The leftover session is stopped by name using a fresh properties block (control
                // code 1 is the standard stop code). Start is then retried once with the original
                // block.
                if (rc == 183)           // already exists (crashed run) — reclaim
                {
                    IntPtr q = NewProps();
                    ControlTraceW(0, SessionName, q, 1);
                    Marshal.FreeHGlobal(q);
                    rc = StartTraceW(out session, SessionName, props);
                }
                if (rc != 0) { Error = "StartTrace " + rc; return false; }

                Guid g = KernelNetwork;
                rc = EnableTraceEx2(session, ref g, 1, 5, 0x30 /*TCP+UDP*/, 0, 0, IntPtr.Zero);
                if (rc != 0) { Error = "EnableTrace " + rc; Stop(); return false; }

                // EVENT_TRACE_LOGFILE (x64 = 448 bytes)
                logfile = Marshal.AllocHGlobal(448);
                // The structure is zeroed so that every field not written below reads as zero or
                // null. The logger-name string allocated next is freed by Stop, which reads it
                // back from offset 8.
                for (int i = 0; i < 448; i++) Marshal.WriteByte(logfile, i, 0);
                Marshal.WriteIntPtr(logfile, 8, Marshal.StringToHGlobalUni(SessionName)); // LoggerName
                Marshal.WriteInt32(logfile, 28, (int)(0x10000000u | 0x00000100u));        // PROCESS_TRACE_MODE_EVENT_RECORD|REAL_TIME
                cb = OnEvent;
                Marshal.WriteIntPtr(logfile, 424, Marshal.GetFunctionPointerForDelegate(cb)); // EventRecordCallback
                // OpenTraceW signals failure with all bits set. In that case Stop releases the
                // session that was already started.
                trace = OpenTraceW(logfile);
                if (trace == ulong.MaxValue) { Error = "OpenTrace " + Marshal.GetLastWin32Error(); Stop(); return false; }

                // ProcessTrace blocks and delivers events to OnEvent on this thread until the
                // session is stopped or the trace is closed. The thread is a background thread, so
                // it cannot keep the process alive.
                pump = new Thread(() => { try { ProcessTrace(new[] { trace }, 1, IntPtr.Zero, IntPtr.Zero); } catch { } });
                pump.IsBackground = true;
                pump.Start();
                return true;
            }
            catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; return false; }
        }

        static int Port(IntPtr p, int off)     // event port: big-endian in the low word
        {
            // The two bytes are swapped. For example, memory bytes 0x1F 0x90 read as 0x901F and
            // become 0x1F90, which is port 8080.
            int v = (ushort)Marshal.ReadInt16(p, off);
            return ((v & 0xff) << 8) | (v >> 8);
        }

        void OnEvent(IntPtr rec)
        {
            try
            {
                byte[] prov = new byte[16];
                Marshal.Copy(IntPtr.Add(rec, 24), prov, 0, 16);
                // The callback receives every event in the real-time session, so records from any
                // other provider are ignored before fields are read.
                if (new Guid(prov) != KernelNetwork) return;               // EVENT_HEADER.ProviderId
                int eventId = (ushort)Marshal.ReadInt16(rec, 40);          // EVENT_HEADER.EventDescriptor.Id
                int userLen = (ushort)Marshal.ReadInt16(rec, 86);          // EVENT_RECORD.UserDataLength
                IntPtr data = Marshal.ReadIntPtr(rec, 96);                 // UserData
                switch (eventId)
                {
                    case 10: case 12: case 14: case 42: break;             // send connect retrans udp-send
                    default: return;
                }
                // The payload must hold at least the PID, size, address and port, which occupy
                // bytes 0 through 17. Short or empty records are skipped.
                if (userLen < 20 || data == IntPtr.Zero) return;
                int pid = Marshal.ReadInt32(data, 0);
                // The tool's own traffic is left out, and so is traffic attributed to PID 0 or PID
                // 4.
                if (pid == myPid || pid == 0 || pid == 4) return;
                long size = (uint)Marshal.ReadInt32(data, 4);
                var daddr = new IPAddress((uint)Marshal.ReadInt32(data, 8));
                int dport = Port(data, 16);
                string proto = eventId == 42 ? "udp" : "tcp";
                string key = pid + "|" + proto + "|" + daddr + ":" + dport;
                lock (Flows)
                {
                    Events++;
                    Flow f;
                    if (!Flows.TryGetValue(key, out f))
                    {
                        // This check runs before adding, so the map can grow to 20001 entries.
                        // After that, new destinations are ignored while existing flows keep
                        // updating.
                        if (Flows.Count > 20000) return;
                        Flows[key] = f = new Flow { Pid = pid, Proto = proto, Ip = daddr.ToString(), Port = dport, First = DateTime.UtcNow };
                    }
                    f.Last = DateTime.UtcNow;
                    // A retransmit only increments Retrans. Connect events (12) add a packet
                    // without bytes. Send and UDP-send events (10, 42) add a packet and the
                    // payload size.
                    if (eventId == 14) f.Retrans++;
                    else if (eventId != 12) { f.Pkts++; f.Bytes += size; }
                    else f.Pkts++;
                }
            }
            catch { }
        }

        public List<Flow> Snapshot()
        {
            // The copied list is taken under the lock, but it holds the same Flow objects.
            // RunCapture calls it only after Stop, once updates have ended.
            lock (Flows) return Flows.Values.ToList();
        }

        public void Stop()
        {
            try
            {
                // The session is stopped first, which makes ProcessTrace return on the pump
                // thread. After that the trace handle is closed, and each handle is reset so a
                // second call skips it.
                if (session != 0 && props != IntPtr.Zero) { ControlTraceW(session, null, props, 1); session = 0; }
                if (trace != 0 && trace != ulong.MaxValue) { CloseTrace(trace); trace = 0; }
                // The pump gets up to three seconds to exit before the memory it may still use is
                // freed.
                if (pump != null) pump.Join(3000);
                // The native blocks Start allocated are freed here, and zeroed so a repeated Stop
                // skips them.
                if (logfile != IntPtr.Zero) { Marshal.FreeHGlobal(Marshal.ReadIntPtr(logfile, 8)); Marshal.FreeHGlobal(logfile); logfile = IntPtr.Zero; }
                if (props != IntPtr.Zero) { Marshal.FreeHGlobal(props); props = IntPtr.Zero; }
            }
            catch { }
        }
    }

    /// <summary>One finding: Status is "ok", "fail" or "warn"; anything else shows as info.</summary>
    public class Ev
    {
        public string Step;
        public string Status;
        public string Title;
        public string Detail;
    }

    /// <summary>
    /// The report: every event is kept for the text form and, once a report server has issued
    /// a code, queued for the background sender that uploads it about once a second.
    /// </summary>
    public class Report
    {
        public string Id;
        public string LastError;
        private string panel;
        private Dictionary<string, object> info = new Dictionary<string, object>();
        /// <summary>
        /// all keeps every event for AsText. queue holds only events not yet uploaded, and Flush
        /// removes them after a successful post.
        /// </summary>
        private readonly List<Ev> all = new List<Ev>();
        private readonly List<Ev> queue = new List<Ev>();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Thread sender;
        /// <summary>
        /// Set to 1 by the first call to Finish, so later calls return at once.
        /// </summary>
        private int finished;

        public int Pending
        {
            get { lock (queue) return queue.Count; }
        }

        /// <summary>
        /// Report servers are tried in order, and the first one that answers with an "id" is used
        /// for the whole run. If none does, the method returns false, LastError holds the last
        /// failure, and events are kept only locally.
        /// </summary>
        public bool Start(string[] panels, Dictionary<string, object> info)
        {
            this.info = info;
            foreach (var p in panels)
            {
                try
                {
                    var r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Post(p + "api/doctor/start", info));
                    object id;
                    if (r == null || !r.TryGetValue("id", out id) || id == null) { LastError = p + ": no id"; continue; }
                    panel = p;
                    Id = id.ToString();
                    LastError = null;
                    // The sender flushes after every one-second wait until stop is set. WaitOne
                    // returns true then, which ends the loop.
                    sender = new Thread(() => { while (!stop.WaitOne(1000)) Flush(); }) { IsBackground = true };
                    sender.Start();
                    return true;
                }
                catch (Exception e) { LastError = p + ": " + e.Message; }
            }
            return false;
        }

        public void Add(Ev e)
        {
            lock (all) all.Add(e);
            // Events added before a server has issued a code are never queued, so they appear only
            // in the text report.
            if (Id != null) lock (queue) queue.Add(e);
        }

        public void Finish()
        {
            // Closing the window and the worker's end may both call this.
            if (Interlocked.Exchange(ref finished, 1) == 1 || Id == null) return;
            // The sender is stopped and joined before the final Flush, so two flushes never post
            // the same batch at once.
            stop.Set();
            sender.Join();
            Flush();
            try { Post(panel + "api/doctor/" + Id + "/finish", new Dictionary<string, object>()); }
            catch (Exception e) { LastError = e.Message; }
        }

        // Only the sender, or Finish once the sender has ended, calls this; Add only appends,
        // so the first batch.Length items are still the ones sent.
        private void Flush()
        {
            Ev[] batch;
            // The batch is copied under the lock and posted outside it, so Add is not blocked
            // during the network call.
            lock (queue) batch = queue.ToArray();
            if (batch.Length == 0) return;
            try
            {
                Post(panel + "api/doctor/" + Id + "/events", batch);
                // The batch is removed only after a successful post. On failure it stays queued
                // and is sent again with any newer events on the next tick.
                lock (queue) queue.RemoveRange(0, batch.Length);
                LastError = null;
            }
            catch (Exception e) { LastError = e.Message; }
        }

        private static string Post(string url, object body)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // Each request can wait up to five seconds on connect and on the stream. Failures
            // surface as exceptions, which the callers turn into LastError.
            req.Timeout = req.ReadWriteTimeout = 5000;
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        public string AsText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("کد گزارش: " + (Id ?? "-"));
            foreach (var kv in info)
            {
                var d = kv.Value as Dictionary<string, object>;
                // A nested dictionary prints its key alone, then one indented line per entry. For
                // example, {"device": {"os": "X"}} gives "device: " followed by "    os: X".
                sb.AppendLine(kv.Key + ": " + (d == null ? kv.Value : ""));
                if (d != null)
                    foreach (var x in d) sb.AppendLine("    " + x.Key + ": " + x.Value);
            }
            sb.AppendLine();
            lock (all)
                foreach (var e in all)
                {
                    sb.AppendLine("[" + e.Status + "] " + e.Title);
                    if (!string.IsNullOrEmpty(e.Detail)) sb.AppendLine("    " + e.Detail);
                }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The checks. Every finding goes through Emit, into the report and to the window; progress
    /// text goes to OnStatus. Cancel is polled between steps and once a second while recording.
    /// </summary>
    public class Doctor
    {
        /// <summary>
        /// Marked volatile because the window sets it while a worker thread polls it between steps.
        /// </summary>
        public volatile bool Cancel;
        public readonly Report Rep = new Report();
        public Action<Ev> OnEvent;
        public Action<string> OnStatus;
        public string[] Panels = (ConfigurationManager.AppSettings["Panels"] ?? "")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        private readonly List<string> fails = new List<string>();
        private readonly List<string> warns = new List<string>();

        public Dictionary<string, object> DeviceInfo()
        {
            var d = new Dictionary<string, object>();
            d["os"] = Environment.OSVersion.ToString();
            d["x64"] = Environment.Is64BitProcess;
            d["admin"] = EtwNet.IsAdmin();
            d["clr"] = Environment.Version.ToString();
            return d;
        }

        /// <summary>
        /// OnEvent is called without a null check, so it must be assigned before any run, and the
        /// same holds for OnStatus.
        /// </summary>
        private void Emit(string step, string status, string title, string detail)
        {
            var e = new Ev { Step = step, Status = status, Title = title, Detail = detail };
            if (status == "fail") fails.Add(title);
            if (status == "warn") warns.Add(title);
            Rep.Add(e);
            OnEvent(e);
        }

        public void RunFull(string host)
        {
            OnStatus("بررسی شبکه...");
            // Only adapters that are up are considered, both for the gateway test and for the
            // tunnel test below.
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).ToList();
            // Only the interface table is read; nothing is sent to the gateway.
            var gw = up.Where(n => n.GetIPProperties().GatewayAddresses.Count > 0).Select(n => n.Name).ToList();
            if (gw.Count > 0) Emit("network", "ok", "شبکه وصل است", string.Join(", ", gw));
            else Emit("network", "fail", "هیچ کارت شبکه\u200Cای با گیت\u200Cوی وصل نیست", null);
            if (Cancel) return;

            // The same lower-cased name and description test that Route.Via uses decides whether
            // an adapter counts as the tunnel. A missing tunnel is only a warning.
            var wg = up.Where(n => Route.IsTunnel((n.Name + " " + n.Description).ToLowerInvariant())).Select(n => n.Name).ToList();
            if (wg.Count > 0) Emit("tunnel", "ok", "تونل وصل است", string.Join(", ", wg));
            else Emit("tunnel", "warn", "تونل وصل نیست", "هیچ کارت شبکه\u200Cای برای تونل پیدا نشد.");

            foreach (var p in Panels)
            {
                if (Cancel) return;
                var u = new Uri(p);
                // Each report server is probed on the host and port of its URL. For an https URL
                // with no port, Uri gives 443.
                Probe("panel", "سرور گزارش", u.Host, u.Port);
            }
            if (Cancel) return;
            if (!string.IsNullOrEmpty(host))
            {
                // MainForm keeps a port written after ':'; without one the domain is tried on 443.
                var parts = host.Split(':');
                int port;
                // For example, "host:8443" is probed on port 8443. Plain "host" and "host:abc"
                // both fall back to 443.
                if (parts.Length < 2 || !int.TryParse(parts[1], out port)) port = 443;
                Probe("domain", "دامنه", parts[0], port);
                if (Cancel) return;
            }
            // Verdict is emitted only when the run was not cancelled, because each Cancel check
            // returns before reaching it.
            Verdict();
        }

        private void Probe(string step, string what, string host, int port)
        {
            OnStatus("بررسی " + what + " " + host + "...");
            IPAddress ip;
            // Only the first resolved address is probed. A resolution error or an empty result
            // ends up here as a DNS failure.
            try { ip = Dns.GetHostAddresses(host)[0]; }
            catch (Exception e)
            {
                Emit(step, "fail", "نام " + host + " پیدا نشد (DNS)", e.Message);
                return;
            }
            string via = Route.Via(ip.ToString());
            string ping;
            // Many servers drop ping, so its answer is shown but never counts as a fail.
            try
            {
                var r = new Ping().Send(ip, 2000);
                ping = r.Status == IPStatus.Success ? r.RoundtripTime + " ms" : "بی\u200Cپاسخ";
            }
            catch { ping = "بی\u200Cپاسخ"; }
            bool ok;
            using (var c = new TcpClient(ip.AddressFamily))
            {
                // Success needs both the connect to finish within four seconds and the socket to
                // be connected. A refused connection completes the wait but leaves Connected
                // false.
                try { ok = c.BeginConnect(ip, port, null, null).AsyncWaitHandle.WaitOne(4000) && c.Connected; }
                catch { ok = false; }
            }
            string detail = ip + ":" + port + "   ·   مسیر: " + (via ?? "نامشخص") + "   ·   پینگ: " + ping;
            if (ok) Emit(step, "ok", what + " " + host + " در دسترس است", detail);
            else Emit(step, "fail", what + " " + host + " روی پورت " + port + " وصل نشد", detail);
        }

        public void RunCapture(int secs)
        {
            var etw = new EtwNet();
            // Without the trace, the per-second TCP polling below still runs, so a failed start is
            // only reported as a warning.
            if (!etw.Start())
                Emit("etw", "warn", "UDP بازی فقط وقتی برنامه با دسترسی ادمین اجرا شود دیده می\u200Cشود", etw.Error);
            var seen = new HashSet<string>();
            // One iteration per second, stopping early when Cancel is set. The ETW session is
            // stopped afterwards either way.
            for (int left = secs; left > 0 && !Cancel; left--)
            {
                OnStatus("در حال ضبط: " + left + " ثانیه مانده. همین حالا وارد بازی شوید.");
                foreach (var c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    // Only established connections are reported, and each remote endpoint only the
                    // first time it is seen during the recording.
                    if (c.State != TcpState.Established || !seen.Add(c.RemoteEndPoint.ToString())) continue;
                    string via = Route.Via(c.RemoteEndPoint.Address.ToString());
                    // A direct route bypasses the tunnel.
                    Emit("connection", via == "direct" ? "warn" : "info", "اتصال به " + c.RemoteEndPoint, "مسیر: " + (via ?? "نامشخص"));
                }
                Thread.Sleep(1000);
            }
            // The trace is stopped before reading its totals, so Snapshot sees final counts.
            etw.Stop();
            var flows = etw.Snapshot();
            foreach (var f in flows)
            {
                string name;
                // A process that has already exited cannot be looked up, so its PID is shown in
                // place of its name.
                try { name = Process.GetProcessById(f.Pid).ProcessName; }
                catch { name = f.Pid.ToString(); }
                string via = Route.Via(f.Ip);
                // A flow is flagged when it bypasses the tunnel or needed any retransmit.
                // Otherwise it is reported as info.
                Emit("flow", via == "direct" || f.Retrans > 0 ? "warn" : "info",
                    name + "  " + f.Proto + "  " + f.Ip + ":" + f.Port,
                    "بسته: " + f.Pkts + "   ·   بایت: " + f.Bytes + "   ·   ارسال دوباره: " + f.Retrans + "   ·   مسیر: " + (via ?? "نامشخص"));
            }
            // This is a failure only when neither the TCP polling nor the trace saw a single
            // connection.
            if (seen.Count == 0 && flows.Count == 0) Emit("capture", "fail", "هیچ اتصالی دیده نشد", null);
            Verdict();
        }

        private void Verdict()
        {
            // Any fail outranks all warnings, and the verdict lists every fail or warning title
            // collected by Emit.
            if (fails.Count > 0) Emit("verdict", "fail", "مشکل: " + string.Join("، ", fails), null);
            else if (warns.Count > 0) Emit("verdict", "warn", "هشدار: " + string.Join("، ", warns), null);
            else Emit("verdict", "ok", "مشکلی پیدا نشد",
                "اگر ورود به بازی هنوز مشکل دارد، «ضبط هنگام ورود به بازی» را بزنید و همان لحظه وارد بازی شوید.");
        }
    }
}
