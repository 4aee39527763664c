using System;
using System.Linq;
using System.Windows.Forms;

namespace QualaVo
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Save writes --background into the Run key, so a start at sign-in hides the window
            // once the saved bridge is running.
            Application.Run(new BridgeForm(args.Contains("--background")));
        }
    }
}
