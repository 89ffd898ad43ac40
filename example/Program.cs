// The library's example: "zip ARCHIVE FOLDER" packs the files of FOLDER and its subfolders into
// ARCHIVE; "unzip ARCHIVE FOLDER" extracts ARCHIVE into FOLDER.
using System;
using System.IO;
using Windows.Storage;
using ZipHelperWinRT;

if (args.Length != 3 || (args[0] != "zip" && args[0] != "unzip"))
{
    Console.Error.WriteLine("usage: zip|unzip ARCHIVE FOLDER");
    return 1;
}

string archive = Path.GetFullPath(args[1]);
StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(args[2]);
if (args[0] == "zip")
{
    StorageFolder parent = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(archive));
    StorageFile zipFile = await parent.CreateFileAsync(Path.GetFileName(archive), CreationCollisionOption.ReplaceExisting);
    await ZipHelper.ZipDirectoryAsync(zipFile, folder);
}
else
{
    await ZipHelper.UnZipFileAsync(await StorageFile.GetFileFromPathAsync(archive), folder);
}

return 0;
