using System;
using System.ComponentModel;

namespace CyviNor.Enums;

/// <summary>
/// Represents the different ways to initiate a connection. 
/// This enumeration can be used to differentiate between various connection triggers, such as: 
/// user-initiated actions (clicking, shortcuts), 
/// or system-initiated (e.g., application startup).
/// </summary>
[Flags]
public enum ConnectActionType
{
    /// <summary>
    /// Connection triggered from the server list.
    /// This typically indicates exposed Connect button in the list of servers provided.
    /// </summary>
    [Description("Server List")]
    ServerList = 1 << 0,

    /// <summary>
    /// Connection not initiated from a specific server.
    /// That is, usually initiated from Home or Map screen from Connect/Disconnect button.
    /// </summary>
    [Description("All Screens Button")]
    AllScreensButton = 1 << 1,

    /// <summary>
    /// Connection initiated from Fast Connect view.
    /// </summary>
    [Description("Fast Connect View")]
    FastConnect = 1 << 2,

    /// <summary>
    /// Connection automatically initiated on application startup.
    /// </summary>
    [Description("On Startup")]
    OnStartup = 1 << 3,

    /// <summary>
    /// Connection triggered by a keyboard shortcut.
    /// </summary>
    [Description("Keyboard Shortcut")]
    KeyboardShortcut = 1 << 4,

    /// <summary>
    /// Connection automatically initiated by Autosecure feature.
    /// </summary>
    [Description("Autosecure")]
    Autosecure = 1 << 5,

    /// <summary>
    /// Connection initiated from the map view.
    /// </summary>
    [Description("Map")]
    Map = 1 << 6,

    /// <summary>
    /// Connection initiated through Double Hop.
    /// </summary>
    [Description("Double Hop")]
    DoubleHop = 1 << 7,

    /// <summary>
    /// Connection initiated through Dedicated IP.
    /// </summary>
    [Description("Dedicated IP")]
    DedicatedIp = 1 << 8
}
