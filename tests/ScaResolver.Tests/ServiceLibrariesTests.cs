/*
 * Starts the example ServiceHost as a separate process and drives it over HTTP, checking
 * authentication headers, bearer tokens, error bodies, log lines and heartbeat metrics, and then a
 * clean stop on a kill signal. The remaining tests call single classes directly: the middleware,
 * the errors resolver, the token accessor, the timeout batch block, the module lifecycle, the zip
 * and tar readers, and the performance tracker. Token builds unsigned bearer tokens that both the
 * host and the accessor accept. CountingModule gives the module tests a periodic task that can be
 * counted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Peldera.Infra;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Xunit;

namespace ScaResolver.Tests
{
    /// <summary>
    /// The service libraries (Peldera.MicroserviceCommunication, Peldera.Infra and its Mvc library) through the example host under examples/, and the
    /// rules of their pieces through their own classes.
    /// </summary>
    public class ServiceLibrariesTests
    {
        [Fact]
        public void ExampleHostChecksCallersMapsErrorsSendsMetricsAndStops()
        {
            var url = StandIn.FreeUrl();
            // ServiceHost is expected next to the test binaries; standard output is redirected so
            // that the host's log and metric lines can be checked after it stops.
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ServiceHost")) {RedirectStandardOutput = true};
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add(url);
            // OutputDataReceived fires on another thread, hence the concurrent queue; Data is null
            // for the end-of-stream event, which is why the later checks skip null lines.
            var output = new ConcurrentQueue<string>();
            using var process = Process.Start(startInfo)!;
            process.OutputDataReceived += (_, line) => output.Enqueue(line.Data);
            process.BeginOutputReadLine();
            using var client = new HttpClient {BaseAddress = new Uri(url)};

            // Blocks on Result, so a refused connection surfaces as an AggregateException, which
            // is what the start-up loop below catches.
            HttpResponseMessage Get(string path, params (string Name, string Value)[] headers)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, path);
                foreach (var (name, value) in headers)
                {
                    request.Headers.Add(name, value);
                }
                return client.SendAsync(request).Result;
            }

            // Polls /health every 100 ms until the host answers. From the hundredth attempt on,
            // the exception filter is false and the failure propagates, which bounds the wait to
            // about ten seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Assert.Equal(HttpStatusCode.OK, Get("/health").StatusCode);
                    break;
                }
                catch (AggregateException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }

            // A user call without a tenant id header is refused with 401, and the body's type is
            // authentication-failure.
            var unauthenticated = Get("/greeting?name=Ann", ("cxauthenticationtype", "user"), ("cxuserid", "u1"));
            Assert.Equal(HttpStatusCode.Unauthorized, unauthenticated.StatusCode);
            Assert.Equal("authentication-failure", (string) JObject.Parse(unauthenticated.Content.ReadAsStringAsync().Result)["type"]);

            var greeted = Get("/greeting?name=Ann", ("cxauthenticationtype", "user"), ("cxtenantid", "t1"), ("cxuserid", "u1"));
            Assert.Equal("Hello, Ann", greeted.Content.ReadAsStringAsync().Result);
            // The claims come from the unsigned token alone, with no cx headers, and the host
            // accepts them.
            var withToken = Get("/greeting?name=Bo", ("Authorization", "Bearer " + Token(new JObject {["tenant_id"] = "t2", ["sub"] = "u2"})));
            Assert.Equal(HttpStatusCode.OK, withToken.StatusCode);

            // The name decodes to a single space, so it counts as blank. The service
            // authentication type needs no user or tenant headers.
            var failed = Get("/greeting?name=%20", ("cxauthenticationtype", "service"));
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
            var error = JObject.Parse(failed.Content.ReadAsStringAsync().Result);
            Assert.Equal((400, "Bad Request", "A name is required", "/greeting"),
                ((int) error["status"], (string) error["error"], (string) error["message"], (string) error["path"]));

            // Gives the host time to print the two or more heartbeat metric lines that the last
            // assertion requires.
            Thread.Sleep(2500);
            // kill with no signal option sends SIGTERM, so the host must shut down gracefully
            // within the ten seconds allowed below.
            Process.Start("kill", process.Id.ToString())!.WaitForExit();
            Assert.True(process.WaitForExit(10000), "The host did not stop");
            var lines = output.ToArray();
            // The log lines must carry the user and tenant that came from the headers as JSON
            // fields, and for Bo the tenant that came from the token.
            Assert.Contains(lines, line => line != null && line.Contains("Greeting Ann") && line.Contains("\"UserId\": \"u1\"") && line.Contains("\"TenantId\": \"t1\""));
            Assert.Contains(lines, line => line != null && line.Contains("Greeting Bo") && line.Contains("\"TenantId\": \"t2\""));
            Assert.True(lines.Count(line => line != null && line.StartsWith("MetricData:") && line.Contains("\"Heartbeat\"")) >= 2);
        }

        [Fact]
        public async Task MiddlewareRefusesUnknownAuthenticationTypesAndSkipsHealth()
        {
            // Builds a fresh context for each call. The next delegate does nothing, so the status
            // stays 200 unless the middleware sets one.
            async Task<int> Invoke(string path, string authenticationType)
            {
                var context = new DefaultHttpContext();
                context.Request.Path = path;
                context.Request.Headers["cxauthenticationtype"] = authenticationType;
                var accessor = new HttpContextAccessor {HttpContext = context};
                var middleware = new MicroserviceCommunicationMiddleware(LogManager.GetLogger(GetType()),
                    new HttpCurrentAuthenticationProvider(accessor, new AuthorizationTokenAccessor(accessor)));
                await middleware.InvokeAsync(context, _ => Task.CompletedTask);
                return context.Response.StatusCode;
            }

            Assert.Equal(401, await Invoke("/greeting", "robot"));
            // The same unknown authentication type passes on the health path, so health checks
            // need no caller identity.
            Assert.Equal(200, await Invoke("/api/health", "robot"));
        }

        [Fact]
        public void ErrorsResolverMapsExceptionsToStatuses()
        {
            var resolver = new DefaultErrorsResolver();
            var context = new DefaultHttpContext();
            // The request id header is expected back as the error's RequestId.
            context.Request.Headers["cxrequestid"] = "r1";

            Assert.Equal(401, resolver.GetMatchingError(context, new AuthenticationException("no")).Status);
            Assert.Equal(409, resolver.GetMatchingError(context, new ScaCommunicationException(HttpStatusCode.Conflict, "taken")).Status);
            var error = resolver.GetMatchingError(context, new InvalidOperationException("broken"));
            // An exception with no specific mapping becomes a 500 error that keeps the exception's
            // message.
            Assert.Equal((500, "Internal Server Error", "broken", "r1"), (error.Status, error.Error, error.Message, error.RequestId));
        }

        [Fact]
        public void TokenAccessorJoinsRepeatedClaimsAndReadsOnlyBearerTokens()
        {
            // Takes several strings so that the Authorization header can hold more than one value.
            AuthorizationTokenAccessor Accessor(params string[] authorization)
            {
                var context = new DefaultHttpContext();
                context.Request.Headers["Authorization"] = authorization;
                return new AuthorizationTokenAccessor(new HttpContextAccessor {HttpContext = context});
            }

            // A lowercase bearer scheme is accepted. An array claim comes back joined with a
            // comma, and an absent claim comes back as null.
            var accessor = Accessor("bearer " + Token(new JObject {["teams"] = new JArray("a", "b"), ["sub"] = "u1"}));
            Assert.Equal(("a,b", "u1", null), (accessor.GetClaimValue("teams"), accessor.GetClaimValue("sub"), accessor.GetClaimValue("tenant_id")));
            Assert.False(Accessor("Basic dTpw").HasToken());
            // Two Authorization values make HasToken throw rather than pick one of them.
            Assert.Throws<InvalidOperationException>(() => Accessor("Bearer a", "Bearer b").HasToken());
        }

        [Fact]
        public async Task BatchBlockFlushesOnSizeAndOnTimeout()
        {
            var batches = new ConcurrentQueue<int[]>();
            // Three items are sent: two fill a batch that must flush at once, and the leftover
            // item is sent only by the two-second timeout.
            var block = new TimeoutBatchActionBlock<int>(1, 2, TimeSpan.FromSeconds(2), batches.Enqueue);
            foreach (var item in new[] {1, 2, 3})
            {
                await block.SendAsync(item);
            }

            // Waits in short steps, so that a loaded machine neither fails nor slows the test.
            for (var waited = 0; batches.Count < 2 && waited < 10000; waited += 50)
            {
                await Task.Delay(50);
                Assert.True(batches.Count > 0 || waited < 1500, "the full batch waited for the timeout");
            }

            Assert.Equal(new[] {new[] {1, 2}, new[] {3}}, batches.ToArray());

            // Completion sends the pending single item without waiting for the timeout, so {4} is
            // the last batch.
            await block.SendAsync(4);
            await block.CompleteAndWait();
            Assert.Equal(new[] {4}, batches.Last());
        }

        [Fact]
        public async Task ModuleMovesThroughItsStatesOnceAndEndsItsTasksOnCancellation()
        {
            var runs = 0;
            // The periodic task runs on another thread, so the count is kept with Interlocked and
            // read with Volatile.
            var module = new CountingModule(() => Interlocked.Increment(ref runs));
            using var stop = new CancellationTokenSource();
            module.RegisterCancellationToken(stop.Token);

            // Stop before start, a second start, and registering a token after start all throw
            // ArgumentException; each state is entered only once.
            await Assert.ThrowsAsync<ArgumentException>(module.StopAsync);
            await module.StartAsync();
            await Assert.ThrowsAsync<ArgumentException>(module.StartAsync);
            Assert.Throws<ArgumentException>(() => module.RegisterCancellationToken(CancellationToken.None));

            // Waits up to five seconds for two runs of the 50 ms periodic task.
            module.StartTasks();
            for (var waited = 0; Volatile.Read(ref runs) < 2 && waited < 5000; waited += 50)
            {
                await Task.Delay(50);
            }

            // Cancelling the token registered before start ends the periodic task, so the stop
            // completes within five seconds; stopping a second time throws.
            stop.Cancel();
            Assert.True(module.StopAsync().Wait(5000), "The periodic task did not end");
            Assert.True(runs >= 2);
            await Assert.ThrowsAsync<ArgumentException>(module.StopAsync);
        }

        [Fact]
        public async Task ArchiveReadersFindEntriesByPattern()
        {
            var zip = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes the central directory into the
            // stream and leaves the stream usable for reading.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in new[] {("app/Package.JSON", "{}"), ("app/readme.md", "hi")})
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            zip.Position = 0;
            using (var reader = new ZipReader(zip))
            {
                // The pattern matches Package.JSON even though it is written in lowercase, while
                // reading by path below is case-sensitive and finds nothing for package.json.
                Assert.Equal(new[] {"app/Package.JSON"}, reader.GetFilePathsByPattern(@"package\.json$"));
                Assert.Equal("{}", (await reader.ReadFileAsStringAsync("app/Package.JSON")).Value);
                Assert.False((await reader.ReadFileAsStringAsync("app/package.json")).HasValue);
            }

            var tar = new MemoryStream();
            // The tar writer is disposed first so its end-of-archive blocks pass through the gzip
            // stream before gzip finishes; leaveOpen keeps the stream usable.
            using (var gzip = new GZipStream(tar, CompressionLevel.Fastest, true))
            using (var writer = new System.Formats.Tar.TarWriter(gzip, System.Formats.Tar.TarEntryFormat.Ustar))
            {
                foreach (var (name, text) in new[] {("etc/os-release", "ID=debian"), ("bin/sh", "#!")})
                {
                    writer.WriteEntry(new System.Formats.Tar.UstarTarEntry(System.Formats.Tar.TarEntryType.RegularFile, name)
                        {DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text))});
                }
            }
            tar.Position = 0;
            using (var reader = new TarReader(tar, true))
            {
                // Only the entry under etc/ passes the filter; bin/sh is skipped.
                var matched = reader.ReadMatchedFilesAsStream(name => name.StartsWith("etc/"));
                Assert.Equal(("etc/os-release", "ID=debian"), matched.Select(file => (file.fileName, new StreamReader(file.stream).ReadToEnd())).Single());
            }
            // 1024 bytes of x form neither a gzip stream nor a valid tar header, so reading throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new TarReader(new MemoryStream(new byte[1024].Select(_ => (byte) 'x').ToArray())).ReadMatchedFilesAsStream(_ => true));
        }

        [Fact]
        public void PerformanceTrackerSamplesOnlyWhileRunning()
        {
            var tracker = new ActionPerformanceTracker("scan");
            // Taking a sample before tracking starts throws, and so does starting twice.
            Assert.Throws<InvalidOperationException>(() => tracker.TakeSample("early"));

            tracker.StartTracking();
            Assert.Throws<InvalidOperationException>(() => tracker.StartTracking());
            Thread.Sleep(50);
            var first = tracker.TakeSample("first");
            Thread.Sleep(50);
            var second = tracker.TakeSample("second");
            // Each sample's interval runs from the previous sample, or from the start for the
            // first one, while TimeFromStart covers both sleeps: at least 100 ms by the second
            // sample.
            Assert.True(first.SampleIntervalMillisecond >= 50 && second.SampleIntervalMillisecond >= 50);
            Assert.True(second.TimeFromStartMillisecond >= 100);

            tracker.StopTracking(ActionStatus.Succeeded);
            Assert.True(tracker.TrackingContext.ElapsedMilliseconds >= 100);
            // Once tracking has stopped, both taking a sample and stopping again throw.
            Assert.Throws<InvalidOperationException>(() => tracker.TakeSample("late"));
            Assert.Throws<InvalidOperationException>(() => tracker.StopTracking(ActionStatus.Succeeded));
        }

        /// <summary>
        /// An unsigned bearer token with the given claims.
        /// </summary>
        private static string Token(JObject claims)
        {
            // Base64url without padding, as JWT parts are encoded: the trailing equals signs are
            // dropped and + and / become - and _.
            static string Encode(JToken part) => Convert.ToBase64String(Encoding.UTF8.GetBytes(part.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The header names the none algorithm, and the signature part is empty, hence the
            // trailing dot.
            return $"{Encode(new JObject {["alg"] = "none", ["typ"] = "JWT"})}.{Encode(claims)}.";
        }

        /// <summary>
        /// Registers a single periodic task that calls the given action every 50 ms and completes
        /// at once.
        /// </summary>
        private sealed class CountingModule : Module
        {
            public CountingModule(Action run)
            {
                RegisterPeriodicTask(() =>
                {
                    run();
                    return Task.CompletedTask;
                }, TimeSpan.FromMilliseconds(50));
            }
        }
    }
}
