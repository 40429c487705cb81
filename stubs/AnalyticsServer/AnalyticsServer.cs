// A stand-in for Google's ClientLogin and the Analytics Data Export (Atom) feeds, written for running
// FlexAnalytics here, where those retired services can't be reached. It serves only what the library
// sends and parses, computed from data/profiles.csv and data/visits.csv.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace FlexAnalytics.Stubs
{
    public class AnalyticsServer
    {
        static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        static readonly XNamespace Dxp = "http://schemas.google.com/analytics/2009";
        const string Scheme = "GoogleLogin auth=";

        private HttpListener FListener = new HttpListener();
        // profiles.csv lines: email, password, tableId, title, updated
        private string[][] FProfiles;
        private string[] FColumns;
        private string[][] FVisits;
        // Issued token -> the email it was issued for.
        private Dictionary<string, string> FTokens = new Dictionary<string, string>();

        public AnalyticsServer(string prefix, string dataFolder)
        {
            FListener.Prefixes.Add(prefix);
            FProfiles = ReadCsv(Path.Combine(dataFolder, "profiles.csv")).Skip(1).ToArray();
            var visits = ReadCsv(Path.Combine(dataFolder, "visits.csv"));
            FColumns = visits[0];
            FVisits = visits.Skip(1).ToArray();
        }

        private static string[][] ReadCsv(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToArray();
        }

        public void Start()
        {
            FListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            FListener.Close();
        }

        // Answers one request at a time, so the tokens need no lock.
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = FListener.GetContext(); }
                catch (Exception) { return; }

                int status = 200;
                string body;
                try { body = Route(context.Request); }
                catch (Exception e) { status = e is Refusal ? ((Refusal)e).Status : 500; body = e.Message; }

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = (body.StartsWith("<") ? "application/atom+xml" : "text/plain") + "; charset=UTF-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private class Refusal : Exception
        {
            public Refusal(int status, string why) : base(why) { Status = status; }
            public int Status;
        }

        private string Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/accounts/ClientLogin") return Login(request);
            if (request.HttpMethod == "GET" && path == "/analytics/feeds/accounts/default") return Accounts(SignedIn(request));
            if (request.HttpMethod == "GET" && path == "/analytics/feeds/data") return Data(SignedIn(request), request.QueryString);
            throw new Refusal(404, "Nothing is served at " + request.HttpMethod + " " + path);
        }

        private string Login(HttpListenerRequest request)
        {
            NameValueCollection form;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            // Only Email and Passwd are read here; ClientLogin itself also required a service
            // field, which is not checked.
            string email = form["Email"];
            if (!FProfiles.Any(p => p[0] == email && p[1] == form["Passwd"])) throw new Refusal(403, "Error=BadAuthentication");

            string token = Guid.NewGuid().ToString("N");
            FTokens[token] = email;
            return "SID=" + Guid.NewGuid().ToString("N") + "\nLSID=" + Guid.NewGuid().ToString("N") + "\nAuth=" + token + "\n";
        }

        private string SignedIn(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string email;
            if (!header.StartsWith(Scheme) || !FTokens.TryGetValue(header.Substring(Scheme.Length), out email))
                throw new Refusal(401, "Sign in first: the Authorization header holds no token issued here");
            return email;
        }

        private static XElement Feed(string id, string title)
        {
            return new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "dxp", Dxp),
                                new XElement(Atom + "id", id),
                                new XElement(Atom + "updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                                new XElement(Atom + "title", new XAttribute("type", "text"), title));
        }

        private string Accounts(string email)
        {
            var feed = Feed("urn:accounts:" + email, "Profile list for " + email);
            foreach (var p in FProfiles.Where(p => p[0] == email))
                feed.Add(new XElement(Atom + "entry",
                                      new XElement(Atom + "id", "urn:profile:" + p[2]),
                                      new XElement(Atom + "updated", p[4]),
                                      new XElement(Atom + "title", new XAttribute("type", "text"), p[3]),
                                      new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("type", "text/html"), new XAttribute("href", "http://" + p[3] + "/")),
                                      new XElement(Dxp + "tableId", p[2])));
            return feed.ToString();
        }

        private int Column(string name)
        {
            int index = Array.IndexOf(FColumns, name);
            if (index < 0) throw new Refusal(400, "No such field: " + name);
            return index;
        }

        private static string[] Split(string list, char separator)
        {
            return string.IsNullOrWhiteSpace(list) ? new string[0] : list.Split(separator);
        }

        private static string Day(string date, string name)
        {
            DateTime day;
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                throw new Refusal(400, name + " must be given as yyyy-MM-dd");
            return day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        private string Data(string email, NameValueCollection query)
        {
            string tableId = query["ids"];
            if (!FProfiles.Any(p => p[0] == email && p[2] == tableId)) throw new Refusal(403, email + " may not read profile " + tableId);
            string start = Day(query["start-date"], "start-date");
            string end = Day(query["end-date"], "end-date");
            string[] dimensions = Split(query["dimensions"], ',');
            // An empty metrics list gives rows of dimensions only here, whereas the Analytics data
            // feed required at least one metric.
            string[] metrics = Split(query["metrics"], ',');
            int[] dimensionColumns = dimensions.Select(Column).ToArray();
            int[] metricColumns = metrics.Select(Column).ToArray();

            int date = Column("ga:date");
            var rows = FVisits.Where(r => r[0] == tableId && string.CompareOrdinal(r[date], start) >= 0 && string.CompareOrdinal(r[date], end) <= 0).ToArray();
            foreach (var condition in Split(query["filters"], ';'))
            {
                var parts = condition.Split(new string[] { "==", "!=" }, StringSplitOptions.None);
                // Only == and != are understood, with ; meaning AND; the Analytics data feed also
                // took >, <, =~, =@ and their kin, and a comma for OR, which here give a 400 or
                // are matched literally.
                if (parts.Length != 2) throw new Refusal(400, "A filter is name==value or name!=value, not " + condition);
                int column = Column(parts[0]);
                bool equal = condition.Contains("==");
                rows = rows.Where(r => (r[column] == parts[1]) == equal).ToArray();
            }

            // Each result row holds the dimension values (strings), then the metric sums (decimals).
            var result = rows.GroupBy(r => string.Join("\n", dimensionColumns.Select(c => r[c]).ToArray()))
                             .Select(g => dimensionColumns.Select(c => (object)g.First()[c])
                                          .Concat(metricColumns.Select(c => (object)g.Sum(r => decimal.Parse(r[c], CultureInfo.InvariantCulture))))
                                          .ToArray());

            var order = Comparer<object>.Create((a, b) => a is string ? string.CompareOrdinal((string)a, (string)b) : ((decimal)a).CompareTo((decimal)b));
            string[] requested = dimensions.Concat(metrics).ToArray();
            IOrderedEnumerable<object[]> sorted = null;
            foreach (var key in Split(query["sort"], ','))
            {
                bool descending = key.StartsWith("-");
                string name = descending ? key.Substring(1) : key;
                Column(name);
                int index = Array.IndexOf(requested, name);
                if (index < 0) throw new Refusal(400, "Sort names a field that was not requested: " + name);
                Func<object[], object> cell = r => r[index];
                if (sorted == null) sorted = descending ? result.OrderByDescending(cell, order) : result.OrderBy(cell, order);
                else sorted = descending ? sorted.ThenByDescending(cell, order) : sorted.ThenBy(cell, order);
            }
            if (sorted != null) result = sorted;

            int maxResults;
            // A missing, zero or unparsable max-results returns every row here, whereas the
            // Analytics data feed defaulted to 1000.
            if (int.TryParse(query["max-results"], out maxResults) && maxResults > 0) result = result.Take(maxResults);

            string[] types = metricColumns.Select(Type).ToArray();
            var feed = Feed("urn:data:" + tableId, "Report for " + tableId);
            foreach (var row in result)
                feed.Add(new XElement(Atom + "entry",
                                      dimensions.Select((d, i) => new XElement(Dxp + "dimension", new XAttribute("name", d), new XAttribute("value", row[i]))),
                                      metrics.Select((m, i) => new XElement(Dxp + "metric", new XAttribute("name", m), new XAttribute("type", types[i]),
                                                                            new XAttribute("value", ((decimal)row[dimensions.Length + i]).ToString(CultureInfo.InvariantCulture))))));
            return feed.ToString();
        }

        // "integer" where the column holds whole numbers only, else "float".
        private string Type(int column)
        {
            long whole;
            return FVisits.All(r => long.TryParse(r[column], NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) ? "integer" : "float";
        }
    }
}
