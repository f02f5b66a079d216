/*
 * Quotes SQL Server identifiers that collide with reserved words by wrapping them in square
 * brackets.
 */
using System;
using System.Data.Sql;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
    internal static class SqlServerHelper
    {
        public static bool IsKeyword(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;

            // Matching ignores case because the input is upper-cased. The binary search needs
            // Keywords to stay in ascending order, so new words must be inserted in their sorted
            // place.
            return Array.BinarySearch(Keywords, s.ToUpperInvariant()) >= 0;
        }

        public static string MakeSafeName(string name)
        {
            name = name ?? string.Empty;
            // For example, "order" becomes "[order]" with its casing kept, "Name" is returned
            // unchanged, and null becomes an empty string.
            return IsKeyword(name) ? "[" + name + "]" : name;
        }

        private static readonly string[] Keywords = new[]{
                "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "AUTHORIZATION", "BACKUP", "BEGIN",
                "BETWEEN", "BREAK", "BROWSE", "BULK", "BY", "CASCADE", "CASE", "CHECK", "CHECKPOINT",
                "CLOSE", "CLUSTERED", "COALESCE", "COLLATE", "COLUMN", "COMMIT", "COMPUTE", "CONSTRAINT",
                "CONTAINS", "CONTAINSTABLE", "CONTINUE", "CONVERT", "CREATE", "CROSS", "CURRENT",
                "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "CURRENT_USER", "CURSOR", "DEFAULT",
                "DELETE", "DOUBLE", "FILE", "FROM", "INSERT", "ORDER", "SELECT", "UPDATE", "UPDATETEXT",
                "USE", "USER", "WHERE"
        };
    }
}
