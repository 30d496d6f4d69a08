// Replacement of the outside map services the program calls, on 127.0.0.1: the ArcGIS sign-in
// (generateToken, a plain stand-in: any name and password get a token for two hours), ArcGIS map
// tiles, the tile-package export jobs (estimateExportTilesSize, exportTiles) with the package
// download, the ArcGIS geocoder (findAddressCandidates), OpenStreetMap tiles and DTED cells. It
// serves from the files under its root folder:
//   arcgis/<service>/<z>/<row>/<col>   tiles of a map service, e.g. arcgis/World_Imagery/12/1550/850
//   geocode/addresses.csv              one address a line: postal,countryCode,region,city,address,lat,lon
//   any other path                     served as it stands, e.g. osm/<z>/<x>/<y>.png, packages/<job>.tpk,
//                                      dted/e008/n47.dt1 (a 1-degree DTED cell, named as on DTED media)
// Run: MapServices <root folder> [port]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace MapServices
{
	public class Server
	{
		private const int PACKET_SIZE = 128;
		private const int BUNDLE_HEADER_LENGTH = 60;
		private static readonly Regex ExportJob = new Regex(@"/services/(?<service>.+)/MapServer/(?<op>estimateExportTilesSize|exportTiles)(/jobs/(?<job>[^/]+)(?<result>/results/out_service_url)?)?$");
		private static readonly Regex Tile = new Regex(@"/services/(?<service>.+)/MapServer/tile/(?<z>\d+)/(?<row>\d+)/(?<col>\d+)");

		private readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
		private readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
		private HttpListener listener;

		public Server(string root)
		{
			Root = root;
		}

		public string Root { get; }

		public int Port { get; private set; }

		/// <summary>
		/// The program's settings that point it at this server once started; the internet probe
		/// succeeds while a file named "online" stands in the root.
		/// </summary>
		public Dictionary<string, string> Settings
		{
			get
			{
				var services = "http://127.0.0.1:" + Port + "/";
				return new Dictionary<string, string>
				{
					["QUANTIX_INTERNET_PROBE_URL"] = services + "online",
					["QUANTIX_ARCGIS_TOKEN_URL"] = services + "sharing/rest/generateToken",
					["QUANTIX_ARCGIS_TILE_URL"] = services + "ArcGIS/rest/services/",
					["QUANTIX_ARCGIS_EXPORT_URL"] = services + "arcgis/rest/services/",
					["QUANTIX_ARCGIS_GEOCODE_URL"] = services + "arcgis/rest/services/World/GeocodeServer/findAddressCandidates",
					["QUANTIX_OSM_TILE_URL"] = services + "osm/",
					["QUANTIX_DTED_URL"] = services + "dted/"
				};
			}
		}

		public static void Main(string[] args)
		{
			var server = new Server(args[0]);
			server.Start(args.Length > 1 ? int.Parse(args[1]) : 0);
			Console.WriteLine("Serving " + server.Root + " on http://127.0.0.1:" + server.Port + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Starts listening on the port, or on a free one when it is 0, and returns the port.
		/// </summary>
		public int Start(int port = 0)
		{
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						var context = listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Answer(context));
					}
					catch (HttpListenerException)
					{
					}
				}
			}) { IsBackground = true }.Start();
			return port;
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Answer(HttpListenerContext context)
		{
			var response = context.Response;
			try
			{
				var request = context.Request;
				var values = HttpUtility.ParseQueryString(request.Url.Query);
				if (request.HasEntityBody)
				{
					using (var reader = new StreamReader(request.InputStream))
					{
						values.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
					}
				}
				var path = request.Url.AbsolutePath;
				Match match;
				if (path.EndsWith("/generateToken"))
				{
					var token = Guid.NewGuid().ToString("N");
					var expires = DateTimeOffset.UtcNow.AddHours(2);
					tokens[token] = expires.UtcDateTime;
					Json(response, new JsonObject { ["token"] = token, ["expires"] = expires.ToUnixTimeMilliseconds() });
				}
				else if ((match = Tile.Match(path)).Success)
				{
					if (!TokenIsValid(values))
					{
						response.StatusCode = 498;
					}
					else
					{
						File(response, Path.Combine(Root, "arcgis", match.Groups["service"].Value, match.Groups["z"].Value, match.Groups["row"].Value, match.Groups["col"].Value));
					}
				}
				else if ((match = ExportJob.Match(path)).Success)
				{
					Json(response, TokenIsValid(values) ? ExportJobAnswer(match, values, request.Url.GetLeftPart(UriPartial.Authority)) : Error(498, "Invalid token."));
				}
				else if (path.EndsWith("/findAddressCandidates"))
				{
					Json(response, new JsonObject { ["candidates"] = FindAddressCandidates(values) });
				}
				else
				{
					File(response, Path.Combine(Root, Uri.UnescapeDataString(path).TrimStart('/')));
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				response.StatusCode = 500;
			}
			response.Close();
		}

		private bool TokenIsValid(NameValueCollection values)
		{
			DateTime expires;
			return values["token"] != null && tokens.TryGetValue(values["token"], out expires) && expires > DateTime.UtcNow;
		}

		/// <summary>
		/// A job is submitted, reports itself executing at the first look and succeeded at the next;
		/// its result is the estimate or the address of the package built from the tiles on hand.
		/// </summary>
		private JsonObject ExportJobAnswer(Match match, NameValueCollection values, string authority)
		{
			Job job;
			if (!match.Groups["job"].Success)
			{
				var extent = JsonNode.Parse(values["exportExtent"]);
				job = new Job
				{
					Id = Guid.NewGuid().ToString("N"),
					Export = match.Groups["op"].Value == "exportTiles",
					Service = match.Groups["service"].Value,
					Tiles = TileRanges(extent, values["levels"] ?? "0-18").ToList()
				};
				jobs[job.Id] = job;
				return new JsonObject { ["jobId"] = job.Id, ["jobStatus"] = "esriJobSubmitted" };
			}
			if (!jobs.TryGetValue(match.Groups["job"].Value, out job))
			{
				return Error(400, "Job not found.");
			}
			if (!match.Groups["result"].Success)
			{
				var succeeded = Interlocked.Increment(ref job.Looks) > 1;
				var status = new JsonObject { ["jobId"] = job.Id, ["jobStatus"] = succeeded ? "esriJobSucceeded" : "esriJobExecuting" };
				if (succeeded)
				{
					status["results"] = new JsonObject { ["out_service_url"] = new JsonObject { ["paramUrl"] = "results/out_service_url" } };
				}
				return status;
			}
			if (job.Looks < 2)
			{
				return Error(400, "Job not finished.");
			}
			var tiles = TilesOnHand(job).ToList();
			JsonNode value;
			if (job.Export)
			{
				Directory.CreateDirectory(Path.Combine(Root, "packages"));
				WritePackage(Path.Combine(Root, "packages", job.Id + ".tpk"), tiles);
				value = authority + "/packages/" + job.Id + ".tpk";
			}
			else
			{
				value = new JsonObject
				{
					["totalSize"] = tiles.Sum(tile => new FileInfo(tile.Path).Length),
					["totalTilesToExport"] = job.Tiles.Sum(range => (long)(range.ColMax - range.ColMin + 1) * (range.RowMax - range.RowMin + 1))
				};
			}
			return new JsonObject { ["paramName"] = "out_service_url", ["dataType"] = "GPString", ["value"] = value };
		}

		/// <summary>
		/// The tile rows and columns that cover the extent (degrees, wkid 4326) at each level, given
		/// as "0-18" or "3,5,7".
		/// </summary>
		private static IEnumerable<TileRange> TileRanges(JsonNode extent, string levels)
		{
			foreach (var part in levels.Split(','))
			{
				var bounds = part.Split('-').Select(int.Parse).ToArray();
				for (var z = bounds[0]; z <= bounds[bounds.Length - 1]; z++)
				{
					yield return new TileRange
					{
						Level = z,
						ColMin = Col((double)extent["xmin"], z),
						ColMax = Col((double)extent["xmax"], z),
						RowMin = Row((double)extent["ymax"], z),
						RowMax = Row((double)extent["ymin"], z)
					};
				}
			}
		}

		private static int Col(double lon, int z)
		{
			return Math.Clamp((int)Math.Floor((lon + 180) / 360 * (1 << z)), 0, (1 << z) - 1);
		}

		private static int Row(double lat, int z)
		{
			var radians = lat * Math.PI / 180;
			return Math.Clamp((int)Math.Floor((1 - Math.Log(Math.Tan(radians) + 1 / Math.Cos(radians)) / Math.PI) / 2 * (1 << z)), 0, (1 << z) - 1);
		}

		/// <summary>
		/// The tile files of the job's service that lie in its ranges.
		/// </summary>
		private IEnumerable<TileFile> TilesOnHand(Job job)
		{
			var folder = Path.Combine(Root, "arcgis", job.Service);
			if (!Directory.Exists(folder))
			{
				yield break;
			}
			foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
			{
				var parts = Path.GetRelativePath(folder, file).Split(Path.DirectorySeparatorChar);
				int z, row, col;
				if (parts.Length == 3 && int.TryParse(parts[0], out z) && int.TryParse(parts[1], out row) && int.TryParse(parts[2], out col) &&
					job.Tiles.Any(range => range.Level == z && range.RowMin <= row && row <= range.RowMax && range.ColMin <= col && col <= range.ColMax))
				{
					yield return new TileFile { Path = file, Level = z, Row = row, Col = col };
				}
			}
		}

		/// <summary>
		/// A tile package: v101/Layers/conf.xml and a compact cache (version 1) under _alllayers, with
		/// one bundle and index per level and block of 128 × 128 tiles, named by the block's first row
		/// and column in hex. The index holds a 5-byte offset per tile (column by column) into the
		/// bundle, where the tile's 4-byte length comes before its bytes; a missing tile points at a
		/// zero length.
		/// </summary>
		private static void WritePackage(string path, IEnumerable<TileFile> tiles)
		{
			using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(zip.CreateEntry("v101/Layers/conf.xml").Open()))
				{
					writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><CacheInfo><TileCacheInfo><TileCols>256</TileCols><TileRows>256</TileRows></TileCacheInfo>" +
						"<CacheStorageInfo><StorageFormat>esriMapCacheStorageModeCompact</StorageFormat><PacketSize>" + PACKET_SIZE + "</PacketSize></CacheStorageInfo></CacheInfo>");
				}
				foreach (var block in tiles.GroupBy(tile => (tile.Level, RowGroup: tile.Row / PACKET_SIZE * PACKET_SIZE, ColGroup: tile.Col / PACKET_SIZE * PACKET_SIZE)))
				{
					var bundle = new MemoryStream();
					bundle.Write(new byte[BUNDLE_HEADER_LENGTH + 4 * PACKET_SIZE * PACKET_SIZE]);
					var index = new byte[16 + 5 * PACKET_SIZE * PACKET_SIZE + 16];
					for (var i = 0; i < PACKET_SIZE * PACKET_SIZE; i++)
					{
						PutOffset(index, i, BUNDLE_HEADER_LENGTH + 4 * i);
					}
					foreach (var tile in block)
					{
						var bytes = System.IO.File.ReadAllBytes(tile.Path);
						PutOffset(index, PACKET_SIZE * (tile.Col - block.Key.ColGroup) + (tile.Row - block.Key.RowGroup), bundle.Position);
						bundle.Write(BitConverter.GetBytes(bytes.Length));
						bundle.Write(bytes);
					}
					var name = "v101/Layers/_alllayers/L" + block.Key.Level.ToString("D2") + "/R" + block.Key.RowGroup.ToString("x4") + "C" + block.Key.ColGroup.ToString("x4");
					using (var entry = zip.CreateEntry(name + ".bundle").Open())
					{
						bundle.WriteTo(entry);
					}
					using (var entry = zip.CreateEntry(name + ".bundlx").Open())
					{
						entry.Write(index);
					}
				}
			}
		}

		private static void PutOffset(byte[] index, int tile, long offset)
		{
			for (var b = 0; b < 5; b++)
			{
				index[16 + 5 * tile + b] = (byte)(offset >> (8 * b));
			}
		}

		/// <summary>
		/// The addresses on file that match every field given (case aside), each as a candidate with
		/// its location (x = longitude, y = latitude).
		/// </summary>
		private JsonArray FindAddressCandidates(NameValueCollection values)
		{
			var fields = new[] { "postal", "countryCode", "region", "city", "address" };
			var file = Path.Combine(Root, "geocode", "addresses.csv");
			var candidates = new JsonArray();
			foreach (var line in System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file) : new string[0])
			{
				var record = line.Split(',').Select(field => field.Trim()).ToArray();
				if (record.Length == 7 && Enumerable.Range(0, 5).All(i => string.IsNullOrEmpty(values[fields[i]]) || string.Equals(values[fields[i]].Trim(), record[i], StringComparison.OrdinalIgnoreCase)))
				{
					candidates.Add(new JsonObject
					{
						["address"] = string.Join(", ", record.Take(5).Where(field => field.Length > 0)),
						["location"] = new JsonObject { ["x"] = double.Parse(record[6], CultureInfo.InvariantCulture), ["y"] = double.Parse(record[5], CultureInfo.InvariantCulture) },
						["score"] = 100
					});
				}
			}
			return candidates;
		}

		private static JsonObject Error(int code, string message)
		{
			return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
		}

		private static void Json(HttpListenerResponse response, JsonNode json)
		{
			var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
			response.ContentType = "application/json";
			response.OutputStream.Write(bytes);
		}

		private static void File(HttpListenerResponse response, string path)
		{
			if (!System.IO.File.Exists(path))
			{
				response.StatusCode = 404;
				return;
			}
			var bytes = System.IO.File.ReadAllBytes(path);
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes);
		}

		private class Job
		{
			public string Id;
			public bool Export;
			public string Service;
			public List<TileRange> Tiles;
			public int Looks;
		}

		private class TileRange
		{
			public int Level, RowMin, RowMax, ColMin, ColMax;
		}

		private class TileFile
		{
			public string Path;
			public int Level, Row, Col;
		}
	}
}
