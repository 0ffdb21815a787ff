/*
 * The editor's start. The child process of a Parasolid import (--xt2glb) and the agents' stdio
 * bridge (--mcp-stdio) run before any window or output; a licence file given as the argument (a
 * double-click on *.sim3dlic) is installed and the user told; otherwise the main window runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace MeltaVik.Standalone {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            if (args.Length >= 4 && args[0] == "--xt2glb")
                return ParasolidImport.Child(args[1], args[2], double.Parse(args[3], CultureInfo.InvariantCulture));
            if (args.Length >= 1 && args[0] == "--mcp-stdio") return Mcp.StdioBridge.Run(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 1 && string.Equals(Path.GetExtension(args[0]), Licence.Extension, StringComparison.OrdinalIgnoreCase))
                return Licence.InstallAndTell(null, args[0]) ? 0 : 1;
            Application.Run(new MainForm());
            return 0;
        }
    }
}
