using System;
using System.Runtime.InteropServices;

namespace MELVINIX.Common.Interop;

/// <summary>
/// advapi32 service control manager calls used by <see cref="Helpers.WindowsServiceHelper"/>.
/// </summary>
internal static class NativeMethods
{
  private const string Advapi32 = "advapi32.dll";

  [Flags]
  public enum ScmAccessRights : uint
  {
    AllAccess = 0xF003F
  }

  [Flags]
  public enum ServiceAccessRights : uint
  {
    AllAccess = 0xF01FF
  }

  public enum ServiceType : uint
  {
    KernelDriver = 0x00000001,
    NoChange = 0xFFFFFFFF
  }

  public enum ServiceStartType : uint
  {
    System = 0x00000001,
    NoChange = 0xFFFFFFFF
  }

  public enum ServiceError : uint
  {
    Normal = 0x00000001,
    NoChange = 0xFFFFFFFF
  }

  public enum ServiceState : uint
  {
    Stopped = 0x00000001,
    StartPending = 0x00000002,
    StopPending = 0x00000003,
    Running = 0x00000004
  }

  [StructLayout(LayoutKind.Sequential)]
  public class ServiceStatus
  {
    public uint dwServiceType;
    public ServiceState dwCurrentState;
    public uint dwControlsAccepted;
    public uint dwWin32ExitCode;
    public uint dwServiceSpecificExitCode;
    public uint dwCheckPoint;
    public uint dwWaitHint;
  }

  [DllImport(Advapi32, EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

  [DllImport(Advapi32, EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess);

  [DllImport(Advapi32, EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
    ServiceAccessRights desiredAccess, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl,
    string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

  [DllImport(Advapi32, EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool ChangeServiceConfig(IntPtr service, ServiceType serviceType, ServiceStartType startType,
    ServiceError errorControl, string binaryPathName, IntPtr loadOrderGroup, IntPtr tagId, IntPtr dependencies,
    IntPtr serviceStartName, IntPtr password, IntPtr displayName);

  [DllImport(Advapi32, EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool StartService(IntPtr service, int numServiceArgs, string[] serviceArgVectors);

  [DllImport(Advapi32, SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool QueryServiceStatus(IntPtr service, [Out] ServiceStatus serviceStatus);

  [DllImport(Advapi32, SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  public static extern bool CloseServiceHandle(IntPtr handle);
}
