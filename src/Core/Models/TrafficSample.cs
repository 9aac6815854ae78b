/*
 * A traffic rate for one adapter, in bytes per second in each direction.
 */
namespace FreeWiFiHotspot.Core.Models;

public sealed record TrafficSample(string AdapterName, double DownloadBytesPerSecond, double UploadBytesPerSecond);
