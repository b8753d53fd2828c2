// Stands in for Amazon S3: PutObject and GetObject of a bucket and key, kept as files next to the data file (signatures are not checked).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace Server
{
    public static class S3
    {
        static readonly FileExtensionContentTypeProvider types = new FileExtensionContentTypeProvider();

        /// <summary>Every path the API and Google routes leave, for GET, HEAD and PUT (unknown api/ and maps/ paths get 404).</summary>
        public static void Map(WebApplication app, Store db) =>
            app.MapMethods("/{**key}", new[] { "GET", "HEAD", "PUT" }, (RequestDelegate)(context => Handle(context, db)));

        /// <summary>
        /// Path style is /{bucket}/{key}. Virtual-host style names the bucket as the first label
        /// of a host such as {bucket}.s3.amazonaws.com or {bucket}.localhost.
        /// </summary>
        static (string bucket, string key) Address(HttpRequest request)
        {
            var host = request.Host.Host;
            var path = (request.Path.Value ?? "").TrimStart('/');
            if (!IPAddress.TryParse(host, out _) && host.Contains('.') && (host.EndsWith(".localhost") || host.Contains(".s3.")))
                return (host[..host.IndexOf('.')], path);
            int slash = path.IndexOf('/');
            return slash < 0 ? (path, "") : (path[..slash], path[(slash + 1)..]);
        }

        static async Task Handle(HttpContext context, Store db)
        {
            var (bucket, key) = Address(context.Request);
            context.Response.Headers["x-amz-request-id"] = Store.NewId();
            // Buckets named api or maps get a bodiless 404 here, where S3 would treat them as
            // ordinary bucket names.
            if (bucket is "api" or "maps") {
                context.Response.StatusCode = 404;
                return;
            }
            // A request that names only a bucket is refused with 400 InvalidArgument here, whereas
            // a GET on a bucket in S3 lists its objects.
            if (bucket == "" || key == "" || key.Split('/').Any(part => part is "." or "..")) {
                await Error(context, 400, "InvalidArgument", "A bucket and a key are needed.", key);
                return;
            }
            var file = Path.Combine(db.ObjectsFolder, bucket, key);
            if (HttpMethods.IsPut(context.Request.Method) && db.S3Locked) {
                db.S3Refused.Enqueue(key);
                await Error(context, 403, "AccessDenied", "Access Denied", key);
                return;
            }
            if (HttpMethods.IsPut(context.Request.Method)) {
                // The stored object keeps no metadata, and Content-MD5 is not checked, unlike S3,
                // which verifies it and rejects a mismatch with BadDigest.
                await Put(context, file);
                return;
            }
            var info = new FileInfo(file);
            if (!info.Exists) {
                await Error(context, 404, "NoSuchKey", "The specified key does not exist.", key);
                return;
            }
            var modified = info.LastWriteTimeUtc.AddTicks(-(info.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond));
            context.Response.Headers.LastModified = modified.ToString("R");
            context.Response.Headers.ETag = ETag(file);
            var since = context.Request.GetTypedHeaders().IfModifiedSince;
            if (since.HasValue && modified <= since.Value.UtcDateTime) {
                context.Response.StatusCode = StatusCodes.Status304NotModified;
                return;
            }
            // The type is guessed from the key's extension, whereas S3 returns the Content-Type
            // stored with the object at upload; this stub's Put does not keep one.
            context.Response.ContentType = types.TryGetContentType(key, out var type) ? type : "binary/octet-stream";
            context.Response.ContentLength = info.Length;
            // A Range header is ignored and the whole file is sent with 200, where S3 answers 206
            // with only the requested bytes.
            if (HttpMethods.IsGet(context.Request.Method)) await context.Response.SendFileAsync(file);
        }

        /// <summary>The body is kept as sent, or decoded when the SDK streams it aws-chunked.</summary>
        static async Task Put(HttpContext context, string file)
        {
            var request = context.Request;
            bool chunked = request.Headers.ContentEncoding.ToString().Contains("aws-chunked")
                || request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var part = file + ".uploading";
            await using (var output = File.Create(part)) {
                if (chunked) await Dechunk(request.Body, output);
                else await request.Body.CopyToAsync(output);
            }
            File.Move(part, file, true);
            context.Response.Headers.ETag = ETag(file);
        }

        /// <summary>
        /// aws-chunked framing: "hex-size[;chunk-signature=...]\r\n", the bytes, "\r\n", ended by
        /// a chunk of size 0 (after which trailing checksum headers are skipped).
        /// </summary>
        static async Task Dechunk(Stream input, Stream output)
        {
            var buffer = new byte[81920];
            while (await ReadLine(input) is string header) {
                if (header.Length == 0) continue;
                long size = Convert.ToInt64(header.Split(';')[0].Trim(), 16);
                if (size == 0) break;
                while (size > 0) {
                    int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, size)));
                    if (read == 0) throw new EndOfStreamException("The aws-chunked body ended inside a chunk.");
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    size -= read;
                }
            }
        }

        static async Task<string> ReadLine(Stream input)
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (await input.ReadAsync(one) == 1) {
                if (one[0] == '\n') return line.ToString().TrimEnd('\r');
                line.Append((char)one[0]);
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        static string ETag(string file)
        {
            using var stream = File.OpenRead(file);
            return "\"" + Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant() + "\"";
        }

        static Task Error(HttpContext context, int status, string code, string message, string key)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml";
            if (HttpMethods.IsHead(context.Request.Method)) return Task.CompletedTask;
            return context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>" + code + "</Code><Message>" + message
                + "</Message><Key>" + SecurityElement.Escape(key) + "</Key><RequestId>" + context.Response.Headers["x-amz-request-id"] + "</RequestId></Error>");
        }
    }
}
