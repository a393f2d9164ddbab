// Does InstallUtil's part, which Mono's installutil cannot: it creates the installer, hands it each
// /name=value argument in its Context, then calls Install and Commit, or Uninstall for /u.
using System.Collections;
using System.Configuration.Install;
using TalraRen.Database.Installer;

public static class InstallerStart
{
    public static void Main(string[] args)
    {
        SqlInstaller installer = new SqlInstaller();
        installer.Context = new InstallContext();
        bool uninstall = false;
        foreach (string arg in args)
        {
            int equals = arg.IndexOf('=');
            if (equals < 0)
                uninstall |= arg == "/u";
            else
                installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
        }
        if (uninstall)
            installer.Uninstall(null);
        else
        {
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }
    }
}
