/*
 * Checks the importers. A cell file, opened from the File menu or converted directly, plain or
 * gzip-compressed, becomes a GLB scene plus a .sim3d model description. A Parasolid part is read
 * by a child MeltaVik process and then tidied, and refused inputs leave no output. GlbJson unpacks
 * the binary glTF container so each test can inspect the scene JSON. One test copies the reader
 * library beside the test assembly and deletes it afterwards, so menu visibility follows whether
 * that file is present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MeltaVik.Standalone;
using Newtonsoft.Json.Linq;
using VALVINOR.MeltaVik.Editor;
using Xunit;

namespace MeltaVik.Tests {
    public class ImportTests {
        /// <summary>
        /// Read anew on each use from the data folder beside the test assembly, so a test may alter
        /// its own copy freely.
        /// </summary>
        static string Cell => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "cell.iphx"));

        /// <summary>The JSON chunk of a GLB, after checking its header and chunks.</summary>
        static JObject GlbJson(string file, out int binLength) {
            // Checks the 12-byte GLB header: the magic, version 2, and a total length equal to the
            // file size. It then checks the first chunk's length and JSON type; the JSON text
            // starts at offset 20.
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal(0x46546C67u, BitConverter.ToUInt32(b, 0));
            Assert.Equal(2u, BitConverter.ToUInt32(b, 4));
            Assert.Equal((uint)b.Length, BitConverter.ToUInt32(b, 8));
            int json = (int)BitConverter.ToUInt32(b, 12);
            Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(b, 16));
            // A BIN chunk, if any, follows the JSON chunk, so its length sits at 20 + json. With a
            // 100-byte JSON chunk it is read at offset 120 and its type at 124. A file that ends
            // after the JSON gives 0.
            binLength = 20 + json < b.Length ? (int)BitConverter.ToUInt32(b, 20 + json) : 0;
            if (binLength > 0) Assert.Equal(0x004E4942u, BitConverter.ToUInt32(b, 24 + json));
            return JObject.Parse(Encoding.UTF8.GetString(b, 20, json));
        }

        [Fact]
        public void ImportsACellFromTheFileMenu() {
            using (var d = new TempDir()) {
                File.WriteAllText(d["cell.iphx"], Cell);
                IphxResult r = null; string told = null;
                Editor.Run(f => {
                    // The import confirmation is answered with OK in advance, so ImportCell does
                    // not wait for a user.
                    Editor.Answer("MeltaVik - import", "OK");
                    r = f.ImportCell(d["cell.iphx"]);
                    // The path the editor opens afterwards is captured, to show that the import
                    // ends by opening the written model.
                    told = Editor.Told(f, "open", t => true);
                });
                // These counts belong to the cell fixture; editing that file means changing these
                // numbers.
                Assert.Equal("11 items, 6 meshes (2 instances, 700 triangles), 7 physics entries, 12 components, 2 PLC signals, 1 chain", r.Summary);
                Assert.Equal(1, r.Stats["scripts"]);
                Assert.Equal(1, r.Stats["hidden"]);
                Assert.Empty(r.Notes);
                Assert.Equal(d["cell.sim3d"], told);
                // The GLB is written beside the source under the same base name, and its declared
                // buffer length must equal the BIN chunk length.
                JObject g = GlbJson(d["cell.glb"], out int bin);
                Assert.Equal(12, ((JArray)g["nodes"]).Count);
                Assert.Equal(2, ((JArray)g["materials"]).Count);
                Assert.Equal(bin, (int)g["buffers"][0]["byteLength"]);
                // The first root node of the first scene is found through scenes[0].nodes[0] and
                // must carry the name cell.
                Assert.Equal("cell", (string)g["nodes"][(int)g["scenes"][0]["nodes"][0]]["name"]);
                XDocumentCheck(File.ReadAllText(d["cell.sim3d"]));
            }
        }

        static void XDocumentCheck(string sim3d) {
            var x = System.Xml.Linq.XDocument.Parse(sim3d).Root;
            Assert.Equal("MeltaVik", x.Name.LocalName);
            Assert.Equal("fixed", (string)x.Elements("Body").Single(b => (string)b.Attribute("Node") == "Belt").Attribute("Behaviour"));
            Assert.Equal("1 0 0", (string)x.Elements("Body").Single(b => (string)b.Attribute("Node") == "Belt").Attribute("BeltDir"));
            Assert.Equal("inactive", (string)x.Elements("Body").Single(b => (string)b.Attribute("Node") == "Part").Attribute("Behaviour"));
            Assert.Equal("@port:Q0.0", (string)x.Element("PhysicsControl").Element("In").Attribute("SurfaceVelocityEnabled"));
            Assert.Equal("@SEQ_Sequencer.Z", (string)x.Elements("Joint").Single(j => (string)j.Attribute("Name") == "Lift").Element("In").Attribute("Value"));
            Assert.Contains("R to 1.57 in 0.5 after Z#2 + 0.25", x.Element("Sequence").Element("Code").Value);
            Assert.Contains("Belt.SurfaceVelocityEnabled := Run;", x.Element("Script").Element("Code").Value);
            Assert.Equal("500", (string)x.Elements("MoveAlongCurve").Single(m => (string)m.Attribute("Name") == "Carrier2").Attribute("ZeroAt"));
            // Points is a flat space-separated list of coordinates, three per point, so 362 points
            // give 1086 entries.
            Assert.Equal(362 * 3, ((string)x.Element("Rail").Attribute("Points")).Split(' ').Length);
            Assert.Equal(new[] { "Q0.0 toModel BOOL", "I0.0 toPlc REAL" }, x.Elements("Port").Select(p => p.Attribute("Id").Value + " " + p.Attribute("Dir").Value + " " + p.Attribute("Type").Value).ToArray());
            // TutorialModel's rules hold for it: a lesson can be made of an imported model
            Assert.Contains("<Guide Show=\"g.html\"", TutorialModel.FromSample(sim3d, "g.html", "Lesson", ""));
        }

        [Fact]
        public void ACellInGzipGivesTheSameAndWhatCannotBeCarriedIsNoted() {
            using (var d = new TempDir()) {
                // One more item is added whose script connects to a path that does not exist. The
                // item count rises from 11 to 12, and a note reports the missing target.
                string cell = Cell.Replace("</Model>", "<Item Name=\"Odd\" BodyType=\"Static\"><Script Text=\"DEFINITIONS:&#10;  X : CONNECT(&quot;../Nowhere?IR&quot;);&#10;STATEMENTS:&#10;  X := TRUE;&#10;END;\"/></Item></Model>");
                // The cell is written gzip-compressed; Convert has to tell it from plain text by
                // itself.
                using (var gz = new GZipStream(File.Create(d["odd.iphx"]), CompressionMode.Compress)) { var b = Encoding.UTF8.GetBytes(cell); gz.Write(b, 0, b.Length); }
                // The title and PLC name passed here reappear as the first attributes of the
                // description.
                IphxResult r = IphxImport.Convert(d["odd.iphx"], d["odd.glb"], "Odd cell", "OPC UA");
                Assert.StartsWith("12 items, 6 meshes (2 instances, 700 triangles)", r.Summary);
                Assert.Contains(r.Notes, n => n.Contains("../Nowhere?IR not found"));
                string sim = File.ReadAllText(d["odd.sim3d"]);
                Assert.StartsWith("<MeltaVik Title=\"Odd cell\" Plc=\"OPC UA\"", sim);
                // The description is written with CRLF line ends.
                Assert.Contains("\r\n", sim);
                File.WriteAllText(d["not.iphx"], "this is no cell");
                // Plain text that is not a cell must throw rather than produce output.
                Assert.ThrowsAny<Exception>(() => IphxImport.Convert(d["not.iphx"], d["not.glb"], null, null));
            }
        }

        /// <summary>
        /// A minimal Parasolid text header, enough for the reader to accept the file; tests below
        /// vary its MC field so it is refused.
        /// </summary>
        const string Header = "**ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz**\n**PARASOLID !\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~0123456789**\n**PART1;MC=x86;APPL=SolidWorks;\n**END_OF_HEADER\nT51 : TRANSMIT FILE\n";

        [Fact]
        public void AParasolidPartRunsThroughTheChildAndTidy() {
            using (var d = new TempDir()) {
                File.WriteAllText(d["bracket.x_t"], Header);
                // The reading runs in a separate MeltaVik.exe under mono, with the source, the
                // output and a trailing 8 as arguments. Its standard output is line-based and
                // tab-separated.
                var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(PlayerTests.Bin, "MeltaVik.exe") + "\" --xt2glb \"" + d["bracket.x_t"] + "\" \"" + d["bracket.reading.glb"] + "\" 8") { UseShellExecute = false, RedirectStandardOutput = true });
                // Output is read to the end before waiting, so the child cannot block on a full
                // pipe.
                string[] lines = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                // The last line must be this exact R line, and at least one P line must appear.
                Assert.Equal("R\t1\t0\t0\t0", lines.Last());
                Assert.Contains(lines, l => l.StartsWith("P\t"));
                // Tidy turns the raw reading into the final GLB. It names the root after the part
                // and uses the up axis derived from the file's coordinate system.
                ParasolidImport.Tidy(d["bracket.reading.glb"], d["bracket.glb"], "bracket", ParasolidImport.UpOf(ParasolidImport.SystemOf(d["bracket.x_t"])));
                Assert.Equal("bracket", (string)GlbJson(d["bracket.glb"], out _)["nodes"][0]["name"]);

                File.WriteAllText(d["bin.x_b"], "PARASOLID");
                File.WriteAllText(d["plain.x_t"], "not a part at all");
                File.WriteAllText(d["binary.x_t"], Header.Replace("MC=x86;", "MC=x86;FORMAT=binary;"));
                // Three inputs must each be refused: a file named .x_b, a text file without a
                // header, and a header marked binary. Each gives a result that is not Ok, an error
                // equal to Refusal for that file, and no GLB left behind.
                foreach (string f in new[] { "bin.x_b", "plain.x_t", "binary.x_t" }) {
                    ParasolidImport.Result r = ParasolidImport.ConvertAsync(d[f], d[f + ".glb"], s => { }, CancellationToken.None).Result;
                    Assert.False(r.Ok, f);
                    Assert.Equal(ParasolidImport.Refusal(d[f]), r.Error);
                    Assert.False(File.Exists(d[f + ".glb"]));
                }
            }
        }

        /// <summary>
        /// Matches by prefix, so callers write the &amp; accelerator markers as they appear in the
        /// menu text.
        /// </summary>
        static ToolStripMenuItem MenuItem(ToolStripMenuItem menu, string text) => menu.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));

        [Fact]
        public void TheParasolidMenuFollowsTheReaderAndKeepsTheDetailLevel() {
            // The reader library is looked for beside the test assembly. It is absent at first, so
            // both Parasolid menu items must be hidden.
            string reader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ParasolidImport.Library);
            bool hidden = false, shown = false;
            string again = null;
            Editor.Run(f => hidden = !MenuItem(f.fileMenu, "Import &Parasolid").Available && !MenuItem(f.toolsMenu, "Parasolid &detail").Available);
            // After the library is copied in, a fresh editor shows the import item and keeps the
            // detail choice out of the File menu. Clicking coarse stores that level.
            File.Copy(Path.Combine(PlayerTests.Bin, ParasolidImport.Library), reader, true);
            try {
                Editor.Run(f => {
                    shown = MenuItem(f.fileMenu, "Import &Parasolid").Available && !f.fileMenu.DropDownItems.Cast<ToolStripItem>().Any(i => i.Text.Contains("detail"));
                    MenuItem(f.toolsMenu, "Parasolid &detail").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "coarse").PerformClick();
                });
                // Setting is changed behind the editor's back. The next editor still reads coarse,
                // which shows the level is loaded from settings.json at start. Clicking auto then
                // writes auto there.
                ParasolidImport.Setting = "auto";
                Editor.Run(f => {
                    again = ParasolidImport.Setting;
                    MenuItem(f.toolsMenu, "Parasolid &detail").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "auto").PerformClick();
                });
            } finally { File.Delete(reader); }
            Assert.True(hidden);
            Assert.True(shown);
            Assert.Equal("coarse", again);
            Assert.Equal("auto", (string)JObject.Parse(File.ReadAllText(Path.Combine(MainForm.Folder, "settings.json")))["parasolidDetail"]);
        }

        [Fact]
        public void TidyFoldsChainsPrunesAndColours() {
            using (var d = new TempDir()) {
                // Builds a three-level chain, assembly-1 to arm to face, with one mesh. It also
                // adds a node named lost that no scene reaches, and one material whose name
                // carries a colour.
                var doc = new JObject {
                    ["asset"] = new JObject { ["version"] = "2.0" }, ["scene"] = 0,
                    ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
                    ["nodes"] = new JArray(
                        new JObject { ["name"] = "assembly-1", ["children"] = new JArray(1) },
                        new JObject { ["name"] = "arm", ["children"] = new JArray(2) },
                        new JObject { ["name"] = "face", ["mesh"] = 0 },
                        new JObject { ["name"] = "lost" }),
                    ["meshes"] = new JArray(new JObject { ["primitives"] = new JArray(new JObject { ["attributes"] = new JObject(), ["material"] = 0 }) }),
                    ["materials"] = new JArray(new JObject { ["name"] = "paint_FF8000" }) };
                // GLB chunks must be 4-byte aligned, so the JSON is padded with spaces.
                byte[] json = Encoding.UTF8.GetBytes(doc.ToString(Newtonsoft.Json.Formatting.None));
                while (json.Length % 4 != 0) json = json.Concat(new byte[] { 32 }).ToArray();
                using (var w = new BinaryWriter(File.Create(d["in.glb"]))) {
                    // Writes the header and a single JSON chunk. The total is 12 header bytes plus
                    // 8 chunk-header bytes plus the JSON. With no BIN chunk, GlbJson reports a
                    // binary length of 0.
                    w.Write(0x46546C67u); w.Write(2u); w.Write((uint)(20 + json.Length)); w.Write((uint)json.Length); w.Write(0x4E4F534Au); w.Write(json);
                }
                ParasolidImport.Tidy(d["in.glb"], d["out.glb"], "bracket", "z");
                JObject t = GlbJson(d["out.glb"], out _);
                JArray nodes = (JArray)t["nodes"];
                // The single-child root is folded away and the unreachable node dropped, leaving
                // arm and face.
                Assert.Equal(2, nodes.Count);
                Assert.Equal("arm", (string)nodes[0]["name"]);
                Assert.Equal("face", (string)nodes[1]["name"]);
                // The expected factors fit the name's FF, 80 and 00 taken through the
                // sRGB-to-linear curve: 0x80 is 128/255, about 0.502, which gives about 0.216.
                double[] c = t["materials"][0]["pbrMetallicRoughness"]["baseColorFactor"].Select(x => (double)x).ToArray();
                Assert.Equal(1, c[0], 3); Assert.Equal(0.216, c[1], 3); Assert.Equal(0, c[2], 3);
                Assert.Equal(0.15, (double)t["materials"][0]["pbrMetallicRoughness"]["metallicFactor"], 3);
            }
        }
    }
}
