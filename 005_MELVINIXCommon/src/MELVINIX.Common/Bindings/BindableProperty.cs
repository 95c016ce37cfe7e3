/*
 * Keeps property values in a dictionary keyed by the calling member's name, so derived classes can
 * back properties with Get and Set and notify listeners only when a value really changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MELVINIX.Common.Bindings
{
	public class BindableProperty : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;
		private readonly Dictionary<string, object> _values = new();
		
		protected virtual bool Set<T>(T value, [CallerMemberName] string? propertyName = null)
		{
			// A name that was never set counts as a change, so the first Set always raises
			// PropertyChanged, even with a default value.
			if (_values.TryGetValue(propertyName, out var current)
				&& EqualityComparer<T>.Default.Equals((T)current, value))
				return false;

			_values[propertyName] = value;
			RaisePropertyChanged(propertyName);
			return true;
		}

		protected virtual T? Get<T>([CallerMemberName] string? propertyName = null, T? defaultValue = default)
		{
			// Names that were never set yield defaultValue, while a stored null comes back as
			// null.
			if (_values.TryGetValue(propertyName, out var value))
			{
				return (T?)value;
			}
			return defaultValue;
		}

		protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
		{
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			PropertyChanged?.Invoke(this, args);
		}
	}
}
