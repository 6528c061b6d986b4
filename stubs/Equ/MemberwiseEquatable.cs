/*
 * Stand-in for the Equ library (not served): value equality of a type over all its instance
 * fields, with == and != to match.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Equ
{
    public abstract class MemberwiseEquatable<TSelf> : IEquatable<TSelf> where TSelf : MemberwiseEquatable<TSelf>
    {
        private static readonly FieldInfo[] Fields =
            typeof(TSelf).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public bool Equals(TSelf other)
        {
            // Field values are compared with object.Equals, so collection fields match only by
            // reference here, unlike Equ, which compares their elements.
            return !ReferenceEquals(other, null) && Fields.All(f => Equals(f.GetValue(this), f.GetValue(other)));
        }

        public override bool Equals(object obj) => Equals(obj as TSelf);

        public override int GetHashCode()
        {
            return Fields.Aggregate(17, (hash, f) => hash * 31 + (f.GetValue(this)?.GetHashCode() ?? 0));
        }

        public static bool operator ==(MemberwiseEquatable<TSelf> left, MemberwiseEquatable<TSelf> right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right as TSelf));
        }

        public static bool operator !=(MemberwiseEquatable<TSelf> left, MemberwiseEquatable<TSelf> right) => !(left == right);
    }
}
