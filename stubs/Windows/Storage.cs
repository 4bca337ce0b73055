// Stand-in for the Windows Runtime: Windows.Storage (app data folders, settings, files),
// Windows.Storage.Streams, Windows.Storage.FileProperties, Windows.Networking.BackgroundTransfer and
// the stream extensions (System.IO.WindowsRuntimeStorageExtensions) of the .NET projection.
using System;
using System.Collections;
using System.Collections.Generic;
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
    public enum CreationCollisionOption { ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }

    public enum StorageDeleteOption { Default = 0, PermanentDelete = 1 }

    public sealed class ApplicationData
    {
        static readonly object Gate = new object();
        static string _folder;

        ApplicationData()
        {
            LocalFolder = new StorageFolder(() => Sub("LocalState"));
            LocalCacheFolder = new StorageFolder(() => Sub("LocalCache"));
            LocalSettings = new ApplicationDataContainer(new ApplicationDataContainerSettings());
        }

        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; }
        public StorageFolder LocalCacheFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }

        // The folder that holds the app's data: the host's (Open), else TALDENO_DATA, else ~/.taldeno.
        internal static string Folder
        {
            get
            {
                lock (Gate)
                {
                    if (_folder == null)
                    {
                        var env = Environment.GetEnvironmentVariable("TALDENO_DATA");
                        _folder = Path.GetFullPath(!string.IsNullOrEmpty(env) ? env
                            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".taldeno"));
                        Directory.CreateDirectory(_folder);
                    }
                    return _folder;
                }
            }
        }

        // For the host: points the app data (folders and settings) at another folder, created if missing.
        // The objects stay the same; the settings read the new folder's settings.json.
        internal static void Open(string folder)
        {
            lock (Gate)
            {
                _folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(_folder);
            }
            ((ApplicationDataContainerSettings)Current.LocalSettings.Values).Load();
        }

        static string Sub(string name)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values) { Values = values; }
        public IPropertySet Values { get; }
    }

    // The settings of a container, kept in settings.json of the data folder with each value's type.
    internal sealed class ApplicationDataContainerSettings : IPropertySet
    {
        static readonly Dictionary<string, Func<JsonElement, object>> Readers = new Dictionary<string, Func<JsonElement, object>>
        {
            ["bool"] = e => e.GetBoolean(),
            ["byte"] = e => e.GetByte(),
            ["short"] = e => e.GetInt16(),
            ["ushort"] = e => e.GetUInt16(),
            ["int"] = e => e.GetInt32(),
            ["uint"] = e => e.GetUInt32(),
            ["long"] = e => e.GetInt64(),
            ["ulong"] = e => e.GetUInt64(),
            ["float"] = e => e.GetSingle(),
            ["double"] = e => e.GetDouble(),
            ["char"] = e => e.GetString()[0],
            ["string"] = e => e.GetString(),
            ["guid"] = e => e.GetGuid(),
            ["datetime"] = e => e.GetDateTimeOffset(),
            ["timespan"] = e => TimeSpan.FromTicks(e.GetInt64()),
        };

        readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        string _file;

        // The values (callers hold the lock), loaded on first use from the current data folder.
        Dictionary<string, object> V { get { if (_file == null) Load(); return _values; } }

        internal void Load()
        {
            lock (_values)
            {
                _values.Clear();
                _file = Path.Combine(ApplicationData.Folder, "settings.json");
                if (!File.Exists(_file)) return;
                try
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(_file)))
                        foreach (var p in doc.RootElement.EnumerateObject())
                            _values[p.Name] = Readers[p.Value.GetProperty("type").GetString()](p.Value.GetProperty("value"));
                }
                catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException)
                {
                    _values.Clear();
                }
            }
        }

        static string TypeOf(object value)
        {
            switch (value)
            {
                case bool _: return "bool";
                case byte _: return "byte";
                case short _: return "short";
                case ushort _: return "ushort";
                case int _: return "int";
                case uint _: return "uint";
                case long _: return "long";
                case ulong _: return "ulong";
                case float _: return "float";
                case double _: return "double";
                case char _: return "char";
                case string _: return "string";
                case Guid _: return "guid";
                case DateTimeOffset _: return "datetime";
                case TimeSpan _: return "timespan";
                default: throw new ArgumentException("Data of this type is not supported in settings: " + value.GetType().FullName);
            }
        }

        void Save()
        {
            using (var buffer = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var kv in _values)
                    {
                        w.WriteStartObject(kv.Key);
                        w.WriteString("type", TypeOf(kv.Value));
                        w.WritePropertyName("value");
                        switch (kv.Value)
                        {
                            case bool b: w.WriteBooleanValue(b); break;
                            case string s: w.WriteStringValue(s); break;
                            case char c: w.WriteStringValue(c.ToString()); break;
                            case Guid g: w.WriteStringValue(g); break;
                            case DateTimeOffset d: w.WriteStringValue(d); break;
                            case TimeSpan t: w.WriteNumberValue(t.Ticks); break;
                            case float f: w.WriteNumberValue(f); break;
                            case double d: w.WriteNumberValue(d); break;
                            case ulong u: w.WriteNumberValue(u); break;
                            default: w.WriteNumberValue(Convert.ToInt64(kv.Value)); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                var temp = _file + ".tmp";
                File.WriteAllBytes(temp, buffer.ToArray());
                File.Move(temp, _file, true);
            }
        }

        public object this[string key]
        {
            get { lock (_values) return V.TryGetValue(key, out var value) ? value : null; }
            set
            {
                lock (_values)
                {
                    if (value == null) V.Remove(key);
                    else { TypeOf(value); V[key] = value; }
                    Save();
                }
            }
        }

        public ICollection<string> Keys { get { lock (_values) return V.Keys.ToList(); } }
        public ICollection<object> Values { get { lock (_values) return V.Values.ToList(); } }
        public int Count { get { lock (_values) return V.Count; } }
        public bool IsReadOnly { get { return false; } }

        public void Add(string key, object value)
        {
            lock (_values)
            {
                if (V.ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added: " + key);
                this[key] = value;
            }
        }

        public void Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
        public bool ContainsKey(string key) { lock (_values) return V.ContainsKey(key); }
        public bool TryGetValue(string key, out object value) { lock (_values) return V.TryGetValue(key, out value); }
        public bool Contains(KeyValuePair<string, object> item) { lock (_values) return V.TryGetValue(item.Key, out var v) && Equals(v, item.Value); }

        public bool Remove(string key)
        {
            lock (_values)
            {
                if (!V.Remove(key)) return false;
                Save();
                return true;
            }
        }

        public bool Remove(KeyValuePair<string, object> item) { lock (_values) return Contains(item) && Remove(item.Key); }
        public void Clear() { lock (_values) { V.Clear(); Save(); } }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { lock (_values) ((ICollection<KeyValuePair<string, object>>)V).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (_values) return V.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public interface IStorageFile : IStorageItem { }

    public sealed class StorageFolder : IStorageItem
    {
        readonly Func<string> _path;

        internal StorageFolder(Func<string> path) { _path = path; }

        public string Path { get { return _path(); } }
        public string Name { get { return global::System.IO.Path.GetFileName(Path); } }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(async token =>
            {
                var path = global::System.IO.Path.Combine(Path, desiredName);
                var mode = options == CreationCollisionOption.FailIfExists ? FileMode.CreateNew
                    : options == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate;
                try
                {
                    using (new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                }
                catch (IOException) when (mode == FileMode.CreateNew && File.Exists(path))
                {
                    throw new IOException("Cannot create a file when that file already exists. (" + path + ")", unchecked((int)0x800700B7));
                }
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return AsyncInfo.Run(async token =>
            {
                var path = global::System.IO.Path.Combine(Path, name);
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified. (" + path + ")", path);
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return AsyncInfo.Run<IReadOnlyList<StorageFile>>(async token =>
                Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal).Select(f => new StorageFile(f)).ToList());
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name { get { return global::System.IO.Path.GetFileName(Path); } }

        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            return AsyncInfo.Run(async token =>
            {
                if (!string.Equals(uri.Scheme, "ms-appx", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("The URI is not an ms-appx URI: " + uri, nameof(uri));
                var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                var path = AppFiles.Find(relative);
                if (path == null || !File.Exists(path))
                    throw new FileNotFoundException("The system cannot find the file specified. (" + uri + ")", relative);
                return new StorageFile(path);
            });
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return AsyncInfo.Run(async token => new BasicProperties((ulong)new FileInfo(Path).Length));
        }

        public IAsyncAction DeleteAsync(StorageDeleteOption option)
        {
            return AsyncInfo.Run(async token =>
            {
                if (!File.Exists(Path)) throw new FileNotFoundException("The system cannot find the file specified. (" + Path + ")", Path);
                File.Delete(Path);
            });
        }
    }

    // Files of the app package (AppContext.BaseDirectory), found case-insensitively as on Windows.
    internal static class AppFiles
    {
        internal static string Find(string relative)
        {
            var path = AppContext.BaseDirectory;
            foreach (var part in relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var exact = Path.Combine(path, part);
                if (File.Exists(exact) || Directory.Exists(exact)) { path = exact; continue; }
                if (!Directory.Exists(path)) return null;
                path = Directory.EnumerateFileSystemEntries(path)
                    .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                if (path == null) return null;
            }
            return path;
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size) { Size = size; }
        public ulong Size { get; }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding { Utf8 = 0, Utf16LE = 1, Utf16BE = 2 }
}

namespace Windows.Networking.BackgroundTransfer
{
    public sealed class BackgroundDownloader
    {
        internal static readonly global::System.Net.Http.HttpClient Client = new global::System.Net.Http.HttpClient(
            new global::System.Net.Http.SocketsHttpHandler { AutomaticDecompression = global::System.Net.DecompressionMethods.All })
        { Timeout = Timeout.InfiniteTimeSpan };

        public DownloadOperation CreateDownload(Uri uri, IStorageFile resultFile) { return new DownloadOperation(uri, resultFile); }
    }

    public sealed class DownloadOperation
    {
        readonly Uri _uri;
        readonly IStorageFile _file;

        internal DownloadOperation(Uri uri, IStorageFile file) { _uri = uri; _file = file; }

        public IAsyncOperationWithProgress<DownloadOperation, DownloadOperation> StartAsync()
        {
            return AsyncInfo.RunWithProgress<DownloadOperation, DownloadOperation>(Run);
        }

        // Counted in Host.Pending while in flight; the count drops back on the caller's context, so the
        // host never sees an idle moment between the end of the download and the caller's continuation.
        async Task<DownloadOperation> Run(CancellationToken token)
        {
            Interlocked.Increment(ref Windows.UI.Xaml.Host.Pending);
            try
            {
                await Download(token);
                return this;
            }
            finally
            {
                Interlocked.Decrement(ref Windows.UI.Xaml.Host.Pending);
            }
        }

        async Task Download(CancellationToken token)
        {
            using (var response = await BackgroundDownloader.Client.GetAsync(_uri, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    throw new global::System.Net.Http.HttpRequestException("Download of " + _uri + " failed: " + (int)response.StatusCode + " " + response.ReasonPhrase, null, response.StatusCode);
                using (var file = new FileStream(_file.Path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete, 81920, true))
                    await response.Content.CopyToAsync(file, token).ConfigureAwait(false);
            }
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        // Reads the whole file at once, so reading the stream completes without leaving the caller's thread.
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            try { return Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(windowsRuntimeFile.Path), false)); }
            catch (Exception e) { return Task.FromException<Stream>(e); }
        }

        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            try { return Task.FromResult<Stream>(new FileStream(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete)); }
            catch (Exception e) { return Task.FromException<Stream>(e); }
        }
    }
}
