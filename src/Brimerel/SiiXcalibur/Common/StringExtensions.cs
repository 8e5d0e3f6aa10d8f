namespace Brimerel.SiiXcalibur.Common
{
    /// <summary>
    /// Extension methods for strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Tells whether the string is null or empty.
        /// </summary>
        /// <param name="value">The string to test.</param>
        /// <returns>True when the string is null or has no characters.</returns>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
