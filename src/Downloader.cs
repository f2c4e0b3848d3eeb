/*
 * Downloads one URL into a local file and shows progress on an optional WPF ProgressBar. It
 * returns the number of bytes written, or a negative code with the text in lastErrorMessage: -1
 * when the request cannot be sent or a stream or file step throws, and -2 for a non-success HTTP
 * status. Callers test for a result below zero and then read lastErrorMessage.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.IO;

namespace zalraLio
{
    public class Downloader
    {
        /// <summary>
        /// Set only on failure; for a -2 result it holds the response line plus at most the first
        /// 300 characters of the body.
        /// </summary>
        public string lastErrorMessage;
        public async Task<int> DownloadWithProgress(string url, string destPath, ProgressBar progress = null, int progressMaxValue = -1)
        {
            Boolean breakDownload = false;
            int totalBytesRead = 0; // number of bytes read.
            HttpClient client = new HttpClient(new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Automatic });
            client.Timeout = TimeSpan.FromMinutes(100);
            if (progress != null)
                progress.Value = 0;
            try
            {
                client.DefaultRequestHeaders.ExpectContinue = false;
                HttpResponseMessage response;
                int progressStep = 0;
                try
                {
                    // ResponseContentRead makes GetAsync complete only after the whole body has
                    // been received, so the loop below copies content that is already buffered.
                    response = await client.GetAsync(url, HttpCompletionOption.ResponseContentRead);
                }
                catch(Exception e)
                {
                    totalBytesRead = -1;
                    lastErrorMessage = e.Message;
                    return totalBytesRead;
                }
                if ( !response.IsSuccessStatusCode)
                {
                    try
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        lastErrorMessage = response.ToString() + ". Content: " + content.Substring(0, Math.Min(content.Length,300));
                    }
                    catch (Exception)
                    {
                    }
                    return -2;
                }
                // The target is removed first so FileMode.Create starts from an empty file.
                File.Delete(destPath);
                using (FileStream fs = File.Open(destPath, FileMode.Create, FileAccess.Write))
                {
                    Stream stream = await response.Content.ReadAsStreamAsync();
                    byte[] buffer = new byte[100000];
                    do
                    {
                        int count = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (progress != null)
                        {
                            if (progressMaxValue > 0)
                            {
                                // progressMaxValue is the expected size in bytes, and the bar
                                // shows the percentage written before this chunk. For example,
                                // 200000 of 500000 gives 100.0 / 500000 * 200000 = 40.
                                int progressValue = (int)(100.0 / progressMaxValue * totalBytesRead);
                                progress.Value = progressValue;
                            }
                            else
                            {
                                // Without a known size, the bar advances by one for each chunk
                                // read.
                                progress.Value = progressStep;
                                progressStep++;
                            }
                        }
                        if (count == 0)
                        {
                            if (progress != null)
                                progress.Value = 100;
                            stream.Dispose();
                            await fs.FlushAsync();
                            fs.Close();
                            break;
                        }
                        else
                        {
                            totalBytesRead += count;
                            // Awaiting here returns control to the UI dispatcher between chunks,
                            // so the progress bar can repaint.
                            await Task.Delay(1);
                            fs.Write(buffer, 0, count);
                        }
                    } while (!breakDownload);
                }
            }
            catch (Exception ex)
            {
                totalBytesRead = -1;
                lastErrorMessage = ex.Message;
            }
            finally
            {
                client.Dispose();
            }
            // Also reached after the outer catch, so the bar ends at 100 on stream or file errors
            // too.
            if (progress != null)
                progress.Value = 100;
            return totalBytesRead;
        }

    }
}
