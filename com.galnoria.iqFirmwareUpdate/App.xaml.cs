/*
 * Reads the process command line at startup into static configuration values (preferred serial
 * port, emulation, and whether all firmware versions are listed), then continues normal WPF
 * startup. Any exception that reaches the app domain unhandled is shown in an error box, and the
 * process then exits with code -1.
 */
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;

using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.IO.Ports;
using System.Windows;

namespace com.galnoria.iqFirmwareUpdate
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			// Registered before parsing, so everything later in startup is covered.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			var args = System.Environment.GetCommandLineArgs();

			var rootCommand = new RootCommand("")
			{
				new Option<uint>(
					"--serial-port",
				() => 0,
					"Serial port number"
				),

				new Option<bool>(
					"--emulation",
				() => false,
					"Activate emulation"
				),

				new Option<bool>(
					"--show-all-versions",
				() => false,
					"Show all firmware versions"
				)
			};

			rootCommand.Description = "Firmware update";

			// Handler parameters bind to options by matching names, for example serialPort to
			// --serial-port. An absent option falls back to its default, so omitting --serial-port
			// stores port 0.
			rootCommand.Handler = CommandHandler.Create<uint, bool, bool>((serialPort, emulation, showAllVersions) =>
			{
				Console.WriteLine($"The value for --serial-port is: {serialPort}");
				SerialConfiguration.PreferableSelectedPort = (int)serialPort;
				GadgetConnectionConfiguration.IsEmulation = emulation;
				GadgetConnectionConfiguration.ShowAllFwVersions = showAllVersions;
			});

			// Runs the handler synchronously, so the static configuration is set before
			// base.OnStartup raises Startup.
			rootCommand.Invoke(args);

			base.OnStartup(e);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			Exception exception = args.ExceptionObject as Exception ?? new Exception("Application crashed with empty exception");

			string errorMsg = exception.Message;
			// When StackTrace is null, the ?. yields null, which is not equal to -1, so the inner
			// branch is taken whenever an inner exception exists.
			if (exception.StackTrace?.IndexOf("ProgressAsBackgroundWorker") != -1 && exception.InnerException != null)
			{
				errorMsg += "\r\n" + exception.InnerException.StackTrace;
			}
			else
			{
				errorMsg += "\r\n" + exception.StackTrace;
			}

			// Marshals the box onto the UI thread, because this handler can fire on any thread.
			Application.Current.Dispatcher.Invoke(() =>
			{
				MessageBox.Show(MainWindow, errorMsg, "Unhandled exception", MessageBoxButton.OK, MessageBoxImage.Error);
			});

			Environment.Exit(-1);
		}
	}
}
