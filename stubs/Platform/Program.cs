// Stand-in for the payment platform at CyreraOption.PlatformUrl (see README), on 127.0.0.1 only.
// The shop authorisation carries the licence, balance and machine-code checks, so it always
// refuses: it never hands out channels, keys or balance. Log sync keeps each log's id and HashCode
// in memory; the channel pack is a zip of the folder given on the command line, made when asked.
// Usage: PlatformStandIn <channel pack folder> [port, default 18080]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

class PlatformStandIn
{
    static readonly ConcurrentDictionary<long, string> PayLogs = new ConcurrentDictionary<long, string>();
    static readonly ConcurrentDictionary<long, string> RefundLogs = new ConcurrentDictionary<long, string>();
    static string packFolder;

    static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: PlatformStandIn <channel pack folder> [port]");
            Environment.Exit(2);
        }
        packFolder = Path.GetFullPath(args[0]);
        int port = args.Length > 1 ? int.Parse(args[1]) : 18080;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/payapi/");
        listener.Start();
        Console.WriteLine("Platform stand-in listening on http://127.0.0.1:" + port + "/payapi/, channel pack from " + packFolder);
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => handle(context));
        }
    }

    static void handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = request.Url.AbsolutePath.Substring("/payapi/".Length).ToLowerInvariant();
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " clientId=" + request.Headers["clientId"]);
            switch (path)
            {
                case "shopauth/shoprestfuls":
                    json(response, new { result = false, resultCode = -1, message = "店铺未授权", data = (object)null });
                    break;
                case "shopauth/wanip":
                    write(response, "text/plain", Encoding.UTF8.GetBytes(request.RemoteEndPoint.Address.ToString()));
                    break;
                case "shopauth/downloadzip":
                    using (var ms = new MemoryStream())
                    {
                        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                            foreach (var file in Directory.GetFiles(packFolder))
                                zip.CreateEntryFromFile(file, Path.GetFileName(file));
                        write(response, "application/zip", ms.ToArray());
                    }
                    break;
                case "shop/shoppayids":
                case "shop/shoprefundids":
                    {
                        var store = path == "shop/shoppayids" ? PayLogs : RefundLogs;
                        var ids = (request.QueryString["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse);
                        var data = ids.Where(store.ContainsKey).Distinct().ToDictionary(x => x.ToString(), x => store[x]);
                        json(response, new { result = true, resultCode = 1, message = "", data });
                        break;
                    }
                case "shop/shoppaylog":
                case "shop/shoprefundlog":
                    {
                        var store = path == "shop/shoppaylog" ? PayLogs : RefundLogs;
                        var key = path == "shop/shoppaylog" ? "ShopPayId" : "ShopRefundId";
                        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd().Trim().Trim('"');
                        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(body)), CompressionMode.Decompress);
                        var logs = JsonDocument.Parse(new StreamReader(gzip, Encoding.UTF8).ReadToEnd());
                        int count = 0;
                        foreach (var log in logs.RootElement.EnumerateArray())
                        {
                            var hash = log.TryGetProperty("HashCode", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                            store[log.GetProperty(key).GetInt64()] = hash;
                            count++;
                        }
                        json(response, new { result = true, resultCode = 1, message = "", data = count.ToString() });
                        break;
                    }
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    static void json(HttpListenerResponse response, object value)
    {
        write(response, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));
    }

    static void write(HttpListenerResponse response, string type, byte[] body)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
