using System;
using Nest;

namespace Common.ServiceInfrastructure.Logging
{
    public static class ElasticConnectionFactory
    {
        /// <summary>
        /// Each call builds new settings for the given URI; nothing is cached between callers.
        /// </summary>
        public static ConnectionSettings GetDefaultConnectionSettings(Uri elasticSearchUri)
        {
            return
                new ConnectionSettings(elasticSearchUri)
                    .DefaultFieldNameInferrer(p => p); //this is so the fields of the pocos are mapped with same name as in the class as default. I.e withouth this singleLetterName gets mapped as single_letter_name
        }
    }
}
