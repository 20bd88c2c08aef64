// Stand-in for the maker's MPModel and MPSDK libraries: only the members that CallaFen calls.
using System;
using System.Reflection;
using MPModel.Enums;
using MPModel.Tools.Enums;

namespace MPModel.Enums
{
    public enum EErrorCode
    {
        InvalidArgument
    }
}

namespace MPModel.Exceptions
{
    public class CMPException : Exception
    {
        public CMPException(EErrorCode errorCode, string className, string methodName, Exception innerException, string message)
            : base(string.Format("[{0}] {1}.{2} : {3}", errorCode, className, methodName, message), innerException)
        {
        }
    }
}

namespace MPModel.Tools.Enums
{
    /// <summary>
    /// The name that an enum value is known by.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace MPModel.Tools.ExtensionMethods
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Gives the EnumDisplayName of the value, else the value's own name.
        /// </summary>
        public static string GetName(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttribute<EnumDisplayNameAttribute>();
            return attribute == null ? value.ToString() : attribute.Name;
        }
    }
}

namespace MPSDK.Tools
{
    /// <summary>
    /// A character seen on the spied line, and who sent it.
    /// </summary>
    public class CCharEvent
    {
        public enum ESender
        {
            Unknown,
            Target,
            Mp500,
            TargetSlave,
            Low,
            High
        }

        public CCharEvent(byte value, ESender sender)
        {
            Value = value;
            Sender = sender;
        }

        public byte Value { get; private set; }

        public ESender Sender { get; private set; }
    }
}
