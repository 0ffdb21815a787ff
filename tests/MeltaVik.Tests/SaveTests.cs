/*
 * Tests the editor's answers to page messages: chunked file saves, saving the model as a player
 * program, viewer-site export, and video and screenshot requests. Editor.Run opens an editor and
 * runs the body with its form. DeliverFromPage loads a model, and Editor.Ask sends a named message
 * and returns the reply text. Tests set MELTAVIK_REPORT_DIR to choose where saves land and clear
 * it again afterwards. The last test also checks WebShots.Changed on plain pixel arrays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using MeltaVik.Standalone;
using Newtonsoft.Json.Linq;
using VALVINOR.MeltaVik.Editor;
using Xunit;

namespace MeltaVik.Tests {
    public class SaveTests {
        [Fact]
        public void SavesAFileInChunksAndRefusesAShortOne() {
            using (var report = new TempDir()) using (var model = new TempDir()) {
                File.WriteAllText(model["cell.sim3d"], "<MeltaVik/>");
                var replies = new List<string>();
                Editor.Run(f => {
                    // Loads cell.sim3d as the editor's model. Once MELTAVIK_REPORT_DIR is cleared,
                    // saves go beside it.
                    f.Web.CoreWebView2.DeliverFromPage("model\t\t" + model["cell.sim3d"] + "\tCell");
                    Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", report.Path);
                    // Ten exchanges make replies 0 to 9. "../cell.glb" is saved as cell.glb in the
                    // report dir: 4 bytes, then 2, total 6. The quiet save lands as "cell (2).glb"
                    // because cell.glb exists. Its one chunk "AAAA" is 3 zero bytes, so end 999
                    // fails. gone.bin is aborted.
                    foreach (string m in new[] { "begin\t../cell.glb", "chunk\t1\t" + Convert.ToBase64String(Encoding.ASCII.GetBytes("glTF")), "chunk\t2\t" + Convert.ToBase64String(new byte[] { 1, 2 }), "end\t6",
                                                 "begin\tcell.glb\tquiet", "chunk\t1\tAAAA", "end\t999",
                                                 "begin\tgone.bin", "chunk\t1\tAAAA", "abort" })
                        replies.Add(Editor.Ask(f, "save", m));
                    Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", null);
                    // With the variable cleared, the save goes beside the model, and end 0
                    // completes an empty file. These are replies 10 and 11.
                    replies.Add(Editor.Ask(f, "save", "begin\tcell.glb\tquiet"));
                    replies.Add(Editor.Ask(f, "save", "end\t0"));
                });
                Assert.Equal("ready\t" + report["cell.glb"], replies[0]);
                // A chunk is acknowledged with its own number.
                Assert.Equal("ack\t2", replies[2]);
                Assert.Equal("done\t" + report["cell.glb"] + "\t6", replies[3]);
                // The saved file holds the ASCII bytes of "glTF" followed by 1 and 2.
                Assert.Equal(new byte[] { 103, 108, 84, 70, 1, 2 }, File.ReadAllBytes(report["cell.glb"]));
                Assert.Equal("ready\t" + report["cell (2).glb"], replies[4]);
                Assert.StartsWith("fail\tthe file came incomplete (3 of 999 bytes)", replies[6]);
                Assert.Equal("cancel", replies[9]);
                // Neither the incomplete save nor the aborted one leaves a file behind.
                Assert.Equal(new[] { "cell.glb" }, Directory.GetFiles(report.Path).Select(Path.GetFileName).ToArray());
                Assert.Equal("ready\t" + model["cell.glb"], replies[10]);
                Assert.Equal("done\t" + model["cell.glb"] + "\t0", replies[11]);
            }
        }

        /// <summary>
        /// A player request: the model's XML names press.glb and a picture file that does not
        /// exist, with one TCP link and present set to true.
        /// </summary>
        static string PlayerMessage(string name) => new JObject { ["name"] = name, ["text"] = "<MeltaVik Title=\"Press line (demo)\" Model=\"press.glb\" Picture=\"gone.png\"/>",
            ["plc"] = "{\"comm\":[{\"name\":\"B\",\"kind\":\"TCP\",\"address\":\"127.0.0.1:2000\"}]}", ["present"] = true }.ToString();

        [Fact]
        public void SavesTheModelAsAProgramUpToTheResourceUpdate() {
            // The player folder next to the test binaries. The test removes it, then copies the
            // built player into it, to get both the missing and the present case.
            string besideTests = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player");
            using (var report = new TempDir()) using (var model = new TempDir()) {
                File.WriteAllText(model["press.sim3d"], "<MeltaVik/>");
                File.WriteAllText(model["press.glb"], "glb");
                string without = null, with = null;
                Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", report.Path);
                Editor.Run(f => {
                    f.Web.CoreWebView2.DeliverFromPage("model\t\t" + model["press.sim3d"] + "\tPress");
                    if (Directory.Exists(besideTests)) Directory.Delete(besideTests, true);
                    without = Editor.Ask(f, "player", PlayerMessage("press"));
                    Directory.CreateDirectory(besideTests);
                    File.Copy(Path.Combine(PlayerTests.Bin, "player", "MeltaVikPlayer.exe"), Path.Combine(besideTests, "MeltaVikPlayer.exe"));
                    // Given 60 s. The expected reply is a failure that names UpdateResource.
                    with = Editor.Ask(f, "player", PlayerMessage("press"), 60000);
                });
                Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", null);
                Directory.Delete(besideTests, true);
                Assert.StartsWith("fail\tthe player is not installed with this program", without);
                Assert.StartsWith("fail\t", with);
                Assert.Contains("UpdateResource", with);
                // The failed save leaves no file in the report dir and no MeltaVik-player-<pid>-*
                // temp directories.
                Assert.Empty(Directory.GetFiles(report.Path));
                Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "MeltaVik-player-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-*"));
            }
        }

        [Fact]
        public void ViewerExportWritesTheSiteWithTheFilesTheModelNames() {
            using (var web = new TempDir()) using (var model = new TempDir()) using (var out_ = new TempDir()) {
                Directory.CreateDirectory(web["js"]);
                File.WriteAllText(web["index.html"], "<html>viewer</html>");
                File.WriteAllText(Path.Combine(web["js"], "viewer.js"), "//");
                File.WriteAllText(model["press.glb"], "glb");
                var notes = new List<string>();
                // "../Press: v2" becomes the name "Press v2", with the path part and the colon
                // removed.
                ViewerExport.Request r = ViewerExport.Parse(PlayerMessage("../Press: v2"));
                Assert.Equal("Press v2", r.Name);
                Assert.True(r.Present && r.Worker && !r.Tutor);
                // The last function resolves file names from the model's XML against the model
                // directory.
                ViewerExport.Export(web.Path, out_["site"], r, n => Path.Combine(model.Path, n), notes);
                foreach (string f in new[] { "index.html", "js/viewer.js", "Press v2.sim3d", "press.glb", "viewer.html", "README.txt" })
                    Assert.True(File.Exists(Path.Combine(out_["site"], f)), f);
                // The missing picture is left out with a note instead of failing the export.
                Assert.Equal(new[] { "gone.png was not found: left out" }, notes);
                Assert.Throws<FormatException>(() => ViewerExport.Parse("name=x"));
                // A name with no usable characters falls back to "model" and keeps its extension.
                Assert.Equal("model.exe", ViewerExport.SafeName("../<>.exe"));
            }
        }

        [Fact]
        public void VideoAndScreenshotsEndInTheirOwnAnswersHere() {
            using (var report = new TempDir()) {
                string begin = null, abort = null, bad = null, shot = null;
                Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", report.Path);
                Editor.Run(f => {
                    // An odd width (641) is refused with a message mentioning "even".
                    bad = Editor.Ask(f, "video", "begin\tclip\t641\t480\t30\t2000000");
                    // Valid even sizes are expected to fail with a reply starting with mfplat.dll.
                    begin = Editor.Ask(f, "video", "begin\tclip\t640\t480\t30\t2000000");
                    abort = Editor.Ask(f, "video", "abort");
                    shot = Editor.Ask(f, "shot", "0\t0\t100\t80\t100\t80\t1");
                });
                Environment.SetEnvironmentVariable("MELTAVIK_REPORT_DIR", null);
                Assert.StartsWith("fail\t", bad);
                Assert.Contains("even", bad);
                Assert.StartsWith("fail\tmfplat.dll", begin);
                Assert.Equal("cancel", abort);
                Assert.Empty(Directory.GetFiles(report.Path));
                // The screenshot reply is expected to start with "!".
                Assert.StartsWith("!", shot);
            }
            int w = 96, h = 64;
            int[] a = new int[w * h], b = (int[])a.Clone();
            // A pixel at (x, y) sits at index y * w + x. The diagonal neighbours (70,40) and
            // (71,41) merge into one 2×2 rectangle, while (3,5) stays 1×1.
            b[40 * w + 70] = 1; b[41 * w + 71] = 1; b[5 * w + 3] = 7;
            List<Rectangle> changed = WebShots.Changed(a, b, w, h);
            // The result is sorted by Y, so the check does not depend on the order in which
            // Changed returns rectangles.
            Assert.Equal(new[] { new Rectangle(3, 5, 1, 1), new Rectangle(70, 40, 2, 2) }, changed.OrderBy(r => r.Y).ToArray());
        }
    }
}
