/*
 * Abstracts the login mechanism: record a login, end it, fetch the user.
 */
namespace UIServices.Accounts
{
    public interface ILogin<T>
    {

        void Login(T user, bool stayConnected);
        void SignOut();
        T  GetLoggedUser();

    }
}
