/*
 * Fluent flag setters for schema field definitions: each sets one flag to true on the given
 * definition and returns that same object, so calls can be chained after GenerateFieldDefinition.
 */
using System.Security.Cryptography;
using Elmerio.Framework;
using System.Security;
using Elmerio.Framework.Collections;
using Elmerio.Product.IdentityBroker;

namespace Elmerio.Connectors.AD
{
	public static class ConnectorExtensions
	{
	    /// <summary>
	    /// No setter clears a flag, and a null argument throws NullReferenceException on the
	    /// assignment.
	    /// </summary>
	    public static IEntitySchemaFieldDefinitionConfiguration SetKey(this IEntitySchemaFieldDefinitionConfiguration fieldConfiguration)
		{
			fieldConfiguration.Key = true;

			return fieldConfiguration;
		}

        public static IEntitySchemaFieldDefinitionConfiguration SetReadOnly(this IEntitySchemaFieldDefinitionConfiguration fieldConfiguration)
        {
            fieldConfiguration.ReadOnly = true;

            return fieldConfiguration;
        }

        public static IEntitySchemaFieldDefinitionConfiguration SetRequired(this IEntitySchemaFieldDefinitionConfiguration fieldConfiguration)
        {
            fieldConfiguration.Required = true;

            return fieldConfiguration;
        }
    }
}
