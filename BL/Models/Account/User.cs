/*
 * User account entity with static helpers. Most helpers open a short-lived context, run one query
 * or save, and return a result captured inside the callback. Lookups return null when nothing
 * matches.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.Entity;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BL.Models.Account
{
    public class User
    {
        [Key]
        public virtual int ID { get; set; }
        public virtual string UserName { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
        public virtual string EncPassword { get; set; }
        public virtual bool IsAuturize { get; set; }
        public virtual bool IsDeleted { get; set; }
        public static User GetByID(int userId)
        {
            User retVal = null;
            // retVal is set inside the callback and read only after Run has disposed the context.
            Context.Run(context => retVal = context.Users.FirstOrDefault(u => u.ID == userId));
            return retVal;
        }

        public static void AddNewUser(User user)
        {
            Context.Run(context =>
            {
                context.Users.Add(user);
                context.SaveChanges();
            }
                    );
        }

        public static bool CheckIfNewUserIsValid(User user)
        {
            bool userNameExists = false;
            Context.Run(context =>
                                {
                                    userNameExists = context.Users.Any(u => u.UserName==user.UserName);
                                }

                       );
            // True when no stored user has the same UserName.
            return !userNameExists;

        }
        public static User GetByUserName(string userName)
        {
            User user = null;
            Context.Run(context =>
            {
                // Both sides are lowercased, so "Admin" matches a stored "admin". If several names
                // match, the first one is returned.
                user = context.Users.FirstOrDefault(u => u.UserName.ToLower() == userName.ToLower());
            }

                );
            return user;
        }

        /// <summary>
        /// Uses the caller's context, so the caller controls its lifetime. Users count here only if
        /// they are neither authorized nor deleted.
        /// </summary>
        public static List<User> GetAllUnapprovedUsers(Context context)
        {
            return context.Users.Where(u => !u.IsAuturize && !u.IsDeleted).ToList();
        }
    }
}
