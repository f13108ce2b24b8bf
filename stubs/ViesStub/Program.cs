// Stand-in for the EU VIES check page, for running VIESValidation on this machine: it answers each
// posted country and number from traders.txt with the result table that Form_CancelRequest reads.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace ViesStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] traders = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "traders.txt"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8088/");
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                string rows = "<tr><td><span class=\"invalidStyle\">No, invalid VAT number</span></td></tr>";

                foreach (string line in traders)
                {
                    string[] fields = line.Split('\t');
                    if (fields[0] == form["memberStateCode"] && fields[1] == form["number"])
                    {
                        rows = "<tr><td><span class=\"validStyle\">Yes, valid VAT number</span></td></tr>"
                            + "<tr><td class=\"labelStyle\">Name</td><td>" + WebUtility.HtmlEncode(fields[2]) + "</td></tr>"
                            + "<tr><td class=\"labelStyle\">Address</td><td>" + string.Join("<br />", Array.ConvertAll(fields[3].Split('|'), WebUtility.HtmlEncode)) + "</td></tr>";
                    }
                }

                byte[] page = Encoding.UTF8.GetBytes("<html><body><table id=\"vatResponseFormTable\">" + rows + "</table></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }
    }
}
