/*
 * Resolves an entity manager by building a class name from the given type name and creating that
 * type by reflection from this assembly.
 */
using Milerel.DataServices.Common.Interfaces;
using System;
using System.Reflection;
using System.Web;

namespace Milerel.DataServices.Core.SysEntityManagers
{
    /// <summary>
    /// This class gets the entity manager instance for the specified entity
    /// </summary>
    public class MilerelSysEntityFactory
    {
        public static IEntityManager GetEntityManagerInstance (string pluralizedTypeName)
        {
            var current = Assembly.GetExecutingAssembly();

            // E.g. "ProductPricingInfos" becomes ...ProductPricingInfosEntityManager. The lookup
            // is case-sensitive and needs a public parameterless constructor.
            var entityManager = current.CreateInstance(string.Format("Milerel.DataServices.Core.SysEntityManagers.{0}EntityManager", pluralizedTypeName));
            if (entityManager == null)
                throw new Exception(string.Format("Could not find EntityManager for type '{0}' in '{1}'", pluralizedTypeName, current.FullName));

            return entityManager as IEntityManager;
        }
    }
}
