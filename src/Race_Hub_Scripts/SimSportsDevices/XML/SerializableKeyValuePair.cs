/*
 * Mutable key-value pair with public fields, usable in Unity-serialized inspector lists where
 * KeyValuePair is not.
 */
using System;

namespace Race_Hub_Scripts.SimSportsDevices.XML
{
    [Serializable]
    public class SerializableKeyValuePair<TKey, TVal>
    {
        public TKey Key;
        public TVal Val;

        public SerializableKeyValuePair()
        {
        }
    }
}
