using System.Collections.Generic;

namespace Intelledox.Model
{
    /// <summary>
    /// A tenant's extra field on the user profile.
    /// </summary>
    public class CustomField
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public ValidationType ValidationType { get; set; }
    }

    public class CustomFieldCollection : List<CustomField>
    {    }

    public enum CustomFieldLocation
    {
        UserProfile
    }

    public enum ValidationType
    {
        Date = 1,
        Image = 3
    }

    /// <summary>
    /// Maps a profile field (FieldFrom) to a claim type of an outside sign-in (FieldTo).
    /// </summary>
    public class UserProfileMapping
    {
        public string FieldFrom { get; set; }

        public string FieldTo { get; set; }

        public int? CustomFieldId { get; set; }
    }
}
