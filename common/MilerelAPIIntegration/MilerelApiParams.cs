using System;
using System.Collections.Generic;
using System.Text;

namespace Milerel.DataServices.Common.MilerelAPIIntegration
{
    /// <summary>
    /// Parameters of a query handed to the Milerel API: the filters of the request
    /// </summary>
    public class MilerelApiParams
    {
        private static readonly Dictionary<string, string> FilterOperators = new Dictionary<string, string>
        {
            { "Equals", "=" },
        };

        public string AssemblyName { get; set; }

        public List<MilerelApiFilterParam> Filters { get; set; } = new List<MilerelApiFilterParam>();

        /// <summary>
        /// Builds one condition over the backend columns that the mapper gives for the entity's fields.
        /// The expression operator of a filter joins it to what precedes; OpenGroup and CloseGroup items open and close parentheses.
        /// The callback is called for each filter that names a column with (column, filter operator, value, expression operator, mapped column).
        /// </summary>
        public string GetTranslatedCondition(Dictionary<string, string> mapper, Action<string, string, string, string, string> callback)
        {
            var condition = new StringBuilder();
            string openGroups = string.Empty;

            foreach (MilerelApiFilterParam filter in Filters)
            {
                if (filter.ExpressionOperator == "OpenGroup")
                {
                    openGroups += "(";
                    continue;
                }
                if (filter.ExpressionOperator == "CloseGroup")
                {
                    condition.Append(")");
                    continue;
                }

                string mappedColumn = mapper[filter.ColumnName];
                string sqlOperator;
                if (!FilterOperators.TryGetValue(filter.FilterOperator, out sqlOperator))
                    throw new NotSupportedException(string.Format("Filter operator '{0}' is not supported", filter.FilterOperator));

                if (condition.Length > 0)
                    condition.AppendFormat(" {0} ", filter.ExpressionOperator == "Or" ? "OR" : "AND");
                condition.AppendFormat("{0}{1} {2} '{3}'", openGroups, mappedColumn, sqlOperator, filter.Value.Replace("'", "''"));
                openGroups = string.Empty;

                callback?.Invoke(filter.ColumnName, filter.FilterOperator, filter.Value, filter.ExpressionOperator, mappedColumn);
            }
            return condition.ToString();
        }
    }

    /// <summary>
    /// One filter of a query, or an OpenGroup / CloseGroup item (ExpressionOperator only)
    /// </summary>
    public class MilerelApiFilterParam
    {
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string FilterOperator { get; set; }
        public string Value { get; set; }
        /// <summary>And, Or, OpenGroup or CloseGroup</summary>
        public string ExpressionOperator { get; set; }
    }

    /// <summary>
    /// Rows returned by the Milerel API, each keyed by the entity's field names
    /// </summary>
    public class APIReturnCollection : List<Dictionary<string, object>>
    {
    }
}
