/*
 * Integration tests of MatureDbContext against a real SQLite file, using the example ShopContext
 * plus two small contexts for an entity that is not stateful and one keyed by int. Each test saves
 * through a fresh context, reads rows back with plain SQL on a separate connection, and checks
 * snapshots on load, changed-column updates, user and date stamps, soft and hard deletes, the
 * OnSaving report and duplicate-instance errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using Jalbebex.Common.EF;
using Jalbebex.Common.EF.Events;
using Jalbebex.Common.EF.Helpers;
using Jalbebex.Example;
using Microsoft.Data.Sqlite;
using SqliteEF6;
using Xunit;

namespace Jalbebex.Common.Tests
{
    // an entity that is not IStatefulEntity, in a context of its own
    public class Note : IEntity<long>
    {
        public long Id { get; set; }
        [NotMapped]
        public Guid? TempId { get; set; }
        public bool IsNew { get { return Id == 0; } }
        public bool EqualsById(IEntity<long> entity) { return entity != null && entity.Id == Id; }
        public IEntity<long> Clone() { return (IEntity<long>)MemberwiseClone(); }
    }

    [DbConfigurationType(typeof(SqliteEF6Configuration))]
    public class NoteContext : MatureDbContext<long>
    {
        static NoteContext() { Database.SetInitializer<NoteContext>(null); }
        /// <summary>
        /// An in-memory database with no Notes table; only PrepareForSave is called on it.
        /// </summary>
        public NoteContext() : base(new SqliteConnection("Data Source=:memory:"), true) { }
        public DbSet<Note> Notes { get; set; }
    }

    // a stateful entity keyed by int, in a context of its own
    public class Tag : IEntity<int>, IStatefulEntity
    {
        /// <summary>
        /// Keyed by int, to check the context works for key types other than long.
        /// </summary>
        public int Id { get; set; }
        [NotMapped]
        public Guid? TempId { get; set; }
        public bool IsNew { get { return Id == 0; } }
        public string Name { get; set; }
        [NotMapped]
        public Dictionary<string, object> OriginalValues { get; set; }
        [NotMapped]
        public bool IsDeleted { get; set; }
        public bool EqualsById(IEntity<int> entity) { return entity != null && entity.Id == Id; }
        public IEntity<int> Clone() { return (IEntity<int>)MemberwiseClone(); }
    }

    [DbConfigurationType(typeof(SqliteEF6Configuration))]
    public class TagContext : MatureDbContext<int>
    {
        static TagContext() { Database.SetInitializer<TagContext>(null); }
        public TagContext() : base(new SqliteConnection("Data Source=:memory:"), true) { }
        public DbSet<Tag> Tags { get; set; }
    }

    public class MatureDbContextTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database file,
        /// created with the schema on first open.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            // Pooled connections can keep the file open; clearing the pools lets the delete
            // succeed.
            SqliteConnection.ClearAllPools();
            File.Delete(_file);
        }

        private Customer SaveNewCustomer()
        {
            // User 7 is expected in CreatedUserId after the insert.
            Thread.CurrentPrincipal = new ExamplePrincipal(7, "creator");
            var customer = new Customer { Name = "Ada", Address = new Address { City = "London", Street = "Baker Street" } };
            customer.Orders.Add(new Order { Product = "Tea", Quantity = 2 });
            customer.Orders.Add(new Order { Product = "Scones", Quantity = 6 });
            Save(customer);
            return customer;
        }

        private Customer Load(long id)
        {
            // The context is disposed before returning, so the customer comes back detached, with
            // Orders filled by fix-up and OriginalValues set from the load.
            using (var context = new ShopContext(_file))
            {
                var customer = context.Customers.Single(c => c.Id == id);
                context.Orders.Where(o => o.CustomerId == id).ToList();
                return customer;
            }
        }

        private ContextSavingEventArgs Save(params object[] graph)
        {
            using (var context = new ShopContext(_file))
            {
                // Keeps the last OnSaving arguments; stays null if the event was not raised.
                ContextSavingEventArgs saving = null;
                context.OnSaving += (sender, e) => saving = e;
                context.PrepareForSave(graph);
                context.SaveChanges();
                return saving;
            }
        }

        private Dictionary<string, object> Row(string table, long id)
        {
            return Sql($"SELECT * FROM \"{table}\" WHERE \"Id\" = {id}");
        }

        /// <summary>
        /// Bypasses EF and returns the first row as a column-to-value map, or null when there is
        /// none; Microsoft.Data.Sqlite gives INTEGER as long, TEXT as string and NULL as
        /// DBNull.Value, which the asserts rely on.
        /// </summary>
        private Dictionary<string, object> Sql(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + _file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue) : null;
            }
        }

        [Fact]
        public void Load_SnapshotsEveryMappedColumnUnlessAutoDetectChanges()
        {
            var id = SaveNewCustomer().Id;
            var customer = Load(id);

            // Every mapped column of Customers, with the Address columns nested as one dictionary;
            // the Orders navigation is not a key.
            Assert.Equal(new[] { "Address", "CreatedDate", "CreatedUserId", "DeletedDate", "Id", "ModifiedDate", "ModifiedUserId", "Name" },
                customer.OriginalValues.Keys.OrderBy(k => k));
            Assert.Equal("Ada", customer.OriginalValues["Name"]);
            var address = (Dictionary<string, object>)customer.OriginalValues["Address"];
            Assert.Equal(new[] { "London", "Baker Street" }, new[] { address["City"], address["Street"] });

            using (var context = new ShopContext(_file))
            {
                // With automatic change detection on, loaded entities get no snapshot.
                context.SetAutoDetectChangesEnabled(true);
                Assert.Null(context.Customers.Single(c => c.Id == id).OriginalValues);
            }
        }

        [Fact]
        public void PrepareForSave_InsertsNewGraphWithCreatedStamps()
        {
            var before = DateTime.Now;
            var customer = SaveNewCustomer();

            var row = Row("Customers", customer.Id);
            Assert.Equal(7L, row["CreatedUserId"]);
            // Dates come back as text, hence the parse.
            Assert.True(DateTime.Parse((string)row["CreatedDate"]) >= before);
            // Each order's CustomerId matches the generated customer key, filled in from the
            // graph.
            Assert.All(customer.Orders, o => Assert.Equal(customer.Id, Row("Orders", o.Id)["CustomerId"]));
        }

        [Fact]
        public void PrepareForSave_WritesOnlyTheChangedColumnsOfALoadedGraph()
        {
            var customer = Load(SaveNewCustomer().Id);
            // changed elsewhere: a save that writes only its changed columns keeps it
            Sql($"UPDATE \"Customers\" SET \"Address_Street\" = 'Elsewhere' WHERE \"Id\" = {customer.Id}");
            // User 8 is expected in ModifiedUserId once something changes.
            Thread.CurrentPrincipal = new ExamplePrincipal(8, "editor");

            var unchanged = Save(customer);
            // A loaded graph with no changes saves nothing: no added, modified or deleted
            // entities.
            Assert.Empty(unchanged.AddedObjects.Concat(unchanged.ModifiedObjects).Concat(unchanged.DeletedObjects));

            customer.Name = "Ada Lovelace";
            Assert.Equal(new object[] { customer }, Save(customer).ModifiedObjects);
            var row = Row("Customers", customer.Id);
            // Only Name was changed, so the external Address_Street value survives, and the
            // editor's id is stamped.
            Assert.Equal(new object[] { "Ada Lovelace", "Elsewhere", 8L }, new[] { row["Name"], row["Address_Street"], row["ModifiedUserId"] });
            Assert.True(DateTime.Parse((string)row["ModifiedDate"]) > DateTime.Parse((string)row["CreatedDate"]));

            var again = Load(customer.Id);
            again.Address.City = "Paris";
            // A change inside the complex Address alone still marks the customer modified.
            Assert.Equal(new object[] { again }, Save(again).ModifiedObjects);
            Assert.Equal("Paris", Row("Customers", customer.Id)["Address_City"]);
        }

        [Fact]
        public void PrepareForSave_UpdatesWholeEntityWithoutOriginalValues()
        {
            var saved = SaveNewCustomer();
            Sql($"UPDATE \"Customers\" SET \"Address_Street\" = 'Elsewhere' WHERE \"Id\" = {saved.Id}");
            // Same Id but no OriginalValues, so every column is written and the external street
            // change is overwritten.
            var customer = new Customer { Id = saved.Id, Name = "Ada", Address = new Address { City = "London", Street = "Baker Street" } };

            Assert.Equal(new object[] { customer }, Save(customer).ModifiedObjects);
            Assert.Equal("Baker Street", Row("Customers", saved.Id)["Address_Street"]);
        }

        [Fact]
        public void PrepareForSave_IsDeletedSoftDeletesDatedEntitiesAndDeletesOthers()
        {
            var customer = Load(SaveNewCustomer().Id);
            var order = customer.Orders[0];
            order.IsDeleted = true;
            // A new order flagged deleted is neither inserted nor reported.
            customer.Orders.Add(new Order { Product = "Cake", Quantity = 1, IsDeleted = true });
            customer.IsDeleted = true;

            var saving = Save(customer);
            Assert.Empty(saving.AddedObjects);
            // Only the loaded order is reported deleted; the soft-deleted customer is not in
            // DeletedObjects.
            Assert.Equal(new object[] { order }, saving.DeletedObjects);
            Assert.Null(Row("Orders", order.Id));
            // Of the two original orders one remains, and the Cake order was never inserted.
            Assert.Equal(1L, Sql("SELECT COUNT(*) AS n FROM \"Orders\"")["n"]);
            // The customer row survives with DeletedDate set instead of being removed.
            Assert.NotEqual(DBNull.Value, Row("Customers", customer.Id)["DeletedDate"]);
        }

        [Fact]
        public void OnSaving_ReportsAddedModifiedAndDeletedEntitiesByType()
        {
            var customer = Load(SaveNewCustomer().Id);
            customer.Name = "Ada Lovelace";
            var deleted = customer.Orders[1];
            deleted.IsDeleted = true;
            var added = new Order { Product = "Cake", Quantity = 1 };
            customer.Orders.Add(added);

            var saving = Save(customer);
            Assert.Equal(new object[] { added }, saving.AddedObjects);
            Assert.Equal(new object[] { customer }, saving.ModifiedObjects);
            Assert.Equal(new object[] { deleted }, saving.DeletedObjects);
            var report = saving.ToString();
            // The report lists each section, then each type with its count, then each entity by
            // ToString, separated by newlines and tabs.
            Assert.Contains("Added: \n\t\tOrder: \t1\n\t\t\tOrder#" + added.Id, report);
            Assert.Contains("Modified: \n\t\tCustomer: \t1\n\t\t\tCustomer#" + customer.Id, report);
            Assert.Contains("Deleted: \n\t\tOrder: \t1\n\t\t\tOrder#" + deleted.Id, report);
        }

        [Fact]
        public void UpdateOriginalValuesInAttachedEntities_SnapshotsTheSavedValues()
        {
            var customer = Load(SaveNewCustomer().Id);
            customer.Name = "Ada Lovelace";
            using (var context = new ShopContext(_file))
            {
                context.PrepareForSave(new[] { customer });
                context.SaveChanges();
                // Refreshes the snapshot after saving, including the stamped ModifiedDate, so the
                // next save finds nothing to write.
                context.UpdateOriginalValuesInAttachedEntities();
            }

            Assert.Equal("Ada Lovelace", customer.OriginalValues["Name"]);
            Assert.Equal(customer.ModifiedDate, customer.OriginalValues["ModifiedDate"]);
            var saving = Save(customer);
            Assert.Empty(saving.AddedObjects.Concat(saving.ModifiedObjects).Concat(saving.DeletedObjects));
        }

        [Fact]
        public void DetachAll_LeavesNothingTracked()
        {
            var id = SaveNewCustomer().Id;
            using (var context = new ShopContext(_file))
            {
                context.Customers.Single(c => c.Id == id);
                Assert.NotEmpty(context.ChangeTracker.Entries());
                // The query above tracked the customer; DetachAll must clear every entry.
                context.DetachAll();
                Assert.Empty(context.ChangeTracker.Entries());
            }
        }

        [Fact]
        public void AttachGraph_RefusesAutoDetectChangesAndEntitiesThatAreNotStateful()
        {
            var customer = Load(SaveNewCustomer().Id);
            customer.Name = "Ada Lovelace";
            using (var context = new ShopContext(_file))
            {
                context.SetAutoDetectChangesEnabled(true);
                // Attaching is refused while automatic change detection is on, and PrepareForSave
                // then leaves nothing tracked.
                Assert.Throws<InvalidOperationException>(() => context.AttachGraph(new[] { customer }));
                context.PrepareForSave(new[] { customer });
                Assert.Empty(context.ChangeTracker.Entries());
            }

            using (var context = new NoteContext())
            {
                // Note is not IStatefulEntity, so preparing it throws ArgumentException.
                Assert.Throws<ArgumentException>(() => context.PrepareForSave(new[] { new Note { Id = 1 } }));
            }
        }

        [Fact]
        public void AttachGraph_TracksLoadedEntitiesOfAnyKeyTypeAsExisting()
        {
            // The snapshot differs from the current values only in Name, so only Name is marked
            // modified.
            var tag = new Tag { Id = 1, Name = "red", OriginalValues = new Dictionary<string, object> { { "Id", 1 }, { "Name", "blue" } } };
            using (var context = new TagContext())
            {
                context.PrepareForSave(new[] { tag });
                Assert.Equal(EntityState.Modified, context.Entry(tag).State);
                Assert.Equal(new[] { "Name" }, new[] { "Id", "Name" }.Where(p => context.Entry(tag).Property(p).IsModified));
            }
        }

        [Fact]
        public void HandleMultipleEntitiesError_ListsEachInstanceOfTheDuplicatedEntity()
        {
            var id = SaveNewCustomer().Id;
            var customer = Load(id);
            var secondInstance = Load(id).Orders[0];
            // Two loads give two instances of the first order: one inside customer.Orders at
            // ROOT[0].Orders[0], one as the second root item at ROOT[1].
            var graph = new List<Entity> { customer, secondInstance };

            using (var context = new ShopContext(_file))
            {
                var ex = Assert.Throws<InvalidOperationException>(() => context.PrepareForSave(graph));
                Assert.StartsWith("Saving or accepting changes failed because more than one entity of type 'Jalbebex.Example.Order' have the same primary key value", ex.Message);

                // Rethrows with the EF error as inner exception and names the path of each
                // instance.
                var explained = Assert.Throws<InvalidOperationException>(() => GrafDuplicateAnalyzer.HandleMultipleEntitiesError(ex, graph));
                Assert.Same(ex, explained.InnerException);
                Assert.Contains($"Jalbebex.Example.Order#{secondInstance.Id} found at path ROOT[0].Orders[0]", explained.Message);
                Assert.Contains($"Jalbebex.Example.Order#{secondInstance.Id} found at path ROOT[1]", explained.Message);

                // An error of another kind returns without throwing; the test passes only if
                // nothing is thrown.
                GrafDuplicateAnalyzer.HandleMultipleEntitiesError(new InvalidOperationException("Another failure"), graph);
            }
        }
    }
}
