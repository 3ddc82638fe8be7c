/*
 * Defines a Newtonsoft serializer preset that uses the default contract resolver and writes
 * indented JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Common.ServiceInfrastructure
{
    public sealed class CustomJsonSerializer : JsonSerializer
    {
        public CustomJsonSerializer()
        {
            this.ContractResolver = new DefaultContractResolver();
            this.Formatting = Newtonsoft.Json.Formatting.Indented;
        }
    }
}
