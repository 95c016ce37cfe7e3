/*
 * Chooses the taskbar icon image from application resources, based on three bound values:
 * connection status, kill-switch flag and account status. The kill switch takes priority, then an
 * OnHold or Suspended account, then the connection state. It returns UnsetValue when fewer than
 * three values arrive or when the first value is not a ConnectionStatus.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using VpnSDK.Enums;

using MediaImageSource = System.Windows.Media.ImageSource;

namespace CyviNor.Converters
{
	public class TaskBarIconSourceConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values == null || values.Length < 3)
			{
				return DependencyProperty.UnsetValue;
			}

			// A missing or non-bool value counts as the kill switch being off.
			var isKillSwitchActive = false;
			if (values[1] is bool isKillSwitchActiveSet)
			{
				isKillSwitchActive = isKillSwitchActiveSet;
			}

			if (isKillSwitchActive)
			{
				return Application.Current.Resources["KillSwitchIcon"] as MediaImageSource;
			}

			// A missing or non-AccountStatus value counts as Active, so it never selects the
			// suspended icon.
			AccountStatus accountStatus = AccountStatus.Active;
			if (values[2] is AccountStatus accountStatusSet)
			{
				accountStatus = accountStatusSet;
				switch (accountStatus)
				{
					case AccountStatus.OnHold:
					case AccountStatus.Suspended:
						return Application.Current.Resources["AccountSuspendedIcon"] as MediaImageSource;

					default:
						// no-op
						break;
				}
			}

			if (values[0] is ConnectionStatus connectionStatus)
			{
				switch (connectionStatus)
				{
					case ConnectionStatus.Connected:
						return Application.Current.Resources["ConnectedIcon"] as MediaImageSource;

					case ConnectionStatus.Connecting:
						return Application.Current.Resources["ConnectingIcon"] as MediaImageSource;

					case ConnectionStatus.Disconnected:
						return Application.Current.Resources["DisconnectedIcon"] as MediaImageSource;

					default:
						// no-op
						break;
				}
				// Any other connection status falls back to the disconnected icon.
				return Application.Current.Resources["DisconnectedIcon"] as MediaImageSource;
			}

			return DependencyProperty.UnsetValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Only one-way binding is supported.
			throw new NotSupportedException();
		}
	}
}
