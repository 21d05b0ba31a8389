/*
 * Checks a condition and throws when it fails, so that a caller needs only one line per check.
 */
using System;

namespace com.galnoria.iqFirmwareUpdate.Shared.Utils
{
    public static class ExceptionalVerify
    {
        public static void NullArgument(object arg, string argName)
        {
            if (arg == null)
            {
                throw new ArgumentNullException(argName);
            }
        }
        /// <summary>
        /// Throws InvalidOperationException, carrying the description, when the statement is false.
        /// </summary>
        public static void True(bool statement, string description)
        {
            if (!statement)
            {
                throw new InvalidOperationException(description);
            }
        }
    }

}
