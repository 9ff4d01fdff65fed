// Example: starts the system as the host does and prints the rows of a system entity for the products given:
//   mono examples/bin/Debug/net48/ProductPrices.exe <entity name> <product id>...
//   mono examples/bin/Debug/net48/ProductPrices.exe ProductPricingInfos BOOK100 CONF200
using Milerel.DataServices.Common.MilerelAPIIntegration;
using Milerel.DataServices.Core;
using Milerel.DataServices.Core.SysEntityManagers;
using System;
using System.Collections.Generic;
using System.Linq;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ProductPrices.exe <entity name> <product id>...");
            return 2;
        }
        MilerelInitializer.Initialize();

        // (ProductId = id1 Or ProductId = id2 ...)
        var filters = new List<MilerelApiFilterParam> { new MilerelApiFilterParam { ExpressionOperator = "OpenGroup" } };
        filters.AddRange(args.Skip(1).Select((productId, i) => new MilerelApiFilterParam { TableName = args[0], ColumnName = "ProductId", FilterOperator = "Equals", Value = productId, ExpressionOperator = i == 0 ? null : "Or" }));
        filters.Add(new MilerelApiFilterParam { ExpressionOperator = "CloseGroup" });

        foreach (var row in MilerelSysEntityFactory.GetEntityManagerInstance(args[0]).GetData(new MilerelApiParams { Filters = filters }, null, null))
            Console.WriteLine(string.Join(", ", row.Select(field => field.Key + "=" + field.Value)));
        return 0;
    }
}
