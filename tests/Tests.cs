/*
 * Tests Report and Doctor against the report server's Listen, which each test instance starts on
 * its own free localhost port with a fresh temporary folder, and which Dispose closes again.
 * Report is checked through the JSON files the server writes, read raw by Stored, so the
 * assertions match serialized text exactly. A panel that cannot be reached is made from a port
 * that FreePort has just released, so nothing listens there. Doctor is checked through the events
 * its OnEvent callback receives, in the order they arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LanmeLio.Tests
{
    // Each test runs against its own stand-in report server on a free localhost port.
    public class Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and its
        /// reports never mix with another test's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanmelio-" + Guid.NewGuid().ToString("N"));
        private readonly int port = FreePort();
        private readonly HttpListener server;

        public Tests()
        {
            server = ReportServer.Server.Listen(Panel(port), folder);
        }

        public void Dispose()
        {
            // The listener is closed before the folder is deleted, so the server does not write
            // into a folder that is being removed.
            server.Close();
            Directory.Delete(folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, and Stop releases it so the caller can
            // listen there or use it as a panel that refuses connections.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private static string Panel(int p)
        {
            return "http://localhost:" + p + "/";
        }

        // Wired as MainForm wires it; the events are also collected in the order the window gets them.
        private static Doctor NewDoctor(List<Ev> shown)
        {
            var doc = new Doctor();
            // The lock keeps List.Add calls from overlapping if OnEvent is raised from more than
            // one thread.
            doc.OnEvent = e => { lock (shown) shown.Add(e); };
            doc.OnStatus = s => { };
            return doc;
        }

        private string Stored(string id)
        {
            return File.ReadAllText(Path.Combine(folder, id + ".json"));
        }

        [Fact]
        public void ReportUploadsToTheFirstPanelThatAnswers()
        {
            var rep = new Report();
            var info = new Dictionary<string, object> { { "username", "u1" } };
            // The first panel refuses the connection, so a non-null Id and a null LastError show
            // that Start moved on to the second panel and did not keep the first failure.
            Assert.True(rep.Start(new[] { Panel(FreePort()), Panel(port) }, info));
            Assert.NotNull(rep.Id);
            Assert.Null(rep.LastError);
            rep.Add(new Ev { Step = "network", Status = "ok", Title = "first" });
            Thread.Sleep(1500);
            rep.Add(new Ev { Step = "verdict", Status = "warn", Title = "second", Detail = "d" });
            rep.Finish();
            // Finish is called a second time, and the checks below still expect nothing pending
            // and the report marked finished.
            rep.Finish();

            Assert.Equal(0, rep.Pending);
            string json = Stored(rep.Id);
            // Matching exact text depends on the serializer writing no spaces around the colon and
            // keeping the property names of Ev as they are, for example Title.
            Assert.Contains("\"username\":\"u1\"", json);
            Assert.Contains("\"Title\":\"first\"", json);
            Assert.Contains("\"Title\":\"second\"", json);
            Assert.Contains("\"finished\":true", json);
        }

        [Fact]
        public void ReportStaysLocalWhenNoPanelAnswers()
        {
            var rep = new Report();
            var info = new Dictionary<string, object> { { "device", new Dictionary<string, object> { { "clr", "4.0" } } } };
            // When no panel answers, Start returns false, sets LastError and leaves Id null, yet
            // Add and Finish are still accepted and the report can be rendered as text.
            Assert.False(rep.Start(new[] { Panel(FreePort()) }, info));
            Assert.NotNull(rep.LastError);
            Assert.Null(rep.Id);
            rep.Add(new Ev { Step = "network", Status = "fail", Title = "no gateway", Detail = "why" });
            rep.Finish();

            string text = rep.AsText();
            Assert.Contains("clr: 4.0", text);
            // Carriage returns are removed so the check holds for both line endings. The detail
            // must follow its title on the next line, indented by four spaces.
            Assert.Contains("[fail] no gateway\n    why", text.Replace("\r", ""));
            Assert.Equal(0, rep.Pending);
        }

        [Fact]
        public void FullCheckFindsPanelAndDomain()
        {
            var shown = new List<Ev>();
            var doc = NewDoctor(shown);
            doc.Panels = new[] { Panel(port) };
            // The report is started before RunFull, so the events RunFull raises reach the stored
            // file, where the verdict is then looked for.
            Assert.True(doc.Rep.Start(doc.Panels, new Dictionary<string, object> { { "device", doc.DeviceInfo() } }));
            // The domain is given as host:port, and the domain step is still expected to pass.
            doc.RunFull("localhost:" + port);
            doc.Rep.Finish();

            Assert.Equal("ok", shown.Single(e => e.Step == "panel").Status);
            Assert.Equal("ok", shown.Single(e => e.Step == "domain").Status);
            Assert.Equal("verdict", shown.Last().Step);
            Assert.Contains("\"Step\":\"verdict\"", Stored(doc.Rep.Id));
        }

        [Fact]
        public void FullCheckFailsOnAnUnresolvedDomainAndSkipsAnEmptyOne()
        {
            // A 64-character label is refused by the resolver itself, so no DNS server is asked.
            var shown = new List<Ev>();
            var doc = NewDoctor(shown);
            doc.Panels = new string[0];
            doc.RunFull(new string('x', 64) + ".invalid");
            Assert.Equal("fail", shown.Single(e => e.Step == "domain").Status);
            // The verdict comes last and must fail with a title that mentions DNS.
            Assert.Equal("fail", shown.Last().Status);
            Assert.Contains("DNS", shown.Last().Title);

            shown.Clear();
            doc = NewDoctor(shown);
            doc.Panels = new string[0];
            // An empty domain produces no domain step, and the run still ends with a verdict.
            doc.RunFull("");
            Assert.DoesNotContain(shown, e => e.Step == "domain");
            Assert.Equal("verdict", shown.Last().Step);
        }

        [Fact]
        public void RecordingListsANewConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, FreePort());
            listener.Start();
            using (var client = new TcpClient())
            {
                // The connection is opened before recording starts, and the recording must still
                // list it by its port.
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                var shown = new List<Ev>();
                var doc = NewDoctor(shown);
                doc.RunCapture(2);
                Assert.Contains(shown, e => e.Step == "connection" && e.Title.Contains(":" + ((IPEndPoint)listener.LocalEndpoint).Port));
                Assert.Equal("verdict", shown.Last().Step);
            }
            listener.Stop();
        }

        [Fact]
        public void StopEndsARecordingEarly()
        {
            var doc = NewDoctor(new List<Ev>());
            // Cancel is set after about one second. Because RunCapture(60) must then return within
            // ten seconds, the recording has to check Cancel while it runs.
            new Thread(() => { Thread.Sleep(1000); doc.Cancel = true; }).Start();
            var watch = Stopwatch.StartNew();
            doc.RunCapture(60);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
