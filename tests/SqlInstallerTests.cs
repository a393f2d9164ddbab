using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using Xunit;

// Runs the installer as the start does, against the SQL Server stand-in in this process.
public class SqlInstallerTests
{
    static SqlInstallerTests()
    {
        Environment.SetEnvironmentVariable("NTLM_USER_FILE", AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/standin-user.ntlm");
        // Start binds UDP port 1434, so it runs once per process here, since a second bind of that
        // port would fail.
        SqlServerStandIn.Start();
    }

    static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // The second pair keeps its log file in a subfolder, so a replacing install is tested with
        // files in two folders.
        foreach (string file in new[] { "1.mdf", "1.ldf", "2.mdf", "sub/2.ldf" })
            File.WriteAllText(Path.Combine(dir, file), file);
        // The trailing slash lets callers append a file name directly, as in dir + "1.mdf".
        return dir + "/";
    }

    static string[] Attached(string name)
    {
        lock (SqlServerStandIn.Databases)
            return SqlServerStandIn.Databases.Find(d => d[0] == name);
    }

    [Fact]
    public void InstallAttachesTheFilesGrantsUsersAndReplacesAnAttachedDatabase()
    {
        string dir = NewFolder();
        InstallerStart.Main(new[] { "/dbname=TalraRen", "/mdf=" + dir + "1.mdf", "/ldf=" + dir + "1.ldf" });
        Assert.Equal(new[] { "TalraRen", dir + "1.mdf", dir + "1.ldf" }, Attached("TalraRen"));
        Assert.Contains(SqlServerStandIn.Output, line => line.StartsWith("TalraRen> ") && line.Contains(@"[BUILTIN\Users]"));

        // TalraRen is still attached from the first install, so this install must detach it before
        // attaching the second pair.
        InstallerStart.Main(new[] { "/dbname=TalraRen", "/mdf=" + dir + "2.mdf", "/ldf=" + dir + "sub/2.ldf" });
        Assert.Equal(new[] { "TalraRen", dir + "2.mdf", dir + "sub/2.ldf" }, Attached("TalraRen"));
        Assert.Contains("detached TalraRen", SqlServerStandIn.Output);

        // With TalraRen gone the grants cannot run, and that fails the install. Pools are cleared
        // around it, as each real install is a process of its own.
        InstallerStart.Main(new[] { "/u", "/dbname=TalraRen", "/removedir=" });
        SqlConnection.ClearAllPools();
        Assert.Throws<InstallException>(() => InstallerStart.Main(new[] { "/dbname=Other", "/mdf=" + dir + "1.mdf", "/ldf=" + dir + "1.ldf" }));
        SqlConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void UninstallDetachesTheDatabaseAndDeletesRemovedir()
    {
        string dir = NewFolder();
        InstallerStart.Main(new[] { "/dbname=TalraRen", "/mdf=" + dir + "1.mdf", "/ldf=" + dir + "1.ldf" });
        Assert.NotNull(Attached("TalraRen"));

        InstallerStart.Main(new[] { "/u", "/dbname=TalraRen", "/removedir=" + dir });
        Assert.Null(Attached("TalraRen"));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void InstallAndUninstallNameAMissingParameter()
    {
        // Only dbname and mdf are given here, so ldf is the parameter the message must name.
        Assert.Equal("ldf parameter missing", Assert.Throws<InstallException>(() => InstallerStart.Main(new[] { "/dbname=TalraRen", "/mdf=a.mdf" })).Message);
        Assert.Equal("removedir parameter missing", Assert.Throws<InstallException>(() => InstallerStart.Main(new[] { "/u", "/dbname=TalraRen" })).Message);
    }
}
