// Stand-in for Prism 8's dialog contracts (Prism.Services.Dialogs): IDialogService, IDialogAware, IDialogParameters, IDialogResult, ButtonResult.
using System;
using System.Collections.Generic;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }

    public interface IDialogParameters
    {
        int Count { get; }

        IEnumerable<string> Keys { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }

    /// <summary>
    /// Implemented by a dialog's view model; the dialog closes when it raises RequestClose and CanCloseDialog agrees.
    /// </summary>
    public interface IDialogAware
    {
        event Action<IDialogResult> RequestClose;

        string Title { get; }

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        /// <summary>
        /// Shows the dialog registered under name without blocking; callback gets the result when it closes.
        /// </summary>
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        /// <summary>
        /// Shows the dialog registered under name modally; callback gets the result before this returns.
        /// </summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }
}
