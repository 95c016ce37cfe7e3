using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows.Controls;
using UILib.Utils;

namespace CyviNor.Extensions;

public static class PassswordBoxExtension
{
    /// <summary>
    /// Gets the caret position within a PasswordBox's password text.
    /// </summary>
    /// <param name="passwordBox">The PasswordBox instance.</param>
    /// <returns>The caret position (character index) in the password text, or 0 if unavailable.</returns>
    public static int GetCaretPosition(this PasswordBox passwordBox)
    {
        // Only a null box throws. Every other failure below returns 0.
        if (passwordBox == null)
        {
            throw new ArgumentNullException(nameof(passwordBox));
        }

        // Reads non-public WPF members by name. If any is missing or shaped differently, the
        // result is 0 instead of an exception.
        try
        {
            // Navigate the internal structure to get the caret position
            var selection = passwordBox.GetPropertyValue("Selection");
            if (selection == null)
            {
                return 0;
            }

            var textSegments = selection.GetFieldValue("_textSegments") as IEnumerable;
            if (textSegments == null)
            {
                return 0;
            }

            // Get the first text segment (typically there's only one for passwords)
            var firstSegment = textSegments.Cast<object>().FirstOrDefault();
            if (firstSegment == null)
            {
                return 0;
            }

            // The Offset of the first segment's start is taken as the caret index.
            var start = firstSegment.GetPropertyValue("Start");
            if (start == null)
            {
                return 0;
            }

            var offset = start.GetPropertyValue("Offset");
            return offset == null ? 0 : (int)offset;
        }
        catch (Exception)
        {
            return 0; // Default to beginning on error
        }
    }

    /// <summary>
    /// Sets the caret position within a PasswordBox's password text.
    /// </summary>
    /// <param name="passwordBox">The PasswordBox instance.</param>
    /// <param name="position">The caret position (character index) to set.</param>
    public static void SetCaretPosition(this PasswordBox passwordBox, int position)
    {
        // Invokes the non-public Select with (position, 0), a zero-length selection at position.
        // If the method is not found, nothing happens, but exceptions thrown by Invoke still
        // propagate.
        passwordBox
            .GetType()
            .GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Instance)?
            .Invoke(passwordBox, new object[] { position, 0 });
    }
}
