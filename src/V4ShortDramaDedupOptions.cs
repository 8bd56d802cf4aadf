/*
 * Two mutable data classes with public setters and no behaviour: one holds the settings for a
 * short-drama dedup pass, the other records the scores, hashes, warnings and details of a run.
 * Every property starts with a value, and only StickerPreparedInfo and the nullable scores start
 * out null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace VideoWorkbench
{
    internal sealed class V4ShortDramaDedupOptions
    {
        public bool Enabled { get; set; } = true;
        public string Preset { get; set; } = "balanced";
        public string Filter { get; set; } = "自然明亮";
        public bool Mirrored { get; set; }
        /// <summary>
        /// Contrast and Saturation start at 1.0, while Brightness and Warmth start at 0.
        /// </summary>
        public double Contrast { get; set; } = 1.0;
        public double Saturation { get; set; } = 1.0;
        public double Brightness { get; set; }
        public double Warmth { get; set; }
        public double CropPercent { get; set; } = 0.015;
        public bool DynamicZoom { get; set; }
        public bool StickerEnabled { get; set; }
        public string StickerKind { get; set; } = "文字";
        public string StickerText { get; set; } = "剧情观察";
        public string StickerImagePath { get; set; } = "";
        public string StickerCorner { get; set; } = "右上";
        public double StickerOpacity { get; set; } = 0.85;
        public double StickerWidthPercent { get; set; } = 18.0;
        /// <summary>
        /// The three StickerPrepared members start empty or null, and nothing in this class ties
        /// them to StickerImagePath.
        /// </summary>
        public string StickerPreparedPath { get; set; } = "";
        public string StickerPreparedHash { get; set; } = "";
        public VideoInfo? StickerPreparedInfo { get; set; }
    }

    internal sealed class V4ShortDramaDedupReport
    {
        public int Version { get; set; } = 1;
        public string Fingerprint { get; set; } = "";
        /// <summary>
        /// Set when the object is constructed; when deserializing with System.Text.Json, a value
        /// present in the JSON overwrites it.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Nullable, so a score that was never measured stays distinct from a score of 0.
        /// </summary>
        public double? BeforeVideoScore { get; set; }
        public double? AfterVideoScore { get; set; }
        public double? BeforeImageScore { get; set; }
        public double? AfterImageScore { get; set; }
        public double? AlignedVideoScore { get; set; }
        public double? AlignedImageScore { get; set; }
        public double OriginalPicturePercent { get; set; }
        public double LongestSourceRunSeconds { get; set; }
        public double ComparedSeconds { get; set; }
        public double FullPlanSeconds { get; set; }
        public bool IsPreview { get; set; }
        public string Summary { get; set; } = "";
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add to it directly.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
        public string CandidatePath { get; set; } = "";
        public string CandidateHash { get; set; } = "";
        public string BaselinePath { get; set; } = "";
        public string BaselineHash { get; set; } = "";
        /// <summary>
        /// Keys differing only in letter case map to the same entry, whereas Details uses the
        /// default case-sensitive comparer.
        /// </summary>
        public Dictionary<string, string> SourceHashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Details { get; set; } = new();
    }
}
