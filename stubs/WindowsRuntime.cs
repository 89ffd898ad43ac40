// Stand-in for the Windows Runtime calls that ZipHelper and its callers use: the Windows Runtime
// does not exist off Windows, so these few types do the same work over the real file system.
// It holds only the members that src/ZipHelperWinRT.cs, the example and the tests call.

namespace Windows.Foundation.Metadata
{
    using System;

    public enum MarshalingType { Agile }

    public enum ThreadingModel { Both }

    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version) { }
    }

    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
    }

    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type typeName) { }
    }

    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }
}

namespace Windows.Foundation
{
    using System.Threading.Tasks;

    public interface IAsyncAction
    {
    }

    /// <summary>
    /// The action carries its Task, so awaiting it awaits the work and rethrows its failure.
    /// </summary>
    internal sealed class TaskAsyncAction : IAsyncAction
    {
        internal readonly Task Task;

        internal TaskAsyncAction(Task task)
        {
            Task = task;
        }
    }
}

namespace System
{
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncAction AsAsyncAction(this Task source)
        {
            return new TaskAsyncAction(source);
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((TaskAsyncAction)source).Task.GetAwaiter();
        }
    }
}

namespace Windows.Storage
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public enum CreationCollisionOption { ReplaceExisting }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = StorageFolder.FullPath(path);
        }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.FromResult(new StorageFile(path));
        }

        public Task<Stream> OpenStreamForReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(Path));
        }

        /// <summary>
        /// Opens the file without truncating it: bytes past what the caller writes stay.
        /// </summary>
        public Task<Stream> OpenStreamForWriteAsync()
        {
            return Task.FromResult<Stream>(new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write));
        }
    }

    public sealed class StorageFolder
    {
        private StorageFolder(string path)
        {
            Path = FullPath(path);
        }

        /// <summary>
        /// The full path, with no trailing separator.
        /// </summary>
        public string Path { get; }

        internal static string FullPath(string path)
        {
            return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        }

        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFolder>>(Directory.GetDirectories(Path).Select(p => new StorageFolder(p)).ToList());
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFile>>(Directory.GetFiles(Path).Select(p => new StorageFile(p)).ToList());
        }

        /// <summary>
        /// Returns the folder or file of that name; throws FileNotFoundException when neither exists.
        /// </summary>
        public Task<object> GetItemAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (Directory.Exists(path))
            {
                return Task.FromResult<object>(new StorageFolder(path));
            }

            if (File.Exists(path))
            {
                return Task.FromResult<object>(new StorageFile(path));
            }

            throw new FileNotFoundException("No such file or folder.", path);
        }

        public Task<StorageFolder> GetFolderAsync(string name)
        {
            return Task.FromResult(new StorageFolder(System.IO.Path.Combine(Path, name)));
        }

        /// <summary>
        /// Replaces whatever stands under name with a new empty folder; name may hold subfolders.
        /// </summary>
        public Task<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            string path = Replace(name);
            Directory.CreateDirectory(path);
            return Task.FromResult(new StorageFolder(path));
        }

        /// <summary>
        /// Replaces whatever stands under name with a new empty file.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            string path = Replace(name);
            File.Create(path).Dispose();
            return Task.FromResult(new StorageFile(path));
        }

        private string Replace(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }

            return path;
        }
    }
}
