// Stand-in for the Bosch video SDK, a device SDK that no registry serves. It is not rebuilt: it
// keeps the state that BoschSDKHelper and BoschRecorder drive and records nothing.
using System;

namespace BoschVideoSdk
{
	public static class Sdk
	{
		public static bool IsInitialized { get; private set; }

		public static void Initialize()
		{
			IsInitialized = true;
		}

		public static void Shutdown()
		{
			IsInitialized = false;
		}
	}

	public class StreamRecorder : IDisposable
	{
		public StreamRecorder(string address, string username, string password)
		{
		}

		public void Start(int streamIndex, bool enableAudio, string fileName)
		{
			if (!Sdk.IsInitialized)
			{
				throw new InvalidOperationException("SDK not initialized");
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
