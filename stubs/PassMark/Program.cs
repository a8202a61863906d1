// Stand-in for the PassMark benchmark site, which can't be reached here. It serves the two pages
// that the PC check reads, /autocomplete/cpu/ and /cpu.php, on http://127.0.0.1:PORT/ from a data
// file of "id|name|CPU Mark|Single Thread Rating" lines (cpus.txt beside the program by default).
// Usage: PassMark PORT [DATAFILE]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class PassMark
{
    static void Main(string[] args)
    {
        string[][] cpus = File.ReadAllLines(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "cpus.txt"))
            .Where(l => l.Trim().Length > 0).Select(l => l.Split('|').Select(f => f.Trim()).ToArray()).ToArray();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string path = ctx.Request.Url.AbsolutePath, body;
            if (path == "/autocomplete/cpu/")
            {
                string q = ctx.Request.QueryString["query"] ?? "";
                body = "[" + string.Join(",", cpus.Where(c => c[1].IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(c => "{\"value\":\"" + c[1] + "\",\"data\":\"" + c[0] + "\"}")) + "]";
            }
            else
            {
                string[] cpu = path == "/cpu.php" ? cpus.FirstOrDefault(c => c[0] == ctx.Request.QueryString["id"]) : null;
                if (cpu == null) ctx.Response.StatusCode = 404;
                body = cpu == null ? "Not found" : "<html><body><h1>" + WebUtility.HtmlEncode(cpu[1]) + "</h1>"
                    + "<div class=\"right-desc\">Multithread Rating</div><div class=\"count\">" + cpu[2] + "</div>"
                    + "<div class=\"right-desc\">Single Thread Rating</div><div class=\"count\">" + cpu[3] + "</div></body></html>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
