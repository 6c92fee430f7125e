// Stands in for Unity's UnityEngine.Serialization.FormerlySerializedAsAttribute.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        /// <summary>
        /// The old name is dropped here, unlike Unity's attribute, which keeps it in oldName.
        /// </summary>
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}
