using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;

namespace DalreTra
{
	class Program
	{
		private static int MAX_WAIT = 60; //seconds

		static void Main(string[] args)
		{
			// Any first argument other than "-noui" still closes the UI.
			if (args.Length == 0 || !args[0].Equals("-noui")) 
			{
				KillUI();
			}
			KillService();
		}

		private static void KillUI()
		{
			string exitFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			exitFile += "\\Ixledor\\Ixledor.exit";			
			
			string processName = "Ixledor";
			killProcessWithExitFile(processName, exitFile);
		}
		
		private static void killProcessWithExitFile(string processName, string exitFile)
		{
			Console.WriteLine("Exiting " + processName);
			
			if (processIsRunning(processName))
			{
				Console.WriteLine("Asking " + processName + " to exit. ");
				// DualServer is never asked to exit through a file; it goes straight to the hard
				// kill.
				if (processName != "DualServer") 
				{
					// The wait runs only when this call created the exit file. If the file already
					// existed or could not be created, the process is killed without waiting.
					if (createFile(exitFile)) waitForProcessToExit(processName, MAX_WAIT);
				}
				// This runs even after a clean exit; killProcessHard checks again and does nothing
				// if no process is left.
				killProcessHard(processName);
			}
			
			// The file is removed even when the process was not running, so an old exit file
			// cannot make the next start quit at once.
			removeFile(exitFile);
		}
		
		private static void killProcessHard (string processName)
		{
			try
			{
				if (processIsRunning(processName))
				{
					Process[] ps = Process.GetProcessesByName(processName);
					foreach (Process p in ps)
					{		
						Console.WriteLine("killing " + processName + " (" + Convert.ToString(p.Id) + ")");					
						try
						{
							p.Kill();
						}
						catch(Exception ex)
						{
							Console.WriteLine(ex.ToString());
						}
					}
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}
		
		private static void waitForProcessToExit(string processName, int maxWaitSeconds)
		{
			try 
			{
				for (int i = 0; i < maxWaitSeconds && (processIsRunning(processName)) ; i++)
				{
					Console.Write("Waiting for " + processName + " to exit.  ");
					Thread.Sleep(1000);
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}
		
		private static bool createFile(string exitFile)
		{
			try
			{
				if (!File.Exists(exitFile)) 
				{
					(File.Create(exitFile)).Close();
					return true;
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine("Could not create exit file (" + ex.Message +").");
			}
			
			return false;
		}
		
		private static void removeFile(string exitFile)
		{
			try
			{
				int countRetry = 0;
				while (true)
				{
					try 
					{
						if (File.Exists(exitFile)) File.Delete(exitFile);
						break;
					} 
					catch (Exception)
					{
						countRetry++;
						// Gives up after six failed deletes, about 3 seconds of retries in total.
						if (countRetry > 5)
						{
							break;
						}
						Thread.Sleep(500);
					}
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}
		
		
		private static bool processIsRunning (string processName)
		{
			try
			{
				Process[] ps = Process.GetProcessesByName(processName);
				Console.WriteLine("(" + processName + " - " + Convert.ToString(ps.Length) + ")");
				if (ps.Length > 0)
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			
			return false;
		}
		
		private static void KillService()
		{
			shutdownService("IXLEDOR");
			
			string exitFile = getServiceInstallDirectory() + "\\IxledorService.exit";			
			string processName = "IxledorService";
			
			killProcessWithExitFile(processName, exitFile);
			
			exitFile = getServiceInstallDirectory() + "\\Connectifyd.exit";			
			processName = "Ixledord";
			killProcessWithExitFile(processName, exitFile);
			
			processName = "DualServer";
			// The Ixledord exit file is reused here, but no file is created for DualServer because
			// killProcessWithExitFile skips the exit-file step for that name; this call only
			// force-kills the process and then removes the exit file.
			killProcessWithExitFile(processName, exitFile);			
		}
		
		private static void shutdownService(string serviceName)
		{
			Thread t = new Thread(new ThreadStart(()=>
			{
				try
				{
					var sc = new ServiceController {ServiceName = serviceName};					
					sc.Stop();
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.ToString());
				}
			}));
			
			t.Start();
			
			// The stop call runs on its own thread so a hung stop cannot block shutdown for longer
			// than MAX_WAIT seconds.
			for (int i = 0; i < MAX_WAIT && t.IsAlive; i++)
			{
				Console.WriteLine("Waiting for service " + serviceName +" to stop...");
				Thread.Sleep(1000);
			}
			
			if (t.IsAlive)
			{
				Console.WriteLine("Aborting service termination thread for service " + serviceName);
				// The thread is aborted once the wait is over, and the exit files and kills still
				// follow.
				t.Abort();
			}
		}
		
		public static string getServiceInstallDirectory()
		{
			string ixledorInstallDirectory = null;
			RegistryKey productKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ixledor", false);
			if (productKey != null) 
			{
				ixledorInstallDirectory = (string)productKey.GetValue("");
				productKey.Close();
			}
			if ((ixledorInstallDirectory == null) || (ixledorInstallDirectory.Length <= 0) ) 
			{
				// Without a registry value, a 64-bit OS falls back to the x86 Program Files
				// folder, whether this process is 64-bit or a 32-bit process under WOW64.
				if(8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))) 
				{
					ixledorInstallDirectory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				} 
				else 
				{
					ixledorInstallDirectory = Environment.GetEnvironmentVariable("ProgramFiles");
				}
				ixledorInstallDirectory += "\\Ixledor";
			}

			return ixledorInstallDirectory;
		}
	}
}
