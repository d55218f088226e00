/*
 * Converts strings to and from gzip-compressed bytes via UTF-8, and to and from Base64 text so
 * that compressed data can be carried inside a string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DraviFen
{
	public class StringCompressor
	{
		public static void CopyTo(Stream src, Stream dest) {
			byte[] bytes = new byte[4096];

			int cnt;

			// Copies in 4096-byte chunks until Read returns 0, which marks the end of the source
			// stream.
			while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0) {
				dest.Write(bytes, 0, cnt);
			}
		}

		public static string ZipToString(string str) {
			var bytes = Zip(str);
			return Convert.ToBase64String (bytes);

		}

		public static string UnzipFromString(string str) {

			var bytes = Convert.FromBase64String (str);

			return Unzip (bytes);
		}



		public static byte[] Zip(string str) {
			var bytes = Encoding.UTF8.GetBytes(str);

			using (var msi = new MemoryStream(bytes))
			using (var mso = new MemoryStream()) {
				using (var gs = new GZipStream(mso, CompressionMode.Compress)) {
					CopyTo(msi, gs);
				}

				// The GZipStream is disposed before ToArray so that its remaining compressed data
				// and footer are written into mso.
				return mso.ToArray();
			}
		}

		public static string Unzip(byte[] bytes) {
			using (var msi = new MemoryStream(bytes))
			using (var mso = new MemoryStream()) {
				using (var gs = new GZipStream(msi, CompressionMode.Decompress)) {
					CopyTo(gs, mso);
				}

				return Encoding.UTF8.GetString(mso.ToArray());
			}
		}





	}
}
