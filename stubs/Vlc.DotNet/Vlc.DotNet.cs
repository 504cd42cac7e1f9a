// Stand-in for Vlc.DotNet, the .NET wrapper of libVLC, which no registry serves here. libVLC is a
// media engine and is not rebuilt: these classes keep the properties VLCRecorder and VlcPlayerHelper set, and
// play nothing.
using System;

namespace Vlc.DotNet.Core
{
	public class VlcStartupOptions
	{
		public bool ScreenSaverEnabled { get; set; }

		public bool IgnoreConfig { get; set; }

		public void AddOption(string option)
		{
		}
	}

	public static class VlcContext
	{
		public static string LibVlcDllsPath { get; set; }

		public static string LibVlcPluginsPath { get; set; }

		public static readonly VlcStartupOptions StartupOptions = new VlcStartupOptions();

		public static bool IsInitialized { get; private set; }

		public static Version Version
		{
			get { return new Version(0, 0, 0); }
		}

		public static void Initialize()
		{
			IsInitialized = true;
		}

		public static void CloseAll()
		{
			IsInitialized = false;
		}
	}
}

namespace Vlc.DotNet.Core.Medias
{
	public class LocationMedia
	{
		public LocationMedia(string location)
		{
		}

		public void AddOption(string option)
		{
		}
	}
}

namespace Vlc.DotNet.Forms
{
	public class VlcControl : IDisposable
	{
		public bool Visible { get; set; }

		public Core.Medias.LocationMedia Media { get; set; }

		public void Play()
		{
			if (Media == null)
			{
				throw new InvalidOperationException("No media to play");
			}
		}

		public void Stop()
		{
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
