// Stand-in for the shell's shortcut resolution behind System.Link.TargetParsingPath: reads a .lnk file's target from
// the Shell Link binary format (MS-SHLLINK): the header, the optional LinkTargetIDList (skipped), then LinkInfo's
// LocalBasePath followed by CommonPathSuffix.
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Microsoft.WindowsAPICodePack.Shell
{
    internal static class ShellLinkReader
    {
        private const int HeaderSize = 0x4C;
        private const int LinkFlagsOffset = 0x14;
        private const uint HasLinkTargetIdList = 0x01;
        private const uint HasLinkInfo = 0x02;
        private const uint VolumeIdAndLocalBasePath = 0x01;
        private const int LinkInfoUnicodeHeaderSize = 0x24;

        // Null when the file is no shortcut or its target is no local path (a network share or a shell item only).
        internal static string ReadTargetPath(string linkPath)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(linkPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }

            try
            {
                return ParseTargetPath(data);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A structure points past the end of the file.
                return null;
            }
        }

        private static string ParseTargetPath(byte[] data)
        {
            if (data.Length < HeaderSize || ReadUInt32(data, 0) != HeaderSize)
            {
                return null;
            }

            uint linkFlags = ReadUInt32(data, LinkFlagsOffset);
            int offset = HeaderSize;

            if ((linkFlags & HasLinkTargetIdList) != 0)
            {
                offset += sizeof(ushort) + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
            }

            if ((linkFlags & HasLinkInfo) == 0)
            {
                return null;
            }

            int linkInfo = offset;
            uint linkInfoHeaderSize = ReadUInt32(data, linkInfo + 0x04);
            uint linkInfoFlags = ReadUInt32(data, linkInfo + 0x08);
            if ((linkInfoFlags & VolumeIdAndLocalBasePath) == 0)
            {
                return null;
            }

            if (linkInfoHeaderSize >= LinkInfoUnicodeHeaderSize)
            {
                return ReadUnicodeString(data, linkInfo + (int)ReadUInt32(data, linkInfo + 0x1C))
                    + ReadUnicodeString(data, linkInfo + (int)ReadUInt32(data, linkInfo + 0x20));
            }

            return ReadAnsiString(data, linkInfo + (int)ReadUInt32(data, linkInfo + 0x10))
                + ReadAnsiString(data, linkInfo + (int)ReadUInt32(data, linkInfo + 0x18));
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
        }

        // A NUL-terminated string in the system code page, read as Latin-1.
        private static string ReadAnsiString(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            return Encoding.Latin1.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
        }

        // A NUL-terminated UTF-16LE string.
        private static string ReadUnicodeString(byte[] data, int offset)
        {
            int end = offset;
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
            {
                end += 2;
            }

            return Encoding.Unicode.GetString(data, offset, end - offset);
        }
    }
}
