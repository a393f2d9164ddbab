/*
 * Writes an ObjectName value for a made-up service under the machine's Services key and checks
 * that GetLogonTypeFromRegistry returns it, or an empty string for an unknown service, then calls
 * ChangeLogonType on it.
 */
using Microsoft.Win32;
using WMI;
using Xunit;

public class ServiceAccountTests
{
    const string Services = @"SYSTEM\CurrentControlSet\Services\";

    [Fact]
    public void ReadsTheServiceAccountAndChangesAnotherOneWithoutThrowing()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services + "TalraRenTestService"))
            key.SetValue("ObjectName", @"NT AUTHORITY\NetworkService");
        try
        {
            Assert.Equal(@"NT AUTHORITY\NetworkService", ServiceAccount.GetLogonTypeFromRegistry("TalraRenTestService"));
            Assert.Equal("", ServiceAccount.GetLogonTypeFromRegistry("TalraRenNoSuchService"));
            ServiceAccount.ChangeLogonType("TalraRenTestService");
        }
        finally
        {
            // This runs even when an assertion fails, so the made-up service key never outlives
            // the test.
            Registry.LocalMachine.DeleteSubKeyTree(Services + "TalraRenTestService");
        }
    }
}
