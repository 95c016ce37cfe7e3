// Stand-in for WindowsAPICodePack's ShellObject: a file, folder or shortcut named by its path, with the names and properties the program reads.
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        private ShellProperties _properties;

        internal ShellObject(string parsingName, bool isFileSystemObject)
        {
            ParsingName = parsingName;
            IsFileSystemObject = isFileSystemObject;
        }

        public string ParsingName { get; }

        public bool IsFileSystemObject { get; }

        public string Name => GetDisplayName(DisplayNameType.Default);

        public ShellProperties Properties => _properties ??= new ShellProperties(this);

        // Null when nothing exists at the path.
        public static ShellObject FromParsingName(string parsingName)
        {
            if (!File.Exists(parsingName) && !Directory.Exists(parsingName))
            {
                return null;
            }

            return new ShellObject(parsingName, true);
        }

        // The name the shell shows: a folder's name, a file's name without its extension (".lnk" included).
        public string GetDisplayName(DisplayNameType displayNameType)
        {
            string path = Path.TrimEndingDirectorySeparator(ParsingName);
            return Directory.Exists(path) ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        }
    }
}
