// Stand-in for the cloud API (dcfapi) and its sign-in service, which can't be had here.
// It keeps in memory what the hub uploads and answers the library API from it:
//   POST token?realm=&device_id=                 a new token (text)
//   POST metadata/<cat>?reset=&lpsust=           {"result":0}; reset=1 first clears the device's category
//   POST thumbnail/<cat>?lpsust=                 {"result":0}; a token it never issued gets {"result":108}
//   GET  library/<cat>/browse?device_id=&path=&start=&count=, detail?...&id=, thumbnail?...&id=&size_kind=
//   any other POST (a temp_url) keeps its body, or notes ret=104; a GET of that URL gives it back
// Usage: CloudServer [base URL, default http://127.0.0.1:8090/]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace CloudServer
{
    public class CloudStandIn
    {
        private static readonly string[] ItemKeys = { "id", "mimetype", "modified_datetime", "import_datetime", "taken_datetime" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly HashSet<string> tokens = new HashSet<string>();
        // "<device>/<cat>/<id>" -> the item's properties
        private readonly Dictionary<string, JsonObject> metadata = new Dictionary<string, JsonObject>();
        // "<device>/<cat>/<id>/<size kind>" -> the thumbnail
        private readonly Dictionary<string, byte[]> thumbnails = new Dictionary<string, byte[]>();
        // temp_url path -> the body posted to it, or null when the hub answered ret=104
        private readonly Dictionary<string, byte[]> temp = new Dictionary<string, byte[]>();

        public static void Main(string[] args)
        {
            new CloudStandIn(args.Length > 0 ? args[0] : "http://127.0.0.1:8090/").Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public CloudStandIn(string baseUrl)
        {
            baseUrl = baseUrl.TrimEnd('/') + "/";
            this.basePath = new Uri(baseUrl).AbsolutePath;
            this.listener.Prefixes.Add(baseUrl);
        }

        public void Start()
        {
            this.listener.Start();
            Console.WriteLine("Cloud stand-in listening on {0}", this.listener.Prefixes.First());
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    try
                    {
                        Handle(context);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, ex.Message);
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string[] route = path.Substring(this.basePath.Length).Split('/');
            NameValueCollection query = request.QueryString;
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);

            byte[] answer;
            if (request.HttpMethod == "POST" && route[0] == "token")
            {
                string token = Guid.NewGuid().ToString("N");
                this.tokens.Add(token);
                Console.WriteLine("token for device {0}, realm {1}", query["device_id"], query["realm"]);
                answer = Encoding.UTF8.GetBytes(token);
            }
            else if (request.HttpMethod == "POST" && route.Length == 2 && (route[0] == "metadata" || route[0] == "thumbnail"))
            {
                answer = Encoding.UTF8.GetBytes(Upload(route[0], route[1], query, JsonNode.Parse(body.ToArray())));
            }
            else if (request.HttpMethod == "GET" && route.Length == 3 && route[0] == "library")
            {
                answer = Library(route[1], route[2], query);
            }
            else if (request.HttpMethod == "POST")
            {
                bool notFound = query["ret"] == "104";
                this.temp[path] = notFound ? null : body.ToArray();
                Console.WriteLine(notFound ? "{0}: ret=104, the item was not found (lpsust={2})" : "{0}: received {1} bytes (lpsust={2})",
                    path, body.Length, query["lpsust"]);
                answer = new byte[0];
            }
            else
            {
                this.temp.TryGetValue(path, out answer);
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    answer = Encoding.UTF8.GetBytes(this.temp.ContainsKey(path) ? "ret=104" : "not found");
                }
            }

            if (answer == null)
            {
                context.Response.StatusCode = 404;
                answer = new byte[0];
            }

            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private string Upload(string kind, string cat, NameValueCollection query, JsonNode body)
        {
            if (!this.tokens.Contains(query["lpsust"] ?? ""))
            {
                Console.WriteLine("{0}/{1}: unknown token, result 108", kind, cat);
                return "{\"result\":108}";
            }

            string prefix = string.Format("{0}/{1}/", (string)body["device_id"], cat);
            if (query["reset"] == "1")
            {
                Remove(prefix);
            }

            int updates = 0, deletes = 0;
            foreach (JsonObject action in body["actions"].AsArray().Cast<JsonObject>())
            {
                string op = (string)action["op"];
                if (op == "delete")
                {
                    Remove(prefix + (string)action["id"] + "/");
                    deletes++;
                }
                else if (op == "add_or_update")
                {
                    action.Remove("op");
                    this.metadata[prefix + (string)action["id"]] = action;
                    updates++;
                }
                else if (op == "update")
                {
                    this.thumbnails[string.Format("{0}{1}/{2}", prefix, (string)action["item_id"], (long)action["size_kind"])] =
                        Convert.FromBase64String((string)action["thumbnail"]);
                    updates++;
                }
            }

            Console.WriteLine("{0}/{1}: reset={2}, {3} updated, {4} deleted", kind, cat, query["reset"] ?? "-", updates, deletes);
            return "{\"result\":0}";
        }

        // Removes what is kept under a "<device>/<cat>/" or "<device>/<cat>/<id>/" prefix.
        private void Remove(string prefix)
        {
            foreach (string key in this.metadata.Keys.Where(k => (k + "/").StartsWith(prefix)).ToList())
            {
                this.metadata.Remove(key);
            }
            foreach (string key in this.thumbnails.Keys.Where(k => k.StartsWith(prefix)).ToList())
            {
                this.thumbnails.Remove(key);
            }
        }

        private byte[] Library(string cat, string action, NameValueCollection query)
        {
            string prefix = string.Format("{0}/{1}/", query["device_id"], cat);
            if (action == "thumbnail")
            {
                byte[] thumbnail;
                this.thumbnails.TryGetValue(string.Format("{0}{1}/{2}", prefix, query["id"], query["size_kind"]), out thumbnail);
                return thumbnail;
            }

            JsonObject item;
            if (action == "detail")
            {
                return this.metadata.TryGetValue(prefix + query["id"], out item) ? Encoding.UTF8.GetBytes(item.ToJsonString()) : null;
            }

            List<JsonObject> items = this.metadata.Where(p => p.Key.StartsWith(prefix)).Select(p => p.Value).ToList();
            return action == "browse" ? Encoding.UTF8.GetBytes(Browse(cat, items, query["path"] ?? "/",
                Convert.ToInt32(query["start"] ?? "0"), Convert.ToInt32(query["count"] ?? int.MaxValue.ToString())).ToJsonString()) : null;
        }

        // The cloud's layout: music's root lists every track beside /all/; containers count no sub-containers;
        // documents keep no MIME type.
        private static JsonObject Browse(string cat, List<JsonObject> items, string path, int start, int count)
        {
            Func<JsonObject, string[]> paths = item =>
            {
                string folder = (string)item["folder"];
                switch (cat)
                {
                    case "music":
                        return new[] { "/", "/all/" };
                    case "photo":
                        return new[] { "/album/" + folder + "/", "/date/" + ((string)item["taken_datetime"]).Substring(0, 7) + "/" };
                    case "document":
                        return new[] { "/" + folder + "/" };
                    default:
                        return new[] { "/" };
                }
            };
            string[] fixedContainers = cat == "music" ? new[] { "/all/" } : cat == "photo" ? new[] { "/album/", "/date/" } : new string[0];

            JsonArray containers = new JsonArray();
            foreach (string id in fixedContainers.Concat(items.SelectMany(paths)).Distinct().OrderBy(id => id, StringComparer.Ordinal))
            {
                if (id.Length > path.Length && id.StartsWith(path) && id.IndexOf('/', path.Length) == id.Length - 1)
                {
                    containers.Add(new JsonObject
                    {
                        ["id"] = id,
                        ["total_item_count"] = items.Count(item => paths(item).Any(p => p.StartsWith(id))),
                        ["total_container_count"] = 0
                    });
                }
            }

            JsonArray jitems = new JsonArray();
            foreach (JsonObject item in items.Where(item => paths(item).Contains(path)).OrderBy(item => (string)item["id"]).Skip(start).Take(count))
            {
                JsonObject jitem = new JsonObject();
                foreach (string key in ItemKeys.Where(k => item[k] != null && !(cat == "document" && k == "mimetype")))
                {
                    jitem[key] = (string)item[key];
                }
                jitems.Add(jitem);
            }

            return new JsonObject
            {
                ["total_container_count"] = containers.Count,
                ["total_item_count"] = items.Count(item => paths(item).Any(p => p.StartsWith(path))),
                ["containers"] = containers,
                ["items"] = jitems
            };
        }
    }
}
