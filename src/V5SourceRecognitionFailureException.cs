/*
 * Reports that a source clip's audio still could not be recognized, as an IOException so
 * IOException handlers also catch it. The message includes only the source number, while the id,
 * number and failure stay readable as properties.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Point = System.Windows.Point;

namespace VideoWorkbench;

internal sealed class V5SourceRecognitionFailureException : IOException
{
    internal V5SourceRecognitionFailureException(
        Guid sourceId,
        int sourceNumber,
        VolcSpeechRecognitionFailure failure,
        string technicalDetail = "",
        Exception? inner = null)
        : base("v5 开头失败：第 " + sourceNumber + " 号原片音频仍未成功识别。", inner)
    {
        SourceId = sourceId;
        SourceNumber = sourceNumber;
        Failure = failure;
    }

    internal Guid SourceId { get; }
    internal int SourceNumber { get; }
    internal VolcSpeechRecognitionFailure Failure { get; }
}
