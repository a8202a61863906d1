/*
 * Checks the running Windows computer's processor, memory and system drive against fixed targets,
 * and writes an HTML report to the desktop. Run reads hardware details through WMI via Query,
 * First, Num and Str, looks up the processor's benchmark scores over HTTP with Get, and may time a
 * disk write with MeasureWriteSpeed. Each section reduces to a status key of pass, warn, fail or
 * unknown. That key indexes Labels and becomes the card's CSS class in Card. The cards, summary
 * and subtitle are substituted into HtmlTemplate, the file is saved, and the three labels are
 * echoed to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Holds the whole check as static members. Main wraps Run so that an uncaught exception ends as a
/// one-line message instead of a crash.
/// </summary>
class TOROPCCheck
{
    /// <summary>
    /// Reference values the processor section divides by; the name itself is only shown in the
    /// report and in the manual-comparison note.
    /// </summary>
    const string BenchCpuName   = "Intel Core i5-1340P";
    const int    BenchCpuMark   = 18288;   // PassMark CPU Mark
    const int    BenchSingleThread = 3397; // PassMark Single Thread Rating
    /// <summary>
    /// Installed RAM in GB must reach this to pass, and the gap to it decides which upgrade
    /// suggestions appear.
    /// </summary>
    const int    TargetRamGB    = 32;
    const double MinFreeGB      = 10.0;   // recommended hard-drive space
    /// <summary>
    /// Only consulted when a write speed was actually measured, so a drive not identified as NVMe
    /// still passes at 800 MB/s or more.
    /// </summary>
    const int    NvmeClassMBps  = 800;    // a drive this fast is treated as NVMe-class

    /// <summary>
    /// Sent as the Referer on autocomplete requests, and shown as the manual-comparison link when
    /// the lookup fails.
    /// </summary>
    const string CompareUrl = "https://www.cpubenchmark.net/singleCompare.php";
    const string UserAgent  = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) VALNETRA-PC-Check";

    /// <summary>
    /// Maps each status key to its display text. Every status Run computes must be one of these
    /// four keys, or the console lines and Card throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, string> Labels = new Dictionary<string, string> {
        { "pass", "Meets spec" }, { "warn", "Close" }, { "fail", "Needs attention" }, { "unknown", "Check manually" }
    };

    /// <summary>
    /// Returns 0 whether Run succeeded or threw; the outcome is reported only as text.
    /// </summary>
    static int Main()
    {
        try { Run(); }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("  Something went wrong: " + ex.Message);
        }
        Console.WriteLine();
        // Skips the key wait when input is redirected, where ReadKey would throw, so scripted runs
        // end on their own.
        if (!Console.IsInputRedirected)
        {
            Console.WriteLine("  Press any key to close.");
            Console.ReadKey(true);
        }
        return 0;
    }

    static void Run()
    {
        Console.Title = "VALNETRA PC Check";
        // Pins the HTTPS calls made by Get to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("  VALNETRA PC Check");
        Console.ResetColor();
        Console.WriteLine("  Checking this computer against VALNETRA's recommended specs. Nothing will be changed.");
        Console.WriteLine();

        // ---------------- Processor ----------------
        Console.WriteLine("  [1/3] Processor...");
        // Str yields an empty string when the query fails or returns nothing, so rawCpu is never
        // null.
        string rawCpu = Str(First("SELECT Name FROM Win32_Processor"), "Name");
        string cpu    = Regex.Replace(rawCpu, @"\s+", " ").Trim();
        // cpuSearch is the form the autocomplete results are compared against, and the name shown
        // for manual comparison.
        string cpuSearch = NormalizeCpuName(cpu);

        // Zero scores mean the lookup did not succeed; later code tests mark > 0 rather than
        // lookupError.
        int mark = 0, single = 0;
        string pmName = null, lookupError = null;
        // Setting VALNETRA_PC_CHECK_PASSMARK_URL points the benchmark lookups at another address.
        string passMarkUrl = Environment.GetEnvironmentVariable("VALNETRA_PC_CHECK_PASSMARK_URL") ?? "https://www.cpubenchmark.net";
        // Makes two requests: the autocomplete endpoint maps the name to an id, then the processor
        // page is scraped for both ratings. Any failure lands in lookupError and leaves mark at 0.
        try
        {
            string suggest = Get(passMarkUrl + "/autocomplete/cpu/?query=" + Uri.EscapeDataString(cpuSearch), true);
            string id = null;
            // Pulls each value/data pair out of the response text with a regex. The first
            // suggestion whose name, after removing any ' @ ...' clock suffix, equals cpuSearch
            // ignoring case is taken.
            foreach (Match m in Regex.Matches(suggest, "\"value\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"data\"\\s*:\\s*\"(\\d+)\""))
            {
                if (string.Equals(Regex.Replace(m.Groups[1].Value, " @ .*$", ""), cpuSearch, StringComparison.OrdinalIgnoreCase))
                {
                    pmName = m.Groups[1].Value;
                    id = m.Groups[2].Value;
                    break;
                }
            }
            // A missing exact match becomes an exception so that its reason reaches lookupError
            // and then the report.
            if (id == null) throw new Exception("PassMark has no exact match for '" + cpuSearch + "'");

            string page = Get(passMarkUrl + "/cpu.php?cpu=" + Uri.EscapeDataString(pmName) + "&id=" + id, false);
            // Requires the Multithread Rating and Single Thread Rating labels to be followed
            // directly by their number divs; different page markup makes the match fail.
            Match scores = Regex.Match(page, @"Multithread Rating</div>\s*<div[^>]*>(\d+)</div>\s*<div[^>]*>Single Thread Rating</div>\s*<div[^>]*>(\d+)</div>");
            if (!scores.Success) throw new Exception("Could not read the scores from PassMark");
            mark   = int.Parse(scores.Groups[1].Value);
            single = int.Parse(scores.Groups[2].Value);
        }
        catch (Exception ex) { lookupError = ex.Message; }

        string cpuStatus, cpuVerdict;
        if (mark > 0)
        {
            // Takes the weaker of the two ratios, so both scores must reach the benchmark to pass.
            // For example, a mark of 17000 and a single thread of 3500 give min(0.93, 1.03) =
            // 0.93, which is warn.
            double ratio = Math.Min(mark / (double)BenchCpuMark, single / (double)BenchSingleThread);
            if (ratio >= 1.0)      { cpuStatus = "pass"; cpuVerdict = "Meets or beats our benchmark"; }
            else if (ratio >= 0.9) { cpuStatus = "warn"; cpuVerdict = "Close to our benchmark (within 10%)"; }
            else                   { cpuStatus = "fail"; cpuVerdict = "Below our benchmark"; }
        }
        else { cpuStatus = "unknown"; cpuVerdict = "Could not look this processor up automatically"; }

        // ---------------- Memory ----------------
        Console.WriteLine("  [2/3] Memory...");
        // Drops entries without a Capacity, so sticks counts only modules that report a size.
        var sticks    = Query("SELECT Capacity, SMBIOSMemoryType, MemoryType, FormFactor, Speed FROM Win32_PhysicalMemory")
                            .Where(s => Num(s, "Capacity") > 0).ToList();
        // Sums bytes and rounds to whole GiB. For example, two 8589934592-byte sticks give
        // 17179869184 / 1.073741824e9 = 16.
        long installed = (long)Math.Round(sticks.Sum(s => Num(s, "Capacity")) / 1.073741824e9);
        // Used only when no module reported a size; it falls back to the total physical memory of
        // the computer system.
        if (installed == 0) installed = (long)Math.Round(Num(First("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"), "TotalPhysicalMemory") / 1.073741824e9);

        // Keeps only memory arrays whose Use is 3; their MemoryDevices counts are summed into
        // slots.
        var arrays = Query("SELECT MemoryDevices, MaxCapacity, MaxCapacityEx, Use FROM Win32_PhysicalMemoryArray").Where(a => Num(a, "Use") == 3).ToList();
        int slots = (int)arrays.Sum(a => Num(a, "MemoryDevices"));
        // The slot count is raised to at least the stick count, so freeSlots is never negative.
        // When no array qualifies, slots equals the stick count and freeSlots is 0.
        if (slots < sticks.Count) slots = sticks.Count;
        int freeSlots = slots - sticks.Count;

        string memType = null, formFactor = null;
        int speed = 0;
        if (sticks.Count > 0)
        {
            // Type, form factor and speed are read from the first stick only.
            var firstStick = sticks[0];
            var smbiosTypes = new Dictionary<long, string> { { 18, "DDR" }, { 19, "DDR2" }, { 24, "DDR3" }, { 26, "DDR4" }, { 27, "LPDDR" }, { 28, "LPDDR2" }, { 29, "LPDDR3" }, { 30, "LPDDR4" }, { 34, "DDR5" }, { 35, "LPDDR5" } };
            var memoryTypes = new Dictionary<long, string> { { 20, "DDR" }, { 21, "DDR2" }, { 24, "DDR3" }, { 26, "DDR4" } };
            // The SMBIOS code is tried first, and the MemoryType code only if the SMBIOS code is
            // not in its table; memType stays null when neither matches.
            if (!smbiosTypes.TryGetValue(Num(firstStick, "SMBIOSMemoryType"), out memType)) memoryTypes.TryGetValue(Num(firstStick, "MemoryType"), out memType);
            long formFactorCode = Num(firstStick, "FormFactor");
            if (formFactorCode == 8) formFactor = "DIMM (desktop size)";
            else if (formFactorCode == 12) formFactor = "SO-DIMM (laptop / mini-PC size)";
            speed = (int)Num(firstStick, "Speed");
        }
        // Any type starting with LP counts as soldered, which replaces every upgrade suggestion
        // below with a single note.
        bool soldered = memType != null && memType.StartsWith("LP");

        // MaxCapacityEx is preferred; MaxCapacity is summed only when the Ex total is zero.
        long maxKB = arrays.Sum(a => Num(a, "MaxCapacityEx"));
        if (maxKB == 0) maxKB = arrays.Sum(a => Num(a, "MaxCapacity"));
        // MaxCapacityEx and MaxCapacity are both in kilobytes, so dividing by 1048576 gives GB.
        // For example, 33554432 KB gives 32 GB.
        long maxGB = (long)Math.Round(maxKB / 1048576.0);

        // Each stick is rounded on its own, e.g. "8 GB + 8 GB".
        string stickSizes = string.Join(" + ", sticks.Select(s => Math.Round(Num(s, "Capacity") / 1.073741824e9) + " GB"));

        string typeLabel = string.Join(" ", new[] { memType, formFactor }.Where(x => x != null).ToArray());
        string buyTypeNote = typeLabel.Length > 0 ? typeLabel : "memory matching your current sticks";
        // For example, DDR4 SO-DIMM at 3200 gives "DDR4 SO-DIMM (laptop / mini-PC size) at 3200
        // MHz or faster (e.g. DDR4-3200)".
        if (memType != null && speed > 0) buyTypeNote += " at " + speed + " MHz or faster (e.g. " + memType + "-" + speed + ")";

        string ramStatus, ramVerdict;
        var ramAdvice = new List<string>();
        // Memory has no warn state: below TargetRamGB is always fail.
        if (installed >= TargetRamGB) { ramStatus = "pass"; ramVerdict = installed + " GB installed"; }
        else
        {
            ramStatus = "fail"; ramVerdict = installed + " GB installed - " + TargetRamGB + " GB recommended";
            if (soldered)
            {
                ramAdvice.Add("This computer uses " + memType + " memory, which is soldered to the board and can't be upgraded. Reaching " + TargetRamGB + " GB means a different computer.");
            }
            else
            {
                // Offered only with an open slot and a gap of 16 GB or less. For example, 16 GB
                // installed gives a gap of 16 and qualifies, while 8 GB gives 24 and does not.
                if (freeSlots >= 1 && (TargetRamGB - installed) <= 16) ramAdvice.Add("<b>Add one 16 GB stick</b> in the open slot (keep what you have) - the cheapest fix.");
                if (slots >= 2) ramAdvice.Add("<b>Replace with two 16 GB sticks</b> (a 2 x 16 GB kit).");
                ramAdvice.Add("<b>Replace with one 32 GB stick.</b>");
                // Advice strings carry HTML tags and Card inserts them unencoded, so text taken
                // from the computer goes through Enc here.
                ramAdvice.Add("Buy: <b>" + Enc(buyTypeNote) + "</b>.");
                // maxGB of 0 means no maximum was reported, and no warning is added.
                if (maxGB > 0 && maxGB < TargetRamGB) ramAdvice.Add("Windows reports this computer supports at most " + maxGB + " GB, so " + TargetRamGB + " GB may not be possible.");
            }
        }

        // ---------------- Hard drive ----------------
        Console.WriteLine("  [3/3] Drive...");
        // winDrive[0] later supplies the drive letter for the partition query, e.g. 'C' from "C:".
        string winDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        DriveInfo di = new DriveInfo(winDrive);
        // Free space is rounded to one decimal GiB and total size to whole GiB.
        double freeGB = Math.Round(di.AvailableFreeSpace / 1.073741824e9, 1);
        long totalGB = (long)Math.Round(di.TotalSize / 1.073741824e9);

        string busType = "Unknown", mediaType = "Unknown", model = "Unknown";
        try
        {
            // Uses the Storage namespace to map the drive letter to a disk number, then the disk
            // number to the physical disk's name, bus and media codes. Any failure leaves all
            // three as Unknown.
            var part = First(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '" + winDrive[0] + "'");
            if (part != null)
            {
                var phys = First(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, BusType, MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '" + Num(part, "DiskNumber") + "'");
                if (phys != null)
                {
                    model = Str(phys, "FriendlyName");
                    long bus = Num(phys, "BusType"), media = Num(phys, "MediaType");
                    busType   = bus == 17 ? "NVMe" : bus == 11 ? "SATA" : "Other";
                    mediaType = media == 3 ? "HDD" : media == 4 ? "SSD" : "Unknown";
                }
            }
        }
        catch { }

        int measured = 0;
        // Timing is skipped when the type is already settled (NVMe passes, HDD fails) or when 5 GB
        // or less is free, since the test writes 1 GiB.
        if (busType != "NVMe" && mediaType != "HDD" && freeGB > 5.0)
        {
            Console.WriteLine("        Measuring drive speed (about 10 seconds)...");
            measured = MeasureWriteSpeed();
        }

        string typeStatus, typeVerdict;
        // The order of tests matters. An NVMe bus or HDD media decides outright; then a measured
        // 800 MB/s or more passes even a drive reported as SSD; a slower SSD only warns.
        if (busType == "NVMe") { typeStatus = "pass"; typeVerdict = "NVMe SSD"; }
        else if (mediaType == "HDD") { typeStatus = "fail"; typeVerdict = "Spinning hard drive (HDD)"; }
        else if (measured >= NvmeClassMBps) { typeStatus = "pass"; typeVerdict = "SSD with NVMe-class speed (" + N0(measured) + " MB/s)"; }
        else if (mediaType == "SSD") { typeStatus = "warn"; typeVerdict = "SATA SSD" + (measured > 0 ? " (" + N0(measured) + " MB/s)" : ""); }
        else if (measured > 0) { typeStatus = "fail"; typeVerdict = "Slow drive (" + N0(measured) + " MB/s)"; }
        else { typeStatus = "unknown"; typeVerdict = "Could not determine the drive type"; }

        string spaceStatus = freeGB >= MinFreeGB ? "pass" : "fail";
        // unknown and warn share rank 1, and because the comparison is >=, a tie keeps the space
        // status.
        var rank = new Dictionary<string, int> { { "pass", 0 }, { "unknown", 1 }, { "warn", 1 }, { "fail", 2 } };
        // The worse of the two wins. For example, space pass (0) with type warn (1) gives warn,
        // and space fail (2) with type pass gives fail.
        string diskStatus = rank[spaceStatus] >= rank[typeStatus] ? spaceStatus : typeStatus;

        var diskAdvice = new List<string>();
        // For example, 6.3 GB free asks for Ceiling(3.7) = 4 GB.
        if (spaceStatus == "fail") diskAdvice.Add("Free up at least " + N0(Math.Ceiling(MinFreeGB - freeGB)) + " GB on the " + winDrive + " drive.");
        if (typeStatus == "warn") diskAdvice.Add("This SATA SSD will run VALNETRA. An NVMe SSD is recommended for faster reports and lookups.");
        if (typeStatus == "fail") diskAdvice.Add("Replace the drive with an NVMe SSD (or at minimum a SATA SSD).");

        // ---------------- HTML ----------------
        var os = First("SELECT Caption FROM Win32_OperatingSystem");
        var sys = First("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        string[] all = { cpuStatus, ramStatus, diskStatus };
        // Any fail outranks warn or unknown, which outrank an all-pass result.
        string summary = all.Contains("fail") ? "This computer needs some upgrades before running VALNETRA."
                       : (all.Contains("warn") || all.Contains("unknown")) ? "This computer is close. See the notes below."
                       : "This computer is ready for VALNETRA.";

        // Row cells at index 1 and 2 go into the table as given, so system-supplied text is
        // encoded when the row is built.
        var cpuRows = new List<string[]>();
        cpuRows.Add(new string[] { "Processor", Enc(cpu), Enc(BenchCpuName) });
        var cpuNotes = new List<string>();
        if (mark > 0)
        {
            cpuRows.Add(new string[] { "CPU Mark (overall)", N0(mark), N0(BenchCpuMark) });
            cpuRows.Add(new string[] { "Single Thread", N0(single), N0(BenchSingleThread) });
            cpuNotes.Add("Scores from PassMark (cpubenchmark.net) for <b>" + Enc(pmName) + "</b>. Higher is better.");
        }
        else
        {
            // Shown only when no scores were read; it gives the manual steps and the lookup's
            // error message.
            cpuNotes.Add("Open <a href=\"" + CompareUrl + "\">" + CompareUrl + "</a>, add <b>" + Enc(cpuSearch) + "</b> and <b>" + BenchCpuName + "</b>, and compare the scores. (" + Enc(lookupError) + ")");
        }

        // Joins only the parts that are known, e.g. "DDR4, 3200 MHz, DIMM (desktop size)", or an
        // empty string.
        string memLabel = string.Join(", ", new[] { memType, speed > 0 ? speed + " MHz" : null, formFactor }.Where(x => x != null).ToArray());

        var ramRows = new List<string[]>();
        ramRows.Add(new string[] { "Installed", installed + " GB" + (stickSizes.Length > 0 ? " (" + stickSizes + ")" : ""), TargetRamGB + " GB" });
        // slots of 0 happens only when no sticks were counted and no array reported devices.
        ramRows.Add(new string[] { "Memory slots", slots <= 0 ? "Unknown" : (slots + " total, " + freeSlots + " open"), "" });
        ramRows.Add(new string[] { "Type", Enc(memLabel), "" });
        var diskRows = new List<string[]>();
        diskRows.Add(new string[] { "Drive", Enc(model), "" });
        diskRows.Add(new string[] { "Type", Enc(typeVerdict), "NVMe SSD" });
        diskRows.Add(new string[] { "Free space on " + winDrive, freeGB + " GB of " + totalGB + " GB", MinFreeGB + " GB or more" });

        // Builds the three cards in fixed order: processor, memory, drive.
        string cards =
            Card("Processor", cpuStatus, cpuVerdict, cpuRows, cpuNotes,
                "VALNETRA runs your register and your store's database on this computer. Every scan, price lookup and receipt is work for the processor, and a faster one keeps the register instant during a rush and makes reports finish in seconds. The " + BenchCpuName + " is our benchmark.")
          + Card("Memory (RAM)", ramStatus, ramVerdict, ramRows, ramAdvice,
                "VALNETRA, its database, Windows and your web browser all run at the same time. With " + TargetRamGB + " GB everything stays in fast memory. With less, Windows starts shuffling data to the drive and the register slows down, especially during reports and end of day.")
          + Card("Drive (storage)", diskStatus, typeVerdict + ", " + freeGB + " GB free", diskRows, diskAdvice,
                "Your store's entire sales, inventory and customer history lives in a database on this drive. An NVMe SSD reads and writes several times faster than a SATA SSD and many times faster than a spinning hard drive, which is the difference between a report opening in seconds or minutes. " + MinFreeGB + " GB free leaves room for the database to grow and for VALNETRA updates.");

        DateTime now = DateTime.Now;
        // The parts are encoded and joined with the HTML middle-dot entity. The month name follows
        // the current culture.
        string sub = Enc(Environment.MachineName) + " &middot; " + Enc(Str(sys, "Manufacturer")) + " " + Enc(Str(sys, "Model"))
                   + " &middot; " + Enc(Str(os, "Caption")) + " &middot; " + now.ToString("MMMM d, yyyy h:mm tt");

        // The summary is fixed text, so it is substituted without encoding.
        string html = HtmlTemplate
            .Replace("{{SUB}}", sub)
            .Replace("{{SUMMARY}}", summary)
            .Replace("{{CARDS}}", cards);

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string stamp = now.ToString("yyyy-MM-dd");
        // The file name holds the machine name and date, so a second run on the same day
        // overwrites the earlier report.
        string outPath = Path.Combine(desktop, "VALNETRA PC Check - " + Environment.MachineName + " - " + stamp + ".html");
        // UTF8Encoding(false) writes no byte order mark, and the template's meta tag declares
        // utf-8.
        File.WriteAllText(outPath, html, new UTF8Encoding(false));

        Console.WriteLine();
        Console.WriteLine("  Processor: " + Labels[cpuStatus]);
        Console.WriteLine("  Memory:    " + Labels[ramStatus]);
        Console.WriteLine("  Drive:     " + Labels[diskStatus]);
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("  Report saved to your Desktop:");
        Console.ResetColor();
        Console.WriteLine("  " + outPath);
        Console.WriteLine("  Please send that file back to your VALNETRA representative.");

        // Setting VALNETRA_PC_CHECK_NO_OPEN to any value stops the report from opening in the
        // browser, for unattended runs.
        if (Environment.GetEnvironmentVariable("VALNETRA_PC_CHECK_NO_OPEN") == null) Process.Start(outPath);
    }

    /// <summary>
    /// Strips trademark marks, a leading 'Nth Gen ', ' CPU', ' N-Core Processor', ' Processor', a '
    /// with Radeon' tail and an '@' clock tail, then collapses spaces. For example, '5th Gen
    /// Brand(R) Model(TM) X1 CPU @ 2.00GHz' becomes 'Brand Model X1'.
    /// </summary>
    static string NormalizeCpuName(string raw)
    {
        string n = Regex.Replace(raw, @"\((R|TM)\)", "", RegexOptions.IgnoreCase);
        // Anchored at the start, so it must run after the trademark marks are removed.
        n = Regex.Replace(n, @"^\d+(st|nd|rd|th) Gen ", "");
        n = n.Replace(" CPU", "");
        // Has to run before the plain ' Processor' removal, or ' 8-Core' would be left behind.
        n = Regex.Replace(n, @" \d+-Core Processor", "");
        n = n.Replace(" Processor", "");
        n = Regex.Replace(n, @" with Radeon.*$", "");
        n = Regex.Replace(n, @" @ .*$", "");
        return Regex.Replace(n, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Writes 256 blocks of 4 MiB (1 GiB) with write-through and a final flush, so 1024 divided by
    /// the elapsed seconds is MB/s; for example, 1.6 s gives 640. Returns 0 on any error, which Run
    /// treats as no measurement, and the temp file is deleted either way.
    /// </summary>
    static int MeasureWriteSpeed()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "valnetra_pc_check_speed.tmp");
        try
        {
            byte[] buf = new byte[4 * 1024 * 1024];
            new Random().NextBytes(buf);
            Stopwatch sw = Stopwatch.StartNew();
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                for (int i = 0; i < 256; i++) fs.Write(buf, 0, buf.Length);
                // Flushes the operating system's buffers too, so the timer covers the data
                // reaching the disk.
                fs.Flush(true);
            }
            sw.Stop();
            return (int)(1024.0 / sw.Elapsed.TotalSeconds);
        }
        catch { return 0; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Returns the whole body as UTF-8 text. The 20-second timeout and any error status surface as
    /// exceptions, which the lookup block in Run catches. When ajax is true, the XMLHttpRequest
    /// header and a Referer are added for the autocomplete endpoint.
    /// </summary>
    static string Get(string url, bool ajax)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = UserAgent;
        req.Timeout = 20000;
        if (ajax) { req.Headers["X-Requested-With"] = "XMLHttpRequest"; req.Referer = CompareUrl; }
        using (WebResponse resp = req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return sr.ReadToEnd();
    }

    /// <summary>
    /// status serves as both the CSS class and the Labels key. verdict, why and row labels are
    /// encoded here, while row cells and advice items are inserted as given, so callers encode
    /// those.
    /// </summary>
    static string Card(string title, string status, string verdict, List<string[]> rows, List<string> advice, string why)
    {
        StringBuilder b = new StringBuilder();
        b.Append("<section class=\"card " + status + "\"><div class=\"head\"><h2>" + title + "</h2><span class=\"pill\">" + Labels[status] + "</span></div>");
        b.Append("<p class=\"verdict\">" + Enc(verdict) + "</p>");
        b.Append("<table><tr><th></th><td class=\"col\">This computer</td><td class=\"col\">VALNETRA recommends</td></tr>");
        foreach (string[] r in rows) b.Append("<tr><th>" + Enc(r[0]) + "</th><td>" + r[1] + "</td><td>" + r[2] + "</td></tr>");
        b.Append("</table>");
        if (advice.Count > 0)
        {
            b.Append("<ul class=\"advice\">" + string.Concat(advice.Select(a => "<li>" + a + "</li>")) + "</ul>");
        }
        b.Append("<p class=\"why\"><b>Why it matters:</b> " + Enc(why) + "</p></section>");
        return b.ToString();
    }

    /// <summary>
    /// Run replaces the SUB, SUMMARY and CARDS placeholders. The border and pill colours come from
    /// the pass, warn and fail classes Card emits; unknown keeps the default --unknown colour.
    /// </summary>
    const string HtmlTemplate = @"<!doctype html><html lang=""en""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>VALNETRA PC Check</title>
<style>
:root{--bg:#f4f5f7;--card:#fff;--ink:#1b1f24;--muted:#5b6470;--line:#e3e6ea;--pass:#1f8a4c;--warn:#b7791f;--fail:#c0392b;--unknown:#5b6470}
body{margin:0;background:var(--bg);color:var(--ink);font:16px/1.5 ""Segoe UI"",system-ui,sans-serif}
main{max-width:860px;margin:0 auto;padding:32px 16px}
h1{margin:0 0 4px;font-size:28px} .sub{color:var(--muted);margin:0 0 20px}
.summary{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:16px 20px;margin-bottom:20px;font-size:18px;font-weight:600}
.card{background:var(--card);border:1px solid var(--line);border-left:6px solid var(--unknown);border-radius:10px;padding:18px 22px;margin-bottom:18px}
.card.pass{border-left-color:var(--pass)} .card.warn{border-left-color:var(--warn)} .card.fail{border-left-color:var(--fail)}
.head{display:flex;justify-content:space-between;align-items:center;gap:12px} h2{margin:0;font-size:21px}
.pill{font-size:13px;font-weight:700;color:#fff;background:var(--unknown);border-radius:99px;padding:3px 12px;white-space:nowrap}
.pass .pill{background:var(--pass)} .warn .pill{background:var(--warn)} .fail .pill{background:var(--fail)}
.verdict{font-weight:600;margin:8px 0 10px}
table{width:100%;border-collapse:collapse;font-size:15px} th,td{text-align:left;padding:6px 8px;border-top:1px solid var(--line);vertical-align:top}
th{width:30%;color:var(--muted);font-weight:600} td.col{color:var(--muted);font-size:13px;font-weight:600;border-top:0}
tr:first-child th{border-top:0}
.advice{background:#fafbfc;border:1px solid var(--line);border-radius:8px;margin:12px 0 0;padding:10px 12px 10px 30px}
.why{color:var(--muted);margin:12px 0 0;font-size:15px}
footer{color:var(--muted);font-size:13px;margin-top:24px}
a{color:#1a5fb4;word-break:break-all}
</style></head><body><main>
<h1>VALNETRA PC Check</h1>
<p class=""sub"">{{SUB}}</p>
<div class=""summary"">{{SUMMARY}}</div>
{{CARDS}}
<footer>Please send this file back to your VALNETRA representative. This check only read information about the computer; nothing was installed or changed.</footer>
</main></body></html>";

    /// <summary>
    /// Defaults to the root\cimv2 namespace. Any failure, such as a missing namespace or class,
    /// yields an empty list, so callers see an error as no results. ToList reads every result
    /// before the searcher is disposed.
    /// </summary>
    static List<ManagementBaseObject> Query(string wql) { return Query(@"root\cimv2", wql); }
    static List<ManagementBaseObject> Query(string scope, string wql)
    {
        try
        {
            using (var s = new ManagementObjectSearcher(scope, wql))
                return s.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch { return new List<ManagementBaseObject>(); }
    }
    /// <summary>
    /// Returns null when nothing matched; Num and Str accept that null.
    /// </summary>
    static ManagementBaseObject First(string wql) { return Query(wql).FirstOrDefault(); }
    static ManagementBaseObject First(string scope, string wql) { return Query(scope, wql).FirstOrDefault(); }

    /// <summary>
    /// Gives 0 for a null object, a missing property, a null value or a value that cannot convert,
    /// so 0 stands for unknown throughout Run.
    /// </summary>
    static long Num(ManagementBaseObject o, string prop)
    {
        try { object v = o == null ? null : o[prop]; return v == null ? 0 : Convert.ToInt64(v); }
        catch { return 0; }
    }
    /// <summary>
    /// Gives an empty string in the same cases where Num gives 0.
    /// </summary>
    static string Str(ManagementBaseObject o, string prop)
    {
        try { object v = o == null ? null : o[prop]; return v == null ? "" : v.ToString().Trim(); }
        catch { return ""; }
    }
    /// <summary>
    /// Treats null as an empty string, so an absent lookupError or pmName encodes safely.
    /// </summary>
    static string Enc(string s) { return WebUtility.HtmlEncode(s ?? ""); }
    /// <summary>
    /// Groups digits by the current culture with no decimals, e.g. 18288 becomes "18,288" under
    /// en-US.
    /// </summary>
    static string N0(double n) { return n.ToString("N0"); }
}
