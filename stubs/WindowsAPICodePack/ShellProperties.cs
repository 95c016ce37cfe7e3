// Stand-in for WindowsAPICodePack's ShellObject.Properties: System.ParsingPath, System.FileDescription and System.Link.TargetParsingPath, and the same by canonical name.
using System.Diagnostics;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellProperties
    {
        private readonly ShellObject _shellObject;

        internal ShellProperties(ShellObject shellObject)
        {
            _shellObject = shellObject;
            System = new ShellPropertySystem(this);
        }

        public ShellPropertySystem System { get; }

        // A property the object does not have comes back with a default Value.
        public ShellProperty<T> GetProperty<T>(string canonicalName)
        {
            string value = canonicalName switch
            {
                "System.ParsingPath" => _shellObject.ParsingName,
                "System.FileDescription" => ReadFileDescription(),
                "System.Link.TargetParsingPath" => ReadLinkTarget(),
                _ => null
            };

            return new ShellProperty<T>(value is T typed ? typed : default);
        }

        private string ReadFileDescription()
        {
            if (!File.Exists(_shellObject.ParsingName))
            {
                return null;
            }

            string description = FileVersionInfo.GetVersionInfo(_shellObject.ParsingName).FileDescription;
            return string.IsNullOrWhiteSpace(description) ? null : description;
        }

        // Only a shortcut has a target.
        private string ReadLinkTarget()
        {
            if (!string.Equals(Path.GetExtension(_shellObject.ParsingName), ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return ShellLinkReader.ReadTargetPath(_shellObject.ParsingName);
        }
    }

    public class ShellPropertySystem
    {
        private readonly ShellProperties _properties;

        internal ShellPropertySystem(ShellProperties properties)
        {
            _properties = properties;
            Link = new ShellPropertySystemLink(properties);
        }

        public ShellProperty<string> ParsingPath => _properties.GetProperty<string>("System.ParsingPath");

        public ShellProperty<string> FileDescription => _properties.GetProperty<string>("System.FileDescription");

        public ShellPropertySystemLink Link { get; }
    }

    public class ShellPropertySystemLink
    {
        private readonly ShellProperties _properties;

        internal ShellPropertySystemLink(ShellProperties properties)
        {
            _properties = properties;
        }

        public ShellProperty<string> TargetParsingPath => _properties.GetProperty<string>("System.Link.TargetParsingPath");
    }

    public class ShellProperty<T>
    {
        internal ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
