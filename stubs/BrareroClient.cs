/*
 * Stand-in game client (not the real game): one window titled "BrareroOT" that shows the renderer
 * it was started with (GALLIUM_DRIVER) and its folder, and stays open until it is closed. It is
 * what the launcher's PLAY starts. Build: mcs -target:winexe -r:System.Windows.Forms -r:System.Drawing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class BrareroClient
{
    [STAThread]
    static void Main()
    {
        string renderer = Environment.GetEnvironmentVariable("GALLIUM_DRIVER");
        var window = new Form { Text = "BrareroOT - stand-in client", ClientSize = new Size(640, 360), BackColor = Color.FromArgb(20, 17, 13), ForeColor = Color.FromArgb(239, 228, 204) };
        window.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Georgia", 16),
            Text = "BrareroOT stand-in client\n\nRenderer: " + (string.IsNullOrEmpty(renderer) ? "(not set)" : renderer) + "\nFolder: " + AppDomain.CurrentDomain.BaseDirectory });
        Application.Run(window);
    }
}
