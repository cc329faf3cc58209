/*
 * Converts values to DateTime through the base DateTimeConverter, then forces the result into UTC.
 * A value with no kind is labelled UTC as it stands, and a local value is shifted to UTC.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Infiniti.MvcControllers.Converters
{
    public sealed class UtcDateTimeConverter : DateTimeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var convertedValue = (DateTime)base.ConvertFrom(context, culture, value);
            if (convertedValue.Kind == DateTimeKind.Unspecified)
            {
                // SpecifyKind keeps the ticks, so 10:00 with no kind becomes 10:00 UTC and is not
                // moved by the server's offset.
                convertedValue = DateTime.SpecifyKind(convertedValue, DateTimeKind.Utc);
            }
            else
            {
                convertedValue = convertedValue.ToUniversalTime();
            }
            return convertedValue;
        }
    }
}
