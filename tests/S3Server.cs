/*
 * Test fixture shared by one test class. It starts a moto server as a child Python process on a
 * free loopback port and sets the AWS environment so clients built from it reach that server. It
 * then waits until the port accepts connections and creates a versioned bucket. KeysEverStored and
 * ObjectCount let tests see what was uploaded and what remains, and Dispose kills the process.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Simple.OCRProcess.Tests
{
    /// <summary>
    /// A moto S3 server on a free loopback port for the async tests, with the environment that
    /// points the AWS clients at it and an empty bucket that keeps the versions of deleted objects.
    /// </summary>
    public sealed class S3Server : IDisposable
    {
        public const string Bucket = "scans";
        private readonly Process _server;

        public S3Server()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so moto can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _server = Process.Start(new ProcessStartInfo("python3", $"-m moto.server -H 127.0.0.1 -p {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The empty handlers, together with the asynchronous reads, keep draining the
            // redirected output so the server cannot block on a full pipe.
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();

            // The parameterless AmazonS3Client constructors below take their endpoint, region and
            // credentials from these variables.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
            // Up to 300 retries 100 ms apart, about 30 seconds in all. After that the filter is
            // false, and the SocketException fails the fixture.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new TcpClient())
                        client.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (tries < 300)
                {
                    Thread.Sleep(100);
                }
            }
            using (var s3 = new AmazonS3Client())
            {
                s3.PutBucketAsync(Bucket).Wait();
                // Versioning keeps a version of each deleted object, which is what lets
                // KeysEverStored see uploads that are gone.
                s3.PutBucketVersioningAsync(new PutBucketVersioningRequest { BucketName = Bucket, VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled } }).Wait();
            }
        }

        public List<string> KeysEverStored()
        {
            using (var s3 = new AmazonS3Client())
                return (s3.ListVersionsAsync(Bucket).Result.Versions ?? new List<S3ObjectVersion>()).Select(v => v.Key).ToList();
        }

        public int ObjectCount()
        {
            using (var s3 = new AmazonS3Client())
                return s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = Bucket }).Result.S3Objects?.Count ?? 0;
        }

        public void Dispose()
        {
            // Kill stops the server; the environment variables set above stay set.
            _server.Kill();
            _server.Dispose();
        }
    }
}
