using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELVINIX.Core.Model;
using MELVINIX.ThreatProtection.Activities;
using MELVINIX.ThreatProtection.Interfaces;
using Tpservices;

namespace CyviNor.Helpers
{
    /// <summary>
    /// Rules of threat protection's allowed list (exclusions): which paths may be allowed, the "path|size|sha256" source
    /// of a file allowed by its hash, and whether a threat or path is allowed already.
    /// </summary>
    public static class ExclusionHelper
    {
        private const char SourceSeparator = '|';

        /// <summary>
        /// True for a UNC path (\\server\share, \\?\UNC\server\share) or a path on a mapped network drive.
        /// </summary>
        public static bool IsNetworkPath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return false;
            }

            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                return true;
            }

            if (path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
            {
                return false;
            }

            try
            {
                return new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The source of a file allowed by its hash: "path|size|sha256".
        /// </summary>
        public static string ToHashExclusionFormat(this string path, long fileSize, string sha256)
        {
            return string.Join(SourceSeparator, path, fileSize, sha256);
        }

        /// <summary>
        /// The hash source of a threat's file; the size is the file's length while it exists, else 0.
        /// </summary>
        public static string ToHashExclusionFormat(this ThreatActivity file)
        {
            long fileSize = File.Exists(file.Source) ? new FileInfo(file.Source).Length : 0L;
            return file.Source.ToHashExclusionFormat(fileSize, file.Sha256Hash);
        }

        public static string GetSha256(this IThreat threat)
        {
            return (threat as ThreatActivity)?.Sha256Hash;
        }

        /// <summary>
        /// The path of an exclusion source: the part before the first "|" of a hash source, the whole source otherwise.
        /// </summary>
        public static string ToSourcePath(string source)
        {
            if (source == null)
            {
                return null;
            }

            int separator = source.IndexOf(SourceSeparator);
            return separator < 0 ? source : source.Substring(0, separator);
        }

        /// <summary>
        /// The source the agent knows the item by: "path|size|sha256" for a file allowed by its hash, its source otherwise.
        /// </summary>
        public static string GetFormattedSource(ExclusionItemEx item)
        {
            return item.Type == ObjectKind.FileSha256
                ? item.Source.ToHashExclusionFormat(item.FileSize, item.Sha256Hash)
                : item.Source;
        }

        public static bool IsSameSource(ExclusionItemEx item, ExclusionItemEx other)
        {
            return item != null && other != null && string.Equals(item.Source, other.Source, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True if the list holds an item of the kind for the source's path.
        /// </summary>
        public static bool Contains(ObjectKind kind, string source, IEnumerable<ExclusionItemEx> exclusions)
        {
            string path = ToSourcePath(source);
            return exclusions?.Any(item => item.Type == kind && string.Equals(item.Source, path, StringComparison.OrdinalIgnoreCase)) == true;
        }

        public static bool Contains(this IThreat threat, IEnumerable<ExclusionItemEx> exclusions)
        {
            return threat != null && IsExcluded(threat.Source, threat.GetSha256(), exclusions);
        }

        /// <summary>
        /// True if the list allows the file: by its path, by a folder holding it, or by its hash.
        /// </summary>
        public static bool IsExcluded(string path, string sha256, IEnumerable<ExclusionItemEx> exclusions)
        {
            if (exclusions == null)
            {
                return false;
            }

            foreach (ExclusionItemEx item in exclusions.ToList())
            {
                bool excluded = item.Type switch
                {
                    ObjectKind.File => path != null && string.Equals(item.Source, path, StringComparison.OrdinalIgnoreCase),
                    ObjectKind.Folder => path != null && IsInFolder(path, item.Source),
                    ObjectKind.FileSha256 => !string.IsNullOrEmpty(sha256) && string.Equals(item.Sha256Hash, sha256, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };

                if (excluded)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsInFolder(string path, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            string root = folder.TrimEnd('\\', '/');
            return path.Length > root.Length + 1
                   && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                   && (path[root.Length] == '\\' || path[root.Length] == '/');
        }
    }
}
