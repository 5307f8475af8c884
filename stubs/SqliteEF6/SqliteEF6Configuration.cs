// Stand-in EF6 provider over SQLite, doing only what the example and the tests need:
// registers Microsoft.Data.Sqlite's factory and the stand-in provider services under one invariant name.
using System.Data.Entity;
using Microsoft.Data.Sqlite;

namespace SqliteEF6
{
    public class SqliteEF6Configuration : DbConfiguration
    {
        public const string InvariantName = "Microsoft.Data.Sqlite";

        public SqliteEF6Configuration()
        {
            SetProviderFactory(InvariantName, SqliteFactory.Instance);
            SetProviderServices(InvariantName, SqliteProviderServices.Instance);
        }
    }
}
