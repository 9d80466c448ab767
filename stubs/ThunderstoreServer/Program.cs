// Stand-in for the Thunderstore web API, which can't be reached here. It answers, on 127.0.0.1 only,
// the paths the mod asks Thunderstore for, computed from a folder of package zips
// (<Author>-<Name>-<version>.zip, each with Thunderstore's manifest.json at its root):
//   GET /c/<community>/api/v1/package/                      the catalogue: every package, versions newest first
//   GET /api/experimental/package/<author>/<name>/          one package with its "latest" version
//   GET /package/download/<author>/<name>/<version>/        the zip itself
// Anything else is 404. The download URLs it lists point back at the address the request was sent to
// (its Host header). JSON is compact ("key":"value"), as the mod's string scans need.
//   dotnet run --project stubs/ThunderstoreServer -- --port <port> --dir <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace ThunderstoreServer
{
    /// <summary>The Thunderstore stand-in: an HTTP server over a folder of package zips.</summary>
    public static class Program
    {
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static string folder;

        public static void Main(string[] args)
        {
            string port = Arg(args, "--port");
            folder = Arg(args, "--dir");
            if (!int.TryParse(port, out _) || folder == null || !Directory.Exists(folder))
            {
                Console.Error.WriteLine("usage: ThunderstoreServer --port <port> --dir <folder of <Author>-<Name>-<version>.zip>");
                Environment.Exit(2);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Thunderstore stand-in on http://127.0.0.1:" + port + "/ serving " + Path.GetFullPath(folder));
            while (true)
            {
                var context = listener.GetContext();
                // A long download must not hold up the next request.
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            long sent = 0;
            try
            {
                string[] parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                // The URLs handed out lead back to the address the client used.
                string root = "http://" + (request.Headers["Host"] ?? request.Url.Authority) + "/";
                var packages = Scan().GroupBy(v => v.Author + "-" + v.Name, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(v => v.Number).ToList()).ToList();

                object json = null;
                PackageVersion file = null;
                bool read = request.HttpMethod == "GET" || request.HttpMethod == "HEAD";
                if (read && parts.Length == 5 && Is(parts, "c", null, "api", "v1", "package"))
                {
                    // Each catalogue entry here has only name, full_name, owner and versions, and
                    // each version has only the fields Listing fills. Thunderstore's entries also
                    // carry fields such as dates, a uuid, a rating and deprecation flags, and its
                    // versions also carry icons and download counts.
                    json = packages.Select(p => new
                    {
                        name = p[0].Name,
                        full_name = p[0].Author + "-" + p[0].Name,
                        owner = p[0].Author,
                        versions = p.Select(v => Listing(v, root))
                    });
                }
                else if (read && parts.Length == 5 && Is(parts, "api", "experimental", "package"))
                {
                    // Author and name match regardless of case, and with no match json stays null,
                    // so the request ends in the 404 branch. Thunderstore's answer to this path
                    // also holds dates, download totals and ratings, which are left out here.
                    var p = packages.FirstOrDefault(g => Same(g[0].Author, parts[3]) && Same(g[0].Name, parts[4]));
                    // Like Thunderstore's, this answer lists the newest version only.
                    if (p != null)
                        json = new
                        {
                            @namespace = p[0].Author,
                            name = p[0].Name,
                            full_name = p[0].Author + "-" + p[0].Name,
                            owner = p[0].Author,
                            latest = new
                            {
                                @namespace = p[0].Author,
                                name = p[0].Name,
                                version_number = p[0].Version,
                                full_name = p[0].Author + "-" + p[0].Name + "-" + p[0].Version,
                                description = p[0].Description,
                                dependencies = p[0].Dependencies,
                                download_url = DownloadUrl(p[0], root),
                                website_url = p[0].Website
                            }
                        };
                }
                else if (read && parts.Length == 5 && Is(parts, "package", "download"))
                {
                    file = packages.SelectMany(p => p).FirstOrDefault(v => Same(v.Author, parts[2]) && Same(v.Name, parts[3]) && v.Version == parts[4]);
                }

                if (json != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(json, Compact));
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    if (request.HttpMethod == "GET")
                    {
                        response.OutputStream.Write(body, 0, body.Length);
                        sent = body.Length;
                    }
                }
                else if (file != null)
                {
                    response.ContentType = "application/zip";
                    response.ContentLength64 = file.Size;
                    if (request.HttpMethod == "GET")
                    {
                        using (var input = File.OpenRead(file.Path))
                            input.CopyTo(response.OutputStream);
                        sent = file.Size;
                    }
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                try { response.StatusCode = 500; } catch { }
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + response.StatusCode + " " + sent + " bytes (" + request.UserAgent + ")");
            try { response.Close(); } catch { }
        }

        /// <summary>One version as the catalogue lists it.</summary>
        private static object Listing(PackageVersion v, string root) => new
        {
            name = v.Name,
            full_name = v.Author + "-" + v.Name + "-" + v.Version,
            description = v.Description,
            version_number = v.Version,
            dependencies = v.Dependencies,
            download_url = DownloadUrl(v, root),
            website_url = v.Website,
            file_size = v.Size
        };

        private static string DownloadUrl(PackageVersion v, string root) =>
            root + "package/download/" + v.Author + "/" + v.Name + "/" + v.Version + "/";

        /// <summary>Every package zip in the folder, read afresh so zips added while running are served.</summary>
        private static List<PackageVersion> Scan()
        {
            var found = new List<PackageVersion>();
            foreach (string path in Directory.GetFiles(folder, "*.zip"))
            {
                string file = Path.GetFileName(path);
                try
                {
                    using (var zip = ZipFile.OpenRead(path))
                    {
                        var entry = zip.GetEntry("manifest.json");
                        if (entry == null)
                            throw new InvalidDataException("no manifest.json at its root");
                        // The reader drops the byte-order mark many manifests start with.
                        using (var reader = new StreamReader(entry.Open()))
                        using (var manifest = JsonDocument.Parse(reader.ReadToEnd()))
                        {
                            var m = manifest.RootElement;
                            string name = Text(m, "name"), version = Text(m, "version_number");
                            // The author is only in the file name: <Author>-<name>-<version_number>.zip.
                            string suffix = "-" + name + "-" + version + ".zip";
                            if (name == "" || version == "" || file.Length <= suffix.Length || !file.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("name is not <Author>-" + name + "-" + version + ".zip");
                            found.Add(new PackageVersion
                            {
                                Author = file.Substring(0, file.Length - suffix.Length),
                                Name = name,
                                Version = version,
                                Number = Version.TryParse(version, out var number) ? number : new Version(),
                                Description = Text(m, "description"),
                                Website = Text(m, "website_url"),
                                Dependencies = m.TryGetProperty("dependencies", out var d) && d.ValueKind == JsonValueKind.Array
                                    ? d.EnumerateArray().Select(x => x.ToString()).ToArray() : new string[0],
                                Path = path,
                                Size = new FileInfo(path).Length
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("skipped " + file + ": " + e.Message);
                }
            }
            return found;
        }

        private static string Text(JsonElement m, string key) =>
            m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        /// <summary>The path starts with these segments; null matches any one segment.</summary>
        private static bool Is(string[] parts, params string[] head)
        {
            for (int i = 0; i < head.Length; i++)
                if (head[i] != null && parts[i] != head[i]) return false;
            return true;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string Arg(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        private sealed class PackageVersion
        {
            public string Author, Name, Version, Description, Website, Path;
            public string[] Dependencies;
            public Version Number;
            public long Size;
        }
    }
}
