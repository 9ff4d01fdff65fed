// Stand-in for the TIMSS API (the maker's, not available here): its cache of product rates.
// Rates are read from the stand-in table PRODUCT_PRICING (stubs/db) and kept in memory.
using Milerel.DataServices.Common.MilerelAPIIntegration;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TIMSS.DataAccess;
using TIMSS.Global;

namespace TIMSS.API
{
    public static class CachedApplicationData
    {
        public static ApplicationDataCache ApplicationDataCache { get; } = new ApplicationDataCache();
    }

    public class ApplicationDataCache
    {
        private const string LOAD_RATES_QUERY = "SELECT PRODUCT_ID, RATE_STRUCTURE, RATE_CODE, PRICE, DEFAULT_RATE_WEB_FLAG, RATE_CODE_SORT_ORDER, NO_OF_UNITS, PRORATE_AMOUNT_FLAG FROM PRODUCT_PRICING WHERE PRODUCT_ID = ANY(@productIds)";

        // backend column -> field of the ProductPricingInfo entity
        private static readonly Dictionary<string, string> Fields = new Dictionary<string, string>
        {
            { "PRODUCT_ID", "ProductId" },
            { "RATE_STRUCTURE", "RateStructureString" },
            { "RATE_CODE", "RateCodeString" },
            { "PRICE", "Price" },
            { "DEFAULT_RATE_WEB_FLAG", "DefaultWebRate" },
            { "RATE_CODE_SORT_ORDER", "SortOrder" },
            { "NO_OF_UNITS", "NumberOfMonths" },
            { "PRORATE_AMOUNT_FLAG", "ProrateAmountFlag" },
        };

        private readonly DataTable rates = new DataTable("PRODUCT_PRICING");
        private readonly HashSet<string> loadedProducts = new HashSet<string>();

        /// <summary>
        /// Reads the rates of the products not yet in the cache
        /// </summary>
        public void LoadProductsFromCache(string[] productIds)
        {
            lock (rates)
            {
                string[] missing = productIds.Distinct().Where(id => !loadedProducts.Contains(id)).ToArray();
                if (missing.Length == 0)
                    return;
                var request = new SimpleRequest("PRODUCT_PRICING", LOAD_RATES_QUERY, new Dictionary<string, object> { { "productIds", missing } });
                rates.Merge(App.GetData(request).Unpack().Tables["PRODUCT_PRICING"]);
                loadedProducts.UnionWith(missing);
            }
        }

        /// <summary>
        /// The cached rates that meet the condition (backend column names)
        /// </summary>
        public APIReturnCollection GetProductPricingInfoFromCacheForEntities(MilerelApiParams apiParams, string condition)
        {
            var result = new APIReturnCollection();
            lock (rates)
            {
                foreach (DataRow rate in rates.Select(condition, "PRODUCT_ID, RATE_STRUCTURE, RATE_CODE_SORT_ORDER"))
                    result.Add(rates.Columns.Cast<DataColumn>().ToDictionary(column => Fields[column.ColumnName.ToUpper()], column => rate.IsNull(column) ? null : rate[column]));
            }
            return result;
        }

        /// <summary>
        /// For each product of the ProductId filters, the price of its default web rate
        /// </summary>
        public APIReturnCollection GetProductPriceCacheForEntities(MilerelApiParams apiParams, object BOC, string entityGUID)
        {
            string[] productIds = apiParams.Filters.Where(filter => filter.ColumnName == "ProductId").Select(filter => filter.Value).Distinct().ToArray();
            LoadProductsFromCache(productIds);

            var result = new APIReturnCollection();
            lock (rates)
            {
                foreach (string productId in productIds)
                {
                    DataRow rate = rates.Rows.Cast<DataRow>().FirstOrDefault(row => (string)row["PRODUCT_ID"] == productId && (string)row["DEFAULT_RATE_WEB_FLAG"] == "Y");
                    if (rate != null)
                        result.Add(new Dictionary<string, object> { { "ProductId", productId }, { "Price", rate["PRICE"] } });
                }
            }
            return result;
        }
    }
}
