/*
 * Represents one recorded vehicle flight, found by scanning a flight directory on a removable
 * drive, and answers spatial queries over the images taken on that flight.
 * CreateVehicleFlightHistory reads identity fields from the flight-plan file name. The caller then
 * sets the cache properties and calls LoadImageMetadata, which fills Images from a cached JSON
 * list or from the drive's image manifest. The lookup methods all scan that list: nearest image to
 * a point, image by number, and nearest neighbour past one edge of an image's corner bounding box.
 * The whole object is also saved as a JSON document through IStorageManager, and Load later
 * returns the stored copy whose DateModified is closest to now. VehicleFlightQueueItem is a
 * separate JSON-serializable record with its own ToJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using com.ixberel.pgcs;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.storage.native;
using com.ixberel.portable;
using com.ixberel.portable.geo;
using com.ixberel.portable.application.framework;
using com.ixberel.portable.CouchbaseLite;

namespace com.ixberel.pgcs.Quantix
{
    public class VehicleFlightHistory
    {
        /// <summary>
        /// Save writes under this fixed ID, but Load and DeleteStoredDocuments query by DOC_TYPE,
        /// so every stored document of this type is considered when reloading.
        /// </summary>
        private const String DOC_ID = "vehicle_flt_history";
        private const String DOC_TYPE = "VehicleFltHistory";
        /// <summary>
        /// Set by CreateVehicleFlightHistory from the flight-plan file name; it is compared against
        /// AreaDefinition.AVUploadSafeName in IsCorrectFlightHistory.
        /// </summary>
        public string FieldName                                     { get; set; }
        /// <summary>
        /// The 14-character token taken from the flight-plan file name; together with FieldName it
        /// identifies a flight in both IsCorrectFlightHistory overloads.
        /// </summary>
        public string LastFlown                                     { get; set; }
        /// <summary>
        /// Root of the flight on SDDrive; the Manifest and Images subfolders are resolved relative
        /// to it.
        /// </summary>
        public string FlightDirectory                               { get; set; }
        [JsonProperty]
        public String MissionManifestName							{ get; set; }
        [JsonProperty]
        public String ImagingAGL                                    { get; set; }
        [JsonProperty]
        public String BoundAddress                                  { get; set; }
        [JsonProperty]
        public String VehicleName                                   { get; set; }
        [JsonProperty]
        public String WifiSsid                                      { get; set; }
        /// <summary>
        /// The manifest file name with its trailing ".enc" (four characters) removed.
        /// </summary>
        public String FlightPlanName                                { get; set; }
        [JsonProperty]
        public String FieldFlown                                    { get; set; }
        [JsonProperty]
        public JArray Waypoints                                     { get; set; }
        public List<FileSystemUtils.ImageMetadata>  Images          { get; set; }
        [JsonProperty]
        public LatLon[] KeepInZone                                  { get; set; }
        [JsonProperty]
        public LatLon[] FlightZone                                  { get; set; }
        [JsonProperty]
        public Dictionary<string, Dictionary<string, string>> ImageCorners { get; set; }
        [JsonProperty]
        public DateTime DateModified                                { get; set; }

        /// <summary>
        /// The drive holding the flight: the image manifest is read from it and
        /// CopyFlightHistoryImageToIsolatedAppStorage copies files from it.
        /// </summary>
        public INativeDrive SDDrive                                 { get; set; }
        /// <summary>
        /// Destination drive for images copied by CopyFlightHistoryImageToIsolatedAppStorage.
        /// </summary>
        public INativeDrive CacheDrive                              { get; set; }
        /// <summary>
        /// CacheStorage and CacheDirectory hold img_cache.json. The constructor does not set them,
        /// so they must be assigned before LoadImageMetadata runs.
        /// </summary>
        public IStorageManager CacheStorage                         { get; set; }
        public string CacheDirectory                                { get; set; }
        /// <summary>
        /// Set only while LoadImageMetadata runs, so a second call made during a load returns -1
        /// instead of starting another read.
        /// </summary>
        public bool LoadingImages                                   { get; set; }

        public bool HasImages()
        {
            return true;
        }

        /// <summary>
        /// Makes concurrent Save calls on one instance take turns, so the DateModified stamp and
        /// the JSON written from it come from the same moment.
        /// </summary>
        private readonly object padlock = new object();

        public void Save(IStorageManager storageManager)
        {
            lock (padlock)
            {
                // The timestamp is stored inside the JSON, and GetLatestDocument uses it to pick
                // the newest saved copy.
                DateModified = DateTime.UtcNow;
                var jsonString = this.ToJson();
                ControllerBase.SaveDocument(storageManager, DOC_ID, DOC_TYPE, jsonString.ToString(), true);
            }
        }

        [JsonConstructor]
        public VehicleFlightHistory() { }

        /// <summary>
        /// Returns a history for the first file in path/Manifest/ whose name starts with "FP_" and
        /// ends with ".enc", or null if none matches. For "FP_Alpha_0123456789ABCDEFGHI.enc",
        /// FlightPlanName becomes "FP_Alpha_0123456789ABCDEFGHI". Dropping "FP_" and the last five
        /// characters leaves "Alpha_0123456789ABCD", so FieldName is "Alpha" and LastFlown is
        /// "0123456789ABCD".
        /// </summary>
        public static VehicleFlightHistory CreateVehicleFlightHistory(INativeDrive cacheDrive, INativeDrive sd, string path)
        {
            string manifestPath = path + "/Manifest/";

            var files = sd.EnumerateFiles(manifestPath);
            foreach (var filePath in files)
            {
                // Keeps only the text after the last '/', so the prefix and suffix tests apply to
                // the file name, not to the folder path.
                var parts = filePath.Substring(filePath.LastIndexOf('/') + 1);
                if (parts.StartsWith("FP_") && parts.EndsWith(".enc"))
                {
                    var v = new VehicleFlightHistory(cacheDrive, sd, path);
                    v.FlightPlanName = parts.Remove(parts.Length - 4);
                    var field_date = v.FlightPlanName.Substring(3);
                    // The split is on every '_'. A field name that contains '_' would therefore
                    // put part of that name in p[1]. A p[1] shorter than 14 characters makes
                    // Substring throw.
                    var p = field_date.Remove(field_date.Length - 5).Split('_');
                    v.FieldName = p[0];
                    v.LastFlown = p[1].Substring(0, 14);

                    return v;

                }
            }
            return null;
        }

        public VehicleFlightHistory(INativeDrive cacheDrive, INativeDrive sd, string path)
        {
            this.CacheDrive = cacheDrive;
            this.SDDrive = sd;
            this.FlightDirectory = path;
        }

        /// <summary>
        /// Returns the image count. If images are already loaded it returns the count without
        /// reading again; if a load is in progress it returns -1. The cache file is preferred;
        /// otherwise the drive manifest is read, filtered and written to the cache for next time.
        /// When neither file exists Images stays null and -1 is returned, so a later call tries
        /// again. Exceptions are logged, not rethrown.
        /// </summary>
        public int LoadImageMetadata()
        {
            if (Images != null)
            {
                return Images.Count;
            }
            if (LoadingImages)
            {
                return -1;
            }

            LoadingImages = true;
            Logger.Instance.LogMessage("Loading images for field: " + FieldName + " from " + FlightDirectory);
            try
            {
                var cacheFile = CacheDirectory + "/img_cache.json";
                var imageFile = FlightDirectory + "/Images/img_manifest.json";
                if (CacheStorage.FileExists(cacheFile))
                {
                    // Images is assigned before reading. If reading then fails, the partial or
                    // empty list stays, and later calls return its count without retrying.
                    Images = new List<FileSystemUtils.ImageMetadata>();
                    using (var s = CacheStorage.OpenFile(cacheFile, com.ixberel.portable.IsolatedStorage.EnumFileMode.Open))
                    {
                        if (s != null)
                        {
                            // The cache holds a bare JSON array of ImageMetadata, already filtered
                            // when it was written.
                            var jsonObject = new ImprovedStreamReader(s).ReadToEnd();
                            var imageList = JsonConvert.DeserializeObject<List<FileSystemUtils.ImageMetadata>>(jsonObject);
                            foreach (var img in imageList)
                            {
                                Images.Add(img);
                            }
                        }
                    }
                }
                else if (SDDrive.FileExists(imageFile))
                {
                    Images = new List<FileSystemUtils.ImageMetadata>();
                    //read image manifest from storage device
                    using (var s = SDDrive.OpenFile(imageFile, EnumFileMode.Open))
                    {
                        if (s != null)
                        {
                            var jsonObject = new ImprovedStreamReader(s).ReadToEnd();
                            var root = JsonConvert.DeserializeObject<JObject>(jsonObject);
                            // The drive manifest is a JSON object whose "Images" property holds
                            // the array, unlike the cache file.
                            var imageList = JsonConvert.DeserializeObject<List<FileSystemUtils.ImageMetadata>>(root.GetValue("Images").ToString());
                            foreach (var img in imageList)
                            {
                                // Only RGB and NDVI entries are kept, so the cache and every
                                // lookup below see just these two image types.
                                if (img.ImageType == "RGB" || img.ImageType == "NDVI")
                                {
                                    Images.Add(img);
                                }
                            }
                        }
                    }

                    //create new cached version of new image file
                    CacheStorage.CreateDirectory(CacheDirectory);
                    // This branch runs only when the cache file was missing, so the file is
                    // created fresh and holds exactly the filtered list.
                    using (var s = CacheStorage.OpenFile(cacheFile, com.ixberel.portable.IsolatedStorage.EnumFileMode.OpenCreate))
                    {
                        if (s != null)
                        {
                            var json = JsonConvert.SerializeObject(Images);
                            var bytes = Encoding.UTF8.GetBytes(json);
                            s.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
            }
            // Reached after success or a logged exception, so the guard is always cleared. An
            // exception thrown after Images was created still yields that list's count.
            LoadingImages = false;
            return Images == null ? -1 : Images.Count;
        }

        /// <summary>
        /// Copies one file from SDDrive to CacheDrive. Any file already at newFileName is deleted
        /// first. Returns false when either stream could not be opened. The directory is everything
        /// up to and including the last '/'; for "a/b/c.jpg" that is "a/b/".
        /// </summary>
        private bool CopyFlightHistoryImageToIsolatedAppStorage(string originalFilename, string newFileName)
        {
            var lastTag = newFileName.LastIndexOf("/", StringComparison.Ordinal) + 1;
            var directory = newFileName.Substring(0, lastTag);
            CacheDrive.CreateDirectory(directory);
            if (CacheDrive.FileExists(newFileName))
            {
                CacheDrive.DeleteFile(newFileName);
            }
            using (var original = SDDrive.OpenFile(originalFilename, EnumFileMode.Open))
            {
                using (var output = CacheDrive.OpenFile(newFileName, EnumFileMode.Create))
                {
                    if (output != null && original != null)
                    {
                        Logger.Instance.LogMessage("Copying " + originalFilename + " to " + newFileName);
                        original.CopyTo(output);
                        output.Flush();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan for the image of the given type whose centre is nearest the coordinate, with
        /// the type compared case-insensitively. Images must already be loaded, because foreach
        /// over a null list throws. Ties keep the earlier image. Images farther than the starting
        /// bound of 6372800, in Earth.DistanceBetween's units, are never chosen.
        /// </summary>
        public FileSystemUtils.ImageMetadata GetImageByCoordinate(LatLon coordinate, string imageType)
        {
            FileSystemUtils.ImageMetadata closestImg = null;
            var closestImgDistance = 6372800.0;

            foreach (var img in Images)
            {
                if (img.ImageType.Equals(imageType, StringComparison.OrdinalIgnoreCase))
                {
                    var imageDistance = Earth.DistanceBetween(new LatLon(img.CenterLatitude, img.CenterLongitude), coordinate);
                    if (imageDistance < closestImgDistance)
                    {
                        closestImg = img;
                        closestImgDistance = imageDistance;
                    }
                }
            }
            return closestImg;
        }

        /// <summary>
        /// Returns the first image matching both type and number. Its North/South/East/West
        /// neighbour numbers are computed only on the first request and flagged, so later requests
        /// reuse them. GetNeighboringImages2 fills and returns the same object, so the returned
        /// image carries the neighbours.
        /// </summary>
        public FileSystemUtils.ImageMetadata GetImageByImageNumber(int imageNumber, string imageType)
        {
            for (var i = 0; i < Images.Count; i++)
            {
                var image = Images[i];

                if (image.ImageType.Equals(imageType, StringComparison.OrdinalIgnoreCase) && image.ImageNumber == imageNumber)
                {
                    if (!image.NeighboringImagesFound)
                    {
                        Images[i] = GetNeighboringImages2(image);
                        Images[i].NeighboringImagesFound = true;
                    }
                    return image;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills the four neighbour numbers through FindImageNumberInDirection, which means four
        /// separate passes over Images. Any direction without a match gets -1.
        /// </summary>
        private FileSystemUtils.ImageMetadata GetNeighboringImages(FileSystemUtils.ImageMetadata referenceImage)
        {
            if (referenceImage == null)
            {
                return null;
            }

            referenceImage.North = FindImageNumberInDirection(referenceImage, "n", referenceImage.ImageType);
            referenceImage.South = FindImageNumberInDirection(referenceImage, "s", referenceImage.ImageType);
            referenceImage.East = FindImageNumberInDirection(referenceImage, "e", referenceImage.ImageType);
            referenceImage.West = FindImageNumberInDirection(referenceImage, "w", referenceImage.ImageType);

            return referenceImage;
        }

        /// <summary>
        /// Same result as GetNeighboringImages, but done in one pass over Images, keeping a running
        /// best distance for each of the four directions.
        /// </summary>
        private FileSystemUtils.ImageMetadata GetNeighboringImages2(FileSystemUtils.ImageMetadata referenceImage)
        {
            if (referenceImage == null)
            {
                return null;
            }
            // -1 marks "no image in that direction" and stays that way if nothing qualifies.
            referenceImage.North = referenceImage.South = referenceImage.East = referenceImage.West = -1;

            // Candidates are measured from the midpoint of the reference image's edge, not its
            // centre, so the image lying just past that edge wins.
            var northEdgeCenter = GetImageEdgeCoordinateByDirection(referenceImage, "n");
            var southEdgeCenter = GetImageEdgeCoordinateByDirection(referenceImage, "s");
            var eastEdgeCenter = GetImageEdgeCoordinateByDirection(referenceImage, "e");
            var westEdgeCenter = GetImageEdgeCoordinateByDirection(referenceImage, "w");

            double northDist = 6372800.0, southDist = 6372800.0, eastDist = 6372800.0, westDist = 6372800.0;

            foreach (var img in Images)
            {
                // The reference image itself is never picked while its centre lies inside its own
                // corner box, because IsRightDirection requires the candidate's centre to be
                // strictly beyond an edge.
                var imageCenter = new LatLon(img.CenterLatitude, img.CenterLongitude);

                //North
                if (img.ImageType.Equals(referenceImage.ImageType, StringComparison.OrdinalIgnoreCase) && IsRightDirection(referenceImage, imageCenter, "n"))
                {
                    var imageDistance = Earth.DistanceBetween(imageCenter, northEdgeCenter);
                    if (imageDistance < northDist)
                    {
                        referenceImage.North = img.ImageNumber;
                        northDist = imageDistance;
                    }
                }
                //South
                if (img.ImageType.Equals(referenceImage.ImageType, StringComparison.OrdinalIgnoreCase) && IsRightDirection(referenceImage, imageCenter, "s"))
                {
                    var imageDistance = Earth.DistanceBetween(imageCenter, southEdgeCenter);
                    if (imageDistance < southDist)
                    {
                        referenceImage.South = img.ImageNumber;
                        southDist = imageDistance;
                    }
                }
                //East
                if (img.ImageType.Equals(referenceImage.ImageType, StringComparison.OrdinalIgnoreCase) && IsRightDirection(referenceImage, imageCenter, "e"))
                {
                    var imageDistance = Earth.DistanceBetween(imageCenter, eastEdgeCenter);
                    if (imageDistance < eastDist)
                    {
                        referenceImage.East = img.ImageNumber;
                        eastDist = imageDistance;
                    }
                }
                //West
                if (img.ImageType.Equals(referenceImage.ImageType, StringComparison.OrdinalIgnoreCase) && IsRightDirection(referenceImage, imageCenter, "w"))
                {
                    var imageDistance = Earth.DistanceBetween(imageCenter, westEdgeCenter);
                    if (imageDistance < westDist)
                    {
                        referenceImage.West = img.ImageNumber;
                        westDist = imageDistance;
                    }
                }
            }
            return referenceImage;
        }

        /// <summary>
        /// Reduces the found image to its number, using -1 when nothing lies in that direction.
        /// </summary>
        private int FindImageNumberInDirection(FileSystemUtils.ImageMetadata referenceImage, string direction, string imageType)
        {
            var foundImage = FindImageInDirection(referenceImage, direction, imageType);
            if (foundImage != null)
            {
                return foundImage.ImageNumber;
            }
            return -1;
        }

        /// <summary>
        /// The coordinate must equal some image's centre to five decimal places, as tested in
        /// AreCoordinatesEqual. Otherwise the reference is null and the result is null.
        /// </summary>
        public FileSystemUtils.ImageMetadata FindImageInDirection(LatLon coordinate, string direction, string imageType)
        {
            var currentImage = FindImageByCenterCoordinate(coordinate);
            return FindImageInDirection(currentImage, direction, imageType);
        }

        /// <summary>
        /// Finds the image of imageType whose centre lies beyond the given side of referenceImage
        /// and is nearest that side's edge point. imageType may differ from the reference's own
        /// type. The direction is lowercased, then IsRightDirection matches it against exact
        /// strings, so anything other than n, s, e, w, ne, nw, se or sw matches no image and gives
        /// null.
        /// </summary>
        public FileSystemUtils.ImageMetadata FindImageInDirection(FileSystemUtils.ImageMetadata referenceImage, string direction, string imageType)
        {
            if (referenceImage == null)
            {
                return null;
            }

            direction = direction.ToLower();
            var edgeCenter = GetImageEdgeCoordinateByDirection(referenceImage, direction);

            FileSystemUtils.ImageMetadata foundImage = null;
            var foundImageDistance = 6372800.0;

            foreach (var img in Images)
            {
                var imageCenter = new LatLon(img.CenterLatitude, img.CenterLongitude);
                if (img.ImageType.Equals(imageType, StringComparison.OrdinalIgnoreCase) && IsRightDirection(referenceImage, imageCenter, direction))
                {
                    var imageDistance = Earth.DistanceBetween(imageCenter, edgeCenter);
                    if (imageDistance < foundImageDistance)
                    {
                        foundImage = img;
                        foundImageDistance = imageDistance;
                    }
                }
            }
            return foundImage;
        }

        /// <summary>
        /// Builds the target point from the centre, replacing latitude and/or longitude with the
        /// bounding-box edge named by each letter in direction. For corners spanning lat 10.0–10.2
        /// and lon 20.0–20.4 with centre (10.1, 20.2), "n" gives (10.2, 20.2) and "sw" gives (10.0,
        /// 20.0).
        /// </summary>
        private LatLon GetImageEdgeCoordinateByDirection(FileSystemUtils.ImageMetadata image, string direction)
        {
            double lat = image.CenterLatitude, lon = image.CenterLongitude;

            var minLat = GetMinLat(image);
            var maxLat = GetMaxLat(image);
            var minLon = GetMinLon(image);
            var maxLon = GetMaxLon(image);
            var centerCoordinate = new LatLon(image.CenterLatitude, image.CenterLongitude);

            if (direction.Contains("n"))
            {
                lat = maxLat;
            }
            if (direction.Contains("s"))
            {
                lat = minLat;
            }
            if (direction.Contains("e"))
            {
                lon = maxLon;
            }
            if (direction.Contains("w"))
            {
                lon = minLon;
            }
            return new LatLon(lat, lon);
        }

        /// <summary>
        /// Returns the first image whose centre rounds to the same five-decimal latitude and
        /// longitude as c, or null.
        /// </summary>
        private FileSystemUtils.ImageMetadata FindImageByCenterCoordinate(LatLon c)
        {
            foreach (var img in Images)
            {
                if (AreCoordinatesEqual(new LatLon(img.CenterLatitude, img.CenterLongitude), c))
                {
                    return img;
                }
            }
            return null;
        }

        /// <summary>
        /// Rounds both axes to five decimals before comparing. For example, 45.123456 and 45.123459
        /// both become 45.12346 and count as equal.
        /// </summary>
        private bool AreCoordinatesEqual(LatLon a, LatLon b)
        {
            if (Math.Round(a.Lat, 5) == Math.Round(b.Lat, 5) && Math.Round(a.Lon, 5) == Math.Round(b.Lon, 5))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a single letter, the candidate's centre must lie strictly beyond that edge of the
        /// box and strictly inside the box's span on the other axis. For a corner direction, it
        /// must lie beyond both named edges. With the box lat 10.0–10.2 and lon 20.0–20.4, centre
        /// (10.3, 20.1) is "n", while (10.3, 20.5) is only "ne".
        /// </summary>
        private bool IsRightDirection(FileSystemUtils.ImageMetadata image, LatLon newCenter, string direction)
        {
            var minLat = GetMinLat(image);
            var maxLat = GetMaxLat(image);
            var minLon = GetMinLon(image);
            var maxLon = GetMaxLon(image);
            if (direction == "n" && maxLat < newCenter.Lat && newCenter.Lon > minLon && newCenter.Lon < maxLon)
            {
                return true;
            }
            if (direction == "s" && minLat > newCenter.Lat && newCenter.Lon > minLon && newCenter.Lon < maxLon)
            {
                return true;
            }
            if (direction == "e" && maxLon < newCenter.Lon && newCenter.Lat > minLat && newCenter.Lat < maxLat)
            {
                return true;
            }
            if (direction == "w" && minLon > newCenter.Lon && newCenter.Lat > minLat && newCenter.Lat < maxLat)
            {
                return true;
            }

            if (direction == "ne" && maxLat < newCenter.Lat && maxLon < newCenter.Lon)
            {
                return true;
            }
            if (direction == "nw" && maxLat < newCenter.Lat && minLon > newCenter.Lon)
            {
                return true;
            }
            if (direction == "se" && minLat > newCenter.Lat && maxLon < newCenter.Lon)
            {
                return true;
            }
            if (direction == "sw" && minLat > newCenter.Lat && minLon > newCenter.Lon)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The four Get helpers form an axis-aligned box from the four corners, so a rotated
        /// footprint is treated as its enclosing rectangle.
        /// </summary>
        private double GetMinLat(FileSystemUtils.ImageMetadata image)
        {
            return new[] { image.Corner1Latitude, image.Corner2Latitude, image.Corner3Latitude, image.Corner4Latitude }.Min();
        }

        private double GetMaxLat(FileSystemUtils.ImageMetadata image)
        {
            return new[] { image.Corner1Latitude, image.Corner2Latitude, image.Corner3Latitude, image.Corner4Latitude }.Max();
        }

        private double GetMinLon(FileSystemUtils.ImageMetadata image)
        {
            return new[] { image.Corner1Longitude, image.Corner2Longitude, image.Corner3Longitude, image.Corner4Longitude }.Min();
        }

        private double GetMaxLon(FileSystemUtils.ImageMetadata image)
        {
            return new[] { image.Corner1Longitude, image.Corner2Longitude, image.Corner3Longitude, image.Corner4Longitude }.Max();

        }

        /// <summary>
        /// Matches when the field's AVUploadSafeName equals FieldName and the given token equals
        /// LastFlown, both as exact string comparisons. Returns false if either stored value is
        /// null.
        /// </summary>
        public bool IsCorrectFlightHistory(AreaDefinition field, string lastFlown)
        {
            if (FieldName == null || LastFlown == null)
            {
                return false;
            }
            if (field.AVUploadSafeName == FieldName && lastFlown == LastFlown)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the other overload, this has no null check, so two histories whose FieldName and
        /// LastFlown are both null count as the same flight.
        /// </summary>
        public bool IsCorrectFlightHistory(VehicleFlightHistory v)
        {
            if (v.FieldName == FieldName && v.LastFlown == LastFlown)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Reads every stored document of this type under the default account token and returns the
        /// most recent one. If there are none, or the read throws, the failure is logged and a
        /// blank instance is returned, with no drives or directory set.
        /// </summary>
        public static VehicleFlightHistory Load(IStorageManager storageManager)
        {
            try
            {
                var existingDocReturn = storageManager.GetExistingDocumentsOfType(storageManager.AccountTokenDefault, DOC_TYPE);
                if (existingDocReturn != null && existingDocReturn.Count() > 0)
                {
                    return GetLatestDocument(existingDocReturn);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage("Failed to load VehicleFlightHistory from Couchbase. Might not exist yet.");
                Logger.Instance.LogException(e);
            }
            return new VehicleFlightHistory();
        }

        /// <summary>
        /// Picks the document with the smallest gap between now and its DateModified. A
        /// DateModified later than now gives a negative gap and therefore wins.
        /// </summary>
        private static VehicleFlightHistory GetLatestDocument(IEnumerable<IDocument> documents)
        {
            VehicleFlightHistory flightHistory = null;
            var currTime = DateTime.UtcNow;
            double minTimeGap = double.MaxValue;
            foreach (var document in documents)
            {
                object values;
                string value = null;
                if (document.Properties.TryGetValue("content", out values))
                {
                    value = values as string;
                }
                var tempFlightHistory = JsonConvert.DeserializeObject<VehicleFlightHistory>(value);
                var timeGap = (currTime - tempFlightHistory.DateModified).TotalMilliseconds;
                if (timeGap < minTimeGap)
                {
                    flightHistory = tempFlightHistory;
                    minTimeGap = timeGap;
                }

            }
            return flightHistory;
        }

        /// <summary>
        /// Removes every document of this type under the default account token, returning the
        /// storage manager's result.
        /// </summary>
        public static bool DeleteStoredDocuments(IStorageManager storageManager)
        {
            return storageManager.DeleteDocumentsOfTypes(storageManager.AccountTokenDefault, new List<string>() { DOC_TYPE });
        }

        /// <summary>
        /// Produces the JSON text that Save stores and that GetLatestDocument deserializes back
        /// into an instance.
        /// </summary>
        public String ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// A flat record serialized to JSON by ToJson. It is not used by VehicleFlightHistory.
    /// </summary>
    public class VehicleFlightQueueItem
    {
        [JsonProperty]
        public string ID { get; set; }
        [JsonProperty]
        public string RefID { get; set; }
        [JsonProperty]
        public String Name { get; set; }
        [JsonProperty]
        public int ResumeNumber { get; set; }
        [JsonProperty]
        public String ManifestSuffix { get; set; }
        [JsonProperty]
        public Boolean ExtendedCollect { get; set; }
        [JsonProperty]
        public string FlightPlanJson { get; set; }
        [JsonProperty]
        public AppVehicleState AppVehicleState { get; set; }
        [JsonProperty]
        public AppVehicleFlightData AppVehicleFlightData { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }



}
