/*
 * Starts the editor application and handles its command line. Main runs the wx app; if it throws,
 * the crash details are written to error.log in the working folder and a report is mailed, with
 * the mail outcome appended to the log. OnInit either packs a folder into a new archive and ends
 * without a window, or opens the main frame, loading a single file argument if it exists. AddDir
 * walks a folder recursively to fill an archive directory.
 */
using System;
using System.IO;

namespace HPIEdit
{
	class HPIEdit : wx.App
	{
		String[] arguments;
		EditorFrame ef;

		public HPIEdit(String[] args)
		{
			this.arguments = args;
		}

		[STAThread]
		static void Main(string[] args)
		{		
			try
			{
				HPIEdit app = new HPIEdit(args);
				app.Run();
			}
			catch(Exception crash)
			{
				StreamWriter errorlog = File.CreateText("error.log");
				// The log text is the time, the runtime and OS versions, the assembly's name and
				// version, then the full exception with its stack trace.
				String err = DateTime.Now.ToString() + errorlog.NewLine + ".NET version: " + Environment.Version + " (" + Environment.OSVersion + ")" + errorlog.NewLine + System.Reflection.Assembly.GetCallingAssembly().GetName().Name + " version " + System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString() + errorlog.NewLine + crash.ToString();

				errorlog.Write(err);
				Utility.EmailClass email = new Utility.EmailClass();

				// The mail result only changes what is appended to the log; a failed send is not
				// rethrown, and the log is flushed and closed either way.
				if(email.SendMail("Error Report <reports@crashmail.example>", "maintainer@crashmail.example", "maintainer@crashmail.example", "HPIEdit Crash Report", err, "SMTP_USERNAME", "SMTP_PASSWORD", "mail.crashmail.example", 25)) {
					errorlog.Write(errorlog.NewLine + "Error report mailed to maintainer@crashmail.example");
				} else {
					errorlog.Write(errorlog.NewLine + "No mail sent: " + email.GetErr);
				}

				errorlog.Flush();
				errorlog.Close();
			}
		}

		public override bool OnInit()
		{
			AppName = "HPIEdit";
			VendorName = "JalriLix";

			// Command line packing takes three arguments: -pack, a format name and an existing
			// folder. It returns false before any window is created, so the program ends.
			if(arguments.Length == 3) {				

				switch(arguments[0]) {
					case "-pack":

						if(Directory.Exists(arguments[2])) {

							// An unknown format name leaves format at 0 and ext empty, and Create
							// is still called with that 0.
							short format = 0;
							string ext = "";

							switch(arguments[1]) {
								case "hpi1": format = HPIUtil.NET.HpiUtil.HPI_TA; ext = ".ufo"; break;
								case "zip": format = HPIUtil.NET.HpiUtil.ZIP; ext = ".sdz"; break;
								case "7z": format = HPIUtil.NET.HpiUtil.SEVENZIP; ext = ".sd7"; break;
							}

							HPIUtil.NET.Archive arch = HPIUtil.NET.HpiUtil.Create(format);
							
							AddDir(arch.Root, arguments[2]);
							
							// The output goes to NewArchive plus the extension in the current
							// folder, replacing any file of that name; e.g. "-pack zip units"
							// writes NewArchive.sdz.
							Stream newarch = File.Open("NewArchive" + ext, FileMode.Create, FileAccess.Write);

							try {
								arch.WriteFile(newarch, format);

								newarch.Flush();
							} finally {
								newarch.Close();
								arch.Dispose();
							}
						
							return false;
						}
						
						// A -pack with a missing folder, or any other three-argument command,
						// falls through to open the editor normally.
						break;
				}
			}
			ef = new EditorFrame();
			
			if(arguments.Length == 1) {

				if (File.Exists(arguments[0])) {

					ef.DoOpen(arguments[0]);

				} else {

					wx.MessageDialog md = new wx.MessageDialog(ef, "File " + arguments[0] + " does not exist");
					md.ShowModal();
				}
			}

			ef.Show(true);
			return true;		
		}

		public static void AddDir(HPIUtil.NET.SubDir parent, string path)
		{
			string[] files = Directory.GetFiles(path);

			foreach(string file in files) {
				// Each file is opened for reading and handed to the archive as an open stream;
				// AddDir does not close it.
				parent.AddFile(Path.GetFileName(file), File.Open(file, FileMode.Open, FileAccess.Read));
			}

			string[] subdirs = Directory.GetDirectories(path);
			string[] delimComponent;

			foreach(string subdir in subdirs) {
				
				delimComponent = subdir.Replace("\\", "/").Split(new char[] {'/'});
				HPIUtil.NET.SubDir newdir = parent.AddSubDir(delimComponent[delimComponent.Length - 1]);
				
				AddDir(newdir, subdir);
			}
		}
	}
}
