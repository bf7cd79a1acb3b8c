namespace _0800_Wizard
{
    using System.Net;

    /// <summary>
    /// URL encoding, as the phone's System.Net.HttpUtility gave it.
    /// </summary>
    public static class HttpUtility
    {
        /// <summary>
        /// Encodes a value for use in a URL.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The encoded value.</returns>
        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }
    }
}
