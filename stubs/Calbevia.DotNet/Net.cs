// Stand-in for Calbevia.DotNet.Net and Calbevia.DotNet.Json of the maker's utility library, which can't be had here.
using System;

namespace Calbevia.DotNet.Net
{
    public static class UriEncoding
    {
        /// <summary>
        /// Encodes a value for a URI's query string or path segment.
        /// </summary>
        public static string EncodeUriParameter(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}

namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// Marks a secret member (a password) of a serialized type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonEncryptAttribute : Attribute
    {
    }
}
