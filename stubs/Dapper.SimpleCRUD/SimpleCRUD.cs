// Stand-in for Dapper.SimpleCRUD (not served by NuGet here): the CRUD calls that the connector
// and the y42Tools stand-in make, on top of Dapper. Table names come from [Table] or the class
// name and always pass through the resolver that was set; column names come from [Column] or the
// property name; the key is the property Id.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static class SimpleCRUD
    {
        public interface ITableNameResolver
        {
            string ResolveTableName(Type type);
        }

        public class TableNameResolver : ITableNameResolver
        {
            public virtual string ResolveTableName(Type type)
            {
                return type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
            }
        }

        static ITableNameResolver tableNameResolver = new TableNameResolver();

        public static void SetTableNameResolver(ITableNameResolver resolver)
        {
            tableNameResolver = resolver;
        }

        static string Tabelle(Type type) => tableNameResolver.ResolveTableName(type);

        static string Spalte(PropertyInfo p) => p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name;

        /// <summary>
        /// Every readable and writable property becomes a column here. Dapper.SimpleCRUD also
        /// leaves out properties marked with its NotMapped, Editable(false) or ReadOnly attributes,
        /// which this stub does not define.
        /// </summary>
        static IEnumerable<PropertyInfo> Felder(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        static string Select(Type type) =>
            "select " + string.Join(", ", Felder(type).Select(p => Spalte(p) + " as \"" + p.Name + "\"")) + " from " + Tabelle(type) + " ";

        public static T Get<T>(this IDbConnection connection, object id)
        {
            // The key is found only as the property named Id. Dapper.SimpleCRUD also accepts a
            // property marked with its [Key] attribute.
            return connection.Query<T>(Select(typeof(T)) + "where " + Spalte(typeof(T).GetProperty("Id")) + " = @id", new { id }).FirstOrDefault();
        }

        public static IEnumerable<T> GetList<T>(this IDbConnection connection)
        {
            return connection.GetList<T>("", null);
        }

        public static IEnumerable<T> GetList<T>(this IDbConnection connection, object whereConditions)
        {
            var bedingungen = whereConditions.GetType().GetProperties()
                .Select(p => Spalte(typeof(T).GetProperty(p.Name)) + " = @" + p.Name);
            return connection.GetList<T>("where " + string.Join(" and ", bedingungen), whereConditions);
        }

        public static IEnumerable<T> GetList<T>(this IDbConnection connection, string conditions, object parameters)
        {
            return connection.Query<T>(Select(typeof(T)) + conditions, parameters);
        }

        /// <summary>Inserts every field but Id and returns the new id.</summary>
        public static long? Insert<TEntity>(this IDbConnection connection, TEntity entity)
        {
            var felder = Felder(typeof(TEntity)).Where(p => p.Name != "Id").ToList();
            string sql = "insert into " + Tabelle(typeof(TEntity)) + " (" + string.Join(", ", felder.Select(Spalte)) + ") values (" +
                         string.Join(", ", felder.Select(p => "@" + p.Name)) + ") returning " + Spalte(typeof(TEntity).GetProperty("Id"));
            return connection.ExecuteScalar<long?>(sql, entity);
        }

        public static int Update<TEntity>(this IDbConnection connection, TEntity entity)
        {
            var id = typeof(TEntity).GetProperty("Id");
            var felder = Felder(typeof(TEntity)).Where(p => p != id);
            string sql = "update " + Tabelle(typeof(TEntity)) + " set " + string.Join(", ", felder.Select(p => Spalte(p) + " = @" + p.Name)) +
                         " where " + Spalte(id) + " = @" + id.Name;
            return connection.Execute(sql, entity);
        }
    }
}
