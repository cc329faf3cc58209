using System.Data.Common;

namespace Intelledox.Library
{
    /// <summary>
    /// Stores files in the database.
    /// </summary>
    public class IntelledoxLibraryProvider
    {
        /// <summary>
        /// Stores the file under that id, replacing an earlier one, through the given connection
        /// string (less any Provider key).
        /// </summary>
        public void UpdateDataBinary(string conn, string id, byte[] data, string extension)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = conn };
            builder.Remove("Provider");
            using (var connection = Db.Open(builder.ConnectionString))
            {
                Db.Command(connection, "insert into binary_data (id, data, extension) values (@p0, @p1, @p2) "
                    + "on conflict (id) do update set data = excluded.data, extension = excluded.extension",
                    new object[] { id, data, extension }).ExecuteNonQuery();
            }
        }
    }
}
