/*
 * Holds the brand labels used across discovery and the helpers that turn scan results into
 * filled-in devices. GuessBrand maps free text to one label. Apply then fills any still-empty web,
 * ONVIF and RTSP addresses of a DeviceInfo for that label, and AddProtocol merges protocol names.
 * The remaining helpers normalize MAC text and pull the first string or integer value for a key
 * out of JSON-like text without a full parser.
 */
using System;
using System.Text.RegularExpressions;

namespace OnvifScanner
{
    public static class CameraProfiles
    {
        public const string Hikvision = "海康威视";
        public const string Dahua = "大华";
        public const string Uniview = "宇视";
        public const string TVT = "天视通";
        public const string Jovision = "中维世纪";
        public const string Tiandy = "天地伟业";
        public const string Generic = "通用 ONVIF";

        /// <summary>
        /// Checks run in a fixed order and the first hit wins, so text naming two brands gets the
        /// earlier one. With no hit, or with null text, the result is Generic. Upper-casing makes
        /// the Latin keywords case-blind and leaves the CJK keywords unchanged.
        /// </summary>
        public static string GuessBrand(string text)
        {
            string value = (text ?? "").ToUpperInvariant();
            if (value.Contains("HIKVISION") || value.Contains("HIK") || value.Contains("海康")) return Hikvision;
            if (value.Contains("DAHUA") || value.Contains("DHIP") || value.Contains(Dahua)) return Dahua;
            if (value.Contains("UNIVIEW") || value.Contains("UNV") || value.Contains(Uniview)) return Uniview;
            if (value.Contains("TIANDY") || value.Contains(Tiandy) || value.Contains("IPTRONIC")) return Tiandy;
            if (value.Contains("JOVISION") || value.Contains("CLOUDSEE") || value.Contains("中维") || value.Contains("JVS-")) return Jovision;
            if (value.Contains("TVT") || value.Contains(TVT) || value.Contains("TPSEE") || value.Contains("SEETONG")) return TVT;
            return Generic;
        }

        public static void Apply(DeviceInfo device, string brand, int webPort, string onvifEndpoint, int onvifPort)
        {
            if (!String.IsNullOrEmpty(brand)) device.Brand = brand;
            if (String.IsNullOrEmpty(device.Name)) device.Name = String.IsNullOrEmpty(device.Brand) ? "摄像头" : device.Brand;
            if (webPort <= 0) webPort = 80;
            if (onvifPort <= 0) onvifPort = 80;
            // This remap tests the brand argument, not device.Brand.
            if (brand == Uniview && webPort == 82) webPort = 80;
            if (String.IsNullOrEmpty(device.WebUrl)) device.WebUrl = "http://" + device.Ip + (webPort == 80 ? "" : ":" + webPort) + "/";
            if (String.IsNullOrEmpty(device.Endpoint)) device.Endpoint = String.IsNullOrEmpty(onvifEndpoint) ? "http://" + device.Ip + (onvifPort == 80 ? "" : ":" + onvifPort) + "/onvif/device_service" : onvifEndpoint;
            if (String.IsNullOrEmpty(device.OnvifUrl)) device.OnvifUrl = device.Endpoint;

            // RTSP defaults follow device.Brand, so a brand set earlier still applies when the
            // brand argument is empty. An unknown brand leaves both stream URLs as they are.
            string vendor = device.Brand ?? "";
            if (vendor == Hikvision)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":554/Streaming/Channels/101";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":554/Streaming/Channels/102";
            }
            else if (vendor == Dahua)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":554/cam/realmonitor?channel=1&subtype=0";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":554/cam/realmonitor?channel=1&subtype=1";
            }
            else if (vendor == Uniview)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":554/media/video1";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":554/media/video2";
            }
            else if (vendor == TVT)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":554/mpeg4";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":554/mpeg4cif";
            }
            else if (vendor == Jovision)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":8554/live0.264";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":8554/live1.264";
            }
            else if (vendor == Tiandy)
            {
                if (String.IsNullOrEmpty(device.RtspMain)) device.RtspMain = "rtsp://" + device.Ip + ":554/1/1";
                if (String.IsNullOrEmpty(device.RtspSub)) device.RtspSub = "rtsp://" + device.Ip + ":554/1/2";
            }
            if (String.IsNullOrEmpty(device.Protocol)) device.Protocol = "ONVIF";
        }

        /// <summary>
        /// Protocols accumulate as "A / B". A name is skipped when the current text already
        /// contains it anywhere, so repeated sightings add nothing.
        /// </summary>
        public static void AddProtocol(DeviceInfo device, string protocol)
        {
            if (String.IsNullOrEmpty(protocol)) return;
            if (String.IsNullOrEmpty(device.Protocol)) device.Protocol = protocol;
            else if (!device.Protocol.Contains(protocol)) device.Protocol = device.Protocol + " / " + protocol;
        }

        public static string NormalizeMac(string value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            // Example: " aa-bb-cc-dd-ee-ff " becomes AA:BB:CC:DD:EE:FF.
            return value.Trim().ToUpperInvariant().Replace("-", ":").Replace(".", ":");
        }

        public static string FirstString(string text, string key)
        {
            Match match = Regex.Match(text ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// Only an unquoted run of digits matches, so "HttpPort":8080 gives 8080, but
        /// "HttpPort":"8080" or a value too large for an int gives fallback.
        /// </summary>
        public static int FirstInt(string text, string key, int fallback)
        {
            Match match = Regex.Match(text ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
            int value;
            return match.Success && Int32.TryParse(match.Groups[1].Value, out value) ? value : fallback;
        }
    }
}
