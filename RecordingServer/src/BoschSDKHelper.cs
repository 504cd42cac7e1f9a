/*
 * Starts and shuts down the Bosch SDK for the whole process. Initializing reports failure as false
 * and logs the exception. Shutting down is skipped when the SDK is not initialized, and its errors
 * are logged only.
 */
using System;

using BoschVideoSdk;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	public class BoschSDKHelper
	{
		public static bool InitBoschSDK()
		{
			try
			{
				Sdk.Initialize();
				Logger.Add("BoschSDKHelper", "InitBoschSDK", "Bosch SDK initialized", LogLevelType.Debug);
			}
			catch (Exception ex)
			{
				Logger.Add("BoschSDKHelper", "InitBoschSDK", ex.ToString(), LogLevelType.Error);

				return false;
			}

			return true;
		}

		public static void DisposeBoschSDK()
		{
			try
			{
				// This check makes shutdown harmless when initialization failed or never ran.
				if (Sdk.IsInitialized)
				{
					Sdk.Shutdown();
				}
			}
			catch (Exception ex)
			{
				Logger.Add("BoschSDKHelper", "DisposeBoschSDK", ex.ToString(), LogLevelType.Error);
			}
		}
	}
}
