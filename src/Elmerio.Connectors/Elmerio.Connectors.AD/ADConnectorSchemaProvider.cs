/*
 * Builds the field schema for AD user entries that the connector exposes. GetSchema casts the
 * general factory information to its multi-keyed form, takes the schema utility from it and adds
 * 47 field definitions. Each is keyed by a constant from ADUserFields and typed as string,
 * integer, date-time or GUID. Flag setters from ConnectorExtensions mark eight fields read-only
 * and four required before each definition is stored. Nothing is cached: each call builds a new
 * schema object.
 */
using System;
using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using Schema = Elmerio.Connectors.AD.ADUserFields;
using ValueType = Elmerio.Framework.ValueType;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// Serves both as the schema source and as its own description, supplying the display name and
    /// the factory name alongside the schema.
    /// </summary>
    public class ADConnectorSchemaProvider : ISchemaProvider, ISchemaProviderDescription
    {
        public string Name
        {
            // The display name comes from ADConnectorResources rather than a literal, so it is
            // looked up there on each read.
            get { return ADConnectorResources.UserSchemaProviderName; }
        }

        public string FactoryName
        {
            // A fixed literal, unlike Name, so it does not vary with the resources.
            get { return "Schema.AD.User"; }
        }

        public IEntitySchemaConfiguration GetSchema( ISchemaProviderFactoryInformation factoryInformation )
        {
            // A direct cast: factory information that does not implement
            // IMultiKeyedConnectorFactoryInformation throws InvalidCastException here, before any
            // field is added.
            IMultiKeyedConnectorFactoryInformation innerFactoryInformation = ( IMultiKeyedConnectorFactoryInformation ) factoryInformation;

            // Every field definition below comes from this utility, so what each definition holds
            // depends on the factory information passed in.
            IEntitySchemaConfigurationUtility schemaUtility = innerFactoryInformation.SchemaConfigurationUtility;

            EntitySchemaConfiguration entitySchema = new EntitySchemaConfiguration();

            // Each line passes the same constant both as the schema key and to
            // GenerateFieldDefinition, alongside the value type for that field.
            entitySchema.Add(Schema.CField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.CField));
            entitySchema.Add(Schema.CanonicalNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.CanonicalNameField));
            entitySchema.Add(Schema.CnField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.CnField));
            entitySchema.Add(Schema.CoField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.CoField));
            entitySchema.Add(Schema.CompanyField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.CompanyField));
            // One of the two integer fields; the other is UserAccountControlField.
            entitySchema.Add(Schema.CountryCodeField, schemaUtility.GenerateFieldDefinition(ValueType.Integer, Schema.CountryCodeField));
            // SetReadOnly sets the flag on the same definition and returns it, so the flagged
            // object is the one added; all three date-time fields (this one, ModifyTimeStampField
            // and PwdLastSetField) are read-only.
            entitySchema.Add(Schema.CreateTimeStampField, schemaUtility.GenerateFieldDefinition(ValueType.DateTime, Schema.CreateTimeStampField).SetReadOnly());
            entitySchema.Add(Schema.DepartmentField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.DepartmentField));
            entitySchema.Add(Schema.DescriptionField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.DescriptionField));
            entitySchema.Add(Schema.DisplayNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.DisplayNameField));
            // First of four required fields, with ObjectClassField, SAMAccountNameField and
            // UserAccountControlField; no field here is both required and read-only.
            entitySchema.Add(Schema.DNField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.DNField).SetRequired());
            entitySchema.Add(Schema.FacsimileTelephoneNumberField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.FacsimileTelephoneNumberField));
            entitySchema.Add(Schema.GivenNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.GivenNameField));
            entitySchema.Add(Schema.HomeDirectoryField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.HomeDirectoryField));
            entitySchema.Add(Schema.HomePhoneField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.HomePhoneField));
            entitySchema.Add(Schema.InfoField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.InfoField));
            entitySchema.Add(Schema.InitialsField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.InitialsField));
            entitySchema.Add(Schema.IpPhoneField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.IpPhoneField));
            entitySchema.Add(Schema.LField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.LField));
            entitySchema.Add(Schema.MailField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.MailField));
            entitySchema.Add(Schema.ManagerField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.ManagerField));
            entitySchema.Add(Schema.MobileField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.MobileField));
            entitySchema.Add(Schema.ModifyTimeStampField, schemaUtility.GenerateFieldDefinition(ValueType.DateTime, Schema.ModifyTimeStampField).SetReadOnly());
            entitySchema.Add(Schema.MsDSPrincipalNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.MsDSPrincipalNameField));
            // NameField is read-only, while CnField and DisplayNameField stay writable.
            entitySchema.Add(Schema.NameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.NameField).SetReadOnly());
            entitySchema.Add(Schema.ObjectCategoryField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.ObjectCategoryField));
            // String combined with the MultiValue flag gives a multi-valued string field; only
            // this field and StructuralObjectClassField use that combination.
            entitySchema.Add(Schema.ObjectClassField, schemaUtility.GenerateFieldDefinition(ValueType.String | ValueType.MultiValue, Schema.ObjectClassField).SetRequired());
            // The only GUID-typed field; it is read-only, and ObjectSidField below is kept as a
            // read-only string.
            entitySchema.Add(Schema.ObjectGUIDField, schemaUtility.GenerateFieldDefinition(ValueType.Guid, Schema.ObjectGUIDField).SetReadOnly());
            entitySchema.Add(Schema.ObjectSidField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.ObjectSidField).SetReadOnly());
            entitySchema.Add(Schema.PagerField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.PagerField));
            entitySchema.Add(Schema.PhysicalDeliveryOfficeNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.PhysicalDeliveryOfficeNameField));
            entitySchema.Add(Schema.PostalCodeField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.PostalCodeField));
            entitySchema.Add(Schema.PostOfficeBoxField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.PostOfficeBoxField));
            entitySchema.Add(Schema.ProfilePathField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.ProfilePathField));
            entitySchema.Add(Schema.PwdLastSetField, schemaUtility.GenerateFieldDefinition(ValueType.DateTime, Schema.PwdLastSetField).SetReadOnly());
            entitySchema.Add(Schema.SAMAccountNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.SAMAccountNameField).SetRequired());
            entitySchema.Add(Schema.ScriptPathField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.ScriptPathField));
            entitySchema.Add(Schema.SnField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.SnField));
            entitySchema.Add(Schema.StField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.StField));
            entitySchema.Add(Schema.StreetAddressField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.StreetAddressField));
            // Multi-valued like ObjectClassField, but read-only rather than required.
            entitySchema.Add(Schema.StructuralObjectClassField, schemaUtility.GenerateFieldDefinition(ValueType.String | ValueType.MultiValue, Schema.StructuralObjectClassField).SetReadOnly());
            entitySchema.Add(Schema.SubSchemaSubEntryField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.SubSchemaSubEntryField).SetReadOnly());
            entitySchema.Add(Schema.TelephoneNumberField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.TelephoneNumberField));
            entitySchema.Add(Schema.TitleField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.TitleField));
            entitySchema.Add(Schema.UserAccountControlField, schemaUtility.GenerateFieldDefinition(ValueType.Integer, Schema.UserAccountControlField).SetRequired());
            entitySchema.Add(Schema.UserPrincipalNameField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.UserPrincipalNameField));
            entitySchema.Add(Schema.WWWHomePageField, schemaUtility.GenerateFieldDefinition(ValueType.String, Schema.WWWHomePageField));

            
            // None of the fields is marked as a key; SetKey is not called here.
            return entitySchema;
        }
    }

}
