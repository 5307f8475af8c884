/*
 * EF6 context over a SQLite file that creates the schema from the embedded Schema.sql script on
 * first use and otherwise leaves the database as it is.
 */
using System.Data.Common;
using System.Data.Entity;
using System.IO;
using Jalbebex.Common.EF;
using Microsoft.Data.Sqlite;
using SqliteEF6;

namespace Jalbebex.Example
{
    [DbConfigurationType(typeof(SqliteEF6Configuration))]
    public class ShopContext : MatureDbContext<long>
    {
        static ShopContext()
        {
            // No initializer, so EF never creates or checks the database; the schema comes only
            // from Schema.sql.
            Database.SetInitializer<ShopContext>(null);
        }

        /// <summary>
        /// The true flag makes the context dispose the connection it is given.
        /// </summary>
        public ShopContext(string databaseFile)
            : base(Open(databaseFile), true)
        {
        }

        public DbSet<Customer> Customers { get; set; }
        public DbSet<Order> Orders { get; set; }

        // Creates the schema (Schema.sql) when the database file is new.
        private static DbConnection Open(string databaseFile)
        {
            // Checked before opening, because opening a SQLite connection creates a missing file.
            var isNew = !File.Exists(databaseFile);
            var connection = new SqliteConnection("Data Source=" + databaseFile);
            if (isNew)
            {
                connection.Open();
                using (var schema = new StreamReader(typeof(ShopContext).Assembly.GetManifestResourceStream("Schema.sql")))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = schema.ReadToEnd();
                    command.ExecuteNonQuery();
                }
            }
            return connection;
        }
    }
}
