namespace NationalInstruments.VeriStand.Internal {

using System;
using System.IO;

internal static class DirectoryUtilities
{
    // The installation directory is the folder that holds this assembly; native libraries sit in its x64 or x32 subfolder.
    public static String BitnessSpecificInstallationDirectory
    {
        get
        {
            String installationDirectory = Path.GetDirectoryName(typeof(DirectoryUtilities).Assembly.Location);
            // The folder follows the process's bitness, not the machine's, and the 32-bit one is
            // named x32.
            return Path.Combine(installationDirectory, Environment.Is64BitProcess ? "x64" : "x32");
        }
    }
}

}
