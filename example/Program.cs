// Signs in, lists the account's profiles, then prints the report of every profile in one table.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace FlexAnalytics.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 after printing both tables, and 1 on bad usage or any exception.
        /// </summary>
        public static int Main(string[] args)
        {
            // The first seven arguments are required; sort, filters and maxResults are optional
            // and positional.
            if (args.Length < 7)
            {
                Console.Error.WriteLine("usage: <serviceUri> <email> <password> <start yyyy-MM-dd> <end yyyy-MM-dd> <dimensions> <metrics> [sort] [filters] [maxResults]");
                return 1;
            }
            try
            {
                var api = new AnalyticsAPI("FlexAnalytics.Example");
                api.ServiceUri = args[0];
                api.Authenticate(args[1], args[2]);

                var profiles = api.GetProfiles();
                foreach (var p in profiles)
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4:yyyy-MM-dd HH:mm:ss}", p.Id, p.Title, p.TableId, p.Link, p.Updated));
                Console.WriteLine();

                // ParseExact throws on any other date shape, which the catch below turns into exit
                // code 1.
                DateTime start = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime end = DateTime.ParseExact(args[4], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // An empty string counts as omitted, so sort or filters can be skipped while a
                // later argument is still given.
                string sort = args.Length > 7 && args[7] != "" ? args[7] : null;
                string filters = args.Length > 8 && args[8] != "" ? args[8] : null;
                int maxResults = args.Length > 9 ? int.Parse(args[9], CultureInfo.InvariantCulture) : 0;

                // Starts null and is passed by ref, so the first GetData call builds the table and
                // later calls append to it, each row led by a profile column holding that
                // profile's title.
                DataTable table = null;
                foreach (var p in profiles)
                    api.GetData(p, start, end, maxResults, args[5], args[6], sort, filters, ref table, "profile", p.Title);

                Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray()));
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray()));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // An HTTP error arrives as a WebException whose Response still holds the server's
                // body, so that text is printed after the message.
                var web = e as WebException;
                if (web != null && web.Response != null)
                    using (var reader = new StreamReader(web.Response.GetResponseStream()))
                        Console.Error.WriteLine(reader.ReadToEnd());
                return 1;
            }
        }
    }
}
