using Milerel.DataServices.Common.Interfaces;
using Milerel.DataServices.Common.MilerelAPIIntegration;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using TIMSS.API;

namespace Milerel.DataServices.Core.SysEntityManagers
{
    /// <summary>
    /// This class is the manager for System Entities
    /// </summary>

    /* The ProductPricingInfo entity needs to be exposed as an on-demand entity. 
     * But this entity is an enumerable equivalent entity thereby making the OData framework look for 
     * ProductPricingInfos as the System Entity 
     * eg the url - https://localhost/DataServices/TIMSS/customer/ProductPricingInfo(productid='ABCDE')
     * will not return the required information and returns the ProductPricingInfos entity 
     * 
     * So, to address this issue the below class has been created and made to inherit from 
     * ProductPricingInfosEntityManager and also the function returns the same data as the 
     * ProductPricingInfosEntityManager with the only difference in the Entity Name which will be 
     * returned as singular eg ProductPricingInfo.
     */

    public class ProductPricingInfoEntityManager : ProductPricingInfosEntityManager
    {
    }

    /// <summary>
    /// This class acts as a facade between the Core API and the Milerel system which fetches details
    /// of products and sends it to the caller. Read more about logic in GetData()
    /// </summary>
    public class ProductPricingInfosEntityManager : IEntityManager
    {
        /* Property EntityFieldMapper allows to specify fields associated with this entity that need
		 * to be exposed by this api 
		 * The structure is in the form of a Dictionary with the 
		 * Key representing Fields of this entity exposed by the Entity Manager
		 * Value representing corresponding columns in the backend that deal with this field
		 */
        Dictionary<string, string> EntityFieldMapper = new Dictionary<string, string>();

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled as a side effect of condition translation and passed to the cache preload. It is
        /// only ever added to, so ids from earlier calls on the same instance remain.
        /// </summary>
        private List<string> _ProductIdsToFilter = new List<string>();

        public ProductPricingInfosEntityManager()
        {

            // Keys are the field names callers filter on. Values are the backend columns
            // GetTranslatedCondition maps them to.
            EntityFieldMapper.Add("ProductId", "PRODUCT_ID");
            EntityFieldMapper.Add("RateStructureString", "RATE_STRUCTURE");
            EntityFieldMapper.Add("RateCodeString", "RATE_CODE");
            EntityFieldMapper.Add("Price", "PRICE");
            EntityFieldMapper.Add("DefaultWebRate", "DEFAULT_RATE_WEB_FLAG");
            EntityFieldMapper.Add("SortOrder", "RATE_CODE_SORT_ORDER");
            EntityFieldMapper.Add("NumberOfMonths", "NO_OF_UNITS");
            EntityFieldMapper.Add("ProrateAmountFlag", "PRORATE_AMOUNT_FLAG");
        }

        public string EFModelNamespace
        {
            get
            {
                // Copied into apiParams.AssemblyName by GetData.
                return string.Empty;
            }
        }

        public string EntityName
        {
            get
            {
                // The singular subclass and this class both report this name, matching the
                // TableName on the added rate structure filter.
                return "ProductPricingInfo";
            }
        }

