// Stand-in for the LevelDB.Standard package (namespace LevelDB): the members galriRio's jxdbHelper uses,
// calling Debian's libleveldb (package libleveldb1d) through its C API. Keys and values are UTF-8.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LevelDB
{
    public class Options
    {
        public bool CreateIfMissing { get; set; }
    }

    public class WriteOptions
    {
    }

    public class DB : IDisposable
    {
        const string Lib = "libleveldb.so.1d";
        [DllImport(Lib)] static extern IntPtr leveldb_options_create();
        [DllImport(Lib)] static extern void leveldb_options_destroy(IntPtr o);
        [DllImport(Lib)] static extern void leveldb_options_set_create_if_missing(IntPtr o, byte v);
        [DllImport(Lib)] static extern IntPtr leveldb_open(IntPtr o, byte[] name, out IntPtr err);
        [DllImport(Lib)] static extern void leveldb_close(IntPtr db);
        [DllImport(Lib)] static extern IntPtr leveldb_writeoptions_create();
        [DllImport(Lib)] static extern void leveldb_writeoptions_destroy(IntPtr o);
        [DllImport(Lib)] static extern IntPtr leveldb_readoptions_create();
        [DllImport(Lib)] static extern void leveldb_readoptions_destroy(IntPtr o);
        [DllImport(Lib)] static extern void leveldb_put(IntPtr db, IntPtr wo, byte[] k, UIntPtr kl, byte[] v, UIntPtr vl, out IntPtr err);
        [DllImport(Lib)] static extern void leveldb_delete(IntPtr db, IntPtr wo, byte[] k, UIntPtr kl, out IntPtr err);
        [DllImport(Lib)] static extern IntPtr leveldb_get(IntPtr db, IntPtr ro, byte[] k, UIntPtr kl, out UIntPtr vl, out IntPtr err);
        [DllImport(Lib)] static extern void leveldb_free(IntPtr p);

        IntPtr handle;

        public DB(Options options, string path)
        {
            // The callers give Windows paths; the native library needs the separators of this system.
            path = path.Replace('\\', '/');
            string parent = Path.GetDirectoryName(path);
            if (options.CreateIfMissing && !string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            IntPtr o = leveldb_options_create();
            leveldb_options_set_create_if_missing(o, (byte)(options.CreateIfMissing ? 1 : 0));
            handle = leveldb_open(o, Encoding.UTF8.GetBytes(path + "\0"), out IntPtr err);
            leveldb_options_destroy(o);
            Check(err);
        }

        /// <summary>
        /// The options argument is ignored and every write uses leveldb's default write options,
        /// where LevelDB.Standard passes the given WriteOptions on.
        /// </summary>
        public void Put(string key, string value, WriteOptions options)
        {
            byte[] k = Encoding.UTF8.GetBytes(key), v = Encoding.UTF8.GetBytes(value);
            IntPtr wo = leveldb_writeoptions_create();
            leveldb_put(Handle, wo, k, (UIntPtr)k.Length, v, (UIntPtr)v.Length, out IntPtr err);
            leveldb_writeoptions_destroy(wo);
            Check(err);
        }

        public void Delete(string key, WriteOptions options)
        {
            byte[] k = Encoding.UTF8.GetBytes(key);
            IntPtr wo = leveldb_writeoptions_create();
            leveldb_delete(Handle, wo, k, (UIntPtr)k.Length, out IntPtr err);
            leveldb_writeoptions_destroy(wo);
            Check(err);
        }

        /// <summary>The value, or null when the key is missing.</summary>
        public string Get(string key)
        {
            byte[] k = Encoding.UTF8.GetBytes(key);
            IntPtr ro = leveldb_readoptions_create();
            IntPtr p = leveldb_get(Handle, ro, k, (UIntPtr)k.Length, out UIntPtr len, out IntPtr err);
            leveldb_readoptions_destroy(ro);
            Check(err);
            if (p == IntPtr.Zero) return null;
            byte[] v = new byte[(int)len];
            Marshal.Copy(p, v, 0, v.Length);
            leveldb_free(p);
            return Encoding.UTF8.GetString(v);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero) leveldb_close(handle);
            handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        ~DB()
        {
            if (handle != IntPtr.Zero) leveldb_close(handle);
        }

        IntPtr Handle => handle != IntPtr.Zero ? handle : throw new ObjectDisposedException("DB");

        static void Check(IntPtr err)
        {
            if (err == IntPtr.Zero) return;
            string msg = Marshal.PtrToStringAnsi(err);
            leveldb_free(err);
            throw new Exception(msg);
        }
    }
}
