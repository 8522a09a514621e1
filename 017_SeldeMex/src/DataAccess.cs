/*
 * Loads numeric constants from an embedded, compressed resource into four typed tables (int, long,
 * float, double) and turns compressed byte arrays back into arrays. The nested ResourceLoader is
 * built once by its static constructor, which first sets up the resource-name delegate and then
 * reads the tables, so the first Read call pays for loading. ReadArray inflates its bytes and
 * deserializes them through a binder that accepts only mscorlib types.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

internal class DataAccess
{
    #region Public methods

    public static int ReadInt(int index)
    {
        // The tables are filled once, when ResourceLoader is first used; an index outside the
        // table throws IndexOutOfRangeException. Without the hidden resource there is no table and
        // every number reads as 0.
        var ints = ResourceLoader.Instance.Ints;
        return ints != null ? ints[index] : 0;
    }

    public static long ReadLong(int index)
    {
        // Unlike ReadInt there is no null fallback here or in ReadFloat and ReadDouble, so an
        // index into an absent table throws.
        return ResourceLoader.Instance.Longs[index];
    }

    public static float ReadFloat(int index)
    {
        return ResourceLoader.Instance.Floats[index];
    }

    public static double ReadDouble(int index)
    {
        return ResourceLoader.Instance.Doubles[index];
    }

    public static Array ReadArray(byte[] bytes)
    {
        return ResourceLoader.DeserializeArray(bytes);
    }

    public static string UnscrambleText()
    {
        // Each character is XORed with 142, last to first, and the result is the manifest resource
        // name that the loader opens.
        char[] chars = "ííÉäú".ToCharArray();
        int index = chars.Length;
        while ((index -= 1) >= 0)
        {
            chars[index] = (char)(chars[index] ^ 142);
        }
        return new string(chars);
    }

    #endregion

    #region Helper classes

    private delegate string NameProvider();

    private class ResourceLoader
    {
        #region Static constructor

        static ResourceLoader()
        {
            // The name delegate must be assigned before Instance is created, because the
            // constructor calls it.
            ResourceName = new NameProvider(UnscrambleText);
            Instance = new ResourceLoader();
        }

        #endregion

        #region Private fields

        private readonly static NameProvider ResourceName;

        internal readonly static ResourceLoader Instance;

        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        #endregion

        #region Constructors and destructors

        private ResourceLoader()
        {
            var stream = StreamUtil.GetInflatedStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName()));
            // Tables are filled only when GetInflatedStream returns a stream; otherwise all four
            // stay null.
            if (stream != null)
            {
                ProcessStreamData(stream);
            }
        }

        #endregion

        #region Private methods

        private void ProcessStreamData(Stream z)
        {
            int count;

            var reader = new BinaryReader(z);
            // Each section begins with a count stored XORed with its own mask; an unmasked count
            // of zero or less leaves that table null and reads no entries.
            count = reader.ReadInt32() ^ 1214737109;
            if (count > 0)
            {
                Ints = new int[count];
                // Entries fill from the highest index down, so the first value read lands at
                // count-1.
                while ((count -= 1) >= 0)
                {
                    Ints[count] = reader.ReadInt32() ^ (-1087886424 ^ -595166148);
                }
            }
            count = reader.ReadInt32() ^ (1934470083 ^ 217680607);
            if (count > 0)
            {
                Longs = new long[count];
                while ((count -= 1) >= 0)
                {
                    Longs[count] = reader.ReadInt64() ^ 319453089L;
                }
            }
            count = reader.ReadInt32() ^ 88832944;
            if (count > 0)
            {
                Floats = new float[count];
                while ((count -= 1) >= 0)
                {
                    // Float and double entries are read as stored, without a mask.
                    Floats[count] = reader.ReadSingle();
                }
            }
            count = reader.ReadInt32() ^ 309247197;
            if (count > 0)
            {
                Doubles = new double[count];
                while ((count -= 1) >= 0)
                {
                    Doubles[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array DeserializeArray(byte[] bytes)
        {
            var _m = new MemoryStream(bytes);
            var _bf = new BinaryFormatter();
            // The binder limits which types the formatter may create from the stream.
            _bf.Binder = new CoreTypesBinder();
            using (var _z = StreamUtil.GetInflatedStream(_m))
                return (Array)_bf.Deserialize(_z);
        }

        #endregion
    }

    private sealed class CoreTypesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Names missing an assembly, or whose simple assembly name is not mscorlib, are
            // rejected.
            if (assemblyName == null || new AssemblyName(assemblyName).Name != "mscorlib")
            {
                throw new SerializationException("Type not allowed: " + typeName);
            }
            // The true argument makes an unresolvable type name throw rather than return null.
            return Type.GetType(typeName + ", " + assemblyName, true);
        }
    }

    #endregion
}
