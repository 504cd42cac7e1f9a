/*
 * Points the VLC library at its installed DLL and plugin folders, sets global startup options and
 * initializes the library context. InitVlcPlayer reports success as a bool and logs any exception.
 * DisposeVlcPlayer closes the context only if it was initialized.
 */
using System;
using Microsoft.Win32;

using Vlc.DotNet.Core;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	public class VlcPlayerHelper
	{
		public static bool InitVlcPlayer()
		{
			try
			{
				RegistryKey environmentKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
				// This reads the machine-wide environment value. If the value is missing, the
				// Equals call below throws and the method returns false.
				string processorArchitecture = (string)environmentKey.GetValue("PROCESSOR_ARCHITECTURE");
				environmentKey.Close();
				// On any architecture other than x86, the Program Files (x86) folder is used.
				if (processorArchitecture.Equals("x86"))
				{
					VlcContext.LibVlcDllsPath = "C:\\Program Files\\VideoLAN\\VLC\\";
					VlcContext.LibVlcPluginsPath = "C:\\Program Files\\VideoLAN\\VLC\\plugins\\";
				}
				else
				{
					VlcContext.LibVlcDllsPath = "C:\\Program Files (x86)\\VideoLAN\\VLC\\";
					VlcContext.LibVlcPluginsPath = "C:\\Program Files (x86)\\VideoLAN\\VLC\\plugins\\";
				}

				
				VlcContext.StartupOptions.ScreenSaverEnabled = false;
				VlcContext.StartupOptions.IgnoreConfig = true;
				// These set 500 ms RTSP caching, RTSP over TCP, reconnecting HTTP, and stream
				// output kept alive across repeats.
				VlcContext.StartupOptions.AddOption("--rtsp-caching=500");
				VlcContext.StartupOptions.AddOption("--realrtsp-caching=500");
				VlcContext.StartupOptions.AddOption("--no-snapshot-preview");
				VlcContext.StartupOptions.AddOption("--no-video-title");
				VlcContext.StartupOptions.AddOption("--rtsp-session-timeout=99999");
				VlcContext.StartupOptions.AddOption("--sout-keep");
				VlcContext.StartupOptions.AddOption("--loop");
				VlcContext.StartupOptions.AddOption("--repeat");
				VlcContext.StartupOptions.AddOption("--http-reconnect");
				VlcContext.StartupOptions.AddOption("--rtsp-tcp");
				// The paths and options are set before Initialize so that they apply to the new
				// context.
				VlcContext.Initialize();
				Version version = VlcContext.Version;
				Logger.Add("VlcPlayerHelper", "InitVlcPlayer", string.Format("VLC-Player Version: {0}.{1}.{2}", version.Major, version.Minor, version.Build), LogLevelType.Debug);
			}
			catch (Exception ex)
			{
				Logger.Add("VlcPlayerHelper", "InitVlcPlayer", ex.ToString(), LogLevelType.Error);

				return false;
			}

			return true;
		}

		public static void DisposeVlcPlayer()
		{
			try
			{
				// The guard makes this a no-op when initialization never succeeded.
				if (VlcContext.IsInitialized)
				{
					VlcContext.CloseAll();
				}
			}
			catch (Exception ex)
			{
				Logger.Add("VlcPlayerHelper", "DisposeVlcPlayer", ex.ToString(), LogLevelType.Error);
			}
		}

	}
}
