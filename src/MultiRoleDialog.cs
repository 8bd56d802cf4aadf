/*
 * Edits a multi-role dubbing task (roles with voices, timed lines, speed and speech model) and
 * runs its long steps: role recognition, caption import, voice cloning and generation. Each step
 * goes through Begin, which starts nothing while another step runs, and then through RunAsync.
 * RunAsync registers the step as a "roles" studio task and locks the body. It routes stage text
 * through updates to the message line and a lazily opened progress session, and saves any
 * generated project next to the task. Commit must run before reading the task so grid edits and
 * combo choices reach it. Closing cancels lifetime, which cancels the linked operation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench
{
    internal sealed class MultiRoleDialog : StudioDialog
    {
        /// <summary>
        /// operation is the linked source of the running step and is null when idle, which is what
        /// Begin and OpenTaskAsync test; lifetime lasts for the dialog's whole life.
        /// </summary>
        MultiRoleTask task; readonly CancellationTokenSource lifetime = new(); CancellationTokenSource operation; readonly Func<Task> queued;
        readonly DataGrid roles, lines; readonly CheckBox separate; readonly ComboBox speed, model;
        readonly UiLatestProgress<string> updates; readonly MediaElement player;
        /// <summary>
        /// applyWhenCompleted is set only by a finished generation, so other steps never close the
        /// dialog.
        /// </summary>
        OperationProgressSession operationProgress; bool applyWhenCompleted;
        /// <summary>
        /// Result stays null until generation succeeds; Completion is the latest run, so callers
        /// can await it after the dialog closes.
        /// </summary>
        internal CompositionProject Result { get; private set; } internal Task Completion { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// A new task starts from a copy of the project in its own task folder, with lines and roles
        /// taken from the captions; a loaded task resumes as saved.
        /// </summary>
        internal MultiRoleDialog(CompositionProject composition, string ratio, Func<Task> queued, MultiRoleTask? loaded)
            : base("多角色配音", "识别每句台词的说话人，给每个角色选择声音，逐句试听后生成配音。原声静音保留，配音和字幕放到新的轨道，可逐句修改。需要先有字幕，或导入字幕文件。")
        {
            this.queued = queued;
            updates = new(ShowStage);
            // Zero height keeps the player invisible; manual loading means audio plays only when
            // PlayLine calls Play.
            player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Height = 0 };
            separate = new CheckBox { Content = "识别角色时区分不同说话人（本机处理）", Margin = new Thickness(0, 4, 0, 10) };
            // If the saved speed is not one of these values, nothing is selected and Commit falls
            // back to 1.05.
            speed = new ComboBox { ItemsSource = new[] { .9, 1.0, 1.05, 1.1, 1.2, 1.3 } };
            model = new ComboBox { ItemsSource = TornerexSettings.Load().Models.Where(IsSpeechModel).ToArray(), DisplayMemberPath = nameof(TornerexModel.Name) };
            roles = Table(170); lines = Table(260);
            roles.Columns.Add(new DataGridTextColumn { Header = "角色", Binding = new System.Windows.Data.Binding(nameof(RoleVoice.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            roles.Columns.Add(new DataGridComboBoxColumn { Header = "声音", ItemsSource = MultiRoleProduction.Voices(), SelectedItemBinding = new System.Windows.Data.Binding(nameof(RoleVoice.Voice)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
            Column(lines, "角色", nameof(RoleLine.Role), false, 1);
            Column(lines, "台词", nameof(RoleLine.Text), false, 4);
            Column(lines, "开始（秒）", nameof(RoleLine.Start), false, 1);
            Column(lines, "结束（秒）", nameof(RoleLine.End), false, 1);
            Column(lines, "配音时长", nameof(RoleLine.Duration), true, 1);
            Column(lines, "状态", nameof(RoleLine.State), true, 1);
            // A new task works on a clone, so the caller's composition is untouched until a result
            // is accepted.
            task = loaded ?? new MultiRoleTask { Original = composition.Clone(), Ratio = ratio, Folder = StudioQueue.New("多角色配音", "roles").Folder };
            if (loaded == null) MultiRoleProduction.FromCaptions(task);
            speed.SelectedItem = task.Options.Speed;
            // Stays null when the saved model id is not a speech model; Commit then keeps the old
            // id.
            model.SelectedItem = model.ItemsSource.Cast<TornerexModel>().FirstOrDefault(IsCurrentModel);
            Body.Children.Add(separate);
            var roleTools = new WrapPanel();
            AddTool(roleTools, "识别角色", RecognizeRoles); AddTool(roleTools, "导入字幕", ImportCaptions); AddTool(roleTools, "添加角色", AddRole); AddTool(roleTools, "克隆声音", CloneVoice);
            Body.Children.Add(roleTools);
            Body.Children.Add(Text("角色与声音"));
            Body.Children.Add(roles);
            var lineTools = new WrapPanel();
            AddTool(lineTools, "添加台词", AddLine); AddTool(lineTools, "删除所选台词", RemoveLine); AddTool(lineTools, "试听所选台词", PlayLine, true);
            Body.Children.Add(Text("台词"));
            Body.Children.Add(lineTools);
            Body.Children.Add(lines);
            Field(Body, "语速", speed);
            Field(Body, "配音模型", model);
            Body.Children.Add(player);
            Command("打开任务", OpenTaskAsync);
            Command("保存任务", SaveTaskAsync);
            Command("加入后台队列", QueueAsync);
            Command("暂停", PauseAsync);
            Command("生成多角色配音", GenerateAsync, true);
            separate.Checked += SeparateChecked; separate.Unchecked += SeparateUnchecked;
            Closing += DialogClosing; Closed += DialogClosed;
            Bind();
        }

        void Bind()
        {
            // The grids get array snapshots, so every add or remove on the task lists needs Bind
            // to appear.
            separate.IsChecked = task.SeparateSpeakers; roles.ItemsSource = task.Roles.ToArray(); lines.ItemsSource = task.Lines.ToArray();
            Message.Text = $"{task.Roles.Count}个角色 · {task.Lines.Count}句台词 · 画面{task.Original.Duration:0.##}秒";
        }
        void Commit(bool validate=true)
        {
            // Both cell and row edits are committed so text still being typed reaches the bound
            // objects before the task is read or saved.
            roles.CommitEdit(); roles.CommitEdit(DataGridEditingUnit.Row,true); lines.CommitEdit(); lines.CommitEdit(DataGridEditingUnit.Row,true);
            task.SeparateSpeakers=separate.IsChecked==true; task.Options.Speed=(double)(speed.SelectedItem ?? 1.05);
            // Editing actions pass false so a half-finished task can still be changed; saving,
            // queuing, previewing and generating validate.
            task.Options.Model=(model.SelectedItem as TornerexModel)?.Id??task.Options.Model; if(validate) task.Validate();
        }
        async Task RestoreAsync(string file)
        {
            task=await MultiRoleTask.LoadAsync(file);
            speed.SelectedItem=task.Options.Speed;
            model.SelectedItem=model.ItemsSource.Cast<TornerexModel>().FirstOrDefault(item=>item.Id==task.Options.Model);
            Bind();
        }
        void ReportOperationProgress(string stage)
        {
            // Reports from idle time or after closing are dropped; the session's cancel button
            // cancels only the current operation.
            if(operation == null || lifetime.IsCancellationRequested) return;
            operationProgress ??= OperationProgressSession.Start(DialogOwner,"多角色配音",()=>operation?.Cancel());
            operationProgress.Report(stage);
        }
        /// <summary>
        /// Asks for the service account only for lines that really need synthesis: no recording, no
        /// cached audio file for the current fingerprint, and no pending submission with that same
        /// fingerprint. Official voices need MiniMax, others Tornerex.
        /// </summary>
        void EnsureGenerationKeys(CancellationToken token)
        {
            var probe=new DubbingProject { Original=task.Original,Options=task.Options,Folder=task.Folder };
            foreach(var line in task.Lines)
            {
                var old=task.Dubbing?.Sentences.SingleOrDefault(s=>s.Id==line.Id);
                // Existing sentences are deep-copied through a JSON round trip, so setting text
                // and voice here leaves task.Dubbing unchanged.
                var sentence=old==null?new DubbingSentence { Id=line.Id }:JsonSerializer.Deserialize<DubbingSentence>(JsonSerializer.Serialize(old,JsonStore.Options),JsonStore.Options)!;
                // Single throws when a line's role is missing or its name appears twice.
                sentence.Text=line.Text; sentence.VoiceOverride=task.Roles.Single(r=>r.Name==line.Role).Voice;
                var fingerprint=DubbingProduction.Fingerprint(probe,sentence);
                // The file name holds the sentence id and the first 12 fingerprint characters, so
                // changed text or voice points to a different file.
                var audio=Path.Combine(task.Folder,"句_"+sentence.Id.ToString("N")+"_"+fingerprint[..12]+".wav");
                if(sentence.Recording.Length==0 && !File.Exists(audio) && !(sentence.Fingerprint==fingerprint && sentence.State=="提交未确认"))
                    AiAccountSetup.Ensure(DubbingProduction.OptionsFor(probe,sentence).Voice.Official?AiService.MiniMax:AiService.Tornerex,token);
            }
        }
        void SeparateChecked(object a,RoutedEventArgs b)=>task.SeparateSpeakers=true; void SeparateUnchecked(object a,RoutedEventArgs b)=>task.SeparateSpeakers=false;
        void ShowStage(string text){Message.Text=StudioUserText.Stage(text); ReportOperationProgress(text);}
        bool IsCurrentModel(TornerexModel m)=>m.Id==task.Options.Model;
        static bool IsSpeechModel(TornerexModel m)=>m.Purpose=="speech";
        /// <summary>
        /// Errors from direct actions show in the message line; errors inside Begin steps are
        /// handled by RunAsync instead.
        /// </summary>
        void AddTool(WrapPanel tools,string label,Action action,bool accent=false){var b=new Button{Content=label,Margin=new Thickness(0,6,8,6)}; if(accent){b.Background=DubbingDialog.Paint("#42D7CE");b.Foreground=DubbingDialog.Paint("#082B29");} b.Click+=(_,_)=>{try{action();}catch(Exception e){Message.Text=e.Message;}}; tools.Children.Add(b);}
        /// <summary>
        /// A click during a running step is ignored without a message.
        /// </summary>
        void Begin(Func<CancellationToken,Task> work){if(operation==null){applyWhenCompleted=false;Result=null;Completion=RunAsync(work);}}

        async Task RunAsync(Func<CancellationToken,Task> work)
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            operation = cancellation; Body.IsEnabled=false;player.Stop();
            try
            {
                 // The entry is matched by task file, so another window or the queue running the
                 // same task blocks this run.
                 var tasks=await StudioTasks.ListAsync(); var entry=tasks.FirstOrDefault(t=>t.Kind=="roles"&&t.Request==task.FileName)??new StudioTask { Name="多角色配音",Kind="roles",Folder=task.Folder,Request=task.FileName };
                 if(entry.State=="进行中") throw new IOException("任务已经在运行。");
                 // Only generation sets Result, so only it writes the result project.
                 await StudioTasks.RunAsync(entry,cancellation,async token=>{await work(token);if(Result!=null){entry.Result=Path.Combine(task.Folder,"配音结果.vwbproject");await JsonStore.SaveAsync(entry.Result,StudioStorage.Document(Result,task.Ratio));}});
                 updates.Clear(); operationProgress?.Complete(applyWhenCompleted ? "多角色配音结果已完成并保存，确认后替换轨道。" : "当前处理已完成，请检查角色与台词。");
                 // The dialog closes with success only after generation, once the user
                 // acknowledges the progress session (or none was opened) and the dialog is not
                 // closing.
                 if(applyWhenCompleted && (operationProgress == null || await operationProgress.WaitForAcknowledgementAsync(cancellation.Token))
                    && !lifetime.IsCancellationRequested) DialogResult=true;
            }
            catch(OperationCanceledException)
            {
                // Cancellation from Pause, the progress session or closing all end here; sentences
                // already generated stay in the task folder.
                updates.Clear(); operationProgress?.Paused("已暂停，完成的配音保留。");
                Message.Text="已暂停，完成的配音保留。";
            }
            catch(Exception e){updates.Clear(); operationProgress?.Fail(e); Message.Text=StudioUserText.Reason(e);}
            finally
            {
                // Grids are refreshed because steps change line state and duration in place
                // without rebinding.
                updates.Clear(); operationProgress?.Dispose(); operationProgress=null; operation=null; Body.IsEnabled=true; roles.Items.Refresh(); lines.Items.Refresh();
            }
        }

        /// <summary>
        /// The task is saved unvalidated before recognition so the step works on the current edits.
        /// </summary>
        void RecognizeRoles()=>Begin(async token=>{Commit(false);await task.SaveAsync();await MultiRoleProduction.RecognizeRolesAsync(task,task.SeparateSpeakers,updates.Report,token);updates.Clear();Bind();});

        /// <summary>
        /// Files over 1,000,000 bytes are refused; the imported cues replace the captions and the
        /// lines and roles are rebuilt from them.
        /// </summary>
        void ImportCaptions()=>Begin(async token=>{var b=new Microsoft.Win32.OpenFileDialog{Filter="字幕|*.srt;*.vtt"};if(b.ShowDialog(this)!=true)return;if(new FileInfo(b.FileName).Length>1_000_000)throw new IOException("字幕文件过大。");var captions=task.Original.Captions;captions.Cues=CaptionRenderer.Import(await File.ReadAllTextAsync(b.FileName,token),task.Original.Duration);MultiRoleProduction.FromCaptions(task);Bind();await task.SaveAsync();});
        /// <summary>
        /// At most 8 roles. With two roles the name is "角色3"; if that name is taken, "新" is
        /// appended until it is unique, e.g. "角色3新".
        /// </summary>
        void AddRole(){Commit(false);if(task.Roles.Count>=8)throw new IOException("最多8个角色。");var name="角色"+(task.Roles.Count+1);while(task.Roles.Any(r=>r.Name==name))name+="新";task.Roles.Add(new RoleVoice{Name=name,Voice=MultiRoleProduction.Voices()[0]});Bind();}
        /// <summary>
        /// A new line starts at the latest end and needs more than 0.034 s left. With a 10 s
        /// picture and last end 8.5, it spans 8.5–10, capped from 11.5. An unnamed role is created
        /// first if there are none.
        /// </summary>
        void AddLine(){Commit(false);if(task.Roles.Count==0)task.Roles.Add(new RoleVoice());var start=task.Lines.Select(l=>l.End).DefaultIfEmpty(0).Max();if(start+.034>=task.Original.Duration)throw new IOException("画面时间已用完，请调整现有台词或延长画面。");task.Lines.Add(new RoleLine{Role=task.Roles[0].Name,Text="新台词",Start=start,End=Math.Min(start+3,task.Original.Duration)});Bind();}
        void RemoveLine(){Commit(false);if(lines.SelectedItem is RoleLine line)task.Lines.Remove(line);Bind();}
        /// <summary>
        /// Preview needs an existing generated sentence whose cache still matches the current text,
        /// voice and options; otherwise it asks for regeneration.
        /// </summary>
        void PlayLine(){var line=lines.SelectedItem as RoleLine ?? throw new IOException("请选择一句台词。");Commit();var sentence=task.Dubbing?.Sentences.FirstOrDefault(s=>s.Id==line.Id)??throw new IOException("请先生成这句配音。");task.Dubbing!.Options=task.Options;sentence.Text=line.Text;sentence.VoiceOverride=task.Roles.Single(r=>r.Name==line.Role).Voice;if(!DubbingPreflight.Cached(task.Dubbing,sentence))throw new IOException("文字或声音已修改，请先重新生成。");player.Source=new Uri(sentence.AudioFile);player.Play();}
        /// <summary>
        /// The voice list is reloaded after the clone dialog finishes so a new voice is selectable;
        /// it is assigned only to the selected role and only if the user confirmed.
        /// </summary>
        void CloneVoice()=>Begin(async token=>{var dialog=new VoiceCloneDialog{Owner=this};var chosen=dialog.ShowDialog()==true;await dialog.Completion;token.ThrowIfCancellationRequested();((DataGridComboBoxColumn)roles.Columns[1]).ItemsSource=MultiRoleProduction.Voices();if(chosen && roles.SelectedItem is RoleVoice role)role.Voice=dialog.Result;Bind();});
        async Task OpenTaskAsync(){if(operation!=null)return;var b=new Microsoft.Win32.OpenFileDialog{Filter="多角色配音任务|*.json"};if(b.ShowDialog(this)==true)await RestoreAsync(b.FileName);}
        /// <summary>
        /// Marking the entry paused lets the task center resume it; saving is refused while the
        /// entry is in progress.
        /// </summary>
        async Task SaveTaskAsync(){Commit();await task.SaveAsync();var entry=(await StudioTasks.ListAsync()).FirstOrDefault(t=>t.Kind=="roles"&&t.Request==task.FileName)??new StudioTask { Name="多角色配音",Kind="roles",Folder=task.Folder,Request=task.FileName };if(entry.State=="进行中")throw new IOException("任务正在处理，请先暂停再保存修改。");entry.State="已暂停";await StudioTasks.SaveAsync(entry);Message.Text="任务已保存，任务中心可继续此项制作。";}
        async Task QueueAsync(){if(operation!=null)throw new IOException("请先暂停当前处理。");Commit();await StudioQueue.AddRolesAsync(task);await queued();Close();}
        /// <summary>
        /// Pausing is cancellation; RunAsync reports it as a pause.
        /// </summary>
        Task PauseAsync(){operation?.Cancel();return Task.CompletedTask;}
        Task GenerateAsync()
        {
            // The result is kept only if cancellation was not requested after generation returned,
            // so a late pause never applies it.
            Begin(async token=>{Commit();EnsureGenerationKeys(token);ReportOperationProgress("正在生成并整理多角色配音"); var result=await MultiRoleProduction.GenerateAsync(task,new DubbingSpeech(),updates.Report,token);token.ThrowIfCancellationRequested();Result=result;applyWhenCompleted=true;});
            return Task.CompletedTask;
        }
        void DialogClosing(object a,System.ComponentModel.CancelEventArgs b)=>lifetime.Cancel();
        void DialogClosed(object a,EventArgs b){updates.Dispose();player.Close();}
    }
}
