// Stand-in for WixSharp.CommonTasks.Tasks: reads a product version from a built file's version resource.
using System;
using System.Diagnostics;

namespace WixSharp.CommonTasks
{
    public static class Tasks
    {
        public static Version GetVersionFromFile(string file)
        {
            var info = FileVersionInfo.GetVersionInfo(System.IO.Path.GetFullPath(file.ToHostPath()));
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        public static Project SetVersionFromFile(Project project, string file)
        {
            project.Version = GetVersionFromFile(file);
            return project;
        }
    }
}
