/*
 * Downloads files listed in an embedded text resource into a base directory and reports the
 * outcome as an exit code. Main picks the launcher or client list from the first argument, turns
 * each valid line into a DownloadItem, and starts one DownloadOneAsync task per item. The tasks
 * share one HttpClient, a ten-slot semaphore and a failure counter that Main reads after all
 * finish. Exit code 0 means success, 1 a setup problem, 2 failed downloads and 99 an unexpected
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SolviTix
{
    internal class Program
    {
        /// <summary>
        /// 내장된 링크 파일을 읽어 파일을 병렬로 다운로드한 뒤 성공 시 0을 반환합니다.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                // 모드: "launcher" 또는 그 외(기본: 클라이언트 모드)
                string mode = (args.Length > 0 ? args[0] : "client").Trim().ToLowerInvariant();
                if (mode != "launcher")
                {
                    mode = "client";
                }

                // 베이스 디렉터리: 두 번째 인자(있으면) 또는 exe가 있는 폴더
                string baseDirectory;
                if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]))
                {
                    baseDirectory = args[1];
                }
                else
                {
                    baseDirectory = AppContext.BaseDirectory;
                }

                // 혹시 기본 폴더가 아직 없으면 생성
                Directory.CreateDirectory(baseDirectory);

                Console.WriteLine($"[INFO] Mode = {mode}");
                Console.WriteLine($"[INFO] BaseDirectory = {baseDirectory}");

                // 내장 리소스 이름 결정 (Embedded resource 끝이 어떻게 되든 맞춰서 찾기)
                string resourceSuffix = mode == "launcher"
                    ? "launcher_links.txt"
                    : "client_links.txt";

                var asm = Assembly.GetExecutingAssembly();
                string? resourceName = null;

                // The first name ending in the suffix, ignoring case, is used, so any namespace
                // prefix on the resource name does not matter; with several matches the manifest
                // order decides.
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = name;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(resourceName))
                {
                    Console.Error.WriteLine($"[ERROR] 내장된 {resourceSuffix} 리소스를 찾을 수 없습니다.");
                    return 1;
                }

                // 내장된 링크 텍스트 읽기
                string[] linkLines;
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Console.Error.WriteLine($"[ERROR] 리소스 스트림을 열 수 없습니다: {resourceName}");
                        return 1;
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        var list = new List<string>();
                        while (!reader.EndOfStream)
                        {
                            list.Add(reader.ReadLine() ?? string.Empty);
                        }

                        linkLines = list.ToArray();
                    }
                }

                // 다운로드 대상 파일 준비
                var files = new List<DownloadItem>();

                foreach (var rawLine in linkLines)
                {
                    var url = rawLine.Trim();
                    if (string.IsNullOrEmpty(url))
                    {
                        continue;
                    }

                    Uri uri;
                    try
                    {
                        // Relative or malformed strings throw here and are skipped with a warning
                        // instead of ending the run.
                        uri = new Uri(url);
                    }
                    catch
                    {
                        Console.Error.WriteLine($"[WARN] 잘못된 URL, 무시합니다: {url}");
                        continue;
                    }

                    string fileName = Path.GetFileName(uri.LocalPath);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        Console.Error.WriteLine($"[WARN] 파일명을 추출할 수 없어 무시합니다: {url}");
                        continue;
                    }

                    files.Add(new DownloadItem
                    {
                        Url = url,
                        Path = fileName
                    });
                }

                if (files.Count == 0)
                {
                    Console.Error.WriteLine("[ERROR] 유효한 다운로드 링크가 없습니다.");
                    return 1;
                }

                // Caps how many downloads hold the semaphore at once; the others wait inside
                // DownloadOneAsync.
                int maxConcurrency = 10;

                Console.WriteLine($"[INFO] Files = {files.Count}, MaxConcurrency = {maxConcurrency}");

                using (var httpClient = new HttpClient())
                {
                    // 필요하면 타임아웃 설정
                    httpClient.Timeout = TimeSpan.FromMinutes(10);

                    using (var semaphore = new SemaphoreSlim(maxConcurrency))
                    {
                        int total = files.Count;
                        int index = 0;
                        int failureCount = 0;

                        var tasks = new List<Task>();

                        foreach (var item in files)
                        {
                            // Items are numbered 1 to total in list order; each task gets the
                            // number as an argument, so it keeps its own number even when log
                            // lines appear out of order.
                            index++;

                            // Every item's task is started here and the semaphore, not this loop,
                            // limits how many run. Interlocked is used because tasks finish on
                            // thread-pool threads and may increment the counter together.
                            tasks.Add(DownloadOneAsync(
                                httpClient,
                                semaphore,
                                baseDirectory,
                                item,
                                index,
                                total,
                                () => Interlocked.Increment(ref failureCount)
                            ));
                        }

                        await Task.WhenAll(tasks);

                        // Read only after WhenAll, when no task can still change the counter.
                        if (failureCount > 0)
                        {
                            Console.Error.WriteLine($"[ERROR] {failureCount}개 파일 다운로드에 실패했습니다.");
                            return 2;
                        }

                        Console.WriteLine("[INFO] 모든 파일 다운로드 완료.");
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[FATAL] 예외 발생: " + ex);
                return 99;
            }
        }

        /// <summary>
        /// Downloads one item by streaming the body to disk and reports each failure it catches
        /// through onFailure. Every exit, including the early returns, passes through the finally
        /// that frees the slot taken on entry.
        /// </summary>
        private static async Task DownloadOneAsync(
            HttpClient httpClient,
            SemaphoreSlim semaphore,
            string baseDirectory,
            DownloadItem item,
            int index,
            int total,
            Action onFailure)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Console.WriteLine($"[DOWN] ({index}/{total}) {item.Path} ← {item.Url}");

                HttpResponseMessage response;
                try
                {
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed to
                    // the file rather than buffered whole in memory. Connection errors and the
                    // ten-minute timeout land in the catch below.
                    response = await httpClient.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead)
                                               .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[ERROR] 다운로드 실패: {item.Path} ({ex.Message})");
                    onFailure();
                    return;
                }

                // A non-success status such as 404 counts as a failure; the response is disposed
                // here because the later dispose is skipped.
                if (!response.IsSuccessStatusCode)
                {
                    Console.Error.WriteLine($"[ERROR] HTTP {(int)response.StatusCode} ({response.ReasonPhrase}) : {item.Path}");
                    response.Dispose();
                    onFailure();
                    return;
                }

                // 일단 baseDirectory 아래에 그대로 저장 (경로 조각은 항상 베이스 폴더)
                string fullPath = Path.Combine(baseDirectory, item.Path);
                string? dir = Path.GetDirectoryName(fullPath);
                bool created = false;

                try
                {
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fs = new FileStream(
                               fullPath,
                               FileMode.Create,
                               FileAccess.Write,
                               FileShare.None,
                               bufferSize: 64 * 1024,
                               useAsync: true))
                    {
                        // Set only after the file stream opened, so the cleanup below deletes only
                        // a file this call created or truncated, not one it failed to open.
                        created = true;
                        await stream.CopyToAsync(fs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // 본문 도중 끊김, 디스크 부족 등도 실패 하나로 세고, 쓰다 만 파일은 지웁니다.
                    Console.Error.WriteLine($"[ERROR] 다운로드 실패: {item.Path} ({ex.Message})");
                    response.Dispose();
                    // The using block has already closed the file by the time this runs, so it can
                    // be deleted.
                    if (created)
                    {
                        File.Delete(fullPath);
                    }

                    onFailure();
                    return;
                }

                response.Dispose();
                Console.WriteLine($"[ OK ] {item.Path}");
            }
            finally
            {
                // Released in finally so a slot comes back on success, failure or exception,
                // letting the next waiting download start.
                semaphore.Release();
            }
        }
    }
}
