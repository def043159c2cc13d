// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary): only what the updater's Frm_Upd calls.
// CreateShortcut gives a shortcut whose Save() writes a Shell Link (.lnk) file in the Windows binary format
// (header, LinkInfo with the local target path, the description as NAME_STRING).
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink) => new WshShortcut(PathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public string Description { get; set; } = "";
        public string TargetPath { get; set; } = "";

        public void Save()
        {
            byte[] ansiPath = Encoding.Default.GetBytes(TargetPath + "\0");
            byte[] widePath = Encoding.Unicode.GetBytes(TargetPath + "\0");
            const int infoHeader = 0x24, volumeSize = 0x11;
            int basePath = infoHeader + volumeSize, suffix = basePath + ansiPath.Length;
            int basePathW = suffix + 1, suffixW = basePathW + widePath.Length;
            int infoSize = suffixW + 2;

            using (var w = new BinaryWriter(File.Create(FullName)))
            {
                w.Write(0x4C);                                                        // HeaderSize
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); // LinkCLSID
                w.Write(0x02 | 0x04 | 0x80);          // LinkFlags: HasLinkInfo, HasName, IsUnicode
                w.Write(0x20);                        // FileAttributes: archive
                w.Write(new byte[24]);                // creation, access, write times
                w.Write(0); w.Write(0); w.Write(1);   // FileSize, IconIndex, ShowCommand normal
                w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0); // HotKey, reserved

                w.Write(infoSize); w.Write(infoHeader); w.Write(1);  // LinkInfo: VolumeIDAndLocalBasePath
                w.Write(infoHeader); w.Write(basePath); w.Write(0); w.Write(suffix);
                w.Write(basePathW); w.Write(suffixW);
                w.Write(volumeSize); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // VolumeID: fixed drive
                w.Write(ansiPath); w.Write((byte)0);
                w.Write(widePath); w.Write((short)0);

                w.Write((short)Description.Length); w.Write(Encoding.Unicode.GetBytes(Description)); // NAME_STRING
                w.Write(0);                           // TerminalBlock
            }
        }
    }
}
