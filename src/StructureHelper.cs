using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Gardenor.Common.Helpers
{
    /// <summary>
    /// Converts structures to and from their marshalled bytes.
    /// </summary>
    public static class StructureHelper
    {
        #region Public Methods

        /// <summary>
        /// Builds a structure from its marshalled bytes; a generic structure is read field by field.
        /// </summary>
        /// <typeparam name="T">Type of the structure.</typeparam>
        /// <param name="bytes">Marshalled bytes of the structure.</param>
        /// <returns>The structure.</returns>
        public static T BytesToStructure<T>(byte[] bytes) where T : struct
        {
            // Marshal refuses generic types, so only those take the field by field path.
            if (!typeof(T).IsGenericType)
            {
                return StructureHelper.BytesToStructureLite<T>(bytes);
            }

            object structure = new T();
            int offset = 0;
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                foreach (FieldInfo field in StructureHelper.GetFields(typeof(T)))
                {
                    int size = StructureHelper.GetFieldSize(field);

                    if (field.FieldType == typeof(byte[]))
                    {
                        byte[] array = new byte[size];
                        Array.Copy(bytes, offset, array, 0, size);
                        field.SetValue(structure, array);
                    }
                    else
                    {
                        field.SetValue(structure, Marshal.PtrToStructure(handle.AddrOfPinnedObject() + offset, field.FieldType));
                    }

                    offset += size;
                }
            }
            finally
            {
                handle.Free();
            }

            return (T)structure;
        }

        /// <summary>
        /// Gives the marshalled bytes of a structure; a generic structure is written field by field.
        /// </summary>
        /// <typeparam name="T">Type of the structure.</typeparam>
        /// <param name="structure">The structure.</param>
        /// <returns>Marshalled bytes of the structure.</returns>
        public static byte[] StructureToBytes<T>(T structure) where T : struct
        {
            if (!typeof(T).IsGenericType)
            {
                return StructureHelper.StructureToBytesLite<T>(structure);
            }

            byte[] bytes = new byte[Marshal.SizeOf(structure)];
            int offset = 0;
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                foreach (FieldInfo field in StructureHelper.GetFields(typeof(T)))
                {
                    int size = StructureHelper.GetFieldSize(field);
                    object value = field.GetValue(structure);

                    if (field.FieldType == typeof(byte[]))
                    {
                        Array.Copy((byte[])value, 0, bytes, offset, size);
                    }
                    else
                    {
                        Marshal.StructureToPtr(value, handle.AddrOfPinnedObject() + offset, false);
                    }

                    offset += size;
                }
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }

        /// <summary>
        /// Builds a non-generic structure from its marshalled bytes.
        /// </summary>
        /// <typeparam name="T">Type of the structure.</typeparam>
        /// <param name="bytes">Marshalled bytes of the structure.</param>
        /// <returns>The structure.</returns>
        public static T BytesToStructureLite<T>(byte[] bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Gives the marshalled bytes of a non-generic structure.
        /// </summary>
        /// <typeparam name="T">Type of the structure.</typeparam>
        /// <param name="structure">The structure.</param>
        /// <returns>Marshalled bytes of the structure.</returns>
        public static byte[] StructureToBytesLite<T>(T structure) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            try
            {
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Gives the instance fields of a type in declaration order, which a packed
        /// sequential layout (Pack = 1) places one right after another.
        /// </summary>
        private static FieldInfo[] GetFields(Type type)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Array.Sort(fields, (FieldInfo a, FieldInfo b) => a.MetadataToken.CompareTo(b.MetadataToken));

            return fields;
        }

        /// <summary>
        /// Gives the marshalled size of a field: SizeConst for a ByValArray, else its type's size.
        /// </summary>
        private static int GetFieldSize(FieldInfo field)
        {
            if (field.FieldType == typeof(byte[]))
            {
                return field.GetCustomAttribute<MarshalAsAttribute>().SizeConst;
            }

            return Marshal.SizeOf(field.FieldType);
        }

        #endregion
    }
}
