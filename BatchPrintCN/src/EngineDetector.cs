using System;
using System.Collections.Generic;

namespace BatchPrintCN
{
    /// <summary>
    /// Detects whether Microsoft Office or WPS Office is
    /// registered on this machine via their COM ProgIDs, and provides a
    /// short status text describing the result.
    /// </summary>
    public static class EngineDetector
    {
        // Probe order; the first match wins.
        private static readonly string[] ComIds = new[]
        {
            "Kwps.Application",       // WPS Writer
            "Word.Application",       // Microsoft Word
            "Ket.Application",        // WPS Excel
            "Excel.Application",      // Microsoft Excel
            "Kwpp.Application",       // WPS Presentation
            "PowerPoint.Application"  // Microsoft PowerPoint
        };

        private static bool _checked;
        private static bool _hasCom;
        private static string _detectedId = "";

        public static bool HasCom => _hasCom;
        public static string DetectedId => _detectedId;
        public static bool Checked => _checked;

        /// <summary>
        /// Probe the registry for any of the known COM ProgIDs.
        /// Results cached in static state.
        /// </summary>
        public static void Detect()
        {
            // Resetting first means a repeated Detect reflects the current registry rather than an
            // earlier hit.
            _hasCom = false;
            _detectedId = "";
            try
            {
                foreach (var id in ComIds)
                {
                    // GetTypeFromProgID returns null for an unregistered ProgID rather than
                    // throwing, so the loop can probe each in turn.
                    if (Type.GetTypeFromProgID(id) != null)
                    {
                        _hasCom = true;
                        _detectedId = id;
                        break;
                    }
                }
            }
            catch
            {
                // Detection failures are treated as "nothing found".
            }
            // Checked is set even after an exception, so Describe reports "not found" instead of
            // an empty string.
            _checked = true;
        }

        /// <summary>
        /// Friendly one-liner suitable for a status bar:
        ///   "已检测到：Microsoft Office（将用 COM）"
        ///   "已检测到：WPS Office（将用 COM）"
        ///   "未检测到 Office/WPS"
        /// </summary>
        public static string Describe()
        {
            // Before Detect has run, an empty string is returned so the status bar stays blank.
            if (!_checked) return "";
            if (!_hasCom) return "未检测到 Office/WPS";
            // ProgIDs that begin with "Kw" are WPS; everything else is Microsoft.
            if (_detectedId.StartsWith("Kw", StringComparison.OrdinalIgnoreCase)) return "已检测到：WPS Office（将用 COM）";
            return "已检测到：Microsoft Office（将用 COM）";
        }

        /// <summary>
        /// Unlike Detect, this probes every ProgID, touches no cached state, and skips failures one
        /// ID at a time.
        /// </summary>
        public static List<string> DetectedIds()
        {
            var r = new List<string>();
            foreach (var id in ComIds)
            {
                try { if (Type.GetTypeFromProgID(id) != null) r.Add(id); } catch { }
            }
            return r;
        }
    }
}
