// Stand-in for the game's core library (Zorro.Core, Zorro.Core.Serizalization): singleton assets,
// Optionable, and the binary form used to sync an inventory. Written from the plugin's calls.
using System;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    public class SingletonAsset<T> : UnityEngine.Object where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance
        {
            get { return _instance; }
            internal set { _instance = value; }
        }
    }

    public readonly struct Optionable<T>
    {
        private readonly T _value;

        private Optionable(T value, bool some)
        {
            _value = value;
            IsSome = some;
        }

        public bool IsSome { get; }
        public bool IsNone => !IsSome;

        public T Value
        {
            get
            {
                if (!IsSome) throw new InvalidOperationException("Optionable has no value.");
                return _value;
            }
        }

        public static Optionable<T> Some(T value) => new Optionable<T>(value, true);
        public override string ToString() => IsSome ? "Some(" + _value + ")" : "None";
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);
    }

    public static class BinarySerializableExtensions
    {
        public static byte[] ToManagedArray<T>(this T value) where T : IBinarySerializable
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }
    }
}
