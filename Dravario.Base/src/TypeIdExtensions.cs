/*
 * Maps between the TypeId enum and the ten primitive numeric CLR types, and creates or inspects
 * one-dimensional arrays of those types. Size, ToType and CreateArray switch on TypeId, while
 * ToTypeId and GetTypeId go the other way by exact type comparison. Every method throws
 * NotSupportedException for anything outside the ten signed, unsigned and floating-point kinds, so
 * a new TypeId member needs a case in each of them.
 */
using System;

namespace Dravario.Base
{
    public static class TypeIdExtensions
    {
        /// <summary>
        /// Element width in bytes, e.g. Int16 gives 2 and Float64 gives 8. The exception message
        /// carries the numeric TypeId value for unlisted members.
        /// </summary>
        public static int Size(this TypeId tid)
        {
            switch (tid)
            {
                case TypeId.Int8:    return 1;
                case TypeId.Int16:   return 2;
                case TypeId.Int32:   return 4;
                case TypeId.Int64:   return 8;
                case TypeId.Uint8:   return 1;
                case TypeId.Uint16:  return 2;
                case TypeId.Uint32:  return 4;
                case TypeId.Uint64:  return 8;
                case TypeId.Float32: return 4;
                case TypeId.Float64: return 8;
                default: throw new NotSupportedException($"Unsupported TypeId ({(int)tid})");
            }
        }

        /// <summary>
        /// Gives the CLR element type for a TypeId, e.g. Uint16 gives ushort; the same ten members
        /// as Size are supported.
        /// </summary>
        public static Type ToType(this TypeId tid)
        {
            switch (tid)
            {
                case TypeId.Int8:    return typeof(sbyte);
                case TypeId.Int16:   return typeof(short);
                case TypeId.Int32:   return typeof(int);
                case TypeId.Int64:   return typeof(long);
                case TypeId.Uint8:   return typeof(byte);
                case TypeId.Uint16:  return typeof(ushort);
                case TypeId.Uint32:  return typeof(uint);
                case TypeId.Uint64:  return typeof(ulong);
                case TypeId.Float32: return typeof(float);
                case TypeId.Float64: return typeof(double);
                default: throw new NotSupportedException($"Unsupported TypeId ({(int)tid})");
            }
        }

        /// <summary>
        /// Inverse of ToType. It matches exact types only, so an enum, a nullable such as int?, or
        /// bool, char and decimal all throw.
        /// </summary>
        public static TypeId ToTypeId(this Type t)
        {
            if (t.Equals(typeof(sbyte))) return TypeId.Int8;
            if (t.Equals(typeof(short))) return TypeId.Int16;
            if (t.Equals(typeof(int))) return TypeId.Int32;
            if (t.Equals(typeof(long))) return TypeId.Int64;
            if (t.Equals(typeof(byte))) return TypeId.Uint8;
            if (t.Equals(typeof(ushort))) return TypeId.Uint16;
            if (t.Equals(typeof(uint))) return TypeId.Uint32;
            if (t.Equals(typeof(ulong))) return TypeId.Uint64;
            if (t.Equals(typeof(float))) return TypeId.Float32;
            if (t.Equals(typeof(double))) return TypeId.Float64;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Compares the array's exact runtime type with one-dimensional zero-based array types, so
        /// a multidimensional int[,] or a jagged int[][] is not matched and throws. Only the
        /// element type matters; length and contents are ignored.
        /// </summary>
        public static TypeId GetTypeId(this System.Array array)
        {
            if (array.GetType().Equals(Array.Empty<sbyte>().GetType())) return TypeId.Int8;
            if (array.GetType().Equals(Array.Empty<short>().GetType())) return TypeId.Int16;
            if (array.GetType().Equals(Array.Empty<int>().GetType())) return TypeId.Int32;
            if (array.GetType().Equals(Array.Empty<long>().GetType())) return TypeId.Int64;
            if (array.GetType().Equals(Array.Empty<byte>().GetType())) return TypeId.Uint8;
            if (array.GetType().Equals(Array.Empty<ushort>().GetType())) return TypeId.Uint16;
            if (array.GetType().Equals(Array.Empty<uint>().GetType())) return TypeId.Uint32;
            if (array.GetType().Equals(Array.Empty<ulong>().GetType())) return TypeId.Uint64;
            if (array.GetType().Equals(Array.Empty<double>().GetType())) return TypeId.Float64;
            if (array.GetType().Equals(Array.Empty<float>().GetType())) return TypeId.Float32;
            throw new NotSupportedException();
        }

        /// <summary>
        /// A zero length returns the shared cached empty array from CreateEmptyArray instead of a
        /// new one, so callers must not rely on getting distinct instances. A negative length makes
        /// the array creation throw OverflowException.
        /// </summary>
        public static System.Array CreateArray(this TypeId tid, int length)
        {
            if (length == 0)
                return CreateEmptyArray(tid);

            switch (tid)
            {
                case TypeId.Int8: return new sbyte[length];
                case TypeId.Int16: return new short[length];
                case TypeId.Int32: return new int[length];
                case TypeId.Int64: return new long[length];
                case TypeId.Uint8: return new byte[length];
                case TypeId.Uint16: return new ushort[length];
                case TypeId.Uint32: return new uint[length];
                case TypeId.Uint64: return new ulong[length];
                case TypeId.Float32: return new float[length];
                case TypeId.Float64: return new double[length];
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns Array.Empty instances, which are cached per element type, so repeated calls give
        /// the same object.
        /// </summary>
        public static System.Array CreateEmptyArray(this TypeId tid)
        {
            switch (tid)
            {
                case TypeId.Int8: return Array.Empty<sbyte>();
                case TypeId.Int16: return Array.Empty<short>();
                case TypeId.Int32: return Array.Empty<int>();
                case TypeId.Int64: return Array.Empty<long>();
                case TypeId.Uint8: return Array.Empty<byte>();
                case TypeId.Uint16: return Array.Empty<ushort>();
                case TypeId.Uint32: return Array.Empty<uint>();
                case TypeId.Uint64: return Array.Empty<ulong>();
                case TypeId.Float32: return Array.Empty<float>();
                case TypeId.Float64: return Array.Empty<double>();
                default: throw new NotSupportedException();
            }
        }
    }
}
