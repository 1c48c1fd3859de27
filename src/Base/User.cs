using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PelviVan.Base
{
    /// <summary>
    /// One directory user as it is sent to the core. The field names are the core's.
    /// </summary>
    public class User
    {
        public Dictionary<string, string> entry = new Dictionary<string, string>();
        public List<int> permission_group = new List<int>();
        public List<int> department = new List<int>();
        public bool admin;
        public string logon;
        public string md5;

        /// <summary>
        /// Hashes the mapped fields in the given order, the groups, the departments and the admin
        /// flag, so a change in any of them changes md5.
        /// </summary>
        public void CalculateMd5(string[] fields)
        {
            var values = fields.Select(field => entry.ContainsKey(field) ? entry[field] : "").ToList();
            values.Add(string.Join(",", permission_group));
            values.Add(string.Join(",", department));
            values.Add(admin.ToString());

            using (var hash = MD5.Create())
            {
                var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", values)));
                md5 = string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }
    }
}
