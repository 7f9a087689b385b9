/*
 * Runs the built Setup.exe end to end through stubs/run and checks the printed command lines. Each
 * run gets a fresh temp directory holding a products file. When a test gives a key, xdotool
 * answers the setup dialog with it. The assembly attribute runs tests one at a time, because
 * xdotool finds the dialog by its title and parallel runs could press a key in another test's
 * window.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests;

// Starts Setup.exe as a user does, through stubs/run, and reads what the msiexec stand-in printed.
public class SetupTests
{
    const string PostSharp20 = "{586DFD81-119F-4E56-B38A-B9EB736C9D5A}";
    /// <summary>
    /// Climbs five directories from the test output folder to reach the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string SetupDirectory = Path.Combine(Root, "src/Setup/bin/Debug/net48");
    /// <summary>
    /// The first line of setup.ini is taken as the package's product code, so product lines built
    /// from it describe installed copies of the same package.
    /// </summary>
    static readonly string ProductCode = File.ReadAllLines(Path.Combine(Root, "src/Setup/setup.ini"))[0];

    record Run(int ExitCode, string[] Output, string Temp)
    {
        public string Log => Path.Combine(Temp, "PostSharp 2.1 Setup.log");
        /// <summary>
        /// The expected arguments for a fresh quiet install, with the verbose log written into this
        /// run's temp folder.
        /// </summary>
        public string[] Install => ["/i", Path.Combine(SetupDirectory, "PostSharp-x64.msi"), "/quiet", "/l*v", Log];
    }

    // products: the lines of the MSI_PRODUCTS file; key: how the prompt is answered (Return: OK, Escape: Cancel).
    static Run Start(string products, string? key, params string[] args)
    {
        string temp = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(temp, "products"), products);
        var info = new ProcessStartInfo(Path.Combine(Root, "stubs/run"), args) { RedirectStandardOutput = true };
        // TMPDIR points at the per-run folder, which is why Log and the /x extraction folder are
        // looked for under Temp.
        info.Environment["TMPDIR"] = temp;
        info.Environment["MSI_PRODUCTS"] = Path.Combine(temp, "products");
        using var process = Process.Start(info)!;
        // Output is read asynchronously before any waiting, so a full pipe cannot stall the child
        // while the test waits for the dialog.
        var output = process.StandardOutput.ReadToEndAsync();
        if (key != null)
        {
            // The --sync search blocks until the window is visible, so the key is not sent early;
            // timeout caps that wait at 30 seconds.
            Process.Start("timeout", ["30", "xdotool", "search", "--sync", "--onlyvisible", "--name", "PostSharp 2.1 Setup Program"]).WaitForExit();
            Process.Start("xdotool", ["key", key]).WaitForExit();
        }
        // A hung run is killed after 60 seconds, and the second wait makes ExitCode readable.
        if (!process.WaitForExit(60_000)) process.Kill();
        process.WaitForExit();
        // Dropping empty entries means a run that printed nothing gives an empty array.
        return new Run(process.ExitCode, output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries), temp);
    }

    [Fact]
    public void InstallsWhenNothingIsInstalled()
    {
        var run = Start("", null, "/q");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal(run.Install, run.Output);
        Assert.StartsWith("Starting:", File.ReadAllText(run.Log));
    }

    [Fact]
    public void PassesInstallerOptionsAfterTheLog()
    {
        var run = Start("", null, "/q", "-", "PROP=1", "A B=2");
        // Arguments after "-" are appended unchanged, and "A B=2" stays one argument.
        Assert.Equal([.. run.Install, "PROP=1", "A B=2"], run.Output);
    }

    [Fact]
    public void UpgradesAnOlderVersionWhenConfirmed()
    {
        string older = ProductCode + " 2.1.0.1";
        var run = Start(older, "Return");
        Assert.Equal(0, run.ExitCode);
        // An older copy is repaired in place with /fvomus instead of being installed with /i.
        Assert.Equal(["/fvomus", run.Install[1], "/l*v", run.Log], run.Output);

        run = Start(older, "Escape");
        // Escape cancels with exit code 1 and prints no command line.
        Assert.Equal(1, run.ExitCode);
        Assert.Empty(run.Output);
    }

    [Fact]
    public void RefusesADowngrade()
    {
        var run = Start(ProductCode + " 2.1.99.0", null, "/q");
        Assert.Equal(2, run.ExitCode);
        Assert.Empty(run.Output);
    }

    [Fact]
    public void RemovesThePostSharp20ExtensionBeforeInstalling()
    {
        // No prompt with /q, so a quiet install runs unattended.
        var run = Start(PostSharp20 + " 2.0.9.3 VisualStudio2008Package VisualStudio2010Vsix", null, "/q");
        Assert.Equal(0, run.ExitCode);
        // Two command lines in sequence: the listed features removed, joined by commas, with /qb,
        // then the normal install.
        Assert.Equal(["/i", PostSharp20, "REMOVE=VisualStudio2008Package,VisualStudio2010Vsix", "/l*v", run.Log, "/qb", .. run.Install], run.Output);

        run = Start(PostSharp20 + " 2.0.9.3 VisualStudio2010Vsix", "Return");
        // Index 2 is the REMOVE property of the first command line.
        Assert.Equal("REMOVE=VisualStudio2010Vsix", run.Output[2]);

        run = Start(PostSharp20 + " 2.0.9.3 VisualStudio2008Package", "Escape");
        Assert.Equal(1, run.ExitCode);
        Assert.Empty(run.Output);
    }

    [Fact]
    public void PassesRawArgumentsAlone()
    {
        var run = Start("", null, "/raw", "-", "a", "b c");
        Assert.Equal(["a", "b c"], run.Output);
    }

    [Fact]
    public void ExtractsToTheGivenFolder()
    {
        string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup");
        Assert.Equal(0, Start("", null, "/xd", folder).ExitCode);
        Assert.True(File.Exists(Path.Combine(folder, "setup.ini")) && File.Exists(Path.Combine(folder, "Setup.exe")));
        // Extracting again into a folder that already holds the files still succeeds.
        Assert.Equal(0, Start("", null, "/xd", folder).ExitCode);

        // /xd without a folder exits with 1.
        Assert.Equal(1, Start("", null, "/xd").ExitCode);
    }

    [Fact]
    public void ExtractsToATempFolderAndShowsIt()
    {
        var run = Start("", null, "/x");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("/n", run.Output[0]);
        // Strips the "/root," prefix to get the extraction folder that was shown.
        string folder = run.Output[1]["/root,".Length..];
        Assert.StartsWith(run.Temp, folder);
        Assert.True(File.Exists(Path.Combine(folder, "setup.ini")));
    }
}
