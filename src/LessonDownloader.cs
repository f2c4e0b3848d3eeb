/*
 * Downloads one lesson archive into a folder named after its id below the chosen destination,
 * unpacks it there and deletes the archive. Errors are shown in the lesson's own TextBlock. Status
 * moves from NotDownloaded through InProgress to Downloaded or Error. Every path through
 * StartDownload ends in a single MainWindow.UpdateDownload call, which is how the main window
 * counts finished lessons.
 */
using System;
using System.Windows.Controls;
using System.IO;
using System.Windows;

namespace zalraLio
{
    /// <summary>
    /// MainWindow only starts lessons still in NotDownloaded, so any other value keeps a lesson
    /// from starting again.
    /// </summary>
    public enum DownloadStatus { NotDownloaded, InProgress, Downloaded, Error };

    public class LessonDownloader
    {
        public string url;
        public string id;
        public TextBlock text;
        public DownloadStatus status;
        private ProgressBar progress;
        public LessonDownloader(ProgressBar m_progress,TextBlock m_text, string m_url, string m_id)
        {
            status = DownloadStatus.NotDownloaded;
            progress = m_progress;
            url = m_url;
            id = m_id;
            text = m_text;
        }

        /// <summary>
        /// async void: the caller does not wait, and completion is signalled only through
        /// MainWindow.UpdateDownload.
        /// </summary>
        public async void StartDownload()
        {
            status = DownloadStatus.InProgress;
            progress.Visibility = Visibility.Visible;
            progress.Value = 0;
            string lessonPath = MainWindow.mainWnd.appDataFolder + "\\" + id;
            string baseFolder = Path.GetFullPath(MainWindow.mainWnd.appDataFolder + "\\");
            string lessonFolder = Path.GetFullPath(lessonPath);
            if (!lessonFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                lessonFolder += Path.DirectorySeparatorChar;
            // The id comes from structure.xml. A value such as "..\other" resolves outside the
            // destination and is refused before anything is created. The trailing separators make
            // the prefix test compare whole folder names.
            if (!lessonFolder.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                text.Text = "Lesson folder is outside of the destination directory: " + id;
                text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                status = DownloadStatus.Error;
                MainWindow.UpdateDownload();
                return;
            }
            // A folder or file error also ends the lesson as an Error, so UpdateDownload is
            // still called.
            try
            {
                Directory.CreateDirectory(lessonPath);
                string src = Path.GetFullPath(Path.Combine(lessonPath, id + ".zip"));
                Downloader downloader = new Downloader();
                if ((await downloader.DownloadWithProgress(url, src, progress)) < 0)
                {
                    text.Text = downloader.lastErrorMessage;
                    text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    status = DownloadStatus.Error;
                }
                else
                {
                    // If the user cancelled while this download ran, the archive is not unpacked
                    // and status stays InProgress, but UpdateDownload is still called below.
                    if (MainWindow.mainWnd.cancelDownload == false)
                    {
                        progress.Value = 0;
                        ZipHelper zip = new ZipHelper();
                        await zip.UnZipFile(src, lessonPath, progress);
                        // ZipHelper reports failures only through lastError, including single
                        // files that failed while the rest were extracted.
                        if (zip.lastError != null)
                        {
                            text.Text = zip.lastError;
                            text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                            status = DownloadStatus.Error;
                        }
                        else
                            status = DownloadStatus.Downloaded;
                        // The archive is deleted whether or not unpacking succeeded.
                        File.Delete(src);
                        progress.Value = 0;
                        progress.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception e)
            {
                text.Text = e.Message;
                text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                status = DownloadStatus.Error;
            }
            MainWindow.UpdateDownload();
        }
    }
}
