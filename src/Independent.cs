/*
 * Produces several independently re-edited versions of one composition, each with its own plan,
 * narration, music, cover, publishing copy and pack. VersionPlanning wraps a semantic analyzer so
 * every planning request carries the version's target length, six segment durations and the
 * earlier versions, retrying until the result passes CheckPlan. IndependentVersions.MakeAsync
 * first plans all versions in order, then produces them in a second pass. Per-version files sit
 * under a batch folder keyed by a hash of the inputs, so a rerun resumes from what is already
 * saved. The dialog collects the options and starts MakeAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class VersionPlanning(VersionOptions options, int index,
	IReadOnlyList<SemanticProject> previous, ISemanticAnalysis? inner = null) : ISemanticAnalysis
{
	private readonly ISemanticAnalysis analyzer = inner ?? new SemanticAnalysis();
	public async Task<SemanticPlan> AnalyzeAsync(SemanticProject project,
		IReadOnlyList<string> images, string prompt, CancellationToken token)
	{
		// Lengths grow linearly: with FirstSeconds 20 and Difference 4, index 2 targets 28
		// seconds. The remainder goes to the first segments, so 28 splits into 5,5,5,5,4,4.
		int target = options.FirstSeconds + index * options.Difference;
		int[] durations = Enumerable.Range(0, 6).Select(i =>
			(target / 6) + (i < target % 6 ? 1 : 0)).ToArray();
		// Appended to the caller's prompt, this text fixes role order and segment durations. It
		// also embeds each earlier version's structure and plan as JSON, so the model can steer
		// away from them.
		string requirements = "本次为独立多版本制作，以下具体编排覆盖通用六段顺序：角色顺序必须为" +
			string.Join('、', project.Roles) + "；六段时长依次为" +
			string.Join('、', durations) + "秒，总长严格为" + target + "秒。" +
			"source段至少两项且起点顺序必须倒置。source起止间隔必须等于对应段时长；addition秒数必须相等。" +
			"不同版本必须选不同原片区间、改变叙事顺序与解释角度、重写全部配音；禁止只换标题。" +
			"新增内容只能使用补充资料或明确标注的推理。方向：" + options.Direction + "。" +
			"已有版本：" + JsonSerializer.Serialize(previous.Select(p => new { p.Structure, p.Plan }),
				JsonStore.Options);
		string feedback = "";
		// At most three attempts. A validation or CheckPlan failure has its message fed into the
		// next prompt; other exception types propagate at once.
		for (int attempt = 0; attempt < 3; attempt++)
		{
			var plan = await analyzer.AnalyzeAsync(project, images,
				prompt + "\n" + requirements + feedback, token);
			// Validate and CheckPlan read the plan from the project, so it must be assigned before
			// they run.
			project.Plan = plan;
			try
			{
				project.Validate(true);
				CheckPlan(project, previous, target);
				return plan;
			}
			catch (Exception ex) when (ex is ArgumentException or IOException)
			{
				feedback = "\n上次未通过，请重新规划：" + ex.Message;
			}
		}
		// After the third failure the rejected plan is cleared, so the project does not keep a
		// plan that failed the checks.
		project.Plan = null;
		throw new IOException("三次编排仍未符合时长或版本差异要求，尚未生成配音。请补充素材或调整制作方向。" + feedback);
	}
	public Task<SemanticAudit> AuditAsync(SemanticProject project, string prompt, CancellationToken token)
		=> analyzer.AuditAsync(project, prompt, token);

	/// <summary>
	/// Throws IOException when segment durations miss the target by more than 0.04 seconds, or when
	/// the plan is too close to any earlier version; the retry loop reports the message back to the
	/// model.
	/// </summary>
	internal static void CheckPlan(SemanticProject project,
		IReadOnlyList<SemanticProject> previous, double target)
	{
		var parts = project.Plan!.Parts;
		if (Math.Abs(parts.Sum(p => p.Duration) - target) > 0.04)
			throw new IOException("各段总时长与目标不符。");
		var source = parts.Where(p => p.Kind == "source").ToArray();
		string text = string.Join(' ', parts.Select(p => p.Narration));
		foreach (var old in previous)
		{
			var oldSource = old.Plan!.Parts.Where(p => p.Kind == "source").ToArray();
			// Sums the shared time of every pair of new and old source segments and divides it by
			// the smaller source total. For example, 9 shared seconds between 10 and 12 seconds of
			// source gives 0.9, above the 0.85 limit.
			double overlap = source.Sum(p => oldSource.Sum(q =>
				Math.Max(0, Math.Min(p.End, q.End) - Math.Max(p.Start, q.Start))));
			if (overlap / Math.Min(source.Sum(p => p.Duration),
				oldSource.Sum(p => p.Duration)) > .85)
				throw new IOException("原片选段与其他版本过于相近，请改选素材区间。");
			// Narration similarity uses RewriteRatio, with the old narration as OriginalText and
			// the new narration as the only sentence; a ratio under 0.3 is rejected.
			var oldProject = new DubbingProject
			{
				OriginalText = string.Join(' ', old.Plan.Parts.Select(p => p.Narration))
			};
			oldProject.Sentences = [new() { Text = text }];
			if (oldProject.RewriteRatio() < .3)
				throw new IOException("配音内容与其他版本过于相近，请换角度重新写作。");
		}
	}
}

internal static class IndependentVersions
{
	internal static async Task<string> MakeAsync(CompositionDocument document,
		VersionOptions options, string folder, Action<string> progress, CancellationToken token,
		IDubbingScript? script = null, IDubbingSpeech? speech = null,
		ISemanticAnalysis? analysis = null, Func<SemanticProject, IReadOnlyList<PublishingCopy>,
		CancellationToken, Task<PublishingCopy>>? writeCopy = null)
	{
		options.Validate(document.Project);
		Directory.CreateDirectory(folder);
		script ??= new DubbingScript();
		speech ??= new DubbingSpeech();
		var plans = new List<SemanticProject>();
		var copies = new List<PublishingCopy>();
		// The batch folder is named from the first 16 characters of a hash over project, aspect
		// ratio and options. Identical inputs therefore reuse the same folder and its saved files,
		// while any change starts a new batch.
		string fingerprint = DubbingProject.Hash(JsonSerializer.Serialize(new
		{
			document.Project,
			document.AspectRatio,
			options
		}, JsonStore.Options));
		string batch = Path.Combine(folder, fingerprint[..16]);
		Directory.CreateDirectory(batch);
		// Structures cycle by index, so a fifth version reuses the first structure.
		string[] structures = ["结果引入", "痛点引入", "结论引入", "细节引入"];
		string originalText = string.Join('\n', document.Project.Captions.Cues.Select(c => c.Text));
		for (int index = 0; index < options.Count; index++)
		{
			token.ThrowIfCancellationRequested();
			string sub = Path.Combine(batch, $"版本{index + 1:D2}");
			Directory.CreateDirectory(sub);
			string projectFile = Path.Combine(sub, "语义改编任务.json");
			// An existing task file is loaded instead of rebuilt, which lets an interrupted run
			// resume.
			SemanticProject project = File.Exists(projectFile)
				? await SemanticProject.LoadAsync(projectFile, token)
				: new()
				{
					Original = document.Project.Clone(),
					OriginalText = originalText,
					Supplement = options.Supplement,
					Structure = structures[index % structures.Length],
					AnalysisModel = options.Model,
					AspectRatio = document.AspectRatio,
					Voice = options.Voice,
					Folder = sub
				};
			// The live plans list is passed; at this point it holds only the earlier versions.
			var writer = new VersionPlanning(options, index, plans, analysis);
			progress($"规划独立版本 {index + 1}/{options.Count}");
			// Planning runs only when no plan was loaded. The check below runs either way, so a
			// resumed plan is still compared with the versions before it.
			if (project.Plan == null)
				await SemanticProduction.AnalyzeAsync(project, script, writer, progress, token);
			VersionPlanning.CheckPlan(project, plans, options.FirstSeconds + index * options.Difference);
			await SemanticProduction.AuditAsync(project, writer, token);
			// Each project's OriginalText is carried into the next newly created project.
			originalText = project.OriginalText;
			plans.Add(project);
		}
		// All narrations are written to one text file before any media is produced.
		string combined = string.Join("\n\n", plans.Select((p, i) =>
			$"版本{i + 1} · {p.Structure} · {p.Plan!.Parts.Sum(s => s.Duration):0.#}秒\n" +
			string.Join('\n', p.Plan.Parts.Select(s => $"{s.Title}：{s.Narration}"))));
		await File.WriteAllTextAsync(Path.Combine(batch, "各版文案.txt"), combined, token);
		for (int index = 0; index < plans.Count; index++)
		{
			var project = plans[index];
			progress($"制作独立版本 {index + 1}/{plans.Count}");
			// A snapshot of the earlier versions is passed, because plans now holds every version.
			var writer = new VersionPlanning(options, index, [.. plans.Take(index)], analysis);
			string copyFile = Path.Combine(project.Folder, "发布文案.json");
			string originalTitle = document.Project.Cover?.Design.Title ?? "";
			// The copy comes from the saved file, otherwise from writeCopy when supplied,
			// otherwise from GenerateAsync. It is validated against the original title and all
			// earlier copies before being recorded and saved.
			PublishingCopy copy = File.Exists(copyFile)
				? await StudioStorage.ReadAsync(copyFile, () => new PublishingCopy())
				: writeCopy == null
					? await PublishingCopy.GenerateAsync(options.Model,
						string.Join('\n', project.Plan!.Parts.Select(p => p.Narration)),
						originalTitle, options.Supplement, copies, token)
					: await writeCopy(project, copies, token);
			copy.Validate(originalTitle, copies);
			copies.Add(copy);
			await JsonStore.SaveAsync(copyFile, copy, token);
			string completedFile = Path.Combine(project.Folder, "已完成文件.json");
			// A completion record marks a finished version. Every listed file must still exist
			// with its recorded hash, and an empty record is rejected; a mismatch stops the run
			// rather than mixing old and new output.
			if (File.Exists(completedFile))
			{
				var completed = await StudioStorage.ReadAsync(completedFile, () =>
					new Dictionary<string, string>());
				if (completed.Count == 0)
					throw new IOException("完成记录为空，请保留当前结果并新建任务。");
				foreach (var item in completed)
					if (!File.Exists(item.Key) ||
						await ProjectTransport.HashAsync(item.Key, token) != item.Value)
						throw new IOException("已有版本文件发生变化，请保留当前结果并新建任务。");
				progress($"版本{index + 1}已完成，复用已核对的成品");
				continue;
			}
			string music = Path.Combine(project.Folder, "独立配乐.wav");
			string coverFile = Path.Combine(project.Folder, "本版封面.png");
			string result = Path.Combine(project.Folder, "独立版本.vwbproject");
			string palette = CoverProduction.Palettes[index % CoverProduction.Palettes.Length].Id;
			CompositionDocument? visualResult = null;
			// A saved project is validated and reused. In that case no visual is generated, and
			// the music, cover and save steps below are skipped.
			if (File.Exists(result))
			{
				visualResult = await StudioStorage.ReadAsync(result, () => new CompositionDocument());
				visualResult.Validate();
				visualResult.Project.Validate(false);
			}
			var visual = visualResult == null
				? await SemanticProduction.GenerateAsync(project, speech, progress, token, writer)
				: null!;
			if (visual != null)
			{
			visual.Rights = document.Project.Clone().Rights;
			if (!File.Exists(music))
			{
				static string F(double v) => FrameAdjustment.Number(v);
				// Each version's pitch is one equal-tempered semitone above the previous one:
				// index 0 uses 164.81 Hz and index 1 about 174.61 Hz. The tone mixes the base
				// frequency, 1.5 times it and twice it with falling weights, under a slow swing of
				// 0.6 Hz plus 0.11 Hz per index.
				double frequency = 164.81 * Math.Pow(2, index / 12.0);
				string expression = $"(0.14*sin(2*PI*{F(frequency)}*t)+0.08*sin(2*PI*{F(frequency * 1.5)}*t)+"
					+ $"0.04*sin(2*PI*{F(frequency * 2)}*t))*(0.6+0.4*sin(2*PI*{F(.6 + index * .11)}*t))";
				// ffmpeg writes to a partial file that is moved into place only after success
				// without cancellation. Otherwise the finally block deletes it, so the existence
				// check above never accepts a half-written track.
				string temp = music + ".partial.wav";
				try
				{
					// The tone lasts as long as the visual. It fades in over 0.4 s and fades out
					// over the last 0.5 s, with the fade start clamped to 0 for very short videos.
					await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
					[
						"-v", "error", "-y", "-f", "lavfi", "-i",
						"aevalsrc=" + expression + ":s=48000:d=" + F(visual.Duration),
						"-af", "afade=t=in:d=0.4,afade=t=out:st=" +
							F(Math.Max(0, visual.Duration - .5)) + ":d=0.5",
						"-c:a", "pcm_s16le", temp
					], project.Folder, token);
					token.ThrowIfCancellationRequested();
					File.Move(temp, music);
				}
				finally
				{
					if (File.Exists(temp)) File.Delete(temp);
				}
			}
			// The clip is capped at the shorter of the probed music and the visual.
			var musicInfo = await new Transcoder().ProbeAsync(music, token);
			visual.Tracks.Add(new()
			{
				Name = "本版轻配乐",
				AudioOnly = true,
				Clips =
				[
					new(Guid.NewGuid(), music, musicInfo, 0, 0,
						Math.Min(musicInfo.Duration, visual.Duration), false, null, false, .1, 0, 0, 1)
				]
			});
			// Ratios other than 16:9 and 1:1 fall back to 9:16. The layout alternates between
			// poster and minimal by index, and the palette cycles through
			// CoverProduction.Palettes.
			var cover = new CoverDesign
			{
				Title = copy.Title,
				OriginalTitle = originalTitle,
				Idea = project.Plan!.CoreViewpoint,
				Palette = palette,
				Ratio = document.AspectRatio is "16:9" or "1:1" ? document.AspectRatio : "9:16",
				Layout = index % 2 == 0 ? "poster" : "minimal"
			};
			CoverProduction.SavePng(CoverProduction.Draw(cover), coverFile);
			var (width, height) = CoverProduction.Dimensions(cover.Ratio);
			visual.Cover = new()
			{
				Design = cover,
				File = coverFile,
				Width = width,
				Height = height,
				Md5 = await Transcoder.Md5Async(coverFile, token)
			};
			visualResult = StudioStorage.Document(visual, document.AspectRatio, library: document.Library);
			await JsonStore.SaveAsync(result, visualResult, token);
			}
			// Built from either the reused document or the newly saved one.
			string pack = await PublishingPack.CreateAsync(visualResult!, new()
			{
				Title = copy.Title,
				Description = copy.Description,
				Tags = string.Join(' ', copy.Tags.Select(t => "#" + t)),
				FirstComment = copy.FirstComment,
				Palette = palette,
				Destination = project.Folder
			}, progress, token);
			// Hashes of every pack file plus the music, cover and project file form the record
			// checked on the next run.
			var completedHashes = new Dictionary<string, string>();
			foreach (string output in Directory.GetFiles(pack).Concat([music, coverFile,
				Path.Combine(project.Folder, "独立版本.vwbproject")]))
				completedHashes[output] = await ProjectTransport.HashAsync(output, token);
			await JsonStore.SaveAsync(completedFile, completedHashes, token);
		}
		// Written only after every version has finished, as the batch-level summary.
		await JsonStore.SaveAsync(Path.Combine(batch, "完成记录.json"), new
		{
			count = plans.Count,
			durations = plans.Select(p => p.Plan!.Parts.Sum(s => s.Duration)),
			difference = options.Difference,
			complete = true,
			titles = copies
		}, token);
		progress("独立版本全部完成，每版项目与发布素材分别保存。");
		return batch;
	}
}

internal sealed class IndependentVersionsDialog : UtilityDialog
{
	internal IndependentVersionsDialog(CompositionDocument document, string? folder = null)
		: base("独立多版本", "按不同角度重新选片段、安排叙事、生成新配音与独立轻配乐，" +
			"并制作封面、简介、话题和首评。各版本按设定相差3至8秒，每版保留独立项目。" +
			"建议先用短素材制作2个版本并检查内容。", "versions", document, folder)
	{
		// With no saved options, the first length is the project duration clamped to 12–30
		// seconds.
		var saved = LoadOptions(() => new VersionOptions
		{
			FirstSeconds = Math.Clamp((int)document.Project.Duration, 12, 30),
			Count = 2
		});
		// The version count ranges from 2 to 6, and the difference from 3 to 8 seconds.
		var count = new ComboBox { ItemsSource = Enumerable.Range(2, 5).ToArray(), SelectedItem = saved.Count };
		var seconds = new TextBox { Text = saved.FirstSeconds.ToString() };
		var difference = new ComboBox { ItemsSource = Enumerable.Range(3, 6).ToArray(), SelectedItem = saved.Difference };
		var direction = new TextBox { Text = saved.Direction };
		var supplement = new TextBox { Text = saved.Supplement, AcceptsReturn = true, Height = 70, TextWrapping = TextWrapping.Wrap };
		var model = new ComboBox
		{
			ItemsSource = TornerexSettings.Load().Models.Where(m => m.Purpose == "analysis").ToArray(),
			DisplayMemberPath = nameof(TornerexModel.Name),
			SelectedIndex = 0
		};
		// Catalog voices come first, followed by cloned voices that are in the listed state.
		var voices = new ComboBox
		{
			ItemsSource = TornerexCatalog.Voices.Select(v => new DubbingVoice(v.Id, v.Name, false))
				.Concat(ClonedVoice.Load().Where(v => v.State == "可用")
					.Select(v => new DubbingVoice(v.Id, v.Name, true))).ToArray(),
			SelectedIndex = 0
		};
		// The saved model and voice are reselected by id, falling back to the first entry.
		model.SelectedItem = model.ItemsSource.Cast<TornerexModel>().FirstOrDefault(
			m => m.Id == saved.Model) ?? model.Items[0];
		voices.SelectedItem = voices.ItemsSource.Cast<DubbingVoice>().FirstOrDefault(
			v => v.Id == saved.Voice.Voice.Id) ?? voices.Items[0];
		// Set only when MakeAsync completes, so opening results fails until a run has finished.
		string output = "";
		Field(Body, "版本数量", count);
		Field(Body, "第一版时长（秒）", seconds);
		Field(Body, "后续每版增加（秒）", difference);
		Field(Body, "制作方向", direction);
		Field(Body, "可引用的补充资料（可留空）", supplement);
		Field(Body, "编排模型", model);
		Field(Body, "配音声音", voices);
		Command("开始独立制作", () =>
		{
			RequireIdle();
			if (!int.TryParse(seconds.Text, out int first))
				throw new IOException("请输入整数秒数。");
			var options = new VersionOptions
			{
				Count = (int)count.SelectedItem!, FirstSeconds = first,
				Difference = (int)difference.SelectedItem!, Direction = direction.Text,
				Supplement = supplement.Text, Model = ((TornerexModel)model.SelectedItem!).Id,
				Voice = new()
				{
					Voice = (DubbingVoice)voices.SelectedItem!,
					PreserveBackground = false
				}
			};
			// Validation before Begin makes bad input fail immediately rather than inside the
			// background run.
			options.Validate(Document.Project);
			Begin(options, async token => output = await IndependentVersions.MakeAsync(Document,
				options, Folder, Progress, token));
			return Task.CompletedTask;
		});
		Command("打开制作结果", () =>
		{
			if (!Directory.Exists(output))
				throw new IOException("请先完成制作。");
			Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
			return Task.CompletedTask;
		}, false);
	}
}

internal sealed record JianyingDraftInstallation(string Executable, string Version,
	string DraftRoot);
