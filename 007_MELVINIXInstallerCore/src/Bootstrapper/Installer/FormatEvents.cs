/*
 * Extension methods turn WiX bootstrapper event arguments into one-line log text, with one
 * overload per event type. The compiler picks the overload from the argument's static type. Each
 * overload writes the caller's header, then Name=value pairs separated by semicolons, with enums
 * and numbers rendered through interpolation. Nothing is stored between calls, so the overloads
 * can be used in any order.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Bootstrapper.Installer
{
  public static class FormatEvent
  {
    /// <summary>
    /// The header is prepended as given, with no separator, so a caller that wants one must end the
    /// header with it. A null string property concatenates as empty text.
    /// </summary>
    public static String Format(this ResolveSourceEventArgs args, String header) {
      return header +
        "DownloadSource=" + args.DownloadSource + ";" +
        "LocalSource=" + args.LocalSource + ";" +
        "PackageOrContainerId=" + args.PackageOrContainerId + ";" +
        "PayloadId=" + args.PayloadId + ";" +
        $"Result={args.Result}";
    }

    public static String Format(this ExecutePackageBeginEventArgs args, String header) {
      return header +
        "PackageId=" + args.PackageId + ";" +
        $"Result={args.Result};" +
        $"ShouldExecute={args.ShouldExecute};";
    }

    public static String Format(this ExecuteProgressEventArgs args, String header) {
      return header +
        "PackageId=" + args.PackageId + ";" +
        $"Result={args.Result};" +
        $"ProgressPercentage={args.ProgressPercentage};" +
        $"OverallPercentage={args.OverallPercentage};";
    }

    /// <summary>
    /// Putting the header inside the interpolated string gives the same text as concatenating it in
    /// front.
    /// </summary>
    public static String Format(this ExecuteMsiMessageEventArgs args, String header) {
      return $"{header}DisplayParameters={args.DisplayParameters};" +
        "Message=" + args.Message + ";" +
        $"MessageType={args.MessageType};" +
        "PackageId=" + args.PackageId + ";" +
        "Data=" + String.Join(",", args.Data) + ";" +
        $"Result={args.Result}";
    }

    public static String Format(this ErrorEventArgs args, String header) {
      return $"{header}ErrorCode={args.ErrorCode};" +
        "ErrorMessage=" + args.ErrorMessage + ";" +
        $"ErrorType={args.ErrorType};" +
        "PackageId=" + args.PackageId + ";" +
        $"UIHint={args.UIHint};" +
        "Data=" + String.Join(",", args.Data) + ";" +
        $"Result={args.Result}";
    }

    public static String Format(this ApplyCompleteEventArgs args, String header) {
      return $"{header}Restart={args.Restart};" +
        $"Result={args.Result};" +
        $"Status={args.Status};";
    }

    public static String Format(this DetectPackageCompleteEventArgs args, String header) {
      return header +
        "PackageId=" + args.PackageId + ";" +
        $"State={args.State};" +
        $"Status={args.Status};";
    }

    /// <summary>
    /// Only Status is written here, so the log line is the header followed by the status and a
    /// trailing semicolon.
    /// </summary>
    public static String Format(this PlanCompleteEventArgs args, String header) {
      return $"{header}Status={args.Status};";
    }

    public static String Format(this DetectBeginEventArgs args, String header) {
      return $"{header}Installed={args.Installed};" +
        $"PackageCount={args.PackageCount};" +
        $"Result={args.Result};";
    }

    public static String Format(this DetectRelatedBundleEventArgs args, String header) {
      return header +
        ";BundleTag=" + args.BundleTag + ";" +
        $"Operation={args.Operation};" +
        $"PerMachine={args.PerMachine};" +
        "ProductCode=" + args.ProductCode + ";" +
        $"RelationType={args.RelationType};" +
        $"Result={args.Result};" +
        $"Version={args.Version};";
    }
  }
}
