// Stand-in for Unity (UnityEngine.UnityException, PrimitiveType), plus the stand-ins' own per-object state box.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    internal interface IStandInState<T>
    {
        T Copy();
    }

    // Object.Instantiate copies the fields of built-in stand-ins as they are, so a list or dictionary would be shared
    // between original and copy. The box remembers which object its data belongs to; a copy takes its own data the
    // first time it touches it, and from then on each side changes only its own.
    internal struct Owned<T> where T : class, IStandInState<T>, new()
    {
        private object _owner;
        private T _value;

        internal T Of(object owner)
        {
            if (!ReferenceEquals(_owner, owner))
            {
                _value = _value == null ? new T() : _value.Copy();
                _owner = owner;
            }
            return _value;
        }
    }
}
