/*
 * Computes the MD5 digest of a file's contents and returns it as Base64 text.
 */
using System;

namespace Obvirio.Telvivex.SmrtSync
{
	using System.Security.Cryptography;
	using System.IO;
	using Util;
	using OutlookSupport;
	using Office = Microsoft.Office.Interop.Outlook;

	class AttachmentSupport
	{
		private readonly ILogger log = LogManager.Create(typeof(AttachmentSupport));

		private ILogger Log
		{
			get { return log; }
		}

		/// <summary>
		/// The 16-byte MD5 digest becomes a 24-character Base64 string ending in "==". On an
		/// IOException it logs and returns an empty string. Other exceptions propagate.
		/// </summary>
		internal String GetFileChecksum(String filePath)
		{
			try
			{
				using (FileStream fs = File.OpenRead(filePath))
				{
					MD5 md5 = MD5.Create();
					byte[] chkSum = md5.ComputeHash(fs);
					return Convert.ToBase64String(chkSum);
				}
			}
			catch (IOException ex)
			{
				Log.Critical("Failed to get checksum: path='{0}'", ex, filePath);
				return "";
			}
		}
	}
}
