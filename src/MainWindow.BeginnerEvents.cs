/*
 * Event handlers for a beginner production panel. Edits, focus loss, option and ratio changes and
 * guided-step save requests all end in SaveBeginnerDraftSafelyAsync. Button actions run inside
 * BeginnerActionAsync, and some call RequireBeginnerIdle first. The beginner state fields are
 * shared across handlers.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private async void beginner_SelectionChanged(object sender, SelectionChangedEventArgs e) => await SaveBeginnerDraftSafelyAsync();
    private void beginner_TextChanged(object sender, TextChangedEventArgs e) => BeginnerTextChanged(sender);
    private void beginner_BlurChanged() => UpdateBeginnerRecipe();
    /// <summary>
    /// The recipe is updated before the draft is saved, so the save follows the latest recipe
    /// update.
    /// </summary>
    private async void beginner_LostFocus(object sender, RoutedEventArgs e)
    {
        UpdateBeginnerRecipe();
        await SaveBeginnerDraftSafelyAsync();
    }
    private async void guided_Controller_SaveRequested() => await SaveBeginnerDraftSafelyAsync();
    private void guided_Controller_EditRequested(StepRecord step) => BeginGuidedStepEdit(step);
    private async void beginnerScript_LostFocus(object sender, RoutedEventArgs e) => await SaveBeginnerDraftSafelyAsync();
    private async void beginnerOptions_Changed(object sender, RoutedEventArgs e) => await SaveBeginnerDraftSafelyAsync();
    private async void beginnerRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The canvas ratio only changes when no plan is loading, the panel is ready and a
        // BeginnerRatio is selected. The draft save below runs in every case.
        if (!beginnerLoadingPlan && beginnerReady && beginnerRatio.SelectedItem is BeginnerRatio ratio)
            SetCanvasRatio(ratio.Id);
        await SaveBeginnerDraftSafelyAsync();
    }
    /// <summary>
    /// RequireBeginnerIdle runs inside BeginnerActionAsync here, so whatever it does when work is
    /// in progress is routed through that wrapper.
    /// </summary>
    private async void beginnerRun_Click(object sender, RoutedEventArgs e) => await BeginnerActionAsync(async () => { RequireBeginnerIdle(); await RunExportCommandAsync(false); });
    private async void beginnerAddMedia_Click(object sender, RoutedEventArgs e) => await BeginnerActionAsync(async () =>
    {
        var dialog = new OpenFileDialog
        {
            Title = "添加制作素材",
            Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma",
            Multiselect = true
        };
        // ShowDialog returns true only on confirmation, so cancelling adds no media.
        if (dialog.ShowDialog(this) == true) await AddGuidedMediaAsync(dialog.FileNames);
    });

    private async void beginnerVoiceClone_Click(object sender, RoutedEventArgs e) => await BeginnerActionAsync(async () =>
    {
        var dialog = new VoiceCloneDialog { Owner = this };
        var saved = dialog.ShowDialog() == true;
        // Completion is awaited even after the dialog closes, so the voice list refreshes only
        // once the dialog's work finishes.
        await dialog.Completion;
        // A saved clone selects its new voice id. Otherwise the current selection's id is kept,
        // which is null if nothing is selected.
        RefreshBeginnerVoices(saved ? dialog.Result?.Id : (beginnerVoice.SelectedItem as DubbingVoice)?.Id);
    });
    private async void beginnerNew_Click(object sender, RoutedEventArgs e) => await BeginnerActionAsync(async () =>
    {
        RequireBeginnerIdle();
        // The new session takes its plan from the current inputs, and the task and publishing
        // state are cleared before the draft is saved.
        beginnerSession = new() { Plan = ReadBeginnerPlan() };
        beginnerTask = null;
        beginnerPublishing = null;
        await SaveBeginnerDraftAsync();
        beginnerNotice.Text = "已新建制作，可继续调整当前项目。之前的任务保留在任务中心。";
    });
    private async void beginnerOpen_Click(object sender, RoutedEventArgs e) => await BeginnerActionAsync(async () =>
    {
        var path = await BeginnerResultAsync();
        // The file opens through its shell association, so the system's default player handles it.
        Process.Start(new ProcessStartInfo(Path.Combine(path, "视频.mp4")) { UseShellExecute = true });
    });
}
