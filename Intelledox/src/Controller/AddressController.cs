/*
 * Maps address_book and address_custom_field rows to the address book model and back, and reads
 * tenants' definitions from custom_field. GetUserAddress finds the entry through
 * app_user.address_id and then loads its custom values by that address id. Update writes the entry
 * first, so a new entry has its key before its custom values are written against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Reads and stores users' address book entries and their custom field values.
    /// </summary>
    public static class AddressController
    {
        /// <summary>
        /// This order must match the value list in Update: the nine item fields, then
        /// StreetAddress.Values(), then PostalAddress.Values(), 21 values in all.
        /// </summary>
        private const string Columns = "prefix, first_name, last_name, full_name, email_address, phone_number, fax_number, organisation, title, "
            + "street_address1, street_address2, street_suburb, street_state, street_postcode, street_country, "
            + "postal_address1, postal_address2, postal_suburb, postal_state, postal_postcode, postal_country";

        /// <summary>
        /// The user's entry with its custom field values; an empty new entry when the user has none.
        /// </summary>
        public static AddressBookItem GetUserAddress(int userId)
        {
            // A user without a linked address, or no matching user, yields a new empty item
            // instead of null.
            var item = Db.Query("select a.* from address_book a join app_user u on u.address_id = a.address_id where u.user_id = @p0",
                record => new AddressBookItem
                {
                    AddressId = (int)record["address_id"],
                    Prefix = record["prefix"] as string,
                    FirstName = record["first_name"] as string,
                    LastName = record["last_name"] as string,
                    FullName = record["full_name"] as string,
                    EmailAddress = record["email_address"] as string,
                    PhoneNumber = record["phone_number"] as string,
                    FaxNumber = record["fax_number"] as string,
                    Organisation = record["organisation"] as string,
                    Title = record["title"] as string,
                    StreetAddress = Address.Read(record, "street_"),
                    PostalAddress = Address.Read(record, "postal_")
                }, userId).FirstOrDefault() ?? new AddressBookItem();

            // The custom values are read after the entry because the query filters on
            // item.AddressId. Columns are read by position, so the select list's order matters.
            item.CustomFields.AddRange(Db.Query("select v.address_custom_field_id, v.custom_field_id, v.value, f.validation_type "
                + "from address_custom_field v join custom_field f on f.custom_field_id = v.custom_field_id where v.address_id = @p0 order by v.address_custom_field_id",
                record => new AddressCustomField
                {
                    AddressCustomFieldId = (int)record[0],
                    AddressId = item.AddressId,
                    CustomFieldId = (int)record[1],
                    Value = record[2] as string,
                    ValidationType = (int)record[3]
                }, item.AddressId));
            return item;
        }

        /// <summary>
        /// Inserts the entry when its AddressId is 0 (and sets it), else updates it; custom field
        /// values not stored yet are inserted, the others updated where they belong to this entry.
        /// </summary>
        public static void Update(AddressBookItem item)
        {
            // Each position here pairs with the same position in Columns.
            var values = new object[] { item.Prefix, item.FirstName, item.LastName, item.FullName, item.EmailAddress, item.PhoneNumber, item.FaxNumber, item.Organisation, item.Title }
                .Concat(item.StreetAddress.Values()).Concat(item.PostalAddress.Values()).ToList();
            if (item.AddressId == 0)
            {
                // The key from "returning address_id" is stored on the item, so the custom field
                // rows below attach to the new entry.
                item.AddressId = (int)Db.Scalar("insert into address_book (" + Columns + ") values (" + Db.Params(values.Count) + ") returning address_id", values.ToArray());
            }
            else
            {
                values.Add(item.AddressId);
                // The id is appended after the column values and takes the last placeholder: with
                // 21 column values, the set list uses @p0 to @p20 and the id is @p21.
                Db.Execute("update address_book set (" + Columns + ") = (" + Db.Params(values.Count - 1) + ") where address_id = @p" + (values.Count - 1), values.ToArray());
            }

            foreach (var field in item.CustomFields)
            {
                // An id of zero or less marks a value that has not been stored yet.
                if (field.AddressCustomFieldId <= 0)
                {
                    Db.Execute("insert into address_custom_field (address_id, custom_field_id, value) values (@p0, @p1, @p2)", item.AddressId, field.CustomFieldId, field.Value);
                }
                else
                {
                    // The address_id condition means a value id that belongs to another entry
                    // updates nothing.
                    Db.Execute("update address_custom_field set value = @p1 where address_custom_field_id = @p0 and address_id = @p2", field.AddressCustomFieldId, field.Value, item.AddressId);
                }
            }
        }
    }

    /// <summary>
    /// Reads tenants' custom fields.
    /// </summary>
    public static class CustomFieldController
    {
        public static CustomFieldCollection GetCustomFields(CustomFieldLocation location, Guid businessUnitGuid)
        {
            var fields = new CustomFieldCollection();
            fields.AddRange(Query("location = @p0 and business_unit_guid = @p1", (int)location, businessUnitGuid));
            return fields;
        }

        /// <summary>
        /// Null when no field with that id exists in the given tenant.
        /// </summary>
        public static CustomField GetCustomField(int customFieldId, Guid businessUnitGuid)
        {
            return Query("custom_field_id = @p0 and business_unit_guid = @p1", customFieldId, businessUnitGuid).FirstOrDefault();
        }

        private static List<CustomField> Query(string where, params object[] args)
        {
            return Db.Query("select custom_field_id, title, validation_type from custom_field where " + where + " order by custom_field_id",
                record => new CustomField
                {
                    // Columns are read by position; validation_type arrives as an int and is cast
                    // to the enum.
                    Id = (int)record[0],
                    Title = (string)record[1],
                    ValidationType = (ValidationType)(int)record[2]
                }, args);
        }
    }
}
