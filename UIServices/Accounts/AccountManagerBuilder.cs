using BL.Models.Account;

namespace UIServices.Accounts
{
    internal class AccountManagerBuilder
    {
        public static AccountManager CreateAccountManager() {

            ILogin<User> loginImplementation =  new FormsAuthenticationLogin();
            return new AccountManager(loginImplementation);
        }
    }
}
