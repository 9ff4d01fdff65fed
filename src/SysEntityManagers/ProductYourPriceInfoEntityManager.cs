using Milerel.DataServices.Common.Interfaces;
using Milerel.DataServices.Common.MilerelAPIIntegration;
using NLog;
using System;
using System.Linq;
using System.Web;
using TIMSS.API;

namespace Milerel.DataServices.Core.SysEntityManagers
{
    /// <summary>
    /// This class is the manager for System Entities
    /// </summary>

    /* The ProductYourPriceInfo entity needs to be exposed as an on-demand entity. 
     * But this entity is an enumerable equivalent entity thereby making the OData framework look for 
     * ProductYourPriceInfos as the System Entity 
     * eg the url - https://localhost/DataServices/TIMSS/customer/ProductYourPriceInfo 
     * will not return the required information and returns the ProductYourPriceInfos entity 
     * 
     * So, to address this issue the below class has been created and made to inherit from 
     * ProductYourPriceInfosEntityManager and also the function returns the same data as the 
     * ProductYourPriceInfosEntityManager with the only difference in the Entity Name which will be 
     * returned as singular eg ProductYourPriceInfo.
     */

    public class ProductYourPriceInfoEntityManager : ProductYourPriceInfosEntityManager
    {
    }

    /// <summary>
    /// This class acts as a facade between the Core API and the Milerel system which fetches details
    /// of products and sends it to the caller. Read more about logic in GetData()
    /// </summary>
    public class ProductYourPriceInfosEntityManager : IEntityManager
    {
        /// <summary>
        /// This method fetches details of products and sends it to the caller. 
        /// 1. fetches the input parameters
        /// 2. Calls Milerel product related api methods to fill input parameters
        /// 3. Invokes the api method 
        /// </summary>
        public APIReturnCollection GetData(MilerelApiParams apiParams, object BOC, string entityGUID)
        {
            // EFModelNamespace is empty, so AssemblyName is always set to an empty string. Unlike
            // the pricing manager, no filter is required here.
            apiParams.AssemblyName = EFModelNamespace;

            try
            {
                // Resolved by name at runtime. If no such method exists, the error branch below is
                // taken.
                var GetProductPriceCacheForEntitiesMethod = TIMSS.API.CachedApplicationData.ApplicationDataCache.GetType().GetMethod("GetProductPriceCacheForEntities");

                if (GetProductPriceCacheForEntitiesMethod != null)
                {
                    // The array length must match the method's parameter count or Invoke throws.
                    // Both trailing arguments are passed as null.
                    object[] getProductPriceCacheForEntitiesParams = new object[] { apiParams, null, null };

                    object getProductPriceCacheForEntitiesResult = GetProductPriceCacheForEntitiesMethod.Invoke(TIMSS.API.CachedApplicationData.ApplicationDataCache, getProductPriceCacheForEntitiesParams);
                    // The cast throws InvalidCastException if the result is another type. A null
                    // result is returned as null.
                    return (APIReturnCollection)getProductPriceCacheForEntitiesResult;
                }
                else
                {
                    _logger.Error("ProductYourPriceInfos is not implemented in the current version of Milerel APIs");
                    throw new Exception("ProductYourPriceInfos is not implemented in the current version of Milerel APIs");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(string.Format("ERROR: unable to fetch from cache for ProductPricingInfos Entity. -Message: {0} ", ex.Message), ex);
                throw;
            }
        }

        public string EFModelNamespace
        {
            get
            {
                return string.Empty;
            }
        }

        public string EntityName
        {
            get
            {
                // Reported by both the singular and the plural class.
                return "ProductYourPriceInfo";
            }
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
