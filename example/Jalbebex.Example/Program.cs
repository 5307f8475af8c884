/*
 * Walks one customer through its lifecycle against a SQLite file named on the command line: insert
 * with two orders, reload, change a name and a quantity while flagging one order deleted, then
 * flag the customer deleted. Each save uses a fresh ShopContext, prints the OnSaving report and
 * dumps both tables.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;

namespace Jalbebex.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A missing argument throws IndexOutOfRangeException; a file that does not exist yet
            // is created with the schema.
            var databaseFile = args[0];
            Thread.CurrentPrincipal = new ExamplePrincipal(42, "example");

            var customer = new Customer { Name = "Ada", Address = new Address { City = "London", Street = "Baker Street" } };
            customer.Orders.Add(new Order { Product = "Tea", Quantity = 2 });
            customer.Orders.Add(new Order { Product = "Scones", Quantity = 6 });
            Save(databaseFile, customer);

            var id = customer.Id;
            using (var context = new ShopContext(databaseFile))
            {
                customer = context.Customers.Single(c => c.Id == id);
                // The result is discarded: loading the orders into the same context fills
                // customer.Orders by relationship fix-up.
                context.Orders.Where(o => o.CustomerId == id).ToList();
            }

            customer.Name = "Ada Lovelace";
            customer.Orders[0].Quantity = 3;
            // Order has no DeletedDate, so this order's row is removed, while the customer below
            // only gets DeletedDate set.
            customer.Orders[1].IsDeleted = true;
            Save(databaseFile, customer);

            customer.IsDeleted = true;
            Save(databaseFile, customer);
        }

        private static void Save(string databaseFile, Customer customer)
        {
            using (var context = new ShopContext(databaseFile))
            {
                context.OnSaving += (sender, e) => Console.Write(e);
                context.PrepareForSave(new[] { customer });
                context.SaveChanges();
                // Refreshes the snapshots so the next save of these objects sees only later
                // changes.
                context.UpdateOriginalValuesInAttachedEntities();
                PrintRows(context.Database.Connection, "Customers");
                PrintRows(context.Database.Connection, "Orders");
                Console.WriteLine();
            }
        }

        private static void PrintRows(DbConnection connection, string table)
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM \"" + table + "\"";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        Console.WriteLine(table + ": " + string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + reader.GetValue(i))));
                }
            }
            connection.Close();
        }
    }
}
