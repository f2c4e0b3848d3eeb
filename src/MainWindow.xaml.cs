/*
 * Runs the whole program. The user picks a destination folder and a main archive URL; the archive
 * is downloaded and unpacked there, and its structure.xml becomes a tree of chapters and lessons
 * in the CS tree view. Download starts lessons in tree order, at most maxDownloadProcess at once.
 * Each finished lesson calls the static UpdateDownload through mainWnd, which advances the overall
 * bar, rescans the tree for more work and handles cancellation. Once every lesson has reported, it
 * writes and opens a semicolon-separated report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml.Linq;
using System.Collections.ObjectModel;

namespace zalraLio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor so LessonDownloader and the static UpdateDownload can reach this
        /// window.
        /// </summary>
        public static MainWindow mainWnd;
        public string appDataFolder = "";
        private const int maxDownloadProcess = 10;
        /// <summary>
        /// Lessons finished in any status since Download was pressed; also the overall progress bar
        /// value.
        /// </summary>
        private int downloadProcessProgress;
        /// <summary>
        /// Lessons started since Download was pressed; equals downloadProcessProgress once every
        /// started lesson has reported back.
        /// </summary>
        private int downloadProcessStarted;
        /// <summary>
        /// Lessons currently running: raised when one starts and lowered in UpdateDownload, then
        /// checked against maxDownloadProcess.
        /// </summary>
        private int downloadProcessCounter;
        /// <summary>
        /// Number of lesson rows built by LoadCSChapters; used as the bar maximum and as the
        /// finishing threshold.
        /// </summary>
        private int totalItemsToDownload;
        /// <summary>
        /// Once set, no new lessons start and running ones are left to finish.
        /// </summary>
        public bool cancelDownload;
        /// <summary>
        /// Lets WriteCSItem write the header row before the first lesson only.
        /// </summary>
        private bool firstCSVLine;
        public MainWindow()
        {
            mainWnd = this;
            InitializeComponent();
        }

        private async void GetMainFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select destination directory for downloaded files:";
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK)
                return;
            appDataFolder = dialog.SelectedPath;
            GetMainFileNameDialog getMainFileNameDialog = new GetMainFileNameDialog();
            getMainFileNameDialog.ShowDialog();
            if (getMainFileNameDialog.mainFileUrl == null)
                return;
            Downloader downloader = new Downloader();
            GetMainFile.IsEnabled = false;
            // On a negative result the button is re-enabled so another attempt can be made.
            if ((await downloader.DownloadWithProgress(getMainFileNameDialog.mainFileUrl, Path.GetFullPath(Path.Combine(appDataFolder, "main.zip")), this.Progress)) < 0)
            {
                GetMainFile.IsEnabled = true;
                System.Windows.MessageBox.Show("Download error: " + downloader.lastErrorMessage, "Download error", System.Windows.MessageBoxButton.OK);
                return;
            }
            Progress.Value = 0;
            string src = Path.GetFullPath(Path.Combine(appDataFolder, "main.zip"));
            ZipHelper zip = new ZipHelper();
            // Unpacking main.zip into the destination is expected to produce the structure.xml
            // that LoadCS reads.
            await zip.UnZipFile(src, appDataFolder, this.Progress);
            // An unpack error, or a missing or unreadable structure.xml, is shown and a new main
            // file can be fetched.
            try
            {
                if (zip.lastError != null)
                    throw new IOException(zip.lastError);
                LoadCS();
            }
            catch (Exception ex)
            {
                Download.IsEnabled = false;
                GetMainFile.IsEnabled = true;
                System.Windows.MessageBox.Show("Unpack error: " + ex.Message, "Unpack error", System.Windows.MessageBoxButton.OK);
            }
        }
      

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            GetMainFile.IsEnabled = false;
            Download.IsEnabled = false;
            Cancel.IsEnabled = true;
            Raport.IsEnabled = false;
            cancelDownload = false;
            downloadProcessCounter = downloadProcessProgress = downloadProcessStarted = 0;
            // Item 0 is the course root node added by LoadCS; this walk starts the first batch of
            // lessons.
            StartDownloadItem(CS.Items.GetItemAt(0));
        }

        /// <summary>
        /// Returns an empty string when the attribute is missing, because .Value on the null result
        /// throws and the exception is swallowed.
        /// </summary>
        public static string GetAttribute(XElement instance, string name)
        {
            string a = "";
            try
            {
                a = instance.Attribute(name).Value;
            }
            catch { }
            return a;
        }

        /// <summary>
        /// Only a root element named course is used; its name becomes the top node. A missing or
        /// malformed structure.xml throws to the caller.
        /// </summary>
        private void LoadCS()
        {
            totalItemsToDownload = 0;
            Progress.Value = 0;
            Download.IsEnabled = true;
            Cancel.IsEnabled = false;
            CS.Items.Clear();
            using (FileStream fs = File.OpenRead(Path.GetFullPath(Path.Combine(appDataFolder, "structure.xml"))))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    XDocument doc = XDocument.Parse(sr.ReadToEnd());
                    if (doc.Declaration != null)
                        doc.Declaration.Encoding = "utf-8";

                    var course = doc.Element("course");
                    if (course != null)
                    {
                        var rootNode = new TreeViewItem();
                        rootNode.Header = GetAttribute(course, "name");
                        rootNode.IsExpanded = true;
                        var list = course.Elements();
                        LoadCSChapters(rootNode, list);                      
                        CS.Items.Add(rootNode);
                    }
                }
            }
            this.Progress.Maximum = totalItemsToDownload;
        }

        /// <summary>
        /// Runs once per finished lesson, whatever its outcome. A cancelled run ends when every
        /// started lesson has reported. Otherwise, reaching the lesson total finishes the run, and
        /// failing that the tree is walked again to fill the freed slot. For example, with 25
        /// lessons the first walk starts 10, each report starts the next NotDownloaded lesson, and
        /// the 25th report writes the report file.
        /// </summary>
        public static void UpdateDownload()
        {
            mainWnd.downloadProcessCounter--;
            mainWnd.downloadProcessProgress++;
            mainWnd.Progress.Value = mainWnd.downloadProcessProgress;
            if (mainWnd.cancelDownload && mainWnd.downloadProcessStarted == mainWnd.downloadProcessProgress)
            {
                mainWnd.Cancel.Content = "Cancel";
                mainWnd.Cancel.IsEnabled = false;
                mainWnd.GetMainFile.IsEnabled = true;
                MessageBox.Show("Download has been canceled.", "Download lessons", System.Windows.MessageBoxButton.OK);
                return;
            }
            if (mainWnd.downloadProcessProgress >= mainWnd.totalItemsToDownload)
            {
                mainWnd.CreateCSVRaport();
                mainWnd.Raport.IsEnabled = true;
                mainWnd.Cancel.IsEnabled = false;
                mainWnd.GetMainFile.IsEnabled = true;
                mainWnd.Progress.Value = 0;
                System.Windows.MessageBox.Show("All lessons have been downloaded and unpacked into the catalog: " + mainWnd.appDataFolder, "Download lessons", System.Windows.MessageBoxButton.OK);
                return;
            }
            if (mainWnd.cancelDownload)
                return;

            mainWnd.StartDownloadItem(mainWnd.CS.Items.GetItemAt(0));
        }

        /// <summary>
        /// Walks the tree depth first: lesson rows are StackPanels carrying a LessonDownloader in
        /// DataContext, and chapters are TreeViewItems. A lesson starts only when the run is not
        /// cancelled, the lesson is still NotDownloaded and a slot is free, so repeated walks skip
        /// lessons already handled.
        /// </summary>
        private void StartDownloadItem(object root)
        {
            if (root is StackPanel)
            {
                StackPanel sp = (root as StackPanel);
                var l = (sp.DataContext as LessonDownloader);
                if ( (cancelDownload==false) && (l!=null) && (l.status==DownloadStatus.NotDownloaded) && (downloadProcessCounter < maxDownloadProcess))
                {
                    downloadProcessCounter++;
                    downloadProcessStarted++;
                    l.StartDownload();
                }              
            }
            else
            {
                if(root is TreeViewItem)
                {
                    TreeViewItem tw = root as TreeViewItem;
                    foreach(var o in tw.Items)
                        StartDownloadItem(o);
                }
            }
        }

        /// <summary>
        /// A named lesson element becomes a row with a title, a 100-step bar and a LessonDownloader
        /// built from its url and lesson-id attributes. Any other named element becomes an expanded
        /// chapter node that is filled recursively. An element without a name adds no node, and its
        /// children are attached to the current node instead.
        /// </summary>
        private void LoadCSChapters(TreeViewItem root, IEnumerable<XElement> list1)
        {
            foreach (var l1 in list1)
            {
                if (GetAttribute(l1, "name").Length > 0)
                {
                    if (l1.Name == "lesson")
                    {
                        totalItemsToDownload++;
                        TextBlock tb = new TextBlock();
                        tb.Text = GetAttribute(l1, "name");             
                        ProgressBar pb = new ProgressBar();
                        pb.Maximum = 100;
                        pb.Width = 200;
                        pb.Height = 10;
                        pb.VerticalAlignment = VerticalAlignment.Center;
                        pb.Margin = new Thickness(10, 0, 0, 0);
                        LessonDownloader ld = new LessonDownloader(pb, tb, GetAttribute(l1, "url"), GetAttribute(l1, "lesson-id"));
                        StackPanel sp = new StackPanel();
                        sp.Orientation = Orientation.Horizontal;
                        sp.DataContext = ld;
                        sp.Children.Add(tb);
                        sp.Children.Add(pb);
                        root.Items.Add(sp);
                    }
                    else
                    {
                        TreeViewItem tv = new TreeViewItem();
                        tv.Header = GetAttribute(l1, "name");
                        tv.IsExpanded = true;
                        var l2 = l1.Elements();
                        if (l2 != null)
                        {
                            LoadCSChapters(tv, l2);
                        }
                        root.Items.Add(tv);
                    }
                }
                else
                {
                    var l2 = l1.Elements();
                    if (l2 != null)
                    {
                        LoadCSChapters(root, l2);
                    }
                }
            }
        }

        /// <summary>
        /// Only raises the flag; UpdateDownload announces the cancellation when the last running
        /// lesson calls back.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel.IsEnabled = false;
            Cancel.Content = "Canceling...";
            cancelDownload = true;
        }

        /// <summary>
        /// Starts explorer with the quoted path, which opens the file in its associated program;
        /// any failure to start returns false.
        /// </summary>
        public bool OpenWithDefaultProgram(string path)
        {
            try
            {
                System.Diagnostics.Process fileopener = new System.Diagnostics.Process();
                fileopener.StartInfo.FileName = "explorer";
                fileopener.StartInfo.Arguments = "\"" + path + "\"";
                return fileopener.Start();
            } catch
            {

            }
            return false;
        }

        /// <summary>
        /// Overwrites the report in the destination folder, then opens it. Errors are shown in a
        /// message box rather than thrown.
        /// </summary>
        private void CreateCSVRaport()
        {
            try
            {
                firstCSVLine = true;
                string path = Path.GetFullPath(Path.Combine(appDataFolder, "solveLor_lesson_downloader_raport.csv"));
                using (StreamWriter sw = File.CreateText(path))
                {
                    WriteCSItem(sw, mainWnd.CS.Items.GetItemAt(0));
                }
                OpenWithDefaultProgram(path);
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message,"Create CSV raport error",MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Climbs through Parent while it is a TreeViewItem, adding each header innermost first
        /// with semicolons replaced by spaces. The climb stops at the tree view, so the course node
        /// is included.
        /// </summary>
        private void CollectChapterTitles(Object obj, Collection<string> items)
        {
            if(obj is TreeViewItem)
            {
                items.Add(((obj as TreeViewItem).Header.ToString()).Replace(';', ' ')+";");
                CollectChapterTitles((obj as TreeViewItem).Parent, items);
            }
        }

        /// <summary>
        /// Returns "tags;description;", or two empty columns when the file is missing or unreadable,
        /// so the later columns stay in place.
        /// </summary>
        private string ReadMetadata(string path)
        {
            string m = "";
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        XDocument doc = XDocument.Parse(sr.ReadToEnd());
                        if (doc.Declaration != null)
                            doc.Declaration.Encoding = "utf-8";

                        var metadata = doc.Element("metadata");
                        if (metadata != null)
                        {
                            m += GetAttribute(metadata, "tags").Replace(';', ' ') + ";";
                            m += GetAttribute(metadata, "description").Replace(';', ' ') + ";";
                        }
                    }
                }
            }
            catch { }
            // An existing file without a metadata root also falls back to two empty columns.
            return m.Length > 0 ? m : ";;";
        }

        /// <summary>
        /// Writes one row per lesson row, visiting chapters depth first; the header repeats
        /// "Chapter;" once per level of the first lesson's path. For example, course "C" holding
        /// chapter "A" holding lesson "L" collects ["A;", "C;"], which is read backwards into
        /// "C;A;".
        /// </summary>
        private void WriteCSItem(StreamWriter sw, Object root)
        {
            if (root is StackPanel)
            {
                var sp = root as StackPanel;
                var ld = (sp.DataContext as LessonDownloader);
                string line = "";
                Collection<string> titles = new Collection<string>();
                CollectChapterTitles(sp.Parent, titles);
                for(int i=titles.Count-1;i>=0;i--)
                    line += titles[i];

                if (firstCSVLine)
                {
                    firstCSVLine = false;
                    string hLine = "";
                    for (int i = titles.Count - 1; i >= 0; i--)
                        hLine += "Chapter;";
                    hLine += "Lesson Title;Tags;Description;Lesson ID;Path;";
                    sw.WriteLine(hLine);
                }

                // The title comes from the lesson's TextBlock, which holds the error message
                // instead for lessons that failed.
                line += ld.text.Text.Replace(';', ' ') + ";";
                
                string metadataPath = appDataFolder + "\\" + ld.id+"\\metadata.xml";
                line += ReadMetadata(metadataPath);

                line += ld.id + ";";
                line += appDataFolder + "\\" + ld.id + ";";
                sw.WriteLine(line);
            }
            else
            {
                if (root is TreeViewItem)
                {
                    TreeViewItem tw = root as TreeViewItem;
                    foreach (var o in tw.Items)
                        WriteCSItem(sw, o);
                }
            }
        }

        private void Raport_Click(object sender, RoutedEventArgs e)
        {
            CreateCSVRaport();
        }
    }
}
