// Stand-in for the Windows Runtime: Windows.Storage (the app's data folder with its settings and files,
// and the app package's files), Windows.Storage.Streams, Windows.Storage.FileProperties,
// Windows.Networking.BackgroundTransfer and the stream extensions of the .NET projection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting = 1, FailIfExists = 2 }

    public enum StorageDeleteOption { PermanentDelete = 1 }

    public sealed class ApplicationData
    {
        static string _folder;

        ApplicationData()
        {
            LocalFolder = new StorageFolder(() => Sub("LocalState"));
            LocalCacheFolder = new StorageFolder(() => Sub("LocalCache"));
        }

        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; }
        public StorageFolder LocalCacheFolder { get; }
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();

        // The folder of the app's data: the one the host opened, else TALDENO_DATA, else ~/.taldeno.
        internal static string Folder
        {
            get
            {
                if (_folder == null) Open(Environment.GetEnvironmentVariable("TALDENO_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".taldeno"));
                return _folder;
            }
        }

        // For the host: the same objects read and write another folder from now on.
        internal static void Open(string folder)
        {
            _folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(_folder);
            ((StoredValues)Current.LocalSettings.Values).Load();
        }

        static string Sub(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
        }
    }

    public sealed class ApplicationDataContainer
    {
        public IPropertySet Values { get; } = new StoredValues();
    }

    // The settings, kept in settings.json of the data folder with each value's type, so that a value
    // comes back as what it was stored as.
    internal sealed class StoredValues : Dictionary<string, object>, IPropertySet
    {
        static string FilePath { get { return Path.Combine(ApplicationData.Folder, "settings.json"); } }

        object IDictionary<string, object>.this[string key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set
            {
                this[key] = value;
                // Every set rewrites the whole file. Each value is stored as its type name and
                // invariant text, so only types that Convert.ChangeType can rebuild from text come
                // back on Load.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this.ToDictionary(p => p.Key, p => new[] { p.Value.GetType().FullName, Convert.ToString(p.Value, CultureInfo.InvariantCulture) })));
            }
        }

        internal void Load()
        {
            Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var p in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)))
                this[p.Key] = Convert.ChangeType(p.Value[1], Type.GetType(p.Value[0]), CultureInfo.InvariantCulture);
        }
    }

    public interface IStorageFile
    {
        string Path { get; }
    }

    public sealed class StorageFolder
    {
        readonly Func<string> _path;

        internal StorageFolder(Func<string> path) { _path = path; }

        public string Path { get { return _path(); } }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var path = global::System.IO.Path.Combine(Path, desiredName);
            return AsyncInfo.Run(async token =>
            {
                File.Open(path, options == CreationCollisionOption.FailIfExists ? FileMode.CreateNew : FileMode.Create).Dispose();
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            var path = global::System.IO.Path.Combine(Path, name);
            return AsyncInfo.Run(async token => File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException(path));
        }

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return AsyncInfo.Run<IReadOnlyList<StorageFile>>(async token => Directory.GetFiles(Path).Select(f => new StorageFile(f)).ToList());
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name { get { return global::System.IO.Path.GetFileName(Path); } }

        // ms-appx:/// names a file of the app package, the folder the program runs from.
        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            // Ignores the scheme and host and takes only the path, relative to the program folder,
            // where Windows accepts only app package URIs.
            var path = global::System.IO.Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.TrimStart('/'));
            return AsyncInfo.Run(async token => File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException(uri.ToString()));
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return AsyncInfo.Run(async token => new BasicProperties { Size = (ulong)new FileInfo(Path).Length });
        }

        public IAsyncAction DeleteAsync(StorageDeleteOption option)
        {
            return AsyncInfo.Run(async token => File.Delete(Path));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        public ulong Size { get; internal set; }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding { Utf8 = 0 }
}

namespace Windows.Networking.BackgroundTransfer
{
    public sealed class BackgroundDownloader
    {
        public DownloadOperation CreateDownload(Uri uri, IStorageFile resultFile) { return new DownloadOperation(uri, resultFile); }
    }

    public sealed class DownloadOperation
    {
        static readonly global::System.Net.Http.HttpClient Client = new global::System.Net.Http.HttpClient();
        readonly Uri _uri;
        readonly IStorageFile _file;

        internal DownloadOperation(Uri uri, IStorageFile file) { _uri = uri; _file = file; }

        public IAsyncOperationWithProgress<DownloadOperation, DownloadOperation> StartAsync()
        {
            return AsyncInfo.RunWithProgress<DownloadOperation, DownloadOperation>(async token =>
            {
                // Counted as work in flight, so the host is not idle while it downloads.
                Interlocked.Increment(ref Windows.UI.Xaml.Host.Pending);
                try
                {
                    // Fetches the whole body into memory in one request and reports no progress,
                    // unlike a Windows background transfer.
                    var bytes = await Client.GetByteArrayAsync(_uri, token);
                    await File.WriteAllBytesAsync(_file.Path, bytes, token);
                    return this;
                }
                finally
                {
                    Interlocked.Decrement(ref Windows.UI.Xaml.Host.Pending);
                }
            });
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            // Reads the whole file into memory up front, where the .NET projection gives a stream
            // over the file itself.
            return Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(windowsRuntimeFile.Path)));
        }

        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(File.Open(windowsRuntimeFile.Path, FileMode.OpenOrCreate));
        }
    }
}
