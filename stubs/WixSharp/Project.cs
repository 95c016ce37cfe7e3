// Stand-in for the WixSharp project model (ManagedProject, Dir, Files, File, shortcuts, registry values): it holds what the builder sets
// and BuildMsi writes a plain description of the package where the WiX toolset would compile an MSI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;

namespace WixSharp
{
    public enum Platform
    {
        x86,
        x64,
        ARM
    }

    public enum RegistryHive
    {
        LocalMachine,
        CurrentUser,
        ClassesRoot
    }

    public enum InstallScope
    {
        perMachine,
        perUser
    }

    public enum UpgradeSchedule
    {
        afterInstallValidate,
        afterInstallInitialize,
        afterInstallExecute,
        afterInstallFinalize
    }

    public abstract class WixObject
    {
    }

    public abstract class WixEntity : WixObject
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class Id
    {
        public Id(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    public class File : WixEntity
    {
        public File(string sourcePath)
        {
            SourcePath = sourcePath;
            Name = Path.GetFileName(sourcePath);
        }

        public string SourcePath { get; }

        public bool OverwriteOnInstall { get; set; }
    }

    /// <summary>
    /// Files matching a wildcard path (the folder is walked with its sub-folders); ResolveWildCards turns them into File entries.
    /// </summary>
    public class Files : WixEntity
    {
        public Files(string sourcePath, Predicate<string> filter = null)
        {
            SourcePath = sourcePath;
            Filter = filter ?? (_ => true);
        }

        public string SourcePath { get; }

        public Predicate<string> Filter { get; }

        internal IEnumerable<WixEntity> Resolve()
        {
            var hostPath = SourcePath.ToHostPath();
            var folder = Path.GetDirectoryName(hostPath);
            var pattern = Path.GetFileName(hostPath);
            return ResolveFolder(folder, pattern);
        }

        private IEnumerable<WixEntity> ResolveFolder(string folder, string pattern)
        {
            foreach (var file in Directory.GetFiles(folder, pattern).Where(f => Filter(f)).OrderBy(f => f, StringComparer.Ordinal))
            {
                yield return new File(file);
            }

            foreach (var subFolder in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                var items = ResolveFolder(subFolder, pattern).ToArray();
                if (items.Length > 0)
                {
                    yield return new Dir(Path.GetFileName(subFolder), items);
                }
            }
        }
    }

    public class Dir : WixEntity
    {
        public Dir(string name, params WixEntity[] items)
        {
            Name = name;
            Items = items.ToList();
        }

        public Dir(Id id, params WixEntity[] items)
            : this(id.Value, items)
        {
            Id = id.Value;
        }

        public List<WixEntity> Items { get; }

        internal IEnumerable<File> AllFiles => Items.OfType<File>().Concat(Items.OfType<Dir>().SelectMany(d => d.AllFiles));

        internal void ResolveWildCards()
        {
            for (int index = 0; index < Items.Count; index++)
            {
                if (Items[index] is Files files)
                {
                    var resolved = files.Resolve().ToArray();
                    Items.RemoveAt(index);
                    Items.InsertRange(index, resolved);
                    index += resolved.Length - 1;
                }
            }

            Items.OfType<Dir>().ForEach(d => d.ResolveWildCards());
        }

        internal void Describe(StringBuilder text, string parentPath)
        {
            var path = parentPath == null ? Name : parentPath + "\\" + Name;
            foreach (var item in Items)
            {
                switch (item)
                {
                    case File file:
                        text.AppendLine($"File: {path}\\{file.Name} <= {file.SourcePath}{(file.OverwriteOnInstall ? " (overwrite)" : string.Empty)}");
                        break;
                    case Files files:
                        text.AppendLine($"Files: {path} <= {files.SourcePath} (unresolved)");
                        break;
                    case ExeFileShortcut shortcut:
                        text.AppendLine($"Shortcut: {path}\\{shortcut.Name} -> {shortcut.Target} {shortcut.Arguments}".TrimEnd());
                        break;
                    case Dir dir:
                        dir.Describe(text, path);
                        break;
                }
            }
        }
    }

    public class ExeFileShortcut : WixEntity
    {
        public ExeFileShortcut(string name, string target, string arguments)
        {
            Name = name;
            Target = target;
            Arguments = arguments;
        }

        public string Target { get; }

        public string Arguments { get; }
    }

    public class RegValue : WixEntity
    {
        public RegValue(RegistryHive root, string key, string name, object value)
        {
            Root = root;
            Key = key;
            Name = name;
            Value = value;
        }

        public RegistryHive Root { get; }

        public string Key { get; }

        public object Value { get; }

        public bool ForceDeleteOnUninstall { get; set; }

        public bool Win64 { get; set; }
    }

    public class MajorUpgrade
    {
        public UpgradeSchedule Schedule { get; set; }

        public string DowngradeErrorMessage { get; set; }
    }

    public class ProductInfo
    {
        public string Manufacturer { get; set; }

        public string Contact { get; set; }

        public string ProductIcon { get; set; }

        public string UrlInfoAbout { get; set; }
    }

    public class SetupEventArgs : EventArgs
    {
        public Session Session { get; set; }

        public string InstallDir { get; set; }
    }

    public delegate void SetupEventHandler(SetupEventArgs e);

    /// <summary>
    /// Where the WiX toolset lives; the stand-in compiles nothing, so these are only held.
    /// </summary>
    public static class Compiler
    {
        public static string WixLocation { get; set; }

        public static string WixSdkLocation { get; set; }
    }

    public class Project : WixEntity
    {
        public Project(string name, params WixObject[] items)
        {
            Name = name;
            Dirs = items.OfType<Dir>().ToList();
        }

        public List<Dir> Dirs { get; }

        public RegValue[] RegValues { get; set; } = new RegValue[0];

        public Action[] Actions { get; set; } = new Action[0];

        public File[] AllFiles => Dirs.SelectMany(d => d.AllFiles).ToArray();

        public Guid? UpgradeCode { get; set; }

        public Version Version { get; set; }

        public string Description { get; set; }

        public ProductInfo ControlPanelInfo { get; } = new ProductInfo();

        public InstallScope? InstallScope { get; set; }

        public MajorUpgrade MajorUpgrade { get; set; }

        public Platform? Platform { get; set; }

        public string OutDir { get; set; } = string.Empty;

        public string OutFileName { get; set; }

        public bool PreserveTempFiles { get; set; }

        public string LightOptions { get; set; }

        public void ResolveWildCards()
        {
            Dirs.ForEach(d => d.ResolveWildCards());
        }

        /// <summary>
        /// Writes the package description (files, shortcuts, registry values, custom actions) to OutDir\OutFileName.msi.txt and returns its path;
        /// stops on a source file (file, icon) that does not exist.
        /// </summary>
        public string BuildMsi()
        {
            AllFiles.Select(f => f.SourcePath).Append(ControlPanelInfo.ProductIcon).Where(f => f != null).ForEach(f => f.RequireFile());
            var outDir = OutDir.ToHostPath();
            Directory.CreateDirectory(Path.GetFullPath(outDir));
            var path = Path.GetFullPath(Path.Combine(outDir, (OutFileName ?? Name) + ".msi.txt"));
            System.IO.File.WriteAllText(path, Describe());
            return path;
        }

        internal string Describe()
        {
            var text = new StringBuilder();
            text.AppendLine($"MSI: {Name} {Version} {Platform} {InstallScope}");
            text.AppendLine($"UpgradeCode: {UpgradeCode}");
            text.AppendLine($"Description: {Description}");
            text.AppendLine($"Manufacturer: {ControlPanelInfo.Manufacturer}; Contact: {ControlPanelInfo.Contact}; Icon: {ControlPanelInfo.ProductIcon}; About: {ControlPanelInfo.UrlInfoAbout}");
            if (MajorUpgrade != null)
            {
                text.AppendLine($"MajorUpgrade: {MajorUpgrade.Schedule}; {MajorUpgrade.DowngradeErrorMessage}");
            }

            Dirs.ForEach(d => d.Describe(text, null));

            foreach (var value in RegValues ?? new RegValue[0])
            {
                text.AppendLine($"Registry: {value.Root}\\{value.Key} [{value.Name}] = {value.Value}{(value.Win64 ? " (64-bit)" : string.Empty)}{(value.ForceDeleteOnUninstall ? " (delete on uninstall)" : string.Empty)}");
            }

            foreach (var action in Actions ?? new Action[0])
            {
                text.AppendLine(action.Describe());
            }

            if (this is ManagedProject managed && managed.HasAfterInstall)
            {
                text.AppendLine("Event: AfterInstall (managed handler)");
            }

            if (!string.IsNullOrWhiteSpace(LightOptions))
            {
                text.AppendLine($"LightOptions: {LightOptions.Trim()}");
            }

            return text.ToString();
        }
    }

    /// <summary>
    /// A project whose setup events (AfterInstall) run in managed code.
    /// </summary>
    public class ManagedProject : Project
    {
        public ManagedProject(string name, params WixObject[] items)
            : base(name, items)
        {
        }

        public event SetupEventHandler AfterInstall;

        internal bool HasAfterInstall => AfterInstall != null;
    }
}
