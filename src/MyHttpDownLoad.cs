/*
 * Fetches a list of files into a folder on a background thread, then unzips the .zip ones into
 * persistancePath. Run downloads the whole list in order from one base URL. On any failure it sets
 * isNetError, waits a second and starts the whole list again from the next base URL, with no limit
 * on retries. callback therefore fires only after a fully successful pass and receives the
 * extracted entry paths. process, callback and the public counters are used from that thread, not
 * the caller's.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;

/// <summary>
/// 下载小包: downloads files over HTTP on a thread of its own, then unzips the zips into persistancePath.
/// </summary>
public class MyHttpDownLoad
{
    public string persistancePath;
    public bool isNetError;
    public long allFileLength;   //已下載的字節數
    public long allTotalLength;  //需下載的總字節數

    private static readonly HttpClient client = new HttpClient();

    public void Download(List<string> urls, string savePath, List<string> files, Action<HashSet<string>> callback, Action<float> process)
    {
        Thread thread = new Thread(() => Run(urls, savePath, files, callback, process));
        thread.IsBackground = true;
        thread.Start();
    }

    void Run(List<string> urls, string savePath, List<string> files, Action<HashSet<string>> callback, Action<float> process)
    {
        // Rotates through the bases: with two URLs the tries go urls[0], urls[1], urls[0], and so
        // on.
        int urlIndex = 0;
        while (true)
        {
            try
            {
                // Reset because a retry downloads every file again, not just the one that failed.
                allFileLength = 0;
                allTotalLength = 0;
                foreach (string file in files)
                {
                    DownFile(urls[urlIndex % urls.Count] + file, savePath + "/" + file, process);
                }
                process(1f);
                callback(UnZip(savePath, files));
                return;
            }
            catch (Exception e)
            {
                isNetError = true;
                Debug.LogError("MyHttpDownLoad: " + e.Message);
                urlIndex++;
                Thread.Sleep(1000);
            }
        }
    }

    void DownFile(string url, string targetPath, Action<float> process)
    {
        using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
        {
            response.EnsureSuccessStatusCode();
            // The total grows as each file's headers arrive, so the fraction covers only the files
            // begun so far. 100 bytes of a first 1,000-byte file gives 0.1, and the fraction drops
            // when the next file's length is added. A missing Content-Length adds 0.
            allTotalLength += response.Content.Headers.ContentLength ?? 0;
            using (Stream stream = response.Content.ReadAsStream())
            using (FileStream fs = File.Create(targetPath))
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, read);
                    allFileLength += read;
                    // Cleared as soon as bytes flow again after a failed pass.
                    isNetError = false;
                    process(allTotalLength > 0 ? (float)allFileLength / allTotalLength : 0f);
                }
            }
        }
    }

    HashSet<string> UnZip(string savePath, List<string> files)
    {
        HashSet<string> written = new HashSet<string>();
        foreach (string file in files)
        {
            if (!file.EndsWith(".zip"))
            {
                continue;
            }
            using (ZipArchive zip = ZipFile.OpenRead(savePath + "/" + file))
            {
                zip.ExtractToDirectory(persistancePath, true);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries have an empty Name and are left out of the returned set.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        written.Add(entry.FullName);
                    }
                }
            }
        }
        return written;
    }
}
