// Stand-in for the Windows service control manager, compiled in place of System.ServiceProcess
// off Windows. A service is the registry key HKLM\SYSTEM\CurrentControlSet\Services\<ServiceName>;
// Stop ends the processes named after the file of its ImagePath value.
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public class ServiceController
	{
		public string ServiceName { get; set; }

		public void Stop()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + ServiceName, false);
			if (key == null)
			{
				throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
			}
			string imagePath = ((string)key.GetValue("ImagePath", "")).Trim('"');
			key.Close();
			string processName = Path.GetFileNameWithoutExtension(imagePath.Replace('\\', '/'));
			foreach (Process p in Process.GetProcessesByName(processName))
			{
				p.Kill();
				p.WaitForExit();
			}
		}
	}
}
