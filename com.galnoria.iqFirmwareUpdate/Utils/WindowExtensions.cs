using System;
using System.Windows;

namespace iqFirmwareUpdate.Utils
{
	public static class WindowExtensions
	{
		/// <summary>
		/// Runs the action; when it throws, shows errorMessage and the exception's message in a
		/// message box owned by the window.
		/// </summary>
		public static void UIAction(this Window window, string errorMessage, Action action)
		{
			try
			{
				action();
			}
			catch (Exception exception)
			{
				MessageBox.Show(window, errorMessage + ": " + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
