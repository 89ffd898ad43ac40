/*
 * Packs a folder tree into a zip file and unpacks a zip file into a folder, for WinRT callers,
 * through two static methods that return IAsyncAction. Packing walks the folders breadth-first and
 * writes every file into a SharpZipLib archive held in memory, then copies the finished bytes over
 * the target file. Unpacking reads the archive with System.IO.Compression, skips entries whose
 * names are rooted or step up with "..", and writes each remaining entry into the folder named by
 * its path, creating that folder if the lookup finds nothing.
 */
namespace ZipHelperWinRT
{
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Foundation.Metadata;
    using Windows.Storage;
    
    /// <summary>
    /// These metadata attributes publish the class as an activatable WinRT runtime class whose
    /// static methods are declared by IZipHelperStatic.
    /// </summary>
    [global::System.Runtime.CompilerServices.SpecialNameAttribute]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::ZipHelperWinRT.IZipHelperStatic), 16777216u)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216u)]
    public sealed class ZipHelper : global::ZipHelperWinRT.IZipHelperClass
    {
        /// <summary>
        /// The Task is wrapped as IAsyncAction so WinRT callers can await it; exceptions from the
        /// helper surface through the returned action.
        /// </summary>
        public static global::Windows.Foundation.IAsyncAction UnZipFileAsync([global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFile zipFile, [global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFolder destinationFolder)
        {
            return UnZipFileHelper(zipFile, destinationFolder).AsAsyncAction();
        }
        
        public static global::Windows.Foundation.IAsyncAction ZipDirectoryAsync([global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFile zipFile, [global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFolder sourceFolder)
        {
            return ZipFolderHelper(zipFile, sourceFolder).AsAsyncAction();
        }
        
        private static async Task ZipFolderHelper(StorageFile zipFile, StorageFolder sourceFolder)
        {
            // This length is cut from the front of each file path: for source C:\Data and file
            // C:\Data\sub\x.txt, the entry name becomes \sub\x.txt, keeping its leading separator.
            int sourcePos = sourceFolder.Path.Length;

            // The whole archive is built here before zipFile is touched, so memory use grows with
            // the compressed size of the tree.
            using (var memStream = new MemoryStream())
            {
                using (var zipStream = new ZipOutputStream(memStream))
                {
                    // SharpZipLib levels run from 0 to 9, so 8 trades speed for size just short of
                    // the maximum.
                    zipStream.SetLevel(8);

                    // The list grows with each folder's subfolders as it is walked, so the files
                    // of sourceFolder and of its subfolders at every depth are packed.
                    var folders = new List<StorageFolder> { sourceFolder };
                    for (int i = 0; i < folders.Count; i++)
                    {
                        StorageFolder folder = folders[i];
                        folders.AddRange(await folder.GetFoldersAsync());
                        foreach (StorageFile file in await folder.GetFilesAsync())
                        {
                            var newEntry = new ZipEntry(file.Path.Substring(sourcePos));
                            // Each entry gets the time of packing, not the source file's own time
                            // stamp.
                            newEntry.DateTime = DateTime.Now;
                            // The entry must be opened before its bytes are copied, because writes
                            // go into the entry opened last.
                            zipStream.PutNextEntry(newEntry);

                            using (var fileStream = await file.OpenStreamForReadAsync())
                            {
                                fileStream.CopyTo(zipStream);
                            }
                        }
                    }
                    // Finish writes the archive's central directory; without it, the memory stream
                    // would not hold a readable zip.
                    zipStream.Finish();

                    // The stream is rewound so the copy starts at the first archive byte.
                    memStream.Seek(0, SeekOrigin.Begin);
                    
                    // The write stream opens zipFile without truncating it, so it is cut first; no
                    // bytes of a larger earlier zipFile stay past the new archive.
                    using (var writestream = await zipFile.OpenStreamForWriteAsync())
                    {
                        writestream.SetLength(0);
                        await memStream.CopyToAsync(writestream);
                    }
                }
            }
        }

        private static async Task UnZipFileHelper(StorageFile zipFile, StorageFolder destinationFolder)
        {
            var stream = await zipFile.OpenStreamForReadAsync();
            // The archive is built without leaveOpen, so disposing it also closes the file stream
            // opened above.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry item in archive.Entries)
                {
                    if (!IsRelativePathWithinFolder(item.FullName))
                    {
                        continue;
                    }

                    await UnzipZipArchiveEntryAsync(item, item.FullName, destinationFolder);
                }
            }
        }
        
        /// <summary>
        /// Names split on either slash are rejected when rooted or when any segment trims to "..",
        /// so "a/ ../b" fails while "a/..b" passes. An empty name returns true.
        /// </summary>
        private static bool IsRelativePathWithinFolder(string entryPath)
        {
            if (string.IsNullOrEmpty(entryPath))
            {
                return true;
            }

            if (Path.IsPathRooted(entryPath))
            {
                return false;
            }

            foreach (string segment in entryPath.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the forward slash counts, the separator used in zip entry names; a name that has
        /// only backslashes is written as a file in the current folder.
        /// </summary>
        private static bool IfPathContainDirectory(string entryPath)
        {
            if (string.IsNullOrEmpty(entryPath))
            {
                return false;
            }

            return entryPath.Contains("/");
        }
        
        /// <summary>
        /// Returns true when any item with that name is found; any exception from the lookup, such
        /// as for a missing name, yields false.
        /// </summary>
        private static async Task<bool> IfFolderExistsAsync(StorageFolder storageFolder, string subFolderName)
        {
            try
            {
                return (await storageFolder.GetItemAsync(subFolderName)) != null;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// For "docs/a.txt", the directory part "docs" is found or created, and the method calls
        /// itself with "a.txt" and that folder; with no slash left, the file is written. For
        /// "docs/", the file name is empty, so only the folder is made.
        /// </summary>
        private static async Task UnzipZipArchiveEntryAsync(ZipArchiveEntry entry, string filePath, StorageFolder unzipFolder)
        {
            if (IfPathContainDirectory(filePath))
            {
                string directoryPath = Path.GetDirectoryName(filePath);
                StorageFolder targetFolder;
                if (!(await IfFolderExistsAsync(unzipFolder, directoryPath)))
                {
                    // ReplaceExisting is reached only after the lookup has reported no item by
                    // this name.
                    targetFolder = await unzipFolder.CreateFolderAsync(directoryPath, CreationCollisionOption.ReplaceExisting);
                }
                else
                {
                    targetFolder = await unzipFolder.GetFolderAsync(directoryPath);
                }

                string fileName = Path.GetFileName(filePath);
                if (!string.IsNullOrEmpty(fileName))
                {
                    await UnzipZipArchiveEntryAsync(entry, fileName, targetFolder);
                }

                return;
            }   

            using (Stream stream = entry.Open())
            {
                // The file is named from entry.Name, not from filePath, so the filePath passed to
                // the recursive call only steers the slash test.
                StorageFile unzipStorageFile = await unzipFolder.CreateFileAsync(entry.Name, CreationCollisionOption.ReplaceExisting);
                using (var outputStream = await unzipStorageFile.OpenStreamForWriteAsync())
                {
                    stream.CopyTo(outputStream);
                }
            }
        }
    }
    
    /// <summary>
    /// Lists the two static methods that WinRT exposes for ZipHelper; the class's public statics
    /// provide them.
    /// </summary>
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::ZipHelperWinRT.ZipHelper))]
    [Windows.Foundation.Metadata.GuidAttribute(3141490870u, 17751, 20908, 88, 130, 72, 5, 226, 126, 143, 250)]
    [Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    internal interface IZipHelperStatic
    {
        global::Windows.Foundation.IAsyncAction UnZipFileAsync([global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFile zipFile, [global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFolder destinationFolder);
        global::Windows.Foundation.IAsyncAction ZipDirectoryAsync([global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFile zipFile, [global::System.Runtime.InteropServices.InAttribute()] global::Windows.Storage.StorageFolder sourceFolder);
    }

    /// <summary>
    /// This instance interface is empty because ZipHelper exposes no instance members.
    /// </summary>
    [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::ZipHelperWinRT.ZipHelper))]
    [Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    internal interface IZipHelperClass
    {
    }
}
