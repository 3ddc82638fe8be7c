/*
 * Checks that CustomJsonSerializer writes two-space indented JSON, keeps the declared names
 * OrderID and customerName unchanged, and uses the platform's newline.
 */
using System;
using System.IO;
using Xunit;

namespace Common.ServiceInfrastructure.Tests
{
    public class CustomJsonSerializerTests
    {
        [Fact]
        public void CustomJsonSerializer_WritesIndentedJsonWithTheDeclaredNames()
        {
            var writer = new StringWriter();

            new CustomJsonSerializer().Serialize(writer, new { OrderID = 1, customerName = "Ann" });

            Assert.Equal($"{{{Environment.NewLine}  \"OrderID\": 1,{Environment.NewLine}  \"customerName\": \"Ann\"{Environment.NewLine}}}", writer.ToString());
        }
    }
}
