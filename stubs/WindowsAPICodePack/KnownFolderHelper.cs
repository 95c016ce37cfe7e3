// Stand-in for WindowsAPICodePack's KnownFolderHelper: the Apps folder (FOLDERID_AppsFolder) as the Start menu's program shortcuts.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public static class KnownFolderHelper
    {
        private static readonly Guid _appsFolderId = new Guid("1e87508d-89c2-42f0-8a7e-645a0f50ca58");

        // Each .lnk under the all-users and the current user's Start menu Programs folders; like the Apps folder's
        // items they are no file system objects, so callers read their System.Link.TargetParsingPath.
        public static IReadOnlyList<ShellObject> FromKnownFolderId(Guid knownFolderId)
        {
            if (knownFolderId != _appsFolderId)
            {
                throw new ArgumentException($"Known folder {knownFolderId:B} is not available.", nameof(knownFolderId));
            }

            List<ShellObject> items = new List<ShellObject>();
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs })
            {
                string path = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    continue;
                }

                foreach (string link in Directory.EnumerateFiles(path, "*.lnk", SearchOption.AllDirectories))
                {
                    items.Add(new ShellObject(link, false));
                }
            }

            return items;
        }
    }
}
