// Stand-in for WixSharp's extension methods: Session.Property for custom actions and the array helpers the package builder calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace WixSharp
{
    public static class Extensions
    {
        /// <summary>
        /// Reads a property in a custom action: the session property when the action runs immediate,
        /// the CustomActionData entry when it runs deferred (where the session properties are not readable).
        /// </summary>
        public static string Property(this Session session, string name)
        {
            if (session.GetMode(InstallRunMode.Scheduled) || session.GetMode(InstallRunMode.Rollback) || session.GetMode(InstallRunMode.Commit))
            {
                return session.CustomActionData.ContainsKey(name) ? session.CustomActionData[name] : string.Empty;
            }

            return session[name];
        }

        public static T[] Combine<T>(this T[] items, T[] other)
        {
            return (items ?? new T[0]).Concat(other ?? new T[0]).ToArray();
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// The WiX toolset stops on a source or payload file that does not exist, naming it.
        /// </summary>
        internal static void RequireFile(this string path)
        {
            if (!System.IO.File.Exists(path.ToHostPath()))
            {
                throw new FileNotFoundException($"The system cannot find the file '{path}'.", path);
            }
        }

        /// <summary>
        /// The builder writes Windows paths; on another build host the separators are turned into the host's.
        /// </summary>
        internal static string ToHostPath(this string path)
        {
            return path == null || Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
