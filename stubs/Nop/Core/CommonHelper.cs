// Stands in for nopCommerce's Nop.Core.CommonHelper (the helpers the plug-in calls).
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Nop.Core;

public static partial class CommonHelper
{
    private static readonly Regex _emailRegex = new(
        @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Cuts the string to the maximum length, optionally ending it with a postfix that fits within the length
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str))
            return str;

        if (str.Length <= maxLength)
            return str;

        var pLen = postfix?.Length ?? 0;
        var result = str[0..Math.Max(0, maxLength - pLen)];
        if (!string.IsNullOrEmpty(postfix))
            result += postfix;

        return result;
    }

    /// <summary>
    /// Generates a random code of the given number of digits
    /// </summary>
    public static string GenerateRandomDigitCode(int length)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));

        return new string(chars);
    }

    /// <summary>
    /// Checks whether the string is a valid e-mail address
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;

        email = email.Trim();

        return _emailRegex.IsMatch(email);
    }

    /// <summary>
    /// Converts a value to the destination type (invariant culture)
    /// </summary>
    public static object To(object value, Type destinationType)
    {
        return To(value, destinationType, CultureInfo.InvariantCulture);
    }

    public static object To(object value, Type destinationType, CultureInfo culture)
    {
        if (value == null)
            return null;

        var sourceType = value.GetType();
        if (destinationType.IsAssignableFrom(sourceType))
            return value;

        var underlying = Nullable.GetUnderlyingType(destinationType) ?? destinationType;

        var destinationConverter = TypeDescriptor.GetConverter(underlying);
        if (destinationConverter.CanConvertFrom(sourceType))
            return destinationConverter.ConvertFrom(null, culture, value);

        var sourceConverter = TypeDescriptor.GetConverter(sourceType);
        if (sourceConverter.CanConvertTo(underlying))
            return sourceConverter.ConvertTo(null, culture, value, underlying);

        if (underlying.IsEnum && value is int intValue)
            return Enum.ToObject(underlying, intValue);

        return Convert.ChangeType(value, underlying, culture);
    }

    public static T To<T>(object value)
    {
        return (T)To(value, typeof(T));
    }
}
