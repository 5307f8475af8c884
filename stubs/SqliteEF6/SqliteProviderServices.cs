// Stand-in EF6 provider over SQLite, doing only what the example and the tests need:
// a fixed manifest token, EF's own SQL Server manifest for the store types, and commands built by SqliteSqlGenerator.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using Microsoft.Data.Sqlite;

namespace SqliteEF6
{
    public sealed class SqliteProviderServices : DbProviderServices
    {
        public static readonly SqliteProviderServices Instance = new SqliteProviderServices();

        private const string ManifestToken = "2008";

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            foreach (var parameter in commandTree.Parameters)
                parameters.Add(new KeyValuePair<string, object>(parameter.Key, null));
            var sql = new SqliteSqlGenerator(parameters).Generate(commandTree);
            return new SqliteCommandDefinition(sql, parameters);
        }

        // SqliteCommand can't be cloned, so each call builds a new command from the SQL and the parameters.
        private sealed class SqliteCommandDefinition : DbCommandDefinition
        {
            private readonly string _sql;
            private readonly List<KeyValuePair<string, object>> _parameters;

            public SqliteCommandDefinition(string sql, List<KeyValuePair<string, object>> parameters)
            {
                _sql = sql;
                _parameters = parameters;
            }

            public override DbCommand CreateCommand()
            {
                var command = new SqliteCommand(_sql);
                foreach (var parameter in _parameters)
                    command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value));
                return command;
            }
        }
    }
}
