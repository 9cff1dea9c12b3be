/*
 * Builds an AccountManager wired to the forms-authentication cookie login.
 */
namespace UIServices.Accounts
{
    internal class AccountManagerBuilder
    {
        public static AccountManager CreateAccountManager() {

            return new AccountManager(new FormsAuthenticationLogin());
        }
    }
}
