// Stand-in for the TIMSS API (the maker's, not available here) and its SQL Server database:
// runs the requests on the PostgreSQL stand-in database (stubs/db) through Npgsql.
// The connection string is the connectionStrings entry "TIMSS" of the application's configuration.
using Npgsql;
using System.Configuration;
using System.Data;
using System.Text.RegularExpressions;
using TIMSS.DataAccess;
using TIMSS.Interfaces;

namespace TIMSS.Interfaces
{
    public interface IDataResultSet
    {
        DataSet Unpack();
    }
}

namespace TIMSS.Global
{
    public static class App
    {
        private static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static IDataResultSet GetData(SimpleRequest request)
        {
            var requests = new RequestSet();
            requests.Add(request);
            return GetData(requests);
        }

        /// <summary>
        /// Runs each request; its rows fill a table named after the request
        /// </summary>
        public static IDataResultSet GetData(RequestSet requests)
        {
            var result = new DataSet();
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["TIMSS"].ConnectionString))
            {
                connection.Open();
                foreach (SimpleRequest request in requests.Requests)
                {
                    using (var command = new NpgsqlCommand(ToPostgreSql(request.Sql), connection))
                    {
                        if (request.Parameters != null)
                            foreach (var parameter in request.Parameters)
                                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        new NpgsqlDataAdapter(command).Fill(result, request.Name);
                    }
                }
            }
            return new DataResultSet(result);
        }

        /// <summary>
        /// T-SQL "SELECT TOP n ..." becomes "SELECT ... LIMIT n"; other SQL is left as it is
        /// </summary>
        private static string ToPostgreSql(string sql)
        {
            Match top = SelectTop.Match(sql);
            return top.Success ? string.Format("SELECT {0} LIMIT {1}", top.Groups[2].Value, top.Groups[1].Value) : sql;
        }

        private class DataResultSet : IDataResultSet
        {
            private readonly DataSet dataSet;

            public DataResultSet(DataSet dataSet)
            {
                this.dataSet = dataSet;
            }

            public DataSet Unpack()
            {
                return dataSet;
            }
        }
    }
}
