using System;
using System.Windows.Forms;

namespace TorlaRia
{
    static class Program
    {
        // The main entry point: show the updater window
        [STAThread]
        static void Main()
        {
            // Runs the message loop on this STA thread and returns only when the updater window
            // closes.
            Application.Run(new Updater());
        }
    }
}
