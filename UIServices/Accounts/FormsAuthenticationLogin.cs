/*
 * Implements ILogin<User> with ASP.NET forms authentication. Login writes an auth cookie named
 * with the user's ID. GetLoggedUser decrypts that cookie, parses the ID and caches the loaded User
 * in session state, so later requests reuse it while the ID still matches.
 */
using BL.Models.Account;
using System;
using System.Web;
using System.Web.Security;

namespace UIServices.Accounts
{
    internal class FormsAuthenticationLogin:ILogin<User>
    {

        public void Login(User user, bool stayConnected)
        {
            HttpCookie cookie = FormsAuthentication.GetAuthCookie(user.ID.ToString(), stayConnected);
            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        public void SignOut()
        {
            FormsAuthentication.SignOut();
        }



        private User sessionUser
        {
            get { return HttpContext.Current.Session["currentLoggedUser"] as User; }
            set { HttpContext.Current.Session["currentLoggedUser"] = value; }
        }

        public User GetLoggedUser()
        {
            // Without cookie support or without the forms cookie, null is returned at once.
            if (FormsAuthentication.CookiesSupported)
                if (HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName] != null)
                {
                    int userID = 0;

                    try
                    {
                        // A cookie that fails to decrypt, or whose name is not an integer, ends in
                        // the catch, so null is returned.
                        userID = int.Parse(FormsAuthentication.Decrypt(HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName].Value).Name);

                        // The user is reloaded only when nothing is cached or the cache holds a
                        // different ID.
                        if (sessionUser == null || sessionUser.ID != userID)
                        {
                            sessionUser = User.GetByID(userID);
                        }

                        return sessionUser;
                    }
                    catch (Exception e)
                    {
                        //Error its same as not login 
                    }
                }

            return null;
        }

    }
}
