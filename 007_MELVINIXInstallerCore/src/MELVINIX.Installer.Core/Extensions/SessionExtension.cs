/*
 * Sends text to a Windows Installer session as an ActionData message, carried in field 1 of a
 * single-field record that is disposed after the call.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace MELVINIX.Installer.Core.Extensions
{
    internal static class SessionExtension
    {
        public static void AddMessage(this Session session, string message)
        {
            using (Record record = new Record(1))
            {                
                record[1] = message;
                session.Message(InstallMessage.ActionData, record);
            }
        }
    }
}
