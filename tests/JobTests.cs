/*
 * Runs the web jobs end to end against a live PostgreSQL database. Before each test the
 * constructor drops the hitmaps database and initializes it again. Requests then go through an
 * ASP.NET host running in its own application domain over the Web folder. Get splits each answer
 * into the body and its Set-Cookie headers and keeps the cookies in the test's container, so later
 * requests carry the login. Scalar SQL and direct model calls prepare or check data that no job
 * exposes. Parallel runs are disabled because every test shares the database and the host.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using BL;
using BL.Models;
using BL.Models.Account;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class JobTests
    {
        /// <summary>
        /// A single host serves all tests and is created on first use of JobTests; creating it
        /// copies this assembly into the site's bin folder.
        /// </summary>
        private static readonly WebHost Web = WebHost.Create();
        private CookieContainer cookies = new CookieContainer();

        public JobTests()
        {
            // Pooled connections in this domain are cleared first, because the forced drop ends
            // their sessions and a reused one would fail. Initialize(true) then runs the database
            // initializer even if it already ran in this domain.
            NpgsqlConnection.ClearAllPools();
            Scalar("DROP DATABASE IF EXISTS hitmaps WITH (FORCE)", "postgres");
            using (var context = new Context())
                context.Database.Initialize(true);
        }

        /// <summary>
        /// Connects to the given database with the HitMapsDBContext connection string, then returns
        /// the first column of the first row. A statement that returns no rows gives null.
        /// </summary>
        private static object Scalar(string sql, string database = "hitmaps")
        {
            var connection = ConfigurationManager.ConnectionStrings["HitMapsDBContext"].ConnectionString;
            using (var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connection) { Database = database }.ConnectionString))
            {
                c.Open();
                return new NpgsqlCommand(sql, c).ExecuteScalar();
            }
        }

        private string Get(string url)
        {
            var uri = new Uri("http://localhost/" + url);
            // The part before '?' becomes the page, and the query is passed on without its '?'.
            // For example, "approve?id=3" sends page "approve" and query "id=3", together with the
            // cookies held for localhost.
            var answer = Web.Get(url.Split('?')[0], uri.Query.TrimStart('?'), cookies.GetCookieHeader(uri));
            // Every entry after the body is one Set-Cookie value; storing them lets the next call
            // send the login cookie.
            foreach (var header in answer.Skip(1))
                cookies.SetCookies(uri, header);
            return answer[0];
        }

        private string LogIn(string stayConnected = "false")
        {
            Get("register?userName=ann&password=secret");
            Get("approve?id=" + User.GetByUserName("ann").ID);
            return Get("login?userName=ann&password=secret&stayConnected=" + stayConnected);
        }

        [Fact]
        public void FirstStartMigratesToTheCurrentModelAndASecondChangesNothing()
        {
            Assert.Equal("201412291642316_InitialCreate", Scalar("SELECT min(\"MigrationId\") FROM dbo.\"__MigrationHistory\""));
            // PostgreSQL's count(*) is a bigint, so the expected values are longs.
            Assert.Equal(3L, Scalar("SELECT count(*) FROM information_schema.columns WHERE column_name IN ('PictureName', 'Discriminator', 'EncPassword')"));
            using (var context = new Context())
                context.Database.Initialize(true);
            Assert.Equal(2L, Scalar("SELECT count(*) FROM dbo.\"__MigrationHistory\""));
        }

        [Fact]
        public void RegisterSavesAFreeNameWithASaltedPasswordAndRefusesATakenOne()
        {
            Assert.Equal("True", Get("register?userName=ann&password=secret"));
            Get("register?userName=bob&password=secret");
            Assert.NotEqual(User.GetByUserName("ann").EncPassword, User.GetByUserName("bob").EncPassword);
            Assert.Equal("False", Get("register?userName=ann&password=other"));
        }

        [Fact]
        public void LogInTellsEachStatusAndSetsAPersistentCookieWhenAsked()
        {
            Get("register?userName=ann&password=secret");
            Assert.Equal("UserNotFound", Get("login?userName=bob&password=secret"));
            Assert.Equal("PasswordIsNotOk", Get("login?userName=ann&password=wrong"));
            Assert.Equal("UserIsNotAuntenicated", Get("login?userName=ann&password=secret"));
            Assert.Equal("Ok", LogIn("true"));
            // A persistent cookie has an expiry in the future, while a session cookie keeps the
            // default, which is DateTime.MinValue.
            Assert.Contains(cookies.GetCookies(new Uri("http://localhost/")).Cast<Cookie>(), c => c.Expires > DateTime.Now);
            Scalar("UPDATE dbo.\"Users\" SET \"IsDeleted\" = true");
            Assert.Equal("UserNotFound", Get("login?userName=ann&password=secret"));
        }

        [Fact]
        public void CurrentUserComesFromTheCookieAndIsKeptInTheSession()
        {
            Assert.Equal("null", Get("current"));
            LogIn();
            Assert.Contains("\"UserName\":\"ann\"", Get("current"));
            // The name changes only in the database, yet current must still answer ann. That holds
            // because the user is kept from the first read, not read again.
            Scalar("UPDATE dbo.\"Users\" SET \"UserName\" = 'bob'");
            Assert.Contains("\"UserName\":\"ann\"", Get("current"));
        }

        [Fact]
        public void LogOutEndsTheLogin()
        {
            LogIn();
            Get("logout");
            Assert.Equal("null", Get("current"));
        }

        [Fact]
        public void PendingApprovalsAreTheUnapprovedUndeletedUsersAndOneApprovedOnTheContextLeaves()
        {
            User.AddNewUser(new User { UserName = "ann" });
            User.AddNewUser(new User { UserName = "bob", IsDeleted = true });
            User.AddNewUser(new User { UserName = "cid", IsAuturize = true });
            using (var context = new Context())
            {
                var pending = User.GetAllUnapprovedUsers(context).Single();
                Assert.Equal("ann", pending.UserName);
                pending.IsAuturize = true;
                context.SaveChanges();
                Assert.Empty(User.GetAllUnapprovedUsers(context));
            }
        }

        [Fact]
        public void MainMenusLoadTheirTreeLazilyAndSerializeWithoutParent()
        {
            using (var context = new Context())
            {
                var root = new MenuItem { Children = { new MenuItem { Name = "child" } } };
                root.Locations.Add(new Location { Lat = 32.5f, Lng = 34.9f, Details = new Apartment() });
                root.Locations.Add(new Location { Details = new Building { Title = "tower" } });
                context.Menus.Add(root);
                context.SaveChanges();
            }
            using (var context = new Context())
            {
                var locations = Assert.Single(MenuItem.GetMainMenus(context)).Locations.OrderBy(l => l.ID).ToList();
                Assert.True(locations[0].Details is Apartment && locations[1].Details is Building);
            }
            var json = Get("menus");
            Assert.Contains("\"Name\":\"child\"", json);
            Assert.Contains("[32.5,34.9]", json);
            Assert.Contains("\"Title\":\"tower\"", json);
            Assert.DoesNotContain("Parent", json);
        }

        [Fact]
        public void UserLookUpsFindByIdAndByNameIgnoringCase()
        {
            User.AddNewUser(new User { UserName = "Ann" });
            Assert.Equal("Ann", User.GetByID(User.GetByUserName("aNN").ID).UserName);
        }
    }

    /// <summary>ASP.NET serving requests as the start does, in a domain over Web, where this assembly is copied.</summary>
    public class WebHost : MarshalByRefObject
    {
        /// <summary>
        /// The site is the Web folder four levels above the test output. Tests.dll is copied into
        /// its bin so the new domain can load WebHost, whose proxy is returned.
        /// </summary>
        public static WebHost Create()
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            var site = Path.GetFullPath(Path.Combine(here, "../../../../Web/"));
            File.Copy(Path.Combine(here, "Tests.dll"), site + "bin/Tests.dll", true);
            return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", site);
        }

        /// <returns>The body, then each Set-Cookie header.</returns>
        public string[] Get(string page, string query, string cookies)
        {
            // This code runs in the web domain, whose pooled connections would be broken once a
            // test's constructor force-drops the database.
            NpgsqlConnection.ClearAllPools();
            var output = new StringWriter();
            var request = new Request(page, query, output) { Cookies = cookies };
            HttpRuntime.ProcessRequest(request);
            // The request may complete asynchronously, so the output is read only after
            // EndOfRequest sets Done.
            request.Done.WaitOne();
            // The body and the cookie values are joined with \0 and split again. For example, body
            // "Ok" plus one cookie c gives "Ok\0c", which splits to ["Ok", "c"].
            return (output + request.SetCookies).Split('\0');
        }

        private class Request : SimpleWorkerRequest
        {
            public string Cookies, SetCookies;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public Request(string page, string query, TextWriter output) : base(page, query, output)
            {
            }

            public override string GetKnownRequestHeader(int index)
            {
                return index == HeaderCookie ? Cookies : base.GetKnownRequestHeader(index);
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Other response headers are not passed on to the base class; each Set-Cookie
                // value is appended after a \0 separator.
                if (index == HeaderSetCookie) SetCookies += "\0" + value;
            }

            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}
