using System;

namespace IXVEVO.Models.Core
{
    public static class Validator
    {
        /// <summary>
        /// Throws ArgumentNullException for null and ArgumentException for an empty string, each
        /// naming the parameter.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            if (value.Length == 0)
                throw new ArgumentException("The value cannot be empty.", name);
        }
    }
}
