namespace CyviNor.Services.Dialogs
{
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using CyviNor.Common.Utils;

    /// <summary>
    /// Base control for dialog views.
    /// </summary>
    public class DialogControl : UserControl
    {
        /// <summary>
        /// When the control is hosted in a dialog window, the window is centered on its owner
        /// and its height is sized to the content.
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            try
            {
                // Only a window that holds this control as its direct content is adjusted. Under
                // any other parent nothing changes.
                if (this.Parent is Window window)
                {
                    // This runs on every render, so these settings are applied again on each
                    // redraw and replace any values set earlier.
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    window.SizeToContent = SizeToContent.Height;
                }
            }
            catch
            {
                //ignore, typically unit test issues. Set wont occur and often parent will be null when testing.
            }
        }

        /// <summary>
        /// Creates the automation peer for the control.
        /// </summary>
        /// <returns></returns>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new CustomUserControlAutomationPeer(this, string.Empty);
        }
    }
}
