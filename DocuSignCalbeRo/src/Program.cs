/*
 * Lets only one copy of the application show its form: each launch tries to create and own a mutex
 * named after the executing assembly, and Form1 runs with the command-line arguments only when
 * that mutex is newly created.
 */
using System;
using System.Windows.Forms;
using DocuSign.CalbeRo.Common;
using System.Threading;

namespace DocuSign.CalbeRo
{
	static class Program
	{
		private static Mutex m_mutex;

		public static string EventName
		{
			get { return "docusign-web-shutdown"; }
		}

		[STAThread]
		static int Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			StartSingleInstance(args);
			return 0;
		}

		static void StartSingleInstance(string[] args)
		{
			bool createdNewMutex = false;

			//the mutex name cannot contain any backslashes
			string mutexName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
			try
			{
				m_mutex = new Mutex(true, mutexName, out createdNewMutex);
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message + "\n\n" + ex.StackTrace + "\n\nApplication Exiting...",  "Exception thrown");
				Application.Exit();
			}

			// If creating the mutex threw, the error is shown and createdNewMutex is still false,
			// so no form runs.
			if (createdNewMutex)
			{
				Form1 form = new Form1(args);
				Application.Run(form);
			}
		}


	}
}
