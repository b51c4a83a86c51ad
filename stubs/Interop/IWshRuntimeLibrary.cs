// Stand-in for IWshRuntimeLibrary, the interop of Windows Script Host (wshom.ocx): WshShell creates
// shortcut objects whose Save() writes a Shell Link (.lnk) file with the target path, working
// directory and icon.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private const int HAS_RELATIVE_PATH = 0x08;
        private const int HAS_WORKING_DIR = 0x10;
        private const int HAS_ICON_LOCATION = 0x40;
        private const int IS_UNICODE = 0x80;
        private const int HAS_EXP_STRING = 0x200;
        private const int ENVIRONMENT_BLOCK_SIGNATURE = unchecked((int)0xA0000001);
        private const int SW_SHOWNORMAL = 1;

        private readonly string _path;

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public WshShortcut(string path)
        {
            _path = path;
        }

        public void Save()
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(_path)))
            {
                // ShellLinkHeader
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(HAS_RELATIVE_PATH | HAS_WORKING_DIR | HAS_ICON_LOCATION | IS_UNICODE | HAS_EXP_STRING);
                writer.Write(0);                // FileAttributes
                writer.Write(new byte[24]);     // creation, access and write times
                writer.Write(0);                // FileSize
                writer.Write(0);                // IconIndex
                writer.Write(SW_SHOWNORMAL);
                writer.Write(new byte[12]);     // HotKey and reserved fields

                // StringData
                writeString(writer, TargetPath);
                writeString(writer, WorkingDirectory);
                writeString(writer, IconLocation);

                // EnvironmentVariableDataBlock: the target as an absolute path
                writer.Write(0x314);
                writer.Write(ENVIRONMENT_BLOCK_SIGNATURE);
                writer.Write(fixedBytes(Encoding.Default.GetBytes(TargetPath ?? ""), 260));
                writer.Write(fixedBytes(Encoding.Unicode.GetBytes(TargetPath ?? ""), 520));

                // TerminalBlock
                writer.Write(0);
            }
        }

        private static void writeString(BinaryWriter writer, string value)
        {
            value = value ?? "";
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static byte[] fixedBytes(byte[] data, int size)
        {
            byte[] result = new byte[size];
            Array.Copy(data, result, Math.Min(data.Length, size - 2));
            return result;
        }
    }
}
