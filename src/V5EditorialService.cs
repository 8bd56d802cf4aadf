/*
 * Answers editorial analysis requests by sending the model, prompt and images to the VolcArk text
 * service after account setup, and returns the response's root JSON as raw text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Path = System.IO.Path;

namespace VideoWorkbench;

internal sealed class V5EditorialService : IV5EditorialService
{
    public async Task<string> AnalyzeAsync(string model, string prompt,
        IReadOnlyList<string> images, CancellationToken token)
    {
        // Setup is checked before any request is made, and the same token can cancel both steps.
        AiAccountSetup.Ensure(AiService.VolcArk, token);
        var root = await VolcArkText.RequestAsync(model, prompt, images, token);
        return root.GetRawText();
    }
}
