/*
 * Entity Framework context on the HitMapsDBContext connection; constructing it registers an
 * initializer that migrates the database to the latest model before first use.
 */
using BL.Migrations;
using System;
using System.Data.Entity;

namespace BL
{
    public class Context : DbContext
    {
        public Context()
            : base("HitMapsDBContext")

        {
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<Context, Configuration>("HitMapsDBContext"));
        }


        public DbSet<MenuItem> Menus { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<Models.Account.User> Users { get; set; }
        /// <summary>
        /// Creates a context, runs the action on it, then disposes it, so data needed afterwards
        /// must be loaded inside the action.
        /// </summary>
        public static void Run(Action<Context> action)
        {
            using (var c = new Context())
            {
                action(c);
            }
        }

    }
}
