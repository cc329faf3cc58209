/*
 * Holds data for an address book entry, its street and postal addresses and its custom field
 * values. Address.Read builds one address from a data record whose column names share a prefix.
 * Values returns the same six fields in the same order, so callers can bind them as consecutive
 * parameters.
 */
using System.Collections.Generic;
using System.Data;

namespace Intelledox.Model
{
    /// <summary>
    /// An address book entry with its custom field values.
    /// </summary>
    public class AddressBookItem
    {
        public int AddressId { get; set; }

        public string Prefix { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FullName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public string FaxNumber { get; set; }

        public string Organisation { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Both addresses start as empty objects, so a new entry has neither address null unless a
        /// caller sets it to null.
        /// </summary>
        public Address StreetAddress { get; set; } = new Address();

        public Address PostalAddress { get; set; } = new Address();

        public List<AddressCustomField> CustomFields { get; set; } = new List<AddressCustomField>();
    }

    /// <summary>
    /// A street or postal address.
    /// </summary>
    public class Address
    {
        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string Suburb { get; set; }

        public string State { get; set; }

        public string Postcode { get; set; }

        public string Country { get; set; }

        /// <summary>
        /// With the prefix "postal_", this reads postal_address1 through postal_country. A database
        /// null, or any value that is not a string, becomes null.
        /// </summary>
        internal static Address Read(IDataRecord record, string prefix)
        {
            return new Address
            {
                Address1 = record[prefix + "address1"] as string,
                Address2 = record[prefix + "address2"] as string,
                Suburb = record[prefix + "suburb"] as string,
                State = record[prefix + "state"] as string,
                Postcode = record[prefix + "postcode"] as string,
                Country = record[prefix + "country"] as string
            };
        }

        internal object[] Values()
        {
            // Kept in the order of Read's columns, so callers can bind the six values by position.
            return new object[] { Address1, Address2, Suburb, State, Postcode, Country };
        }
    }

    /// <summary>
    /// The value of a custom field on an address.
    /// </summary>
    public class AddressCustomField
    {
        /// <summary>
        /// Negative while the value is not stored yet.
        /// </summary>
        public int AddressCustomFieldId { get; set; }

        public int AddressId { get; set; }

        public int CustomFieldId { get; set; }

        public string Value { get; set; }

        public int ValidationType { get; set; }
    }
}
