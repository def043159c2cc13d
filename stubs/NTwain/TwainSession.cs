// Stand-in for the NTwain package (a TWAIN scanner session), with the members galriRio's DalvoraSrvBehavior.GetScanData
// uses. The scanner: when the environment variable DALVORA_TWAIN_DIR names a folder, the session lists one source
// ("Scan Manager"); enabling it "scans" every image file of that folder (by name order), raising DataTransferred
// for each page (GetNativeImageStream gives the file's bytes), then SourceDisabled. No folder: no source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using NTwain.Data;

namespace NTwain.Data
{
    public enum ReturnCode { Success = 0, Failure = 1, Cancel = 3 }
    public enum DataGroups { Control = 1, Image = 2, Audio = 4 }
    public enum SourceEnableMode { NoUI, ShowUI, ShowUIOnly }

    public class TWIdentity
    {
        public string ProductName { get; private set; }
        public DataGroups DataGroup { get; private set; }

        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
        {
            return new TWIdentity { ProductName = assembly.GetName().Name, DataGroup = supportedGroups };
        }
    }
}

namespace NTwain
{
    public class DataTransferredEventArgs : EventArgs
    {
        readonly byte[] page;
        internal DataTransferredEventArgs(IntPtr nativeData, byte[] page) { NativeData = nativeData; this.page = page; }
        public IntPtr NativeData { get; }
        public Stream GetNativeImageStream() => new MemoryStream(page, false);
    }

    public class TransferErrorEventArgs : EventArgs
    {
        internal TransferErrorEventArgs(Exception ex) { Exception = ex; }
        public Exception Exception { get; }
    }

    public class TransferCanceledEventArgs : EventArgs { }

    public class TwainSession : IEnumerable<DataSource>
    {
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };
        readonly TWIdentity appId;
        List<DataSource> sources = new List<DataSource>();

        public TwainSession(TWIdentity appId) { this.appId = appId; }

        public event EventHandler<DataTransferredEventArgs> DataTransferred;
        public event EventHandler SourceDisabled;
        public event EventHandler<TransferErrorEventArgs> TransferError;
        public event EventHandler<TransferCanceledEventArgs> TransferCanceled;

        public bool IsDsmOpen { get; private set; }

        /// <summary>The source opened last, until it is closed.</summary>
        public DataSource CurrentSource { get; internal set; }

        public ReturnCode Open()
        {
            string dir = Environment.GetEnvironmentVariable("DALVORA_TWAIN_DIR");
            sources = !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? new List<DataSource> { new DataSource(this, dir) } : new List<DataSource>();
            IsDsmOpen = true;
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            IsDsmOpen = false;
            return ReturnCode.Success;
        }

        internal void Scan(string dir)
        {
            foreach (string file in Directory.GetFiles(dir).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal))
            {
                byte[] page;
                try { page = File.ReadAllBytes(file); }
                catch (Exception ex) { TransferError?.Invoke(this, new TransferErrorEventArgs(ex)); continue; }
                IntPtr native = Marshal.AllocHGlobal(page.Length);
                try
                {
                    Marshal.Copy(page, 0, native, page.Length);
                    DataTransferred?.Invoke(this, new DataTransferredEventArgs(native, page));
                }
                finally { Marshal.FreeHGlobal(native); }
            }
            SourceDisabled?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerator<DataSource> GetEnumerator() => sources.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DataSource
    {
        readonly TwainSession session;
        readonly string dir;
        bool open;

        internal DataSource(TwainSession session, string dir) { this.session = session; this.dir = dir; }

        public string ProductFamily => "Scan Manager";

        public ReturnCode Open()
        {
            if (!Directory.Exists(dir)) return ReturnCode.Failure;
            open = true;
            session.CurrentSource = this;
            return ReturnCode.Success;
        }

        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
        {
            if (!open) return ReturnCode.Failure;
            // mode, modal and windowHandle are ignored: pages always arrive on a background thread
            // with no UI, whereas NTwain with ShowUI shows the source's dialog.
            new Thread(() => session.Scan(dir)) { IsBackground = true }.Start();
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            open = false;
            session.CurrentSource = null;
            return ReturnCode.Success;
        }
    }
}
