/*
 * Base class for change-notifying objects that keeps property values in a dictionary keyed by the
 * calling member's name, so properties need no backing fields. Set raises PropertyChanged only
 * when the value differs according to EqualityComparer<T>.Default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyviNor.Core
{
	public class BindableProperty : INotifyPropertyChanged
	{
		#region Fields and Constants

		private readonly Dictionary<string, object> _values = new();

		#endregion

		#region Event Handlers

		/// <summary>
		/// Called when the value of a property has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Methods

		// Sets the specified value using the specified propertyName
		protected virtual bool Set<T>(T value, [CallerMemberName] string propertyName = null)
		{
			// The first Set for a name always stores the value and raises the event, even when it
			// equals default. If a stored value is not a T, the cast throws.
			if (_values.TryGetValue(propertyName, out object oldValue) && EqualityComparer<T>.Default.Equals((T)oldValue, value))
			{
				return false;
			}

			_values[propertyName] = value;
			RaisePropertyChanged(propertyName);
			return true;
		}

		/// <summary>
		/// defaultValue is returned when the name has never been set, but it is not stored.
		/// </summary>
		protected virtual T Get<T>([CallerMemberName] string propertyName = null, T defaultValue = default)
		{
			if (_values.TryGetValue(propertyName, out var value) == true)
			{
				return (T)value;
			}
			return defaultValue;
		}

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Every notification goes through here, so an override sees all changes.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			PropertyChanged?.Invoke(this, args);
		}

		#endregion
	}
}
