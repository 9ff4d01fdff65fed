/*
 * Runs product pricing lookups end to end. Each test builds equality filters, asks
 * MilerelSysEntityFactory for the entity manager named by a string, and calls GetData with those
 * filters. Rates flattens the returned rows into one string, so each assertion checks both which
 * rows come back and their order. The last two tests cover the factory's refusal of an unknown
 * name and how a filter list with groups becomes a condition string on mapped backend columns.
 */
using Milerel.DataServices.Common.MilerelAPIIntegration;
using Milerel.DataServices.Core.SysEntityManagers;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Milerel.DataServices.Tests
{
    // Needs the stand-in database (stubs/db) loaded, as ./backend.sh test does.
    public class ProductPriceTests
    {
        /// <summary>
        /// Every filter built here compares with Equals on a ProductPricingInfo column.
        /// expressionOperator stays null for the first filter and is "Or" or "And" for each filter
        /// joined to the one before it.
        /// </summary>
        private static MilerelApiFilterParam Filter(string column, string value, string expressionOperator = null)
        {
            return new MilerelApiFilterParam { TableName = "ProductPricingInfo", ColumnName = column, FilterOperator = "Equals", Value = value, ExpressionOperator = expressionOperator };
        }

        private static APIReturnCollection GetData(string entityName, params MilerelApiFilterParam[] filters)
        {
            // Wraps the filters in a list on MilerelApiParams, so the manager receives them in the
            // order they were passed.
            return MilerelSysEntityFactory.GetEntityManagerInstance(entityName).GetData(new MilerelApiParams { Filters = filters.ToList() }, null, null);
        }

        private static string Rates(APIReturnCollection rows)
        {
            // Formats each row as ProductId/RateStructureString/RateCodeString=Price with two
            // decimals and joins the rows with spaces. For example, a BOOK100 LIST STD row priced
            // 50 becomes "BOOK100/LIST/STD=50.00".
            return string.Join(" ", rows.Select(row => string.Format("{0}/{1}/{2}={3:0.00}", row["ProductId"], row["RateStructureString"], row["RateCodeString"], row["Price"])));
        }

        [Fact]
        public void PricingInfosOfAProductAreItsListRates()
        {
            Assert.Equal("BOOK100/LIST/STD=50.00 BOOK100/LIST/RUSH=65.00", Rates(GetData("ProductPricingInfos", Filter("ProductId", "BOOK100"))));
            // Adding a second ProductId filter with "Or" returns the rows of both products, with
            // BOOK100's rows listed before SUB300's.
            Assert.Equal("BOOK100/LIST/STD=50.00 BOOK100/LIST/RUSH=65.00 SUB300/LIST/1YR=120.00 SUB300/LIST/2YR=220.00", Rates(GetData("ProductPricingInfos", Filter("ProductId", "BOOK100"), Filter("ProductId", "SUB300", "Or"))));
        }

        [Fact]
        public void PricingInfosFollowTheRateStructureFilter()
        {
            // Joining with "And" narrows CONF200 to its MEMBER rate structure, so only one row is
            // expected.
            var rows = GetData("ProductPricingInfo", Filter("ProductId", "CONF200"), Filter("RateStructureString", "MEMBER", "And"));
            Assert.Equal("CONF200/MEMBER/STD=250.00", Rates(rows));
        }

        [Fact]
        public void PricingInfosNeedAProductIdFilter()
        {
            // Assert.Throws<Exception> passes only when the thrown type is exactly Exception, not
            // a subclass. Filtering on RateStructureString alone is refused because no ProductId
            // filter is present.
            var error = Assert.Throws<Exception>(() => GetData("ProductPricingInfos", Filter("RateStructureString", "LIST")));
            Assert.Equal("ERROR: 'ProductId' filter is essential to query 'ProductPricingInfos'.", error.Message);
        }

        [Fact]
        public void YourPriceIsTheDefaultWebPriceOfEachProduct()
        {
            // One row is expected per product. CONF200 reads 350.00 here, although its MEMBER rate
            // in the test above is 250.00.
            var rows = GetData("ProductYourPriceInfos", Filter("ProductId", "SUB300"), Filter("ProductId", "CONF200", "Or"));
            Assert.Equal("SUB300=120.00 CONF200=350.00", string.Join(" ", rows.Select(row => string.Format("{0}={1:0.00}", row["ProductId"], row["Price"]))));
        }

        [Fact]
        public void FactoryRefusesAnUnknownEntity()
        {
            var error = Assert.Throws<Exception>(() => MilerelSysEntityFactory.GetEntityManagerInstance("Invoices"));
            Assert.StartsWith("Could not find EntityManager for type 'Invoices'", error.Message);
        }

        [Fact]
        public void ConditionIsTranslatedToBackendColumns()
        {
            var mapper = new Dictionary<string, string> { { "ProductId", "PRODUCT_ID" }, { "RateCodeString", "RATE_CODE" } };
            var apiParams = new MilerelApiParams
            {
                Filters = new List<MilerelApiFilterParam>
                {
                    new MilerelApiFilterParam { ExpressionOperator = "OpenGroup" },
                    Filter("ProductId", "O'NEIL"),
                    Filter("ProductId", "B", "Or"),
                    new MilerelApiFilterParam { ExpressionOperator = "CloseGroup" },
                    new MilerelApiFilterParam { ExpressionOperator = "OpenGroup" },
                    Filter("RateCodeString", "STD", "And"),
                    new MilerelApiFilterParam { ExpressionOperator = "CloseGroup" },
                }
            };
            var calls = new List<string>();

            // The callback runs once per column filter, and never for the OpenGroup and CloseGroup
            // entries. It receives the column, the operator, the value, the expression operator
            // (null for the first filter, so it shows as empty when joined) and the mapped column.
            string condition = apiParams.GetTranslatedCondition(mapper, (column, oper, value, expOper, mapped) => calls.Add(string.Join(",", column, oper, value, expOper, mapped)));

            // The group markers become parentheses and Or and And become upper case. The
            // apostrophe in O'NEIL is doubled inside the quoted value.
            Assert.Equal("(PRODUCT_ID = 'O''NEIL' OR PRODUCT_ID = 'B') AND (RATE_CODE = 'STD')", condition);
            Assert.Equal(new[] { "ProductId,Equals,O'NEIL,,PRODUCT_ID", "ProductId,Equals,B,Or,PRODUCT_ID", "RateCodeString,Equals,STD,And,RATE_CODE" }, calls);
        }
    }
}
