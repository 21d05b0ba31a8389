/*
 * Helpers for reading an embedded resource into bytes and for range copy and removal on any IList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace com.galnoria.iqFirmwareUpdate.Shared.Utils
{
    public static class Utils
    {
        /// <summary>
        /// The bytes of an embedded resource.
        /// </summary>
        public static byte[] LoadBinaryFilesFromResource(Assembly assembly, string resourceName)
        {
            // A resource name the assembly lacks gives a null stream, and CopyTo on it then throws
            // NullReferenceException.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public static T[] GetRange<T>(this IList<T> list, long index, long count)
        {
            // Skip and Take stop at the end, so a range past it gives a shorter or empty array. On
            // a List<T> called with int arguments, the instance List<T>.GetRange is chosen over
            // this extension.
            return list.Skip((int)index).Take((int)count).ToArray();
        }

        public static void RemoveRange<T>(this IList<T> list, int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Removing at the same index each time takes count consecutive items, because the
                // later items shift down after each removal.
                list.RemoveAt(index);
            }
        }
    }
}
