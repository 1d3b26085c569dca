/*
 * Tests for the service's life cycle. One test runs the built program under mono-service in a
 * private copy of the output folder, stops it with a signal, and checks the status lines and the
 * log. The others drive a simulated ATM through the shared ServiceFixture. They check that start
 * keeps asking for the ATM status until the state is accepted before the LC link opens, and that
 * leaving stores the state so the next start can read it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CYSAREX;
using Xunit;

namespace QuareVik.Tests
{
    /// <summary>
    /// Sharing the "service" collection makes xUnit run these tests one at a time over the same
    /// fixture, so each test's Leave/Start calls see the state that earlier tests left.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        readonly ServiceFixture f;
        public ServiceTests(ServiceFixture f) { this.f = f; }

        [Fact]
        public void HostStartsAndStopsTheService()
        {
            // Program.Main in mono-service, as the README starts it, in a copy of the output.
            string dir = Path.Combine(Path.GetTempPath(), "quarevik-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Copying to a fresh folder keeps this host's lock file and logs apart from the
            // fixture's own run in ServiceFixture.Dir.
            foreach (string file in Directory.GetFiles(ServiceFixture.Dir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var output = new StringBuilder();
            var host = new Process
            {
                StartInfo = new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/lock -d:{dir} QuareVik.exe")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true }
            };
            // Output events arrive on another thread, so the builder is locked both here and in
            // the wait predicate.
            host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            host.Start();
            host.BeginOutputReadLine();
            ServiceFixture.Wait(() => { lock (output) return output.ToString().Contains("SetServiceStatus: RUNNING"); });

            // kill with no signal option sends SIGTERM, which mono-service turns into the
            // service's stop path, so STOPPED and "Stop!" should follow.
            Process.Start("kill", host.Id.ToString()).WaitForExit();
            Assert.True(host.WaitForExit(10000));
            Assert.Contains("SetServiceStatus: STOPPED", output.ToString());
            string log = File.ReadAllText(Path.Combine(dir, "logs", "QuareVik.log"));
            Assert.Contains("Start!", log);
            Assert.Contains("Stop!", log);
        }

        [Fact]
        public void AtmStartAsksForStatusUntilTheStateIsAcceptedThenStartsTheLcLink()
        {
            // Leave first so the test begins from a stopped LC link and watches a fresh Atm
            // handshake.
            f.Leave();
            f.Atm = new Atm();
            Assert.Contains("<AutomatName>APP</AutomatName>", f.Atm.Expect(0x01).Payload);
            f.Atm.Answer(0x01, "<VersionData><AutomatName>APP</AutomatName></VersionData>");
            f.Atm.Expect(0x46);
            f.Atm.Answer(0x46, ServiceFixture.Status(1, false));
            // A second status request after the state 1 answer shows that the service keeps
            // polling, and the link must still be down at this point.
            f.Atm.Expect(0x46);
            Assert.False(Lc.Reachable());

            f.Atm.Answer(0x46, ServiceFixture.Status(9, false));
            f.ConnectLc();
            // Once status 9 is answered, the link comes up and reports state code 102.
            Assert.Equal("102", f.Lc.Query("GETSTATUS")["state_code"]);
        }

        [Fact]
        public void AtmLeavingStopsTheLcLinkDropsTheOperationAndStoresTheStateForTheNextStart()
        {
            f.Start();
            Assert.Equal(0, f.Lc.Query("STARTOPENINGTURN", "turn_uuid=5f0c3f52-0000-4000-8000-000000000001").Code);
            f.Atm.Expect(0x4B);

            // Leaving during an opening turn writes AtmStateCode.turn_opening through
            // Helper.WriteXML, which ReadXML then returns.
            f.Leave();
            Assert.True(Helper.ReadXML(typeof(LCLayer.AtmStateCode), out object stored));
            Assert.Equal(LCLayer.AtmStateCode.turn_opening, stored);

            // An open fiscal session with a code that maps to no state keeps the stored one.
            f.Start(63, true, typeof(LCLayer.AtmStateCode));
            // State 3 is the opening state, restored from the stored code.
            Assert.Equal("3", f.Lc.Query("GETSTATUS")["state_code"]);
            // Closing is accepted here even with an empty turn_uuid, and it sends 0x4C to the ATM.
            Assert.Equal(0, f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=").Code);
            f.Atm.Expect(0x4C);
        }
    }
}
