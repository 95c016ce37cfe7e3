/*
 * Reads bootstrapper command-line arguments: one method folds description-named switches into a
 * flags value, and the rest pull NAME=value settings from the same array. Each lookup takes the
 * first argument that, with dashes and slashes trimmed, starts with the name, and returns the text
 * after its '='. The typed getters start from the caller's default and keep it when the value is
 * blank or unparsable, swallowing any exception.
 */
using System;
using System.Linq;
using System.Windows;

namespace Bootstrapper;

public static class CommandLineParser
{
    #region methods

    public static CommandLineArgumentType ParseStringArgumentsToEnum(string[] arguments)
    {
        var commandLineArgs = CommandLineArgumentType.None;

        if (arguments == null)
        {
            return commandLineArgs;
        }

        foreach (var item in arguments)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            // Matching uses the DescriptionAttribute text, ignoring case; an argument that matches
            // no member yields the enum's default value.
            var param = EnumUtility.GetEnumValueFromDescription<CommandLineArgumentType>(item);

            // Results equal to None are ignored, and a repeated switch adds nothing because its
            // flag is already set.
            if (!param.Equals(CommandLineArgumentType.None) && !commandLineArgs.HasFlag(param))
            {
                commandLineArgs |= param;
            }
        }

        return commandLineArgs;
    }

    public static string? GetInstalledDirectory(string[]? args)
    {
        // Unlike GetValue, this prefix test is case-sensitive, so "-installdir=C:\x" is not found
        // and null is returned.
        return args?.FirstOrDefault(arg => arg.Trim('-', '/').StartsWith(ArgInstalledDir))?.Split('=')?.Skip(1)?.FirstOrDefault();
    }

    public static string GetUpdateDriver(string[]? args, string defaultValue)
    {
        string result = defaultValue;

        try
        {
            var driverName = GetValue(args, ArgUpdateDriver);
            if (!string.IsNullOrWhiteSpace(driverName))
            {
                result = driverName;
            }
        }
        catch { }

        return result;
    }

    public static Point GetPosition(string[]? args, Point defaultValue)
    {
        Point result = defaultValue;

        try
        {
            var strPosition = GetValue(args, ArgPosition);

            // Point.Parse expects "x,y", so "/POSITION=100,200" gives (100,200); a malformed value
            // lands in the catch and defaultValue is kept.
            result = Point.Parse(strPosition);
        }
        catch
        {
        }


        return result;
    }

    public static Version GetProductVersion(string[] args, Version defaultValue)
    {
        Version result = defaultValue;

        try
        {
            var strProductVersion = GetValue(args, ProductVersion);
            if (!string.IsNullOrWhiteSpace(strProductVersion))
            {
                if(Version.TryParse(strProductVersion, out var version))
                {
                    result = version;
                }
            }
        }
        catch
        {
        }

        return result;
    }

    public static string GetUpdateId(string[] args, string defaultValue)
    {
        string result = defaultValue;

        try
        {
            var updateId = GetValue(args, ArgUpdateId);
            if (!string.IsNullOrWhiteSpace(updateId))
            {
                result = updateId;
            }
        }
        catch
        {
        }

        return result;
    }

    private static string? GetValue(string[]? args, string argName)
    {
        // Only the segment between the first and second '=' is returned, so "-UPDATEID=a=b" yields
        // "a", and a matching argument with no '=' yields null.
        return args?.FirstOrDefault(arg => arg.Trim('-', '/').StartsWith(argName, StringComparison.OrdinalIgnoreCase))?.Split('=')?.Skip(1)?.FirstOrDefault();
    }
    #endregion

    #region private const's

    private const string ArgInstalledDir = "INSTALLDIR";

    private const string ArgPosition = "POSITION";

    private const string ArgUpdateDriver = "UPDATEDRIVER";

    private const string ArgUpdateId = "UPDATEID";

    private const string ProductVersion = "PRODUCTVERSION";
    #endregion
}
