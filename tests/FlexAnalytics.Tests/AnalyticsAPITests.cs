/*
 * Runs the AnalyticsAPI client against the analytics server from stubs on a free loopback port and
 * checks sign-in, the profile list, report sums, sorting, row limits, merging several profiles
 * into one table, and query-string encoding. ServerFixture starts one server per test class
 * through xUnit's IClassFixture and stops it on Dispose, so every test in AnalyticsAPITests shares
 * it and the tokens it has issued. Each test builds its own client with Api or SignIn, so no
 * sign-in state passes between tests. Expected values come from the data folder copied beside the
 * test binary.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FlexAnalytics.Stubs;
using Xunit;

namespace FlexAnalytics.Tests
{
    /// <summary>
    /// Runs the stand-in server of stubs/ on a free localhost port with its shipped data.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string ServiceUri;
        private AnalyticsServer FServer;

        public ServerFixture()
        {
            // Binding port 0 lets the OS choose a free port; it is read back and released so
            // HttpListener can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ServiceUri = "http://localhost:" + port;
            // HttpListener prefixes must end in a slash, hence the added / that ServiceUri itself
            // lacks.
            FServer = new AnalyticsServer(ServiceUri + "/", Path.Combine(AppContext.BaseDirectory, "data"));
            FServer.Start();
        }

        public void Dispose()
        {
            FServer.Stop();
        }
    }

    // Expected figures are worked out by hand from stubs/AnalyticsServer/data/*.csv.
    public class AnalyticsAPITests : IClassFixture<ServerFixture>
    {
        private ServerFixture FServer;
        private static readonly DateTime Nov1 = new DateTime(2026, 11, 1), Nov2 = new DateTime(2026, 11, 2), Nov3 = new DateTime(2026, 11, 3);

        public AnalyticsAPITests(ServerFixture server)
        {
            FServer = server;
        }

        /// <summary>
        /// Returns a client that has not signed in, used to check that the feeds refuse it.
        /// </summary>
        private AnalyticsAPI Api()
        {
            var api = new AnalyticsAPI("FlexAnalytics.Tests");
            api.ServiceUri = FServer.ServiceUri;
            return api;
        }

        private AnalyticsAPI SignIn(string email, string password)
        {
            var api = Api();
            api.Authenticate(email, password);
            return api;
        }

        private static object[][] Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();
        }

        [Fact]
        public void SignInOpensTheFeedsOnlyWithTheRightPassword()
        {
            Assert.NotEmpty(SignIn("alice@example.com", "alice-secret").GetProfiles());

            // A refused request surfaces as WebException, whose Response carries the status the
            // server chose: 403 for a bad password, 401 with no token.
            var refused = Assert.Throws<WebException>(() => SignIn("alice@example.com", "bob-secret"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);

            var unsigned = Assert.Throws<WebException>(() => Api().GetProfiles());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)unsigned.Response).StatusCode);
        }

        [Fact]
        public void GetProfilesListsTheSignedInAccountsProfilesOnly()
        {
            var profiles = SignIn("alice@example.com", "alice-secret").GetProfiles();

            Assert.Equal(new[] { "www.alice-shop.example", "blog.alice-shop.example" }, profiles.Select(p => p.Title));
            Assert.Equal(new[] { "ga:1001", "ga:1002" }, profiles.Select(p => p.TableId));
            // Link is compared with the rel value the server sends, not its href.
            Assert.All(profiles, p => Assert.Equal("alternate", p.Link));
            Assert.Equal(new DateTime(2026, 11, 5, 12, 0, 0), profiles[1].Updated.ToUniversalTime());

            Assert.Equal(new[] { "ga:2001" }, SignIn("bob@example.com", "bob-secret").GetProfiles().Select(p => p.TableId));
        }

        [Fact]
        public void GetDataSumsSortsAndCutsTheReport()
        {
            var api = SignIn("alice@example.com", "alice-secret");
            var shop = api.GetProfiles()[0];

            // Visits come back as doubles and revenue as text, so the decimal sum's two places
            // show in 51.50 and 0.00.
            var table = api.GetData(shop, Nov1, Nov3, 2, "ga:source", "ga:visits,ga:transactionRevenue", "-ga:visits", null);
            Assert.Equal(new[] { "ga:source", "ga:visits", "ga:transactionRevenue" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // google 12+7+10+9 and 25.50+12.00+8.25+5.75; direct 5+3+4; newsletter's 6+2 is cut.
            Assert.Equal(new[] { new object[] { "google", 38.0, "51.50" }, new object[] { "direct", 12.0, "0.00" } }, Rows(table));

            // Whitespace-only dimensions count as none, so all rows fall into one group: 38 + 12 +
            // 8 = 58 visits, and 0 leaves the row count uncapped.
            var total = api.GetData(shop, Nov1, Nov3, 0, "  ", "ga:visits", null, null);
            Assert.Equal(new[] { "ga:visits" }, total.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { new object[] { 58.0 } }, Rows(total));
        }

        [Fact]
        public void GetDataAppendsSeveralProfilesToOneTable()
        {
            var api = SignIn("alice@example.com", "alice-secret");
            var profiles = api.GetProfiles();

            DataTable table = null;
            api.GetData(profiles[0], Nov1, Nov2, 0, "ga:country", "ga:visits", "ga:country", null, ref table, "profile", profiles[0].Title);
            // This call appends to the table built by the first and keeps its leading profile
            // column; its filter keeps only the google rows of the second profile.
            api.GetData(profiles[1], Nov1, Nov2, 0, "ga:country", "ga:visits", "ga:country", "ga:source==google", ref table, "profile", profiles[1].Title);

            Assert.Equal("profile", table.Columns[0].ColumnName);
            Assert.Equal(new[] {
                new object[] { "www.alice-shop.example", "France", 10.0 },
                new object[] { "www.alice-shop.example", "Germany", 33.0 },
                new object[] { "blog.alice-shop.example", "France", 15.0 },
                new object[] { "blog.alice-shop.example", "Germany", 20.0 } }, Rows(table));
        }

        [Fact]
        public void ParameterListKeepsOrderAndDuplicatesAndEncodes()
        {
            var parameters = new HttpParameterList();
            parameters.Add("a b", "x&y=z");
            parameters.Add("k", "1");
            parameters.Add("k", "2");

            // Space becomes +, & and = become lowercase %26 and %3d, and the two k values stay in
            // insertion order.
            Assert.Equal("a+b=x%26y%3dz&k=1&k=2", parameters.ToString());
        }
    }
}
