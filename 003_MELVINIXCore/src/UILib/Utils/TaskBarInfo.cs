using UILib.Utils.Interop.Enums;

namespace UILib.Utils
{
    /// <summary>
    /// Where the Windows task bar stands.
    /// </summary>
    public class TaskBarInfo
    {
        public TaskBarAlignment Alignment { get; set; }
    }
}
