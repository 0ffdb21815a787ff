/*
 * Runs the PlcDevice program as a separate mono process on two free ports and drives MeltaVik's
 * comm hub against it through a ModelLink. Each test sends a config of blocks, then waits on the
 * hub's state, problems, data and browse ops until their predicates match. Values are changed from
 * both sides: on the device's standard input, and through write ops from the model. The device's
 * own standard output is collected so a test can check which ADS sum commands it was asked to
 * answer.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeltaVik.Standalone.Comm;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeltaVik.Tests {
    public class AdsTwinLinkTests {
        /// <summary>The PLC device stand-in on free ports, as its README command starts it.</summary>
        sealed class Device : IDisposable {
            public readonly int Ads = Net.FreePort(), Ws = Net.FreePort();
            readonly Process p;
            /// <summary>What the device said on its standard output.</summary>
            public readonly ConcurrentQueue<string> Said = new ConcurrentQueue<string>();
            public Device() {
                // The variables and their order here are the ones both tests expect: MAIN.Speed
                // before MAIN.Run, then GVL.Count. The device lists them in command-line order.
                p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(PlayerTests.Bin, "..", "PlcDevice", "PlcDevice.exe") + "\" --ads " + Ads + " --ws " + Ws + " MAIN.Speed:REAL MAIN.Run:BOOL GVL.Count:DINT")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                p.OutputDataReceived += (s, e) => { if (e.Data != null) Said.Enqueue(e.Data); };
                p.BeginOutputReadLine();
                // The device prints this line only after both listeners have started. Waiting up
                // to 20 s for it keeps the hub from connecting before the ports are open.
                Assert.True(SpinWait.SpinUntil(() => Said.Any(l => l.StartsWith("PlcDevice: ADS on")), 20000));
            }
            public void Set(string name, string value) {
                p.StandardInput.WriteLine("set " + name + " " + value); p.StandardInput.Flush();
                // The device echoes "NAME = VALUE" with the raw value text after storing it and
                // pushing var.update events. The value must therefore be passed exactly as it
                // should be echoed; for example, "-42" is matched as "GVL.Count = -42".
                Assert.True(SpinWait.SpinUntil(() => Said.Contains(name + " = " + value), 5000));
            }
            /// <summary>
            /// Kill can throw when the process has already exited, and that failure is ignored.
            /// </summary>
            public void Dispose() { try { p.Kill(); } catch (Exception) { } }
        }

        [Fact]
        public void AdsReadsWritesBrowsesAndPeeks() {
            using (var dev = new Device())
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // The value is set before the config is sent, so the data op for count can only
                // show -42 once the ADS block has read it from the device.
                dev.Set("GVL.Count", "-42");
                m.Send(ModelLink.Config(new JArray(ModelLink.Block("A", "ADS", "127.0.0.1:" + dev.Ads, new { options = "port=851", signals = new JArray(
                    ModelLink.Sig("speed", "MAIN.Speed", "REAL"), ModelLink.Sig("run", "MAIN.Run", "BOOL"), ModelLink.Sig("count", "GVL.Count", "DINT"), ModelLink.Sig("nope", "MAIN.Nope", "REAL"),
                    ModelLink.Sig("setSpeed", "MAIN.Speed", "REAL", "write"), ModelLink.Sig("setRun", "MAIN.Run", "BOOL", "write")) }))));
                m.Op("state", "A", o => (string)o["state"] == "connected");
                // MAIN.Nope is not one of the device's variables, so its handle request gets
                // 0x710. The problem reported for the nope signal must carry that code.
                Assert.Contains("0x710", (string)m.Op("problems", "A", o => o["p"]["nope"] != null)["p"]["nope"]);
                m.Op("data", "A", o => (double)o["d"]["count"] == -42);
                m.Send(new JObject { ["op"] = "write", ["b"] = "A", ["d"] = new JObject { ["setSpeed"] = 12.5, ["setRun"] = true } });
                // setSpeed and setRun write the same variables that speed and run read. The data
                // op shows the written values only after they reach the device and are read back.
                m.Op("data", "A", o => (double)o["d"]["speed"] == 12.5 && (bool)o["d"]["run"]);
                m.Send(new JObject { ["op"] = "browse", ["b"] = "A", ["id"] = 1, ["path"] = "" });
                Assert.Equal(new[] { "GVL", "MAIN" }, m.Op("browse", "A", o => (int)o["id"] == 1)["items"].Select(x => (string)x["name"]).ToArray());
                m.Send(new JObject { ["op"] = "browse", ["b"] = "A", ["id"] = 2, ["path"] = "MAIN" });
                Assert.Equal(new[] { "Run BOOL", "Speed REAL" }, m.Op("browse", "A", o => (int)o["id"] == 2)["items"].Select(x => x["name"] + " " + x["type"]).ToArray());
                m.Send(new JObject { ["op"] = "peek", ["b"] = "A", ["id"] = 3, ["items"] = new JArray(new JObject { ["address"] = "GVL.Count", ["type"] = "DINT" }) });
                Assert.Equal(-42, (double)m.Op("peek", "A", o => (int)o["id"] == 3)["v"]["GVL.Count"]);
                // the handles, the reads and the writes went as sum commands
                foreach (string sum in new[] { "0xF082", "0xF083", "0xF081" }) Assert.Contains(dev.Said, l => l.StartsWith("ADS sum command " + sum));
            }
        }

        [Fact]
        public void TwinLinkTakesPushesWritesAndRetriesAMissingName() {
            using (var dev = new Device())
            using (var hub = new CommHub(s => { }))
            using (var m = new ModelLink(hub.LinkUrl)) {
                // Block T reaches the device over the WebSocket and block A over ADS. Both share
                // the device's variables, so A's reads can confirm T's writes.
                m.Send(ModelLink.Config(new JArray(
                    ModelLink.Block("T", "TwinLink", "127.0.0.1:" + dev.Ws, new { signals = new JArray(ModelLink.Sig("speed", "MAIN.Speed", "REAL"), ModelLink.Sig("nope", "MAIN.Nope", "REAL"), ModelLink.Sig("setCount", "GVL.Count", "DINT", "write")) }),
                    ModelLink.Block("A", "ADS", "127.0.0.1:" + dev.Ads, new { signals = new JArray(ModelLink.Sig("count", "GVL.Count", "DINT")) }))));
                m.Op("state", "T", o => (string)o["state"] == "connected");
                Assert.Contains("not on the PLC", (string)m.Op("problems", "T", o => o["p"]["nope"] != null)["p"]["nope"]);
                // Setting a value on standard input pushes var.update to every connection that
                // subscribed MAIN.Speed, and that push is what lets speed reach 7.5 here.
                dev.Set("MAIN.Speed", "7.5");
                m.Op("data", "T", o => (double?)o["d"]["speed"] == 7.5);
                m.Send(new JObject { ["op"] = "write", ["b"] = "T", ["d"] = new JObject { ["setCount"] = 99 } });
                // GVL.Count starts at 0 on the device, so 99 can appear on A only after T's write
                // reached the device.
                m.Op("data", "A", o => (double)o["d"]["count"] == 99);
                m.Send(new JObject { ["op"] = "browse", ["b"] = "T", ["id"] = 1, ["path"] = "" });
                Assert.Equal(new[] { "Global variables", "MAIN", "GVL" }, m.Op("browse", "T", o => (int)o["id"] == 1)["items"].Select(x => (string)x["name"]).ToArray());
                m.Send(new JObject { ["op"] = "browse", ["b"] = "T", ["id"] = 2, ["path"] = "MAIN" });
                // The device's var.list for MAIN keeps command-line order, which gives MAIN.Speed
                // and then MAIN.Run.
                Assert.Equal(new[] { "MAIN.Speed", "MAIN.Run" }, m.Op("browse", "T", o => (int)o["id"] == 2)["items"].Select(x => (string)x["address"]).ToArray());
            }
        }
    }
}
