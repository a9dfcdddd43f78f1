/*
 * Entry point that runs the updater form for the URL given as the first argument, and exits with
 * -1 when no argument is given.
 */
using System;
using System.Windows.Forms;

namespace WexInstallerUpdater
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length >= 2)
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				// Hash and commercial flag apply only when exactly three arguments follow the
				// program path; the flag accepts "true" in any case, or "1".
				var hash = args.Length == 4 ? args[2] : null;
				var commercial = args.Length == 4 && (args[3].ToLower() == "true" || args[3] == "1");
				Application.Run(new MainForm(args[1], hash, commercial));
			}
			else
			{
				Environment.Exit(-1);
			}
		}
	}
}
