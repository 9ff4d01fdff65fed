using Milerel.DataServices.Common.MilerelAPIIntegration;

namespace Milerel.DataServices.Common.Interfaces
{
    /// <summary>
    /// Serves the rows of one system entity
    /// </summary>
    public interface IEntityManager
    {
        APIReturnCollection GetData(MilerelApiParams apiParams, object BOC, string entityGUID);

        string EFModelNamespace { get; }

        string EntityName { get; }
    }
}
