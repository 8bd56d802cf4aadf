/*
 * Identifies a caption cue keyword occurrence, with an offset.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.IO.Pipes;

namespace VideoWorkbench;

public sealed record CaptionBinding(Guid CueId,string Keyword,int Occurrence=1,double Offset=0);
