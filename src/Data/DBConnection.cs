/*
 * Runs SQL text against the database named by the ConnectionDBContext setting, opening a new
 * connection for each call and closing it before returning. ReadConsulta fills a DataTable with
 * the rows of a query, Insert returns the first column of the first result row, and Update returns
 * the count of affected rows. The connection string is read once from ISettings in the
 * constructor.
 */
using BitacoraHelper.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace BitacoraHelper.Data
{
    public class DBConnection
    {
        private readonly ISettings _settings;
        private string _connectionString;
        private int _timeOut;

        public DBConnection(ISettings settings)
        {
            _settings = settings;
            // The string is copied once, so a later change to ConnectionDBContext does not reach
            // an existing instance.
            _connectionString = _settings.ApplicationSettings.ConnectionDBContext;
        }

        public DataTable ReadConsulta(string query)
        {
            DataTable Consulta = new DataTable();
            using (SqlConnection conexion = new SqlConnection(_connectionString))
            {
                SqlCommand Comando = new SqlCommand();

                conexion.Open();
                Comando.CommandTimeout = _timeOut;
                Comando.CommandType = CommandType.Text;
                Comando.Connection = conexion;
                Comando.CommandText = query;

                SqlDataAdapter DataAdapter = new SqlDataAdapter(Comando);
                // Fill adds one DataTable row per result row, so a query that returns no rows
                // yields an empty table that still has its columns.
                DataAdapter.Fill(Consulta);

                conexion.Close();
            }

            return Consulta;
        }

        public DataTable ReadConsulta(string query, SqlParameter[] parameters)
        {
            DataTable Consulta = new DataTable();
            using (SqlConnection conexion = new SqlConnection(_connectionString))
            {
                SqlCommand Comando = new SqlCommand();

                conexion.Open();
                Comando.CommandTimeout = _timeOut;
                Comando.CommandType = CommandType.Text;
                Comando.Connection = conexion;
                Comando.CommandText = query;
                // Unlike Insert and Update, this method adds parameters without a null check, so
                // callers must pass an array, which may be empty when there are no parameters.
                Comando.Parameters.AddRange(parameters);

                SqlDataAdapter DataAdapter = new SqlDataAdapter(Comando);
                DataAdapter.Fill(Consulta);

                conexion.Close();
            }

            return Consulta;
        }

        public object Insert(string query, SqlParameter[] parameters)
        {
            object result;
            using (SqlConnection conexion = new SqlConnection(_connectionString))
            {
                SqlCommand Comando = new SqlCommand();
                Comando.CommandType = CommandType.Text;
                Comando.Connection = conexion;
                Comando.CommandText = query;
                if (parameters != null)
                {
                    Comando.Parameters.AddRange(parameters);
                }

                conexion.Open();
                
                // ExecuteScalar gives the first column of the first row, or null when there is no
                // row, so the query must select a value, such as a generated id, for one to come
                // back.
                result = Comando.ExecuteScalar();
                conexion.Close();
            }
            
            return result;
        }

        public int Update(string query, SqlParameter[] parameters)
        {
            int result;
            using (SqlConnection conexion = new SqlConnection(_connectionString))
            {
                SqlCommand Comando = new SqlCommand();

                Comando.CommandType = CommandType.Text;
                Comando.Connection = conexion;
                Comando.CommandText = query;
                if (parameters != null)
                {
                    Comando.Parameters.AddRange(parameters);
                }

                conexion.Open();

                // ExecuteNonQuery returns the number of rows affected, and 0 means that no row
                // matched.
                result = Comando.ExecuteNonQuery();
                conexion.Close();
            }

            return result;
        }

    }
}
