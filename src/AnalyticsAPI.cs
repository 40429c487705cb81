/*
 * Wraps the Google Analytics feeds. Authenticate posts credentials to the ClientLogin endpoint and
 * keeps the returned token, which every later request sends as an Authorization header, so it must
 * be called before GetProfiles or GetData. GetProfiles reads the account feed into Profile
 * objects. GetData queries the data feed for one profile's TableId over a date range and turns
 * each Atom entry into one DataTable row. GetFields lays out each row as an optional constant id
 * column, then the dimension values, then the metric values, in the order their names were
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;


namespace FlexAnalytics
{
    public class AnalyticsAPI
    {
        public AnalyticsAPI(string appId)
        {
            // The appId is later sent as the source parameter when authenticating.
            FAppId = appId;
        }

        private string FAppId;
        /// <summary>
        /// Holds only the text after the first '=' of the Auth= line and stays null until
        /// Authenticate succeeds.
        /// </summary>
        private string AuthToken;

        private string FServiceUri = "https://www.google.com";
        /// <summary>
        /// Base address that both the login path and the feed paths are appended to.
        /// </summary>
        public string ServiceUri { get { return FServiceUri; } set { FServiceUri = value; } }

        public void Authenticate(string userEmail, string password)
        {
            var parameters = new HttpParameterList();
            parameters.Add("accountType", "HOSTED_OR_GOOGLE");
            parameters.Add("Email", userEmail);
            parameters.Add("Passwd", password);
            parameters.Add("service", "analytics");
            parameters.Add("source", FAppId);

            // The reply body carries one key=value pair per line.
            string result = HttpPostGet.Post(ServiceUri + "/accounts/ClientLogin", parameters, null);

            var res = result.Split('\n');
            // First throws InvalidOperationException when no line starts with Auth=.
            AuthToken = res.Where(x => x.IndexOf("Auth=") == 0).First();
            if (string.IsNullOrEmpty(AuthToken)) throw new ApplicationException("Error: Token returned by google is not valid");

            // Only the first '=' is cut, so "Auth=abc=def" leaves "abc=def".
            AuthToken = AuthToken.Substring(AuthToken.IndexOf("=") + 1);
        }


        /// <summary>
        /// WebHeaderCollection.Add splits this "name: value" string into the header name and its
        /// value.
        /// </summary>
        private string AuthLine { get { return "Authorization: GoogleLogin auth=" + AuthToken; } }
        private string[] ExtraHeaders { get { return new string[] { AuthLine }; } }

        public List<Profile> GetProfiles()
        {
            List<Profile> profiles = new List<Profile>();

            string result = HttpPostGet.Get(ServiceUri + "/analytics/feeds/accounts/default", null, ExtraHeaders);
            


            using (DataSet FeedData = new DataSet())
            {
                FeedData.CaseSensitive = true;
                using (StringReader sr = new StringReader(result))
                {
                    // ReadXml infers one table per repeated element and links nested tables to
                    // their entry through an inferred integer entry_Id column.
                    FeedData.ReadXml(sr);
                    // Each entry is paired with every one of its title and link rows, so an entry
                    // with three link elements yields three Profiles that differ only in Link.
                    foreach (var profile in from entryTable in FeedData.Tables["entry"].AsEnumerable()
                                        join titleTable in FeedData.Tables["title"].AsEnumerable() on entryTable["entry_Id"] equals titleTable["entry_Id"]
                                        select new { entryTable, titleTable } into d
                                        join linkTable in FeedData.Tables["link"].AsEnumerable() on d.entryTable["entry_Id"] equals linkTable["entry_Id"]
                                        select new Profile
                                                     {
                                                         // The Id is the row key inferred by ReadXml, not a
                                                         // value read from the feed.
                                                         Id = (int)d.entryTable["entry_Id"],
                                                         Updated = Convert.ToDateTime(d.entryTable["updated"], CultureInfo.InvariantCulture),
                                                         Title = (string)d.titleTable["title_Text"],
                                                         TableId = (string)d.entryTable["tableId"],
                                                         Link = (string)linkTable["rel"],
                                                     })
                        profiles.Add(profile);
                }

            }

            return profiles;
        }

        public DataTable GetData(Profile userProfile, DateTime startDate, DateTime endDate, int maxResults, string dimensions, string metrics, string sort, string filters)
        {            
            DataTable resultTable = null;
            // Passing null makes the other overload build a new table whose columns follow the
            // requested names.
            GetData(userProfile, startDate, endDate, maxResults, dimensions, metrics, sort, filters, ref resultTable, null, null);
            return resultTable;
        }

        /// <summary>
        /// A non-null resultTable gets its rows appended, so its columns must match the layout
        /// GetFields builds. A non-null tableIdName adds a leading column holding tableIdValue in
        /// every row, which tells apart the results of several queries loaded into one table.
        /// </summary>
        public void GetData(Profile userProfile, DateTime startDate, DateTime endDate, int maxResults, string dimensions, string metrics, string sort, string filters, ref DataTable resultTable, string tableIdName, object tableIdValue)
        {
            HttpParameterList parameters = new HttpParameterList();
            parameters.Add("ids", userProfile.TableId);
            parameters.Add("start-date", startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            parameters.Add("end-date", endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A maxResults of zero or less leaves the parameter out.
            if (maxResults > 0) parameters.Add("max-results", maxResults.ToString(CultureInfo.InvariantCulture));
            if (dimensions != null) parameters.Add("dimensions", dimensions);
            if (metrics != null) parameters.Add("metrics", metrics);
            if (sort != null) parameters.Add("sort", sort);
            if (filters != null) parameters.Add("filters", filters);
            
            string result = HttpPostGet.Get(ServiceUri + "/analytics/feeds/data", parameters, ExtraHeaders);

            // The column names come from the same strings that were sent, so the columns follow
            // the order of the request.
            string[] dimensionNames = ParseParam(dimensions);
            string[] metricNames = ParseParam(metrics);
            

            // The Google Analytics data elements are qualified with the
            // standard Google Data namespace, and a special namespace
            // specific to Google Analytics.

            XNamespace atomNamespace = "http://www.w3.org/2005/Atom";
            XNamespace AnalyticsNamespace = "http://schemas.google.com/analytics/2009";

            // The root document node is an Atom feed element.
            var doc = XDocument.Parse(result);


            // The query is deferred and is only evaluated by the loading loop below.
            var FeedRecords = from entry in doc.Descendants(atomNamespace + "entry")
                              select GetFields(tableIdName, tableIdValue, dimensionNames, entry.Elements(AnalyticsNamespace + "dimension"),
                                               metricNames, entry.Elements(AnalyticsNamespace + "metric"));

            if (resultTable == null)
            {
                resultTable = new DataTable();
                // The id column takes the runtime type of tableIdValue.
                if (tableIdName != null) resultTable.Columns.Add(tableIdName, tableIdValue.GetType());
                AddColumns(resultTable, dimensionNames);
                AddColumns(resultTable, metricNames);
            }

            // BeginLoadData suspends notifications, index upkeep and constraints while rows load,
            // and the finally block restores them even if a row fails.
            resultTable.BeginLoadData();
            try
            {
                foreach (var fld in FeedRecords)
                {
                    // With no primary key on the table, each LoadDataRow call adds a new row,
                    // already accepted.
                    resultTable.LoadDataRow((object[])fld, true);
                }
            }
            finally
            {
                resultTable.EndLoadData();
            }
        }

        private string[] ParseParam(string param)
        {

            // A null, empty or blank parameter gives no names and so no columns.
            if (string.IsNullOrEmpty(param)) return new string[0];
            if (param.Trim().Length == 0) return new string[0];
            // For example, "ga:country,ga:city" gives two names; the pieces are not trimmed.
            return param.Split(',');
        }


        private void AddColumns(DataTable dt, String[] names)
        {
            foreach (String name in names)
            {
                // Columns are typed object because a value may be a double or a string.
                dt.Columns.Add(name, typeof(object));
            }
        }

        private object GetFields(string tableIdName, object tableIdValue, string[] dimensionNames, 
                                 IEnumerable<XElement> dimensions, string[] metricNames, IEnumerable<XElement> metrics)
        {
            // With an id column, 2 dimensions and 3 metrics, the array has 6 slots: the id at 0,
            // dimensions at 1 and 2, and metrics at 3 to 5.
            int ofs = tableIdName == null ? 0 : 1;  
            object[] Result = new object[ofs + dimensionNames.Length + metricNames.Length];
            if (tableIdName != null)
            {
                Result[0] = tableIdValue;
            }

            FillDimensionOrMetric(dimensionNames, dimensions, Result, ofs);

            FillDimensionOrMetric(metricNames, metrics, Result, ofs + dimensionNames.Length);

            return Result;
        }

        private static void FillDimensionOrMetric(string[] names, IEnumerable<XElement> dimOrMetric, object[] Result, int ofs)
        {  
            for (int i = 0; i < names.Length; i++)
            {
                var s = names[i];
                // Each requested name must equal an element's name attribute exactly; First throws
                // InvalidOperationException when none matches.
                var matching = dimOrMetric.Where(d => d.Attribute("name").Value == s);
                var value = matching.First().Attribute("value");
                string type = (string)matching.First().Attribute("type");
                switch (type)
                {
                    // Integer values are parsed to double through XAttribute's explicit
                    // conversion, and every other type keeps its raw text.
                    case "integer":
                        Result[i + ofs] = (double)value;
                        break;
                    default:
                        Result[i + ofs] = (string)value;
                        break;
                }
            }
        }
    }
}
