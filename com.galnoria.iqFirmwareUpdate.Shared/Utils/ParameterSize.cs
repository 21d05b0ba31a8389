using System;
using System.Reflection;

namespace com.galnoria.iqFirmwareUpdate.Shared.Utils
{
    /// <summary>
    /// Size in bytes of the field that an enum member places at its value's offset.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterSizeAttribute : Attribute
    {
        public ParameterSizeAttribute(int size)
        {
            Size = size;
        }

        public int Size { get; }
    }

    public static class ParameterAttributeHelper
    {
        /// <summary>
        /// The ParameterSize of an enum member.
        /// </summary>
        public static int GetSize(object enumValue)
        {
            return enumValue.GetType().GetField(enumValue.ToString()).GetCustomAttribute<ParameterSizeAttribute>().Size;
        }
    }
}
