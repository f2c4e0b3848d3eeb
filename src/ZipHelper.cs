/*
 * Extracts a zip archive into a folder and offers two static folder helpers. UnZipFile does not
 * throw. An entry that would leave the folder, a directory entry carrying data, or an archive that
 * cannot be opened stops extraction and sets lastError. A single file that fails is recorded and
 * the loop continues. Callers test lastError for null after awaiting.
 */
using System;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace zalraLio
{
    class ZipHelper
    {
        /// <summary>
        /// Null until a failure; holds only the most recent message when several files fail.
        /// </summary>
        public string lastError;
        public async Task UnZipFile(string sourceFile, string destinationDirectoryFullPath, ProgressBar progress = null)
        {
            try
            {
                using (FileStream fs = File.OpenRead(sourceFile))
                {
                    var source = new ZipArchive(fs, ZipArchiveMode.Read);
                    if (progress != null)
                        progress.Value = 0;
                    string destinationRoot = Path.GetFullPath(destinationDirectoryFullPath);
                    if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        destinationRoot += Path.DirectorySeparatorChar;
                    int count = 0;
                    foreach (ZipArchiveEntry entry in source.Entries)
                    {
                        count++;
                        // Entry names are resolved against the destination and must stay under it.
                        // For example, "..\x.txt" resolves outside and ends the whole extraction.
                        string destinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, entry.FullName));
                        if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("File is extracting to outside of the folder specified.");

                        // Names ending in a separator resolve to a path with no file name and are
                        // treated as directories.
                        if (Path.GetFileName(destinationPath).Length == 0)
                        {
                            if (entry.Length != 0)
                                throw new IOException("Directory entry with data.");

                            Directory.CreateDirectory(destinationPath);
                        }

                        else
                        {
                            // A single file that fails to extract sets lastError and the loop goes
                            // on with the next entry.
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                // Existing files are overwritten.
                                entry.ExtractToFile(destinationPath, true);
                            }
                            catch (Exception e) { lastError = e.Message; };
                        }
                        if (progress != null)
                        {
                            // Percentage of entries handled; for example, the 3rd of 4 entries
                            // gives 100.0 / 4 * 3 = 75.
                            int progressValue = (int)(100.0 / source.Entries.Count * count);
                            progress.Value = progressValue;
                        }
                        await Task.Delay(1);
                    }
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
        }

        /// <summary>
        /// Only FileNotFoundException is turned into false; other exceptions from the path calls
        /// reach the caller.
        /// </summary>
        public static bool FolderExists(string storageFolder, string subFolderName)
        {
            try
            {
                return Directory.Exists(Path.GetFullPath(Path.Combine(storageFolder, subFolderName)));
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves subFolderName from below oldname to below newname and returns true. Only
        /// FileNotFoundException is turned into false.
        /// </summary>
        public static bool RenameFolder(string oldname, string newname, string subFolderName)
        {
            try
            {
                Directory.Move(Path.GetFullPath(Path.Combine(oldname, subFolderName)), Path.GetFullPath(Path.Combine(newname, subFolderName)));
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

    }
}
