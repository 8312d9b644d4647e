/*
 * Holds the app's fixed settings, key material and file locations as static members. Most values
 * are constants. SoftwareVersionString is read from the package manager on first use. Init must
 * run at startup to point the document and cache directories at the app's external files folder
 * and to prepare the cache folder.
 */
using System;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace SolvoMex.AndroidCore
{
	internal class Predefine
	{
		public static string _SoftwareVersionString = null;

		/// <summary>
		/// The version is fetched on first read and cached after that. The first read therefore
		/// needs StaticData.MainContextWrapper to return a context.
		/// </summary>
		public static string SoftwareVersionString
		{
			get
			{
				if (_SoftwareVersionString == null)
				{
					_SoftwareVersionString = StaticData.MainContextWrapper.PackageManager.GetPackageInfo(StaticData.MainContextWrapper.PackageName, 0).VersionName;
				}

				return _SoftwareVersionString;
			}
		}

		/// <summary>
		/// StaticData deletes this file whenever the API token is cleared.
		/// </summary>
		public static string ServerLoginTokenFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "session");

		public const string SoftwareAuthor = "calnonor";

		public const string SoftwarePathName = "SolvoMex";

		public const int PLATFORM = 3;

		public const string ModuleDataVersionString = "1.0.0.7";

		public const string ServerRootDomain = "calvalor.com";

		public const string SocketProxyFakeHostSuffix = ".bba.com";

		public const int RemoteSolvoMexScanServerUdpPort = 18099;

		public const string GameCacheCheckSaveFileName = "cache_check.json";

		public const int CacheFileEncryptStartPosition = 64;

		public const string CacheFileEncryptHeader = "SDPE";

		public const string RsaKey = "\r\n-----BEGIN PUBLIC KEY-----\r\nMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC/jJ5GvH+MsZChHL39dcFw1N2H\r\n6y/b8PguAd6vthI3GIeuYOPNiuyGl95OhGI0BJiAYfpE4o37R9BDC80dtexoz3tg\r\nSPjz4C8yqLx83JwyG/ZLXIulB+N9BiOoKOyIThOoj9E9dSrRMxtl5AyDLPctlltm\r\n3Lp30AiKpGX+1fjr5QIDAQAB\r\n-----END PUBLIC KEY-----";

		public const string ServerHttpsKey = "\r\nMIICyjCCAjOgAwIBAgIJAMxJ/lUGf8qwMA0GCSqGSIb3DQEBBQUAMH4xCzAJBgNV\r\nBAYTAkNOMQ4wDAYDVQQIDAVteWtleTEOMAwGA1UEBwwFbXlrZXkxDjAMBgNVBAoM\r\nBW15a2V5MQ4wDAYDVQQLDAVteWtleTEXMBUGA1UEAwwOKi5nYWxzdGFycy5uZXQx\r\nFjAUBgNVBAMMDSouNTkxbW9ndS5jb20wHhcNMTYxMDIxMDgyNDQ5WhcNMjYxMDE5\r\nMDgyNDQ5WjB+MQswCQYDVQQGEwJDTjEOMAwGA1UECAwFbXlrZXkxDjAMBgNVBAcM\r\nBW15a2V5MQ4wDAYDVQQKDAVteWtleTEOMAwGA1UECwwFbXlrZXkxFzAVBgNVBAMM\r\nDiouZ2Fsc3RhcnMubmV0MRYwFAYDVQQDDA0qLjU5MW1vZ3UuY29tMIGfMA0GCSqG\r\nSIb3DQEBAQUAA4GNADCBiQKBgQDihJGs8hVR44lxDU4xVTdOsXidydmm384+uJ6A\r\n0KopLqQz78irSgA7SKTXa4oYgrd0n9jVepgdv/LmO8yDMs4yvvwhGedzHw63oEV/\r\nmlws98C6zO9BKPx68ms8h1vIlllcbx65Z0lgw453KQmNJ9fcan1UtzJPfaW0fevc\r\n/jULTQIDAQABo1AwTjAdBgNVHQ4EFgQUvnpQxIBXgVV/Jc/wfuf7RLJPY+cwHwYD\r\nVR0jBBgwFoAUvnpQxIBXgVV/Jc/wfuf7RLJPY+cwDAYDVR0TBAUwAwEB/zANBgkq\r\nhkiG9w0BAQUFAAOBgQBlGCEvLDdXXt2L0WN2FL/4GGpo4rkH7/gdG9Z1KdYUIjOd\r\ndaVJnVvJCY5fXvOWGkmVQyDl715AUA1rvo+zrJXj7kHiosUt+Ypp64vq3WljMlcb\r\nsLe4cll++mYhL+MaU3dvaEEXqvjUSILVIhW3jcp3Xgi2MAAT3TCUIo43VL84tw==";

		public static string DocumentBaseDirectory = "";

		/// <summary>
		/// Because DocumentBaseDirectory is initialised first and is still empty, Path.Combine
		/// gives the relative path "cache". Init later replaces this with "&lt;external files
		/// dir&gt;/GameCache".
		/// </summary>
		public static string GameCacheBaseDirectory = Path.Combine(DocumentBaseDirectory, "cache");

		public static bool IsUnixOS = true;

		public static bool GlobalIOException = false;

		public static void Init(ContextWrapper conw)
		{
			// GetExternalFilesDir(null) returns the app-specific folder on external storage, so
			// later paths build on a location that changes per device.
			DocumentBaseDirectory = conw.GetExternalFilesDir(null).AbsolutePath;
			GameCacheBaseDirectory = Path.Combine(DocumentBaseDirectory, "GameCache");

			try
			{
				if (!Directory.Exists(GameCacheBaseDirectory))
				{
					Directory.CreateDirectory(GameCacheBaseDirectory);
				}

				// An empty ".nomedia" file tells the Android media scanner to skip this folder. It
				// is written only when it is missing, so calling Init again is harmless.
				if (!File.Exists(Path.Combine(GameCacheBaseDirectory, ".nomedia")))
				{
					File.WriteAllBytes(Path.Combine(GameCacheBaseDirectory, ".nomedia"), new byte[0]);
				}
			}
			catch (Exception e)
			{
				// The flag records the I/O failure for other code to check, and the exception is
				// still rethrown to the caller of Init.
				GlobalIOException = true;
				throw e;
			}
		}
	}
}
