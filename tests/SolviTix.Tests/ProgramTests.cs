/*
 * Checks that Program.Main, given a mode and a base folder, downloads every URL listed in an
 * embedded link file and returns 0 when all succeed or 2 when any fails. The link files come from
 * Program's assembly, and a LoopbackServer answers their requests, normally through Serve. Each
 * run goes through RunAndCheck, which compares each saved file with the bytes Body builds from the
 * request path. Body's content differs per path, so a file saved under the wrong name fails the
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SolviTix.Tests
{
    /// <summary>
    /// Runs Program.Main against a loopback server on the port the link files name. Every test uses
    /// that port, so they all stay in this one class and never run at once.
    /// </summary>
    public class ProgramTests
    {
        [Theory]
        [InlineData("client", "client_links.txt")]
        [InlineData("launcher", "launcher_links.txt")]
        public async Task ModeSavesEveryLinkedFileWithTheServedBytes(string mode, string resourceSuffix)
        {
            var urls = Links(resourceSuffix);
            // The server starts before Main runs and is disposed only after RunAndCheck has
            // finished all its checks.
            using (new LoopbackServer(Serve))
            {
                await RunAndCheck(mode, 0, urls);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task OneFailedFileGivesExit2WhileTheOthersArrive(bool bodyBreaksOff)
        {
            var urls = Links("client_links.txt");
            // The first link is the one made to fail; the rest are served normally.
            string failingPath = new Uri(urls[0]).AbsolutePath;

            using (new LoopbackServer(context =>
            {
                if (context.Request.Url!.AbsolutePath != failingPath)
                {
                    Serve(context);
                }
                else if (bodyBreaksOff)
                {
                    // 1000 bytes promised, 10 sent, then the connection is cut.
                    context.Response.ContentLength64 = 1000;
                    context.Response.OutputStream.Write(new byte[10], 0, 10);
                    context.Response.OutputStream.Flush();
                    // Abort cuts the connection, so the client sees the body end early rather than
                    // a clean close.
                    context.Response.Abort();
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }))
            {
                // The failed URL is left out of the expected list, so the file-count check also
                // demands that no file, not even a partial one, remains for it.
                await RunAndCheck("client", 2, urls.GetRange(1, urls.Count - 1));
            }
        }

        [Fact]
        public async Task NoServerListeningGivesExit2()
        {
            // With no server started, every request fails and no file should exist, yet GetFiles
            // and Delete still need Main to have created the folder.
            await RunAndCheck("client", 2, new List<string>());
        }

        /// <summary>
        /// Runs Main into a fresh base folder, checks the exit code and that each expected URL's
        /// file holds exactly the bytes the server sends for it, and that no other file is left.
        /// </summary>
        private static async Task RunAndCheck(string mode, int expectedExitCode, List<string> arrivedUrls)
        {
            // Format "N" gives a dash-free GUID, so each run gets its own empty folder.
            string baseDirectory = Path.Combine(Path.GetTempPath(), "SolviTix.Tests." + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Equal(expectedExitCode, await Program.Main(new[] { mode, baseDirectory }));
                foreach (var url in arrivedUrls)
                {
                    var uri = new Uri(url);
                    // The expected name is the last path segment, so a path ending in /x/data.bin
                    // is looked up as data.bin directly in the base folder.
                    Assert.Equal(Body(uri.AbsolutePath), File.ReadAllBytes(Path.Combine(baseDirectory, Path.GetFileName(uri.LocalPath))));
                }

                Assert.Equal(arrivedUrls.Count, Directory.GetFiles(baseDirectory).Length);
            }
            finally
            {
                Directory.Delete(baseDirectory, true);
            }
        }

        private static List<string> Links(string resourceSuffix)
        {
            var asm = typeof(Program).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (var reader = new StreamReader(asm.GetManifestResourceStream(name)!))
                    {
                        // Blank lines are dropped and entries are trimmed, so CRLF line endings
                        // and a trailing newline do no harm.
                        var urls = new List<string>(reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                        // At least two links are needed so that one can fail while others still
                        // arrive.
                        Assert.True(urls.Count >= 2);
                        return urls;
                    }
                }
            }

            throw new InvalidOperationException("No embedded " + resourceSuffix);
        }

        private static byte[] Body(string path) => Encoding.UTF8.GetBytes("bytes served for " + path);

        private static void Serve(HttpListenerContext context)
        {
            byte[] body = Body(context.Request.Url!.AbsolutePath);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>Answers every request on http://localhost:18080/ with the handler until disposed.</summary>
        private sealed class LoopbackServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public LoopbackServer(Action<HttpListenerContext> handler)
            {
                listener.Prefixes.Add("http://localhost:18080/");
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var context = await listener.GetContextAsync();
                        // Each request runs on its own task, so a slow or aborted response does
                        // not hold up the others.
                        _ = Task.Run(() => handler(context));
                    }
                });
            }

            public void Dispose()
            {
                // Closing the listener makes the pending GetContextAsync fail, which ends the
                // accept loop.
                listener.Close();
            }
        }
    }
}
