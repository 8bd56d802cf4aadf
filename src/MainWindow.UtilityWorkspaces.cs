/*
 * Builds the creator and utility tool buttons, turns an entry key into its feature dialog, tracks
 * which utility workspaces are open, shuts them down in order, and queues a smart-mix task from
 * checked texts. Each button calls OpenUtilityAsync with its key, and CreateUtilityDialog has a
 * case for every key the two button lists use. RegisterUtilityWorkspace and
 * UnregisterUtilityWorkspace keep utilityWorkspaceSessions and activeStudioDialog in step.
 * DrainUtilityWorkspacesAsync waits on those sessions. While it runs, it sets
 * drainingUtilityWorkspaces and applyResultsWhileDraining, which the two properties below read.
 */
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfSliderEventArgs = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfToolTip = System.Windows.Controls.ToolTip;
using DrawPath = System.Windows.Shapes.Path;
using TextAlignment = System.Windows.TextAlignment;
using WpfUIElement = System.Windows.UIElement;
using Binding = System.Windows.Data.Binding;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using WpfControls = System.Windows.Controls;
using WpfPrimitives = System.Windows.Controls.Primitives;
using WpfMedia = System.Windows.Media;

namespace VideoWorkbench
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// True while a drain is running or while the window is closing the studio, logging out or
        /// exiting, so work that is starting can tell that shutdown has begun.
        /// </summary>
        private bool UtilityWorkspacesStopping => drainingUtilityWorkspaces || closingStudio || loggingOut || exiting;

        /// <summary>
        /// Suppresses follow-up work whenever shutdown is under way, unless a drain asked to keep
        /// results. Example: draining with applyResultsWhileDraining true gives true &amp;&amp;
        /// (false || false), which is false, so results are still applied. When exiting without a
        /// drain, it gives true &amp;&amp; true, so they are dropped.
        /// </summary>
        private bool SuppressUtilityWorkspaceFollowup => UtilityWorkspacesStopping && (!drainingUtilityWorkspaces || !applyResultsWhileDraining);
        private void AddCreatorTools(WpfControls.Panel parent)
        {
            // Each tuple holds the entry key passed to OpenUtilityAsync, the visible label, and an
            // SVG-style path in roughly a 0–120 coordinate box that is drawn as the button icon.
            var tools = new[] {
                ("smartmix", "智能混剪", "M25,28 L103,28 L103,95 L25,95 Z M45,47 L70,62 L45,78 Z M85,41 L109,41 M97,29 L97,53 M39,107 L91,107"),
                ("effects", "效果处理", "M25,32 L101,32 L101,95 L25,95 Z M39,53 L78,53 M39,74 L87,74 M53,42 L53,63 M72,64 L72,85 M95,17 L95,37 M85,27 L105,27"),
                ("videomix", "视频混剪", "M24,29 L62,29 L62,90 L24,90 Z M73,29 L107,29 L107,90 L73,90 Z M36,47 L51,59 L36,72 Z M83,48 L97,59 L83,71 Z M37,105 L91,105 M80,95 L91,105 L80,115"),
                ("categorymix", "分类混剪", "M24,28 L55,28 L55,55 L24,55 Z M24,73 L55,73 L55,100 L24,100 Z M74,28 L105,28 L105,55 L74,55 Z M74,73 L105,73 L105,100 L74,100 Z M55,41 L74,41 M87,55 L87,73 M74,86 L55,86"),
                ("textrewrite", "文案改写", "M27,27 L86,27 L101,42 L101,101 L27,101 Z M86,27 L86,42 L101,42 M40,48 L75,48 M40,64 L64,64 M40,80 L60,80 M73,73 L97,73 M90,66 L97,73 L90,80 M97,88 L73,88 M80,81 L73,88 L80,95"),
                ("contentextract", "内容提炼", "M25,26 L84,26 L102,44 L102,101 L25,101 Z M84,26 L84,44 L102,44 M39,46 L72,46 M39,61 L66,61 M39,77 L59,77 M74,64 L104,64 L92,79 L92,98 L82,92 L82,79 Z"),
                ("dramamix", "短剧混剪", "M24,27 L104,27 L104,101 L24,101 Z M24,43 L104,43 M24,85 L104,85 M39,27 L39,43 M58,27 L58,43 M77,27 L77,43 M92,27 L92,43 M48,52 L69,64 L48,77 Z M76,57 L94,57 M85,49 L94,57 L85,65 M39,101 L39,85 M58,101 L58,85 M77,101 L77,85 M92,101 L92,85"),
                ("montage","规则混剪","M26,31 L65,31 L65,93 L26,93 Z M75,31 L104,31 L104,93 L75,93 Z M40,48 L55,60 L40,73 Z M37,108 L96,108 M78,99 L96,108 L78,117"), ("drama", "短剧解说", "M27,29 L101,29 L101,89 L27,89 Z M49,44 L75,59 L49,75 Z M39,103 L89,103 M84,43 L111,43 M84,57 L111,57 M84,71 L102,71"), ("rhythm", "节奏音调", "M24,64 L48,40 L48,88 Z M61,33 L61,95 M77,47 L105,47 M91,33 L91,61 M77,81 L105,81"), ("separate", "人声分离", "M35,64 L35,45 M48,80 L48,29 M62,70 L62,39 M80,83 L80,60 M94,91 L94,52 M75,30 L88,37 L75,44 M75,37 L101,37"), ("pauses", "去停顿", "M28,45 L51,45 M28,83 L51,83 M64,31 L64,96 M81,48 L100,64 L81,80 M33,31 L33,96"), ("cleanup", "人声净化", "M52,34 L52,64 C52,79 76,79 76,64 L76,34 C76,18 52,18 52,34 M40,59 L40,69 C40,99 88,99 88,69 L88,59 M64,92 L64,108 M49,108 L79,108 M100,25 L100,43 M91,34 L109,34"),
                ("search", "智能找素材", "M27,32 L75,32 L75,80 L27,80 Z M36,65 L46,51 L61,68 M77,65 A19,19 0 1 0 77,66 M91,91 L108,108"), ("animation", "动画转场", "M27,36 L60,36 L60,87 L27,87 Z M72,36 L105,36 L105,87 L72,87 Z M44,101 L85,101 M75,91 L85,101 L75,111 M37,54 L49,62 L37,70 Z M82,54 L94,62 L82,70 Z"), ("color", "画面调色", "M64,24 C42,52 30,65 30,78 A34,28 0 0 0 98,78 C98,65 86,52 64,24 Z M64,45 L64,104 M43,78 L85,78"), ("proxy", "流畅预览", "M28,33 L100,33 L100,91 L28,91 Z M54,49 L78,62 L54,76 Z M42,104 L85,104 M102,49 L112,49 M102,63 L115,63 M102,77 L111,77"), ("repair", "画面修复", "M29,36 L95,36 L95,98 L29,98 Z M40,84 L54,65 L72,84 L86,63 M104,19 L104,43 M92,31 L116,31 M36,49 L48,49"), ("privacy", "跟随遮挡", "M29,31 L48,31 M29,31 L29,50 M80,31 L99,31 L99,50 M29,80 L29,99 L48,99 M80,99 L99,99 L99,80 M47,49 L81,49 L81,80 L47,80 Z"), ("cutout", "人物抠像", "M64,27 A14,14 0 1 0 65,27 M35,99 C35,58 93,58 93,99 M26,34 L39,34 M89,34 L103,34 M26,77 L26,102 L43,102 M87,102 L103,102 L103,77"),
("character", "智能换人", "M46,35 A13,13 0 1 0 47,35 M24,93 C24,62 69,62 69,93 M85,48 A11,11 0 1 0 86,48 M77,83 C89,73 106,78 108,97 M68,29 L102,29 M92,20 L102,29 L92,38"), ("stabilize", "画面防抖", "M32,39 L96,39 L96,91 L32,91 Z M46,62 L59,51 L82,76 M21,50 L21,78 M107,50 L107,78 M53,26 L75,26 M53,104 L75,104"), ("slow", "流畅慢动作", "M64,28 A36,36 0 1 0 65,28 M64,39 L64,65 L81,76 M49,102 L78,102"), ("lipsync", "配音口型调整", "M29,63 C42,45 49,43 64,51 C79,43 86,45 99,63 C85,86 44,86 29,63 Z M31,64 L97,64 M105,31 L105,49 M96,40 L114,40")
            };
            // The foreach variable is fresh on each pass, so each button's lambda captures its own
            // tuple and opens its own entry.
            foreach (var t in tools)
            {
                // Geometry.Parse runs inside the drawing callback, so a malformed path string
                // fails only when CreateIosToolIcon invokes that callback, not when the list is
                // built.
                var button = new WpfButton { Style = (Style)Resources["ToolThumbnailButton"], Content = t.Item2, Width = 60, Height = 68, Margin = new Thickness(0, 0, 6, 6), Tag = CreateIosToolIcon(drawingContext => drawingContext.DrawGeometry(null, ToolIconPen(), Geometry.Parse(t.Item3))) };
                // The accessible name matches the visible label. The key is also used to store the
                // button in utilityTools so it can be looked up later.
                AutomationProperties.SetName(button, t.Item2); RegisterEditorTool(button, async() => await OpenUtilityAsync(t.Item1)); utilityTools.Add(t.Item1, button); parent.Children.Add(button);
            }
        }

        private void AddUtilityTools(WpfControls.Panel parent)
        {
            // The keys from keyframe through freezereview share one generic page-with-lines path,
            // so those buttons differ only by their labels.
            var tools = new[] {
                ("watermarkremove","去水印","M28,31 L99,31 L99,96 L28,96 Z M40,78 L54,62 L69,79 L82,64 M89,44 L106,61 L88,80 L71,63 Z M84,84 L108,84 M101,22 L101,36 M94,29 L108,29"), ("keyframe", "定帧改绘", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("angle", "视角重拍", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("bridge", "首尾续镜", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("assetremake", "资产重制", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("diagram", "图解叙事", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("reframe", "扩景换幅", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("dialogue", "对白改编", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"), ("freezereview", "定格拆评", "M28,30 L98,30 L98,98 L28,98 Z M41,47 L84,47 M41,63 L74,63 M41,79 L84,79"),
                ("watermark", "添加水印", "M26,32 L102,32 L102,96 L26,96 Z M39,72 L52,53 L69,74 M75,47 A6,6 0 1 0 76,47 M73,89 L110,89 M91,75 L91,105"), ("versions", "独立多版", "M24,35 L73,35 L73,96 L24,96 Z M43,24 L91,24 L91,84 M61,14 L110,14 L110,72 M36,56 L61,56 M36,70 L56,70"), ("transport", "项目打包", "M27,43 L62,43 L62,31 L101,31 L101,99 L27,99 Z M42,63 L85,63 M42,79 L70,79"), ("music", "智能音乐", "M50,86 L50,32 L91,25 L91,78 M50,40 L91,33 M50,86 A12,8 0 1 1 49,85 M91,78 A12,8 0 1 1 90,77"), ("captions", "字幕纠错", "M27,29 L101,29 L101,92 L27,92 Z M40,46 L86,46 M40,61 L63,61 M70,76 L82,88 L104,63"), ("groups", "多选分组", "M28,29 L62,29 L62,62 L28,62 Z M69,69 L102,69 L102,102 L69,102 Z M82,35 L99,35 L99,54 M35,82 L35,99 L54,99 M48,80 L80,48"), ("highlights", "精彩片段", "M31,29 L99,29 L99,100 L31,100 Z M31,46 L99,46 M52,59 L78,75 L52,91 Z M43,30 L43,45 M59,30 L59,45 M76,30 L76,45 M89,30 L89,45"), ("brand", "账号风格", "M40,42 A24,24 0 1 0 41,41 M27,99 C27,62 101,62 101,99 M89,29 L94,40 L106,42 L96,49 L99,61 L89,54 L78,60 L81,48 L72,40 L85,39 Z"), ("publish", "发布素材包", "M28,51 L99,51 L99,100 L28,100 Z M64,77 L64,25 M48,41 L64,25 L80,41 M42,89 L86,89"), ("guide", "使用帮助", "M29,31 L63,31 L63,100 L29,90 Z M63,31 L99,31 L99,90 L63,100 M39,46 L52,50 M75,46 L89,42 M39,64 L52,68 M75,65 L89,60"), ("ocr", "画面字幕提取", "M25,30 L103,30 L103,98 L25,98 Z M37,49 L91,49 M37,67 L79,67 M37,83 L64,83"), ("story", "按文字编排", "M29,27 L98,27 L98,101 L29,101 Z M42,43 L83,43 M42,61 L69,61 M42,79 L83,79 M18,45 L18,85 M12,78 L18,85 L24,78"), ("duplicates", "重复素材检查", "M23,33 L78,33 L78,88 L23,88 Z M46,54 L101,54 L101,109 L46,109 Z M61,75 L86,75 M61,90 L78,90"), ("exchange", "剪辑工程导出", "M25,36 L62,36 L62,27 L100,27 L100,98 L25,98 Z M43,66 L82,66 M70,53 L83,66 L70,79"), ("rights", "素材授权", "M30,26 L82,26 L98,42 L98,102 L30,102 Z M82,26 L82,42 L98,42 M42,48 L70,48 M42,62 L64,62 M64,88 A11,11 0 1 0 65,88 M58,97 L54,110 L64,104 L74,110 L70,97")
            };
            // Each button is built the same way as in AddCreatorTools, and each lambda captures
            // its own tuple.
            foreach (var t in tools)
            {
                var button = new WpfButton { Style = (Style)Resources["ToolThumbnailButton"], Content = t.Item2, Width = 60, Height = 68, Margin = new Thickness(0, 0, 6, 6), Tag = CreateIosToolIcon(drawingContext => drawingContext.DrawGeometry(null, ToolIconPen(), Geometry.Parse(t.Item3))) };
                AutomationProperties.SetName(button, t.Item2);
                RegisterEditorTool(button, async() => await OpenUtilityAsync(t.Item1));
                // This overwrites the Tag set in the initializer, so this button shows the
                // ProductVisuals icon and not its path geometry.
                if (t.Item1 == "watermarkremove") button.Tag = ProductVisuals.Icon("watermarkremove");
                // The button is stored under its key before it is added to the panel, in the same
                // order as in AddCreatorTools.
                utilityTools.Add(t.Item1, button); parent.Children.Add(button);
            }
        }

        /// <summary>
        /// Opens a feature in the shared menu workbench when the home is showing, else on its own.
        /// </summary>
        private Task OpenUtilityAsync(string entry, CompositionDocument? document = null, string? folder = null)
            => ShowStudioUtilityAsync(entry, document, folder);

        /// <summary>
        /// Maps an entry key to a new dialog over the source document and output folder. Only some
        /// dialogs receive the selected clip id, and only "groups" receives the selected group set.
        /// Some classes serve several keys through a flag or the key itself: "separate" and
        /// "cleanup" both create AudioProcessDialog with true or false, and five keys share
        /// VideoEffectDialog, which is given the key. The switch also accepts keys that have no
        /// button here. Any other key throws an IOException whose message is shown to the user.
        /// </summary>
        internal static UtilityDialog CreateUtilityDialog(string entry, CompositionDocument source, Guid selected, ISet<Guid> selectedGroups, string folder)
        {
            return entry switch
            {
                "watermarkremove" => new WatermarkRemovalDialog(source, folder, null),
                "materialpick" => new MaterialSelectionDialog(source, folder),
                "shotflow" => new ShotWorkflowDialog(source, folder),
                "reuseavoid" => new ReuseAvoidDialog(source, folder),
                "broll" => new BrollDialog(source, folder),
                "repaint" => new TimelineRepaintDialog(source, folder, "repaint"), "keyframe" => new TimelineRepaintDialog(source, folder, "keyframe"),
                "angle" => new TimelineRepaintDialog(source, folder, "angle"), "bridge" => new TimelineRepaintDialog(source, folder, "bridge"), "reframe" => new TimelineRepaintDialog(source, folder, "reframe"),
                "assetremake" => new AssetRemakeDialog(source, folder), "diagram" => new DiagramNarrativeDialog(source, folder), "dialogue" => new DialogueWorkflowDialog(source, folder), "freezereview" => new FreezeReviewDialog(source, folder),
                "smartmix" => new SmartMixDialog(source, folder),
                "effects" => new EffectBatchDialog(source, folder),
                "videomix" => new VideoMixDialog(source, folder),
                "categorymix" => new CategoryMixDialog(source, folder),
                "textrewrite" => new TextRewriteDialog(source, folder),
                "contentextract" => new ContentExtractDialog(source, folder),
                "dramamix" => new DramaMixDialog(source, folder),
                "montage" => new MontageDialog(source, selected, folder),
                "local-redo" => new LocalRedoDialog(source, folder),
                "speechtrim" => new SpeechTrimmingDialog(source, folder),
                "caption-motion" => new CaptionMotionDialog(source, folder),
                "drama" => new DramaCommentaryDialog(source, selected, folder),
                "normalize" => new AudioNormalizationDialog(source, selected, folder), "packaging" => new PackagingDialog(source, folder),
                "speedcurve" => new SpeedCurveDialog(source, selected, folder),
                "character" => new CharacterReplacementDialog(source, selected, folder),
                "ocr" => new ExtractCaptionsDialog(source, selected, folder),
                "duplicates" => new DuplicateDialog(source, folder),
                "story" => new StoryDialog(source, folder),
                "exchange" => new TimelineExchangeDialog(source, folder),
                "privacy" or "lipsync" or "cutout" or "stabilize" or "slow" => new VideoEffectDialog(source, entry, selected, folder),
                "watermark" => new WatermarkDialog(source, folder), "rhythm" => new RhythmDialog(source, selected, folder), "versions" => new IndependentVersionsDialog(source, folder), "transport" => new TransportDialog(source, folder), "music" => new SmartMusicDialog(source, folder), "captions" => new CaptionToolsDialog(source, folder), "groups" => new GroupToolsDialog(source, selectedGroups, folder), "highlights" => new HighlightsDialog(source, folder),
                "brand" => new BrandStylesDialog(source, folder), "rights" => new MaterialRightsDialog(source, folder), "publish" => new PublishingDialog(source, folder), "guide" => new GuideDialog(source, folder), "separate" => new AudioProcessDialog(source, true, selected, folder), "cleanup" => new AudioProcessDialog(source, false, selected, folder), "pauses" => new PauseRemovalDialog(source, folder), "search" => new MediaSearchDialog(source, folder), "animation" => new VisualTreatmentDialog(source, true, selected, folder), "color" => new VisualTreatmentDialog(source, false, selected, folder), "proxy" => new SmoothPreviewDialog(source, folder), "repair" => new PictureRepairDialog(source, selected, folder), _ => throw new IOException("功能入口无效。")
            };
        }

        /// <summary>
        /// Continuations run asynchronously, so when UnregisterUtilityWorkspace completes a
        /// session, a drain awaiting it does not resume inline inside that call. The newly
        /// registered dialog becomes the active one.
        /// </summary>
        private void RegisterUtilityWorkspace(UtilityDialog dialog)
        {
            utilityWorkspaceSessions.Add(dialog, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
            activeStudioDialog = dialog;
        }

        /// <summary>
        /// Completing the session on removal is what lets DrainUtilityWorkspacesAsync finish its
        /// session wait. A second call for the same dialog finds nothing to remove and does
        /// nothing.
        /// </summary>
        private void UnregisterUtilityWorkspace(UtilityDialog dialog)
        {
            if (utilityWorkspaceSessions.Remove(dialog, out TaskCompletionSource? session))
                session.TrySetResult();
            // When the active dialog goes away, the last remaining key in enumeration order takes
            // over, or null when no workspace remains.
            if (ReferenceEquals(activeStudioDialog, dialog))
                activeStudioDialog = utilityWorkspaceSessions.Keys.LastOrDefault();
        }

        /// <summary>
        /// Pauses, saves and closes every open workspace, and returns true only if all of them
        /// closed and all sessions ended in time. A call made while a drain is already running
        /// returns false at once. The flags set here are what SuppressUtilityWorkspaceFollowup
        /// reads while the drain is under way.
        /// </summary>
        private async Task<bool> DrainUtilityWorkspacesAsync(bool applySuccessfulResults)
        {
            if (drainingUtilityWorkspaces) return false;
            drainingUtilityWorkspaces = true;
            applyResultsWhileDraining = applySuccessfulResults;
            try
            {
                // The session tasks are copied into an array first, because
                // UnregisterUtilityWorkspace removes entries from the collection while the awaits
                // below are pending.
                var sessions = utilityWorkspaceSessions.Values.Select(source => source.Task).ToArray();
                // Takes the registered dialogs together with those held by the menu workbench.
                // Distinct makes sure a dialog that is in both is paused and closed only once.
                var dialogs = utilityWorkspaceSessions.Keys.Concat(menuWorkbench?.Dialogs ?? Array.Empty<UtilityDialog>())
                    .Distinct().ToArray();
                // Every dialog is asked to pause before any of them is waited on, so they wind
                // down in parallel.
                foreach (UtilityDialog dialog in dialogs) dialog.RequestPause();
                await Task.WhenAll(dialogs.Select(dialog => dialog.Completion));
                // menuClosed ends up true only on failure: the menu had open workspaces and
                // CloseAllAsync returned false. With no menu, or no open workspaces, it stays
                // false and the drain continues.
                bool menuClosed = menuWorkbench?.HasOpenWorkspaces ?? false;
                if (menuClosed) menuClosed = !await menuWorkbench!.CloseAllAsync();
                if (menuClosed)
                {
                    status.Text = "任务保存未完成，请检查工作区中的提示后再退出。已完成结果保留。";
                    return false;
                }
                // Only dialogs whose workspace is still open are closed, so those the menu already
                // closed are not closed twice.
                foreach (UtilityDialog dialog in dialogs.Where(dialog => !dialog.IsWorkspaceClosed))
                    dialog.Close();
                try
                {
                    // The two 30-second limits apply one after the other, so this step can wait up
                    // to about 60 seconds. WaitAsync only stops the waiting: the underlying tasks
                    // keep running after a timeout.
                    await Task.WhenAll(dialogs.Select(dialog => dialog.WorkspaceClosed))
                        .WaitAsync(TimeSpan.FromSeconds(30));
                    await Task.WhenAll(sessions).WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException)
                {
                    status.Text = "当前功能还未保存关闭，请检查保存位置或等待当前操作结束后重试。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the status bar and written to the trace log, and
                // the drain reports false.
                status.Text = "任务结束未完成：" + StudioUserText.Reason(ex);
                Trace.TraceWarning("工作区退出保存未完成：{0}", ex);
                return false;
            }
            finally
            {
                // Both flags are reset on every exit path, including the early false returns, so a
                // later drain is not blocked by the guard.
                applyResultsWhileDraining = false;
                drainingUtilityWorkspaces = false;
            }
        }

        /// <summary>
        /// Turns 1 to 20 checked texts into a queued smart-mix task and returns the task folder.
        /// Input counts of 0 or of 21 and more throw before anything is written.
        /// </summary>
        internal static async Task<string> SaveRewriteSmartMixTaskAsync(CompositionDocument source, IReadOnlyList<SmartMixInput> inputs)
        {
            if (inputs.Count is < 1 or > 20)
                throw new IOException("一次可交给智能混剪1至20份已核对文案，请分批发送。");
            var settings = TornerexSettings.Load();
            // If no voice matches the saved setting, FirstOrDefault gives a default tuple, and the
            // ?? below then falls back to the fixed voice id and label.
            var voice = TornerexCatalog.Voices.FirstOrDefault(item => item.Item1 == settings.Voice);
            // Every input gets a new Guid, and only its name and text are copied. Audio items are
            // left out of the materials. A "source" aspect ratio becomes "9:16", and any other
            // ratio is passed on unchanged.
            var options = new SmartMixOptions
            {
                Inputs = inputs.Select(item => new SmartMixInput { Id = Guid.NewGuid(), Name = item.Name, Text = item.Text }).ToList(),
                Materials = source.Library.Where(item => item.Kind != MediaKind.Audio).ToList(),
                Ratio = source.AspectRatio == "source" ? "9:16" : source.AspectRatio,
                Speech = new DubbingOptions
                {
                    Model = settings.SpeechModel,
                    Voice = new DubbingVoice(voice.Item1 ?? "male-qn-qingse", voice.Item2 ?? "清澈男声", false),
                    RequireRewrite = false, Denoise = false, Reverb = false, Speed = 1
                }
            };
            // Options are validated before the task or its folder is created, so invalid options
            // throw without leaving a task behind.
            options.Validate(false);
            StudioTask task = StudioQueue.New("文案接续混剪", "utility");
            Directory.CreateDirectory(task.Folder);
            // The request file sits inside the task's own folder, and its path is stored on the
            // task so the task record can find it.
            task.Request = Path.Combine(task.Folder, "制作任务.json");
            task.Stage = "已载入核对文案，添加画面后开始";
            task.State = "等待";
            // The request stores a clone of the document along with the options serialized as a
            // JSON string, using the same serializer options as JsonStore.
            await JsonStore.SaveAsync(task.Request, new UtilityRequest
            {
                Entry = "smartmix",
                Document = source.Clone(),
                Options = JsonSerializer.Serialize(options, JsonStore.Options)
            });
            // The request file is written before the task record is saved, so a saved task always
            // points at a request file that already exists.
            await StudioTasks.SaveAsync(task);
            return task.Folder;
        }
    }
}
