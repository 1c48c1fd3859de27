using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace PelviVan.Lib
{
    public static class SQLiteCommandExtensions
    {
        /// <summary>
        /// Replaces "{name}" in the command text with "@name0, @name1, …" and binds one
        /// parameter per value, so a list can be used in an IN clause.
        /// </summary>
        public static SQLiteCommand AddArrayParameters(this SQLiteCommand cmd, IEnumerable<string> values, string name)
        {
            var parameters = values.Select((value, i) =>
            {
                var parameter = $"@{name}{i}";
                cmd.Parameters.AddWithValue(parameter, value);
                return parameter;
            }).ToList();
            cmd.CommandText = cmd.CommandText.Replace($"{{{name}}}", string.Join(", ", parameters));
            return cmd;
        }
    }
}
