/*
 * Reads a Windows service's logon account from the registry and, when it is anything other than
 * LocalSystem, switches the service to LocalSystem through the SQL Server WMI management objects.
 * Every error is swallowed, so callers continue unchanged.
 */
using Microsoft.Win32;
using System.Security.Principal;
using Microsoft.SqlServer.Management.Smo.Wmi;

namespace WMI
{
	public class ServiceAccount
	{
		public static void ChangeLogonType(string servicename) 
		{
			try
			{
                // Change the service account to LocalSystem
				string oldaccount = GetLogonTypeFromRegistry(servicename);
				if (oldaccount != "" && oldaccount != "LocalSystem")
				{
				    ManagedComputer compMgmt = new ManagedComputer();
				    compMgmt.Services[servicename].SetServiceAccount("LocalSystem", null);
				    compMgmt.Services[servicename].Alter();
				    compMgmt.Services[servicename].Refresh();
				}				
			}
			catch 
			{
			}
		}

        public static string GetLogonTypeFromRegistry(string servicename)
		{
			try
			{
				RegistryKey localMachine = Registry.LocalMachine;
				RegistryKey serviceNameKey = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + servicename);
				// A missing service key makes this throw, and the catch returns "".
				return (string) serviceNameKey.GetValue("ObjectName");
			}
			catch 
			{
                return "";
			}
		}
	}
}
