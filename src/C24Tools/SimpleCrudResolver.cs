/*
 * Maps entity types to table names for Dapper SimpleCRUD: takes the default resolver's name and,
 * for matching tables, appends this marketplace's id so each marketplace gets its own table.
 */
using static Dapper.SimpleCRUD;
using System;
using System.Linq;

namespace Check24Connector.C24Tools
{
    public class SimpleCrudResolver : ITableNameResolver
    {
        TableNameResolver tableNameResolver = new TableNameResolver();
        private Int64 MarktplatzId { get; set; }

        public SimpleCrudResolver(Int64 mpId)
        {
            MarktplatzId = mpId;
        }

        public string ResolveTableName(Type type)
        {
            var tn = tableNameResolver.ResolveTableName(type);

            if (tn.Contains("marktplaetze_matching"))
            {
                // The id is padded to five digits, e.g. id 42 gives marktplaetze_matching_00042.
                tn = tn.Replace("marktplaetze_matching", "marktplaetze_matching_" + MarktplatzId.ToString("00000"));
            }

            return tn;
        }
    }
}
