/*
 * Checks a user name and password against the stored password string and, on success, hands the
 * user to an ILogin<User> that records the login. It also registers new users with a freshly
 * salted hash, and exposes the current user and sign-out through the same ILogin. Stored passwords
 * come in two shapes: a "salt:hash" string is checked again with PBKDF2 using its own salt, and
 * anything else is compared with an MD5 hex digest.
 */
using System;
using System.Linq;
using System.Text;
using BL.Models.Account;
using UIServices.Accounts;
using System.Security.Cryptography;

namespace UIServices
{
    public class AccountManager
    {

        /// <summary>
        /// Shared by LogIn, GetCurrentUser and LogOut, so all three act on the same login
        /// mechanism.
        /// </summary>
        private ILogin<User> loginService;

        public AccountManager(ILogin<User> loginService)
        {
            this.loginService = loginService;
        }

        public eCredentialsStatus LogIn(string userName, string password, bool stayConnected=false)
        {

            User user = User.GetByUserName(userName);
            if(user == null) return eCredentialsStatus.UserNotFound;
            eCredentialsStatus status = checkLoginCredentials(user, password);
            if (status == eCredentialsStatus.Ok) {
                // The session is recorded only when every credential check passed.
                loginService.Login(user, stayConnected);
            }
            return status;
        }

        public eCredentialsStatus checkLoginCredentials(User user, string password)
        {
            // A deleted user reports UserNotFound even when the password is right.
            if (user.IsDeleted) return eCredentialsStatus.UserNotFound;
            // The password is checked before authorization, so a wrong password on an unauthorized
            // account reports PasswordIsNotOk.
            if (!isPasswordMatch(user, password)) return eCredentialsStatus.PasswordIsNotOk;
            if (!user.IsAuturize) return eCredentialsStatus.UserIsNotAuntenicated;
            return eCredentialsStatus.Ok;
        }

        private bool isPasswordMatch(User user, string password)
        {
            // A null EncPassword becomes "", which splits into one element and falls to the MD5
            // branch. A 32-character digest never equals "", so the result is false.
            string[] saltAndHash = (user.EncPassword ?? "").Split(':');
            // The password is rehashed with the decoded stored salt and the whole "salt:hash"
            // string is compared. A salt part that is not valid Base64 makes FromBase64String
            // throw.
            if (saltAndHash.Length == 2) return hashPassword(password, Convert.FromBase64String(saltAndHash[0])) == user.EncPassword;
            return md5Hash(password) == user.EncPassword;
        }

        /// <summary>PBKDF2 as "salt:hash", with a new salt unless one is given; older hashes are plain MD5.</summary>
        private string hashPassword(string pass, byte[] salt = null)
        {
            // With no salt given, 16 random bytes are generated and assigned to salt inside the
            // call.
            if (salt == null) new RNGCryptoServiceProvider().GetBytes(salt = new byte[16]);
            // PBKDF2-SHA256 runs 100000 iterations to give 32 bytes. A 16-byte salt encodes to 24
            // characters and the hash to 44, so the stored string is 69 characters.
            byte[] result = new Rfc2898DeriveBytes(pass, salt, 100000, HashAlgorithmName.SHA256).GetBytes(32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(result);
        }


        private string md5Hash(string pass)
        {

            MD5 md5 = new MD5CryptoServiceProvider();
            // ASCII encoding turns each non-ASCII character into '?', so such passwords hash as if
            // typed with '?'.
            md5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(pass));
            byte[] result = md5.Hash;

            StringBuilder strBuilder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 result becomes
                // 32 characters.
                strBuilder.Append(result[i].ToString("x2"));
            }

            return strBuilder.ToString();
        }

        public enum eCredentialsStatus : int
        {
            Ok,
            UserIsNotAuntenicated,
            PasswordIsNotOk,
            UserNotFound,
        }


        /// <summary>
        /// New users always get the PBKDF2 "salt:hash" form. Any exception from validation, hashing
        /// or storage returns false.
        /// </summary>
        public bool RegisterUser(User user, string password)
        {
            try
            {
                if (registrationValidation(user, password))
                {
                    user.EncPassword = hashPassword(password);
                    User.AddNewUser(user);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private bool registrationValidation(User user, string pass)
        {
            return User.CheckIfNewUserIsValid(user);
        }

        public User GetCurrentUser()
        {
            return loginService.GetLoggedUser();
        }


        public void LogOut() {

            loginService.SignOut();

        }
    }

}
