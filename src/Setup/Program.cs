/*
 * Acts as a bootstrapper that builds an msiexec command line and returns msiexec's exit code as
 * its own. Main first sets the shared directory and log paths, then parses switches. It either
 * forwards only the pass-through arguments (raw mode), or picks the MSI that matches the process
 * bitness and compares the version in setup.ini with the installed product to choose a fresh
 * install or an in-place reinstall. Before the main run, RemovePreviousFeatures may launch a
 * separate msiexec pass that removes two features of a fixed product code, and a nonzero result
 * from it stops the install. The extract switches copy the setup folder's files out and exit
 * without running msiexec.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace Setup
{
    internal class Program
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern INSTALLSTATE MsiQueryProductState([MarshalAs(UnmanagedType.LPWStr)] string szProduct);

        /// <summary>
        /// pcchValue is passed by reference: it carries the buffer size in characters in, and the
        /// length written comes back out.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductInfoEx(
            [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPWStr)] string szUserSid,
            MSIINSTALLCONTEXT dwContext,
            [MarshalAs(UnmanagedType.LPWStr)] string szProperty,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValue,
            ref int pcchValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiOpenProduct(
            [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
            out IntPtr hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetFeatureState(
            IntPtr hInstall,
            [MarshalAs(UnmanagedType.LPWStr)] string szFeature,
            out INSTALLSTATE piInstalled,
            out INSTALLSTATE piAction);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiEnumFeatures(
            [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
            uint iFeatureIndex,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpFeatureBuf,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpParentBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiConfigureFeature(
              [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
              [MarshalAs(UnmanagedType.LPWStr)] string szFeature,
              INSTALLSTATE eInstallState);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern INSTALLSTATE MsiQueryFeatureState(
            [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
            [MarshalAs(UnmanagedType.LPWStr)] string szFeature);


        /// <summary>
        /// Folder holding this executable, set first in Main. It is the source for CopyFiles, the
        /// place the MSI and setup.ini are looked up, and msiexec's working directory.
        /// </summary>
        static string directory;
        /// <summary>
        /// Log path in the temp folder. StartMsiExec writes the command line into it, and each
        /// msiexec run built here is told to log to the same file.
        /// </summary>
        static string logFile;

        /// <summary>
        /// Mirrors msi.dll's install-state codes. REMOVED shares value 1 with ADVERTISED, so the
        /// two cannot be told apart by comparison.
        /// </summary>
        enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,  // use default, local or source
        }

        enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_FIRSTVISIBLE = 0,
            MSIINSTALLCONTEXT_NONE = 0,
            MSIINSTALLCONTEXT_USERMANAGED = 1,
            MSIINSTALLCONTEXT_USERUNMANAGED = 2,
            MSIINSTALLCONTEXT_MACHINE = 4,
            /// <summary>
            /// ALL combines the three scopes as 1 | 2 | 4 = 7.
            /// </summary>
            MSIINSTALLCONTEXT_ALL = (MSIINSTALLCONTEXT_USERMANAGED | MSIINSTALLCONTEXT_USERUNMANAGED | MSIINSTALLCONTEXT_MACHINE),
            MSIINSTALLCONTEXT_ALLUSERMANAGED = 8
        }



        static int Main(string[] args)
        {
            directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            logFile = Path.Combine(Path.GetTempPath(), "PostSharp 2.1 Setup.log");

            StringBuilder extraParameters = new StringBuilder();

            bool quiet = false;
            bool passToMsiExec = false;
            bool raw = false;
            // Example: "/q - TARGETDIR=C:\My Dir foo" sets quiet, then forwards "\"TARGETDIR=C:\My
            // Dir\" foo" to msiexec.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Once "-" is seen, every later argument is forwarded verbatim and no longer read
                // as a switch.
                if (passToMsiExec)
                {
                    if (extraParameters.Length > 0) extraParameters.Append(' ');

                    // Only arguments containing a space are wrapped whole in quotes; embedded
                    // quotes are not escaped.
                    if (arg.Contains(" "))
                    {
                        extraParameters.Append('"');
                        extraParameters.Append(arg);
                        extraParameters.Append('"');
                    }
                    else
                    {
                        extraParameters.Append(arg);
                    }
                }
                else
                {
                    // Unrecognized switches are ignored. /x and /xd return at once, so any
                    // switches after them are never read.
                    switch (arg.ToLowerInvariant())
                    {
                        case "/x":
                            // GetTempFileName creates an empty file. CopyFiles deletes it and
                            // makes a directory of the same name, which gives a unique folder to
                            // open in Explorer.
                            string temp = Path.GetTempFileName();
                            CopyFiles(directory, temp);
                            Process.Start("explorer.exe", "/n /root,\"" + temp + "\"");
                            return 0;

                        case "/q":
                            quiet = true;
                            break;

                        case "/raw":
                            raw = true;
                            break;

                        case "/xd":
                            // /xd needs a following target path; with none, the program exits with
                            // 1.
                            if (i == args.Length - 1) return 1;
                            CopyFiles(directory, args[i + 1]);
                            return 0;

                        case "-":
                            passToMsiExec = true;
                            break;
                    }
                }
            }
            string arguments;

            // Raw mode passes only the forwarded parameters, so no MSI path, quiet flag or log
            // switch is added.
            if (raw)
            {
                arguments = extraParameters.ToString();
            }
            else
            {
                // A 4-byte pointer means a 32-bit process, so the x86 package is chosen; otherwise
                // the x64 one.
                string msiPath = Path.Combine(directory, IntPtr.Size == 4 ? "PostSharp-x86.msi" : "PostSharp-x64.msi");
                string action = "/i";

                // setup.ini must hold the product code, the full version and the display version
                // on its first three lines. Fewer lines or an unparsable version throws here.
                string[] setupData = File.ReadAllLines(Path.Combine(directory, "setup.ini"));

                string productCode = setupData[0];
                Version currentProductVersion = new Version(setupData[1]);
                Version currentProductShortVersion = new Version(setupData[2]);
                INSTALLSTATE state = MsiQueryProductState(productCode);
                // Only DEFAULT or LOCAL count as installed; any other state keeps the plain /i
                // install.
                if (state == INSTALLSTATE.INSTALLSTATE_DEFAULT || state == INSTALLSTATE.INSTALLSTATE_LOCAL)
                {
                    // Capacity of 32 characters. If the call fails, including when the buffer is
                    // too small, action stays /i.
                    int valueLength = 32;
                    StringBuilder version = new StringBuilder(valueLength);
                    int result = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE, "VersionString", version, ref valueLength);
                    if (result == 0)
                    {
                        Version installedProductVersion = new Version(version.ToString());

                        // Clears the buffer and reuses the length returned by the first call. If
                        // the second query fails, the display version falls back to the full
                        // installed version, which only affects the message text.
                        version.Length = 0;
                        result = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE, "VersionString", version, ref valueLength);

                        Version installedProductShortVersion = result == 0 ? new Version(version.ToString()) : installedProductVersion;

                        if (installedProductVersion != currentProductVersion)
                        {
                            if (installedProductVersion < currentProductVersion)
                            {
                                // In quiet mode no prompt is shown and the upgrade proceeds;
                                // Cancel returns 1 without running msiexec.
                                if (!quiet && MessageBox.Show(string.Format("Do you want to upgrade PostSharp {0} to version {1}?", installedProductShortVersion, currentProductShortVersion), "PostSharp 2.1 Setup Program", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
                                    return 1;

                                // /fvomus reinstalls over the existing product, recaching the
                                // package and rewriting files, registry entries and shortcuts.
                                action = "/fvomus";
                            }
                            else if (installedProductVersion > currentProductVersion)
                            {
                                if (!quiet)
                                    MessageBox.Show(string.Format("The current setup program is for PostSharp {0}, but the more recent PostSharp {1} is already installed on your machine.", currentProductShortVersion, installedProductShortVersion), "PostSharp 2.1 Setup Program", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // Exit code 2 marks a newer installed version; no msiexec is
                                // started.
                                return 2;
                            }
                        }
                    }
                }

                // Example result: /i "C:\setup\PostSharp-x64.msi"  /quiet /l*v "C:\Temp\...log"
                // plus any forwarded parameters.
                arguments = action + " \"" + msiPath + "\" ";

                if (quiet)
                    arguments += " /quiet";

                arguments += string.Format(@" /l*v ""{0}""", logFile);

                if (extraParameters.Length > 0)
                    arguments += " " + extraParameters;
            }

            // Runs in raw mode too, so the feature removal always precedes the main msiexec call.
            int removeExitCode = RemovePreviousFeatures(quiet);
            if (removeExitCode != 0) return removeExitCode;
            return StartMsiExec(arguments);
        }

        /// <summary>
        /// Runs msiexec from the system folder and blocks until it exits, so callers get its exit
        /// code as a result.
        /// </summary>
        private static int StartMsiExec(string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                WorkingDirectory = directory,
            };

            // WriteAllText replaces any earlier log contents with the command line about to run.
            File.WriteAllText(logFile, string.Format("Starting: \"{0}\" {1}", startInfo.FileName, startInfo.Arguments));

            var process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Copies only the top-level files of sourceDirectory, overwriting any files of the same
        /// name in the target.
        /// </summary>
        private static void CopyFiles(string sourceDirectory, string targetDirectory)
        {
            // Removes a plain file sitting at the target path, such as the one GetTempFileName
            // created, so that a directory can take its place.
            if (File.Exists(targetDirectory)) File.Delete(targetDirectory);
            Directory.CreateDirectory(targetDirectory);

            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), true);
            }
        }

        /// <summary>
        /// Returns 0 when nothing needs removing, 1 if the user declines, or otherwise the exit
        /// code of the removal msiexec run.
        /// </summary>
        private static int RemovePreviousFeatures(bool quiet)
        {
            INSTALLSTATE vs2008Installed = MsiQueryFeatureState("{586DFD81-119F-4E56-B38A-B9EB736C9D5A}", "VisualStudio2008Package");
            INSTALLSTATE vs2010Installed = MsiQueryFeatureState("{586DFD81-119F-4E56-B38A-B9EB736C9D5A}", "VisualStudio2010Vsix");


            string featuresToRemove = "";

            // Only a LOCAL state triggers removal; advertised, absent or unknown features are left
            // alone.
            if (vs2008Installed == INSTALLSTATE.INSTALLSTATE_LOCAL)
                featuresToRemove = "VisualStudio2008Package";

            if (vs2010Installed == INSTALLSTATE.INSTALLSTATE_LOCAL)
            {
                // Builds the comma-separated REMOVE list, for example
                // "VisualStudio2008Package,VisualStudio2010Vsix" when both are local.
                if (featuresToRemove != "") featuresToRemove += ",";
                featuresToRemove += "VisualStudio2010Vsix";
            }


            if (featuresToRemove != "")
            {
                // In quiet mode the prompt is skipped and removal goes ahead.
                if (!quiet &&
                    MessageBox.Show(
                    "The Visual Studio Extension of PostSharp 2.0 must be uninstalled before PostSharp 2.1 can be installed. Do you want to uninstall it?",
                    "PostSharp 2.1 Setup Program",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1)
                    != DialogResult.OK)
                    return 1;


                // /qb shows basic progress UI even in quiet mode, and this run logs to the same
                // file as the main install.
                return StartMsiExec(string.Format("/i {0} REMOVE={1} /l*v \"{2}\" /qb", "{586DFD81-119F-4E56-B38A-B9EB736C9D5A}", featuresToRemove, logFile));
            }

            return 0;
        }

    }
}
