using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Starts the PassMark stand-in once for the run, and mounts a drive image with room to spare, so
// that no outcome rests on this machine's own free space.
public class StandIns : IDisposable
{
    /// <summary>
    /// Walks up from the test output directory, one level per call, until a directory holds
    /// src/TOROPCCheck.csproj.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string PassMarkUrl, RoomyDrive;
    readonly Process passMark;
    readonly List<string> mounts = new List<string>();

    public StandIns()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        passMark = Process.Start("dotnet", new[] { Path.Combine(Root, "stubs/PassMark/bin/Debug/net10.0/PassMark.dll"), port.ToString() });
        PassMarkUrl = "http://127.0.0.1:" + port;
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
        RoomyDrive = Mount("16G");
    }

    // A loop-mounted sparse ext4 image of the given size (Mono's DriveInfo does not list tmpfs).
    public string Mount(string size)
    {
        // The image file lies beside the mount directory as dir + ".img". truncate makes it
        // sparse, and "-m 0" reserves no blocks, so the full size counts as free space.
        string dir = Directory.CreateTempSubdirectory("drive").FullName;
        Sh("truncate -s " + size + " " + dir + ".img && mkfs.ext4 -q -m 0 " + dir + ".img && mount -o loop " + dir + ".img " + dir);
        mounts.Add(dir);
        return dir;
    }

    public void Dispose()
    {
        passMark.Kill();
        // Each image is unmounted before its file and directory are removed.
        foreach (string dir in mounts) Sh("umount " + dir + " && rm " + dir + ".img && rmdir " + dir);
    }

    static void Sh(string command)
    {
        using (var p = Process.Start("sh", new[] { "-c", command }))
        {
            p.WaitForExit();
            // Any nonzero exit from the shell command is turned into an exception that names the
            // command.
            if (p.ExitCode != 0) throw new Exception("Failed: " + command);
        }
    }

    static string FindRoot(string dir) { return File.Exists(Path.Combine(dir, "src/TOROPCCheck.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))); }
}

// Each test runs the built program as its users do, on a machine described by a WMI repository:
// the default machine below meets every spec, and a test changes only the sections it names.
public class TOROPCCheckTests : IClassFixture<StandIns>
{
    /// <summary>
    /// Each entry is one section whose first line is its class header. Run drops an entry whenever
    /// a passed section starts with the same header, so one Sticks string replaces every memory
    /// stick at once.
    /// </summary>
    static readonly string[] DefaultMachine = {
        "[Win32_Processor]\nName=13th Gen Intel(R) Core(TM) i5-1340P",
        Sticks("16:26:0 16:26:0"),
        "[Win32_PhysicalMemoryArray]\nUse=3\nMemoryDevices=2\nMaxCapacityEx=67108864",
        "[Win32_ComputerSystem]\nManufacturer=Contoso\nModel=Mini 7\nTotalPhysicalMemory=17000000000",
        "[Win32_OperatingSystem]\nCaption=Microsoft Windows 11 Pro",
        "[MSFT_Partition]\nDriveLetter=/\nDiskNumber=0",
        "[MSFT_PhysicalDisk]\nDeviceId=0\nFriendlyName=Fast Disk 512GB\nBusType=17\nMediaType=4",
    };

    readonly StandIns standIns;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own home, Desktop and
    /// repository.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("home").FullName;
    string drive;
    bool withDesktop = true;
    string reportPath;
    int exitCode;

    public TOROPCCheckTests(StandIns standIns) { this.standIns = standIns; drive = standIns.RoomyDrive; }

    [Theory]
    [InlineData("13th Gen Intel(R) Core(TM) i5-1340P", "Intel Core i5-1340P", "Meets spec", "18,288", "3,397", "This computer is ready for VALNETRA.")]
    [InlineData("AMD Ryzen 5 5600G with Radeon Graphics", "AMD Ryzen 5 5600G", "Close", "19,800", "3,090", "This computer is close. See the notes below.")]
    [InlineData("Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz", "Intel Core i7-8700 @ 3.20GHz", "Needs attention", "15,600", "2,790", "This computer needs some upgrades before running VALNETRA.")]
    [InlineData("AMD Ryzen 7 5800X 8-Core Processor", "AMD Ryzen 7 5800X", "Meets spec", "27,900", "3,460", "This computer is ready for VALNETRA.")]
    public void ProcessorIsScoredAgainstTheBenchmark(string wmiName, string passMarkName, string label, string mark, string single, string summary)
    {
        // The third column always holds 18,288 and 3,397, the default processor's scores, whatever
        // processor is being tested.
        var (console, html) = Run("[Win32_Processor]\nName=" + wmiName);
        Assert.Contains("Processor: " + label, console);
        Assert.Contains("<th>CPU Mark (overall)</th><td>" + mark + "</td><td>18,288</td>", html);
        Assert.Contains("<th>Single Thread</th><td>" + single + "</td><td>3,397</td>", html);
        Assert.Contains("Scores from PassMark (cpubenchmark.net) for <b>" + passMarkName + "</b>", html);
        Assert.Contains("<div class=\"summary\">" + summary + "</div>", html);
    }

    [Fact]
    public void ProcessorWithoutAnExactMatchIsLeftToCheckByHand()
    {
        var (console, html) = Run("[Win32_Processor]\nName=Intel(R) Core(TM) i5-1340 CPU");
        Assert.Contains("Processor: Check manually", console);
        Assert.Contains("<a href=\"https://www.cpubenchmark.net/singleCompare.php\">", html);
        Assert.Contains("PassMark has no exact match for &#39;Intel Core i5-1340&#39;", html);
        Assert.DoesNotContain("CPU Mark (overall)", html);
    }

    [Theory]
    [InlineData("16:26:0 16:26:0", null, "Memory:    Meets spec|<td>32 GB (16 GB + 16 GB)</td>|2 total, 0 open|<td>DDR4, 3200 MHz, SO-DIMM (laptop / mini-PC size)</td>", "Replace with")]
    [InlineData("16:26:0", "MaxCapacityEx=67108864\n[Win32_PhysicalMemoryArray]\nUse=4\nMemoryDevices=2", "Memory:    Needs attention|16 GB installed - 32 GB recommended|2 total, 1 open|<b>Add one 16 GB stick</b>|2 x 16 GB kit|Replace with one 32 GB stick|Buy: <b>DDR4 SO-DIMM (laptop / mini-PC size) at 3200 MHz or faster (e.g. DDR4-3200)</b>", "supports at most")]
    [InlineData("8:26:0", null, "Replace with one 32 GB stick", "Add one 16 GB stick")]
    [InlineData("16:35:0", null, "This computer uses LPDDR5 memory, which is soldered", "Replace with|Buy:")]
    [InlineData("16:26:0", "MaxCapacityEx=16777216", "supports at most 16 GB, so 32 GB may not be possible", "soldered")]
    [InlineData("16:26:0", "MaxCapacityEx=0\nMaxCapacity=16777216", "supports at most 16 GB, so 32 GB may not be possible", "soldered")]
    [InlineData("0:26:0", null, "<th>Installed</th><td>16 GB</td>", "<td>16 GB (")]
    [InlineData("32:26:24", null, "<td>DDR4, 3200 MHz", "DDR3")]
    [InlineData("32:0:24", null, "<td>DDR3, 3200 MHz", "DDR4")]
    public void MemoryIsWeighedWithUpgradeAdvice(string sticks, string array, string expected, string absent)
    {
        // MaxCapacityEx is in kilobytes, so 67108864 is 64 GB and 16777216 is 16 GB. The second
        // case's text opens a second array instance with Use=4 after the first one's capacity
        // line.
        var (console, html) = Run(Sticks(sticks), "[Win32_PhysicalMemoryArray]\nUse=3\nMemoryDevices=2\n" + (array ?? "MaxCapacityEx=67108864"));
        foreach (string e in expected.Split('|')) Assert.Contains(e, console + html);
        // Absent strings are checked only against the report, not the console.
        foreach (string a in absent.Split('|')) Assert.DoesNotContain(a, html);
    }

    [Theory]
    [InlineData(17, 4, false, "Drive:     Meets spec", "<th>Type</th><td>NVMe SSD</td>")]
    [InlineData(11, 3, false, "Drive:     Needs attention", "<th>Type</th><td>Spinning hard drive \\(HDD\\)</td>.*Replace the drive with an NVMe SSD")]
    [InlineData(11, 4, true, "Drive:     ", "<th>Type</th><td>(SATA SSD|SSD with NVMe-class speed) \\([\\d,]+ MB/s\\)</td>")]
    public void DriveTypeDecidesTheDriveCard(int busType, int mediaType, bool timed, string label, string typeRow)
    {
        var (console, html) = Run("[MSFT_PhysicalDisk]\nDeviceId=0\nFriendlyName=Disk\nBusType=" + busType + "\nMediaType=" + mediaType);
        // Only the third case expects the program to time the drive. Its label and speed depend on
        // this machine, so the pattern accepts either SSD wording.
        Assert.Equal(timed, console.Contains("Measuring drive speed"));
        Assert.Contains(label, console);
        // The pattern is a regular expression, which is why the parentheses are escaped.
        Assert.Matches(typeRow, html);
    }

    [Fact]
    public void LowFreeSpaceFailsTheDriveCardOfAnNvmeDrive()
    {
        drive = standIns.Mount("7G");
        // Free space is in GiB (2^30 bytes), rounded to one decimal. For example, 6.8 free gives
        // an expected "Free up at least 4 GB" (ceiling of 10 - 6.8 = 3.2).
        double freeGB = Math.Round(new DriveInfo(drive).AvailableFreeSpace / 1.073741824e9, 1);
        var (console, html) = Run();
        Assert.Contains("Drive:     Needs attention", console);
        Assert.Contains("<th>Type</th><td>NVMe SSD</td>", html);
        Assert.Contains("Free up at least " + Math.Ceiling(10 - freeGB) + " GB on the " + drive + " drive.", html);
    }

    [Fact]
    public void ReportIsSavedOnTheDesktopWithTheMachineEncoded()
    {
        var (console, html) = Run("[Win32_ComputerSystem]\nManufacturer=Contoso\nModel=A&B <X>");
        Assert.Equal(Path.Combine(home, "Desktop", "VALNETRA PC Check - " + Environment.MachineName + " - " + DateTime.Now.ToString("yyyy-MM-dd") + ".html"), reportPath);
        Assert.Contains("  " + reportPath, console);
        // The report must HTML-encode the model, turning "A&B <X>" into "A&amp;B &lt;X&gt;".
        Assert.Contains("<p class=\"sub\">" + Environment.MachineName + " &middot; Contoso A&amp;B &lt;X&gt; &middot; Microsoft Windows 11 Pro &middot; ", html);
        Assert.DoesNotContain("A&B <X>", html);
    }

    [Fact]
    public void MissingDesktopEndsInAMessage()
    {
        // With no Desktop directory the report cannot be saved. The program is still expected to
        // print its error line and exit with 0.
        withDesktop = false;
        var (console, html) = Run();
        Assert.Contains("  Something went wrong: ", console);
        Assert.Equal(0, exitCode);
    }

    // "16:26:0 8:0:24" gives a 16 GB stick of SMBIOS type 26 and MemoryType 0, then an 8 GB one.
    static string Sticks(string specs)
    {
        // Capacity is computed with long because 32 GB is 34359738368 bytes, beyond int. Every
        // stick gets FormFactor 12 and Speed 3200.
        return string.Join("\n", specs.Split(' ').Select(s => s.Split(':')).Select(s =>
            "[Win32_PhysicalMemory]\nCapacity=" + long.Parse(s[0]) * 1073741824 + "\nSMBIOSMemoryType=" + s[1] + "\nMemoryType=" + s[2] + "\nFormFactor=12\nSpeed=3200"));
    }

    (string Console, string Html) Run(params string[] sections)
    {
        string desktop = Path.Combine(home, "Desktop"), repository = Path.Combine(home, "wmi.txt");
        if (withDesktop) Directory.CreateDirectory(desktop);
        File.WriteAllText(repository, string.Join("\n", DefaultMachine.Where(d => !sections.Any(s => s.Split('\n')[0] == d.Split('\n')[0])).Concat(sections)));
        // Standard input is redirected and then closed at once, so any read the program makes
        // finds end of input instead of waiting.
        var start = new ProcessStartInfo("mono", Path.Combine(StandIns.Root, "src/bin/Debug/net48/TOROPCCheck.exe")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["SystemDrive"] = drive;
        // The C locale is set for the child process.
        start.Environment["LANG"] = start.Environment["LC_ALL"] = "C";
        start.Environment["VALNETRA_PC_CHECK_NO_OPEN"] = "1";
        start.Environment["WMI_REPOSITORY"] = repository;
        start.Environment["VALNETRA_PC_CHECK_PASSMARK_URL"] = standIns.PassMarkUrl;
        using (var p = Process.Start(start))
        {
            p.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            string console = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            // SingleOrDefault expects at most one report, which holds because each test has its
            // own fresh Desktop.
            reportPath = withDesktop ? Directory.GetFiles(desktop).SingleOrDefault() : null;
            return (console, reportPath == null ? "" : File.ReadAllText(reportPath));
        }
    }
}
