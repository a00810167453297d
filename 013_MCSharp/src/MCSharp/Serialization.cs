using System.Reflection;
using System.Runtime.Serialization;

namespace MCSharp
{
    /// <summary>
    /// Serialization of objects that own channels and handlers: their serializable fields are
    /// written and read by name; fields marked NonSerialized are left out.
    /// </summary>
    public class Serialization
    {
        public static void Pack(SerializationInfo info, StreamingContext context, object obj)
        {
            foreach (FieldInfo f in FormatterServices.GetSerializableMembers(obj.GetType(), context))
                info.AddValue(f.Name, f.GetValue(obj), f.FieldType);
        }

        public static void UnPack(SerializationInfo info, StreamingContext context, object obj)
        {
            foreach (FieldInfo f in FormatterServices.GetSerializableMembers(obj.GetType(), context))
                f.SetValue(obj, info.GetValue(f.Name, f.FieldType));
        }
    }
}
