using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;

using Taldeno.Extensions;

namespace Taldeno.Util {

	public static class StorageUtils {

		private static BackgroundDownloader bgDownloader = new BackgroundDownloader();
		private static HashSet<string> cachedFiles = new HashSet<string>();
		private static StorageFolder rootFolder = ApplicationData.Current.LocalCacheFolder;

		private static readonly ulong MinFileSizeConsideredValid = 2000;

		public static Uri GetWebFile(Uri uri) {
			// The escaped absolute URI is the cache file name, so one URI always maps to one file
			// and the name holds no path separators.
			var filename = Uri.EscapeDataString(uri.AbsoluteUri);
			if (cachedFiles.Contains(filename)) {
				return new Uri(System.IO.Path.Combine(rootFolder.Path, filename));
			} else {
				CacheWebFile(uri).FireAndForget();
				return uri;
			}
		}

		private static async Task CacheWebFile(Uri uri) {
			var filename = Uri.EscapeDataString(uri.AbsoluteUri);
			StorageFile file;
			try {
				// FailIfExists makes a second request for the same URI throw here, so two downloads
				// never write one file; a file kept from an earlier run is served from then on.
				file = await rootFolder.CreateFileAsync(filename, CreationCollisionOption.FailIfExists);
			}
			catch {
				var existing = await rootFolder.GetFileAsync(filename);
				if ((await existing.GetBasicPropertiesAsync()).Size > MinFileSizeConsideredValid) {
					cachedFiles.Add(filename);
				}
				return;
			}
			try {
				await bgDownloader.CreateDownload(uri, file).StartAsync();
				var props = await file.GetBasicPropertiesAsync();
				// Only files over 2000 bytes are served from cache; smaller results stay on disk
				// but are never returned.
				if (props.Size > MinFileSizeConsideredValid) {
					cachedFiles.Add(filename);
				}
			}
			catch {
				// A failed download leaves no file, so a later request fetches it again.
				await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
			}
		}

		public static async Task ClearCache() {
			var sw = new Stopwatch();
			sw.Start();
			// Clearing the set first stops GetWebFile returning paths to files being deleted.
			cachedFiles.Clear();
			try {
				try {
					var files = await rootFolder.GetFilesAsync();
					await Task.WhenAll(files.Select(async file => {
						await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
						cachedFiles.Remove(file.Name);
					}));
				}
				catch {
				}
			}
			finally {
				sw.Stop();
			}
		}
	}
}
