/*
 * Starts the launcher. The self-update helper and the renderer probes run as child processes of
 * this same executable and are told apart by their first argument; every other start opens the
 * skin window, which reads the remaining switches itself.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyFileVersion(Brarero.BuildInfo.Version)]

namespace Brarero
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--apply-launcher-update") return SelfUpdate.Apply(args[1]);
            if (args.Length > 0 && args[0] == ClientRenderer.ProbeArgument) return ClientRenderer.ProbeMesa(Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable(ClientRenderer.AdapterVariable)) ? 0 : 1;
            if (args.Length > 0 && args[0] == ClientRenderer.NativeProbeArgument) return ClientRenderer.ProbeNativeOpenGl() ? 0 : 1;
            Application.EnableVisualStyles();
            Application.Run(new SkinWindow(args));
            return 0;
        }
    }
}
