// Stand-in for WixSharp.Bootstrapper (Bundle, chain packages, variables, payloads, managed BA): it holds what the builder sets
// and Bundle.Build writes a plain description of the bundle (variables, application, chain with each MSI's description)
// where the WiX toolset would compile a setup executable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WixSharp.Bootstrapper
{
    public enum BehaviorValues
    {
        success,
        error,
        scheduleReboot,
        forceReboot
    }

    public class WixExtension
    {
        private WixExtension(string assembly)
        {
            Assembly = assembly;
        }

        public string Assembly { get; }

        public static readonly WixExtension Util = new WixExtension("WixUtilExtension.dll");
    }

    public class Variable
    {
        public Variable(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class UtilRegistrySearch : WixObject
    {
        public RegistryHive Root { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public string Variable { get; set; }
    }

    public class Payload
    {
        public string SourceFile { get; set; }

        public string Name { get; set; }
    }

    public class RemotePayload
    {
        public string CertificatePublicKey { get; set; }

        public string CertificateThumbprint { get; set; }

        public string Description { get; set; }

        public string Hash { get; set; }

        public string ProductName { get; set; }

        public long Size { get; set; }

        public Version Version { get; set; }
    }

    public class ExitCode
    {
        public string Value { get; set; }

        public BehaviorValues Behavior { get; set; }
    }

    public abstract class ChainItem : WixObject
    {
        public string Id { get; set; }

        public string InstallCondition { get; set; }

        internal abstract void Describe(StringBuilder text);
    }

    public class ExePackage : ChainItem
    {
        public string Name { get; set; }

        public string InstallCommand { get; set; }

        public string RepairCommand { get; set; }

        public string UninstallCommand { get; set; }

        public string DetectCondition { get; set; }

        public string LogPathVariable { get; set; }

        public string DownloadUrl { get; set; }

        public bool PerMachine { get; set; }

        public bool Vital { get; set; }

        public bool Permanent { get; set; }

        public bool Compressed { get; set; }

        public RemotePayload[] RemotePayloads { get; set; } = new RemotePayload[0];

        public List<ExitCode> ExitCodes { get; set; } = new List<ExitCode>();

        internal override void Describe(StringBuilder text)
        {
            text.AppendLine($"Chain: ExePackage {Id} ({Name}) from {DownloadUrl}");
            text.AppendLine($"  Detect: {DetectCondition}; Install when: {InstallCondition}; PerMachine={PerMachine} Vital={Vital} Permanent={Permanent} Compressed={Compressed}");
            text.AppendLine($"  Install: {InstallCommand}");
            text.AppendLine($"  Repair: {RepairCommand}");
            text.AppendLine($"  Uninstall: {UninstallCommand}");
            foreach (var payload in RemotePayloads ?? new RemotePayload[0])
            {
                text.AppendLine($"  RemotePayload: {payload.ProductName} {payload.Version} Size={payload.Size} Hash={payload.Hash}");
            }

            text.AppendLine("  ExitCodes: " + string.Join(", ", (ExitCodes ?? new List<ExitCode>()).Select(c => $"{c.Value ?? "*"}={c.Behavior}")));
        }
    }

    public class MsiPackage : ChainItem
    {
        public MsiPackage(string sourceFile)
        {
            SourceFile = sourceFile;
        }

        public string SourceFile { get; }

        public bool ForcePerMachine { get; set; }

        public string MsiProperties { get; set; }

        internal override void Describe(StringBuilder text)
        {
            text.AppendLine($"Chain: MsiPackage {Id} from {SourceFile}");
            text.AppendLine($"  Install when: {InstallCondition}; ForcePerMachine={ForcePerMachine}; Properties: {MsiProperties}");
            if (System.IO.File.Exists(SourceFile))
            {
                foreach (var line in System.IO.File.ReadAllLines(SourceFile))
                {
                    text.AppendLine("  | " + line);
                }
            }
        }
    }

    /// <summary>
    /// The managed bootstrapper application: its assembly and the payloads shipped beside it.
    /// </summary>
    public class ManagedBootstrapperApplication
    {
        public ManagedBootstrapperApplication(string appAssembly, params string[] dependencies)
        {
            AppAssembly = appAssembly;
            Payloads = (dependencies ?? new string[0]).Select(d => new Payload { SourceFile = d, Name = Path.GetFileName(d) }).ToArray();
        }

        /// <summary>
        /// The BootstrapperCore.config content the bundle ships for the managed BA host.
        /// </summary>
        public static string DefaultBootstrapperCoreConfigContent { get; set; }

        public string AppAssembly { get; }

        public Payload[] Payloads { get; set; }
    }

    public class Bundle
    {
        private readonly List<WixExtension> _extensions = new List<WixExtension>();
        private readonly List<string> _fragments = new List<string>();

        public Bundle(string name, params ChainItem[] items)
        {
            Name = name;
            Chain.AddRange(items);
        }

        public string Name { get; }

        public List<ChainItem> Chain { get; } = new List<ChainItem>();

        public Variable[] Variables { get; set; } = new Variable[0];

        public Version Version { get; set; }

        public string IconFile { get; set; }

        public Guid UpgradeCode { get; set; }

        public string Manufacturer { get; set; }

        public string DisableModify { get; set; }

        public string LightOptions { get; set; }

        public bool SuppressWixMbaPrereqVars { get; set; }

        public ManagedBootstrapperApplication Application { get; set; }

        public void Include(WixExtension extension)
        {
            _extensions.Add(extension);
        }

        public void AddWixFragment(string placement, params WixObject[] items)
        {
            foreach (var search in items.OfType<UtilRegistrySearch>())
            {
                _fragments.Add($"{placement}: RegistrySearch {search.Root}\\{search.Key} [{search.Value}] -> {search.Variable}");
            }
        }

        public void AddXml(string placement, string xml)
        {
            _fragments.Add($"{placement}: {xml}");
        }

        /// <summary>
        /// Writes the bundle description to outputPath + ".txt" and returns its path; stops on a payload or source file
        /// (icon, BA assembly and payloads, MSI) that does not exist.
        /// </summary>
        public string Build(string outputPath)
        {
            new[] { IconFile, Application?.AppAssembly }
                .Concat(Application?.Payloads?.Select(p => p.SourceFile) ?? new string[0])
                .Concat(Chain.OfType<MsiPackage>().Select(m => m.SourceFile))
                .Where(f => f != null)
                .ForEach(f => f.RequireFile());
            var path = Path.GetFullPath(outputPath.ToHostPath() + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var text = new StringBuilder();
            text.AppendLine($"Bundle: {Name} {Version} by {Manufacturer}");
            text.AppendLine($"UpgradeCode: {UpgradeCode}; Icon: {IconFile}; DisableModify: {DisableModify}; SuppressWixMbaPrereqVars: {SuppressWixMbaPrereqVars}");
            text.AppendLine("Extensions: " + string.Join(", ", _extensions.Select(e => e.Assembly)));
            _fragments.ForEach(f => text.AppendLine("Fragment: " + f));
            if (!string.IsNullOrWhiteSpace(LightOptions))
            {
                text.AppendLine($"LightOptions: {LightOptions}");
            }

            foreach (var variable in Variables ?? new Variable[0])
            {
                text.AppendLine($"Variable: {variable.Name}={variable.Value}");
            }

            if (Application != null)
            {
                text.AppendLine($"Application: {Application.AppAssembly}");
                foreach (var payload in Application.Payloads ?? new Payload[0])
                {
                    text.AppendLine($"  Payload: {payload.Name} <= {payload.SourceFile}");
                }

                text.AppendLine("  BootstrapperCore.config: " + (ManagedBootstrapperApplication.DefaultBootstrapperCoreConfigContent ?? string.Empty).Replace(Environment.NewLine, " "));
            }

            foreach (var item in Chain.Where(i => i != null))
            {
                item.Describe(text);
            }

            System.IO.File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
