using System;
using System.Windows.Forms;

namespace WeldaVo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
			// Runs the dialog as the main form until closed or exited.
			Application.Run(new DotNetUI());
        }
    }
}
