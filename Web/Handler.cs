/*
 * Serves each request as one job. The request path, stripped of its slashes, picks a case in Run,
 * and the query string supplies that case's arguments. Whatever Run returns is written to the
 * response. Each call of ProcessRequest makes its own Context and disposes it after the write. The
 * account jobs go through the facade's account service, while the pending, approve and menus jobs
 * read and save through that Context directly.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using BL;
using BL.Models.Account;
using Newtonsoft.Json;
using UIServices;

namespace Web
{
    /// <summary>Runs the job that the request's path names, with its values from the query string.</summary>
    public class Handler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            using (var db = new Context())
                context.Response.Write(Run(context.Request.Path.Trim('/'), context.Request.QueryString, db));
        }

        private static object Run(string job, NameValueCollection query, Context db)
        {
            var accounts = FacadeServices.Instance.AccountManagerService;
            switch (job)
            {
                case "register":
                    return accounts.RegisterUser(new User { UserName = query["userName"], FirstName = query["firstName"], LastName = query["lastName"] }, query["password"]);
                case "login":
                    // Only the exact text "true" asks for a persistent login; "True", "1" or a
                    // missing value give false.
                    return accounts.LogIn(query["userName"], query["password"], query["stayConnected"] == "true");
                case "current":
                    var user = accounts.GetCurrentUser();
                    // With no current user this writes the text null; otherwise only ID and
                    // UserName are sent, e.g. {"ID":3,"UserName":"ann"}.
                    return JsonConvert.SerializeObject(user == null ? null : new { user.ID, user.UserName });
                case "logout":
                    accounts.LogOut();
                    return null;
                case "pending":
                    return JsonConvert.SerializeObject(User.GetAllUnapprovedUsers(db).Select(u => new { u.ID, u.UserName }));
                case "approve":
                    // int.Parse runs inside the predicate, so with no unapproved users Single
                    // throws before the id is read. An id that is not among the unapproved users
                    // also throws. Otherwise the flag changes and SaveChanges returns the count of
                    // written rows, which is 1 here and is written as the answer.
                    User.GetAllUnapprovedUsers(db).Single(u => u.ID == int.Parse(query["id"])).IsAuturize = true;
                    return db.SaveChanges();
                case "menus":
                    return JsonConvert.SerializeObject(MenuItem.GetMainMenus(db));
            }
            // Unknown paths end with a 404. This includes the root path, which trims to the empty
            // string.
            throw new HttpException(404, job);
        }
    }
}
