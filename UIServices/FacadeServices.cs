/*
 * Holds one lazily created, process-wide FacadeServices, reached through Instance. Its constructor
 * builds the AccountManager through AccountManagerBuilder.
 */
using System;

namespace UIServices
{
    public class FacadeServices
    {
        #region facade

        internal CustomerAccountControl LoginManagerService
        {
            get;
            set;
        }

        public AccountManager AccountManagerService
        {
            get;
            set;
        }

        FacadeServices() {
            // LoginManagerService is not set here, so it stays null.
            AccountManagerService = Accounts.AccountManagerBuilder.CreateAccountManager();
        }

        /// <summary>
        /// Volatile means a thread reading a non-null instance also sees its finished construction.
        /// </summary>
        private static volatile FacadeServices instance = null;
        private static object syncRoot = new Object();

        public static FacadeServices Instance
        {
            get
            {

                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second check inside the lock means two threads that both passed the
                        // first check create only one instance.
                        if (instance == null)
                            instance = new FacadeServices();
                    }
                }

                return instance;
            }
        }



        #endregion
    }


}
