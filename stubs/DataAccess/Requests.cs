// Stand-in for the TIMSS API (the maker's, not available here): requests to the database.
using System.Collections.Generic;

namespace TIMSS.DataAccess
{
    /// <summary>
    /// One query; its result comes back as the table named Name
    /// </summary>
    public class SimpleRequest
    {
        public SimpleRequest(string name, string sql, IDictionary<string, object> parameters = null)
        {
            Name = name;
            Sql = sql;
            Parameters = parameters;
        }

        public string Name { get; private set; }
        public string Sql { get; private set; }
        public IDictionary<string, object> Parameters { get; private set; }
    }

    public class RequestSet
    {
        internal readonly List<SimpleRequest> Requests = new List<SimpleRequest>();

        public void Add(SimpleRequest request)
        {
            Requests.Add(request);
        }

        public void Clear()
        {
            Requests.Clear();
        }
    }
}
