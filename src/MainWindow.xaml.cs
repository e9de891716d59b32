/*
 * Builds an update package from a folder. Each file under the input folder is either copied or
 * deflate-compressed with a ".zz" suffix into a "dist" folder under the output folder, and a
 * pipe-separated "manifest" file describing the files is written beside it. A click runs Generate,
 * which fills a file queue on one background task. It then drains that queue with one worker per
 * processor, each turning files into manifest lines on a second queue, and finally joins those
 * lines into the manifest. The two queues and the settings read from the form are shared by these
 * steps, and each step must finish before the next starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace UpdateManifestGenerator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read from the checkbox on each run; when true, files are stored compressed and manifest
        /// lines end in ".zz|1" instead of "|0".
        /// </summary>
        private bool mDeflate = false;
        private String mInputFolder;
        private String mOutputFolder;
        /// <summary>
        /// Base URL with leading and trailing slashes trimmed, so each manifest line joins it to
        /// the relative path with a single "/".
        /// </summary>
        private String mDist;
        /// <summary>
        /// Filled by ProcessFolder and drained concurrently by the ProcessFiles workers.
        /// </summary>
        private readonly ConcurrentQueue<FileInfo> mFilesQueue = new ConcurrentQueue<FileInfo>();
        /// <summary>
        /// Holds one finished line per file, in the order workers completed them rather than folder
        /// order.
        /// </summary>
        private readonly ConcurrentQueue<String> mManifestQueue = new ConcurrentQueue<String>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void WindowTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Begin dragging the window
            this.DragMove();
        }

        private void WindowMinimizeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void WindowCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private async void GenerateBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Generate();
            } catch (Exception ex)
            {
                // A failed run leaves its files and lines queued; drop them so the next run
                // starts empty.
                while (mFilesQueue.TryDequeue(out _)) { }
                while (mManifestQueue.TryDequeue(out _)) { }
                System.Console.WriteLine(ex.StackTrace);
                MessageBox.Show("Failed", "Result", MessageBoxButton.OK);
                progressBar.Visibility = Visibility.Collapsed;
                appGrid.Visibility = Visibility.Visible;
            }
        }

        private async Task Generate()
        {
            appGrid.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Visible;
            // A trailing backslash is trimmed, else the replacement in ProcessFiles drops the
            // separator after "dist".
            mInputFolder = inputPath.Text.TrimEnd(new Char[] { '\\' });
            mOutputFolder = outputPath.Text;
            mDist = distURL.Text.Trim(new Char[] { '/' } );
            mDeflate = deflateFiles.IsChecked.Value;
            // The scan must finish before any worker starts, because each worker exits as soon as
            // it sees the file queue empty.
            await Task.Run(ProcessFolder);
            List<Task> tasks = new List<Task>();
            // One worker per logical processor; they share the queue, so each dequeued file is
            // handled by one worker.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                tasks.Add(Task.Run(ProcessFiles));
            }
            await Task.WhenAll(tasks.ToArray());
            // Runs only after every worker has finished, so each processed file already has its
            // line queued.
            await Task.Run(GenerateManifest);
            progressBar.Visibility = Visibility.Collapsed;
            appGrid.Visibility = Visibility.Visible;
        }

        private void ProcessFolder()
        {
            // If either folder is missing nothing is queued, so the workers exit at once and no
            // manifest is written.
            if (Directory.Exists(mInputFolder) && Directory.Exists(mOutputFolder))
            {
                Directory.CreateDirectory(Path.Combine(mOutputFolder, "dist"));
                DirectoryInfo directory = new DirectoryInfo(mInputFolder);
                foreach(FileInfo file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    mFilesQueue.Enqueue(file);
                }
            }
            else
            {
                MessageBox.Show("Folder(s) does not exist !", "Error", MessageBoxButton.OK);
            }
        }
        
        private void ProcessFiles()
        {
            // Another worker can take the last file between this check and TryDequeue, leaving
            // file null; the null check below covers that.
            while (!mFilesQueue.IsEmpty)
            {
                FileInfo file;
                mFilesQueue.TryDequeue(out file);
                if (file != null)
                {
                    StringBuilder manifestLine = new StringBuilder();
                    // Files already ending in ".zz" are skipped and get no manifest line.
                    if (file.Extension.Equals(".zz"))
                    {
                        continue;
                    }
                    // Maps the input path onto the dist folder, e.g. with input C:\in and output
                    // C:\out, C:\in\sub\a.txt becomes C:\out\dist\sub\a.txt.
                    String distPath = file.FullName.Replace(mInputFolder, Path.Combine(mOutputFolder, "dist"));
                    String distDirectory = Path.GetDirectoryName(distPath);
                    if (!Directory.Exists(distDirectory))
                    {
                        Directory.CreateDirectory(distDirectory);
                    }
                    FileStream stream = File.OpenRead(file.FullName);
                    long size = file.Length;
                    // With compression the recorded size is the compressed length, while the hash
                    // below still covers the original file contents.
                    if (mDeflate)
                    {
                        byte[] content = Compress(stream);
                        size = content.Length;
                        File.WriteAllBytes(distPath + ".zz", content);
                    } else
                    {
                        file.CopyTo(distPath, true);
                    }
                    // Fields are name, relative directory (empty for top-level files), size,
                    // SHA-256 and URL; for input C:\in, URL base "base" and file C:\in\sub\a.txt
                    // this gives "a.txt|sub|size|hash|base/sub/a.txt" before the flag.
                    manifestLine.Append(string.Join("|", new String[] { file.Name,
                        file.DirectoryName.Replace(mInputFolder, "").Trim(new Char[] { '\\' }),
                        size.ToString(),
                        GetFileSha256(stream),
                        mDist + "/" + file.FullName.Replace(mInputFolder, "").Replace('\\', '/').Trim(new Char[] { '/' })
                    }));
                    if (mDeflate)
                    {
                        // The ".zz" extends the URL field to the compressed copy, then "|1" marks
                        // the entry as compressed.
                        manifestLine.Append(".zz|1");
                    } else
                    {
                        manifestLine.Append("|0");
                    }
                    manifestLine.Append("\n");
                    // The stream stays open until here because both Compress and GetFileSha256
                    // read it, each rewinding first.
                    stream.Close();
                    mManifestQueue.Enqueue(manifestLine.ToString());
                }
            }
        }
        
        private void GenerateManifest()
        {
            StringBuilder manifest = new StringBuilder();
            while (!mManifestQueue.IsEmpty)
            {
                String line;
                mManifestQueue.TryDequeue(out line);
                if (line != null)
                {
                    manifest.Append(line);
                }
            }
            if (manifest.Length > 0)
            {
                // Trim drops the final newline. Since WriteStringToFile is async void, this call
                // can return before the write finishes.
                WriteStringToFile(Path.Combine(mOutputFolder, "manifest"), manifest.ToString().Trim());
            }
        }

        private string GetFileSha256(FileStream stream)
        {
            // Rewinds because Compress may already have read the stream to its end.
            stream.Position = 0;
            SHA256 sha256 = SHA256.Create();
            byte[] hashBytes = sha256.ComputeHash(stream);
            // Gives 64 lowercase hex characters with no separators.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
        }

        private async void WriteStringToFile(String filePath, String stringToWrite, bool append = false)
        {
            TextWriter writer = null;
            bool failed = false;
            try
            {
                // Overwrites the file unless append is set, as UTF-8 without a byte order mark.
                writer = new StreamWriter(filePath, append, new UTF8Encoding(false));
                await writer.WriteAsync(stringToWrite);
            } catch (Exception e)
            {
                failed = true;
                System.Console.WriteLine(e.StackTrace);
                MessageBox.Show("Failed", "Result", MessageBoxButton.OK);
            } finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                // Success is shown only after the writer is closed and only when nothing threw, so
                // one result box appears either way.
                if (!failed)
                {
                    MessageBox.Show("Success", "Result", MessageBoxButton.OK);
                }
            }
        }

        private byte[] Compress(Stream input)
        {
            input.Position = 0;
            using (MemoryStream outputStream = new MemoryStream())
            {
                using (DeflateStream compressionStream = new DeflateStream(outputStream, CompressionMode.Compress))
                {
                    input.CopyTo(compressionStream);
                    // Closing the deflate stream flushes its last block into the memory stream;
                    // ToArray still works after that stream is closed with it.
                    compressionStream.Close();
                    return outputStream.ToArray();
                }
            }
        }
    }
}