        /// <summary>
        /// 1. Method checks that the ProductId filter exists and adds a default rate structure filter if missing
        /// 2. Translates the conditions specified by the parameters to its system counterparts
        /// </summary>
        private string GetProductPricingFilter(MilerelApiParams apiParams)
        {
            // Without a ProductId filter the cache preload would get no ids, so the request is
            // rejected before any cache call.
            if (apiParams.Filters == null || apiParams.Filters.Count == 0 || !apiParams.Filters.Exists(fltr => fltr.ColumnName == "ProductId"))
            {
                string exceptionMsg = "ERROR: 'ProductId' filter is essential to query 'ProductPricingInfos'.";
                _logger.Error(exceptionMsg);
                throw new Exception(exceptionMsg);
            }
            else
            {
                if (apiParams.Filters.Count > 0)
                {
                    //enclose the existing conditions in a group condition, so that an added rate structure filter applies to all of them
                    apiParams.Filters.Insert(0, new MilerelApiFilterParam() { ExpressionOperator = "OpenGroup" });
                    // Example: [ProductId=A Or ProductId=B] becomes [Open, A, B, Close, Open,
                    // RateStructure=LIST, Close], so the LIST condition joins the whole group
                    // instead of only B.
                    apiParams.Filters.Add(new MilerelApiFilterParam() { ExpressionOperator = "CloseGroup" });
                }

                // Group markers carry no ColumnName, so only a caller's own RateStructureString
                // filter counts here.
                if (!apiParams.Filters.Exists(fltr => fltr.ColumnName == "RateStructureString"))
                {
                    // if rate structure filter is missing, add it.
                    string rateStructureDefault = "LIST";

                    apiParams.Filters.Add(new MilerelApiFilterParam() { ExpressionOperator = "OpenGroup" });
                    // "LIST" is used only when the caller gave no rate structure. A caller's own
                    // value is never overridden.
                    apiParams.Filters.Add(new MilerelApiFilterParam() { TableName = "ProductPricingInfo", ColumnName = "RateStructureString", FilterOperator = "Equals", Value = rateStructureDefault, ExpressionOperator = "And" });
                    apiParams.Filters.Add(new MilerelApiFilterParam() { ExpressionOperator = "CloseGroup" });
                }
                
            }
                
            //translate condition
            return apiParams.GetTranslatedCondition(EntityFieldMapper, (colName, oper, value, expOper, colMapped) =>
                {
                    // Runs once for each translated condition. Every ProductId value is collected
                    // whatever the operator, and duplicates are kept.
                    if (colName == "ProductId")
                        _ProductIdsToFilter.Add(value);
                });
        }

        /// <summary>
        /// This method fetches details of products and sends it to the caller. 
        /// 1. fetches the input parameters
        /// 2. Calls Milerel product related api methods to fill input parameters
        /// 3. Invokes the api method 
        /// </summary>
        public APIReturnCollection GetData(MilerelApiParams apiParams, object BOC, string entityGUID)
        {
            apiParams.AssemblyName = EFModelNamespace;
            // This changes apiParams.Filters in place, so building the filter twice from the same
            // params would add the groups and the default again.
            var condition = GetProductPricingFilter(apiParams);

            try
            {
                // The cache methods are looked up by name at runtime. If a name is missing,
                // GetMethod returns null and the error below is raised. If it is overloaded,
                // GetMethod throws AmbiguousMatchException.
                var LoadProductsFromCacheMethod = TIMSS.API.CachedApplicationData.ApplicationDataCache.GetType().GetMethod("LoadProductsFromCache");

                if (LoadProductsFromCacheMethod != null)
                {
                    // The id array is wrapped in an object[] so Invoke passes it as one argument
                    // instead of spreading its elements.
                    object[] loadProductFromCacheParams = new object[] { _ProductIdsToFilter.ToArray() };
                    // Products are loaded into the cache first, because the pricing lookup below
                    // reads from it.
                    LoadProductsFromCacheMethod.Invoke(TIMSS.API.CachedApplicationData.ApplicationDataCache, loadProductFromCacheParams);

                    var GetProductPricingInfoFromCacheForEntitiesMethod = TIMSS.API.CachedApplicationData.ApplicationDataCache.GetType().GetMethod("GetProductPricingInfoFromCacheForEntities");

                    if (GetProductPricingInfoFromCacheForEntitiesMethod != null)
                    {
                        object[] getProductPricingInfoForCacheParams = new object[] { apiParams, condition };

                        object getProductPricingInfoForCacheResult = GetProductPricingInfoFromCacheForEntitiesMethod.Invoke(TIMSS.API.CachedApplicationData.ApplicationDataCache, getProductPricingInfoForCacheParams);
                        // The cast throws InvalidCastException if the method returns another type.
                        // A null result passes through as null.
                        return (APIReturnCollection)getProductPricingInfoForCacheResult;
                    }
                }

                // Reached when either method is missing. The exception is then logged again by the
                // catch below.
                _logger.Error("ProductPricingInfos is not implemented in the current version of Milerel APIs");
                throw new Exception("ProductPricingInfos is not implemented in the current version of Milerel APIs");
                
            }
            catch (Exception ex)
            {
                _logger.ErrorException(string.Format("ERROR: unable to fetch from cache for ProductPricingInfos Entity. -Message: {0} -Condition: {1} ", ex.Message, condition), ex);
                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException, so ex.Message is the wrapper's. The inner exception
                // stays in the logged exception.
                throw;
            }
        }
    }
}
