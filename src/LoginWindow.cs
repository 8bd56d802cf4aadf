/*
 * Builds a login dialog in code: a side panel and a scrollable form that switches between signing
 * in and registering. On load it tries AccountClient.RestoreAsync first, then fetches the trial
 * length and whether registration is open. SubmitAsync validates the form locally before calling
 * the register or login API. A shared busy flag and disabled buttons keep loading, toggling and
 * submitting from overlapping, and success is reported to the caller by setting DialogResult to
 * true.
 */
using System; using System.Diagnostics; using System.IO; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging;
namespace VideoWorkbench;
/// <summary>Account login and registration.</summary>
public sealed class LoginWindow : Window{
 readonly TextBox username=new();readonly PasswordBox password=new(),confirm=new();readonly TextBlock confirmLabel=new(){Text="确认密码",Margin=new(0,15,0,7)},feedback=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,16,0,0),MinHeight=40},policy=new(){Text="使用官网账号登录，新账号试用政策以官网实时信息为准。",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new(0,12,0,16)};
 readonly CheckBox remember=new(){Content="记住登录状态",IsChecked=true,Margin=new(0,15,0,15),FontSize=12};
 /// <summary>
 /// Cancelled when the window closes; its token is passed to every AccountClient call, so pending
 /// calls end with the window.
 /// </summary>
 readonly Button submit=new(),mode=new();readonly CancellationTokenSource closing=new();
 /// <summary>
 /// registrationOpen stays true and trialDays null until the policy loads; busy blocks re-entry
 /// while a call is in flight.
 /// </summary>
 bool registering,registrationOpen=true;int? trialDays;bool busy;
 public LoginWindow(string? message=null,bool autoRestore=true,bool rememberWindowSize=true){
  Title="马上爆量 V5 · 登录";Icon=new BitmapImage(Brand.IconUri);Width=920;Height=710;MinWidth=760;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterScreen;FontFamily=new("Microsoft YaHei UI");FontSize=14;UseLayoutRounding=true;
  // The theme dictionary must be merged before any FindResource lookup, because a missing key
  // throws.
  Resources.MergedDictionaries.Add(new(){Source=new("EditorTheme.xaml",UriKind.Relative)});Background=(Brush)FindResource("EditorBackground");Foreground=(Brush)FindResource("EditorText");V5StudioVisuals.Apply(this);
  var muted=(Brush)FindResource("EditorMuted");feedback.Foreground=(Brush)FindResource("EditorError");policy.Foreground=muted;var inputTemplate=(ControlTemplate)FindResource("LoginInputTemplate");
  foreach(Control input in new Control[]{username,password,confirm}){input.Height=48;input.Padding=new(0);input.FontSize=14;input.VerticalContentAlignment=VerticalAlignment.Center;input.Template=inputTemplate;}
  // Star widths split the width 0.85 to 1.15, so at 920 wide the side panel gets about 391 and the
  // form about 529.
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(0.85,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1.15,GridUnitType.Star)});Content=grid;
  var aside=new StackPanel{Margin=new(32,55,28,30)};var asideSide=new Border{Background=ProductVisuals.Brush("#EEF2FD"),BorderBrush=ProductVisuals.Brush("#E1E7F5"),BorderThickness=new(0,0,1,0),Child=aside};grid.Children.Add(asideSide);aside.Children.Add(Brand.CreateLogo(76));
  aside.Children.Add(new TextBlock{Text="马上爆量 V5",FontSize=30,FontWeight=FontWeights.Bold,Margin=new(0,19,0,7)});
  aside.Children.Add(new TextBlock{Text="让每一段，都焕然一新",Foreground=muted,FontSize=14});
  aside.Children.Add(new TextBlock{Text="整理素材\n讲好故事",FontSize=30,LineHeight=45,FontWeight=FontWeights.SemiBold,Margin=new(0,48,0,26),TextWrapping=TextWrapping.Wrap});
  aside.Children.Add(new TextBlock{Text="多集素材，一键混剪\n按需增强，费用先知\n看过成片，放心导出",FontSize=14,LineHeight=30,Foreground=muted});
  var stack=new StackPanel{Margin=new(36,46,36,22)};var scroll=new ScrollViewer{Content=stack,Style=(Style)FindResource("EditorScrollViewer"),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetColumn(scroll,1);grid.Children.Add(scroll);
  stack.Children.Add(new TextBlock{Text="欢迎回来",FontSize=26,FontWeight=FontWeights.SemiBold});
  stack.Children.Add(policy);
  stack.Children.Add(new TextBlock{Text="账号 · 3–32 位，支持纯字母、纯数字或混合",FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,7)});stack.Children.Add(username);
  stack.Children.Add(new TextBlock{Text="例如：lucky、123456、lucky123；也支持下划线。",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=muted,Margin=new(0,5,0,0)});
  stack.Children.Add(new TextBlock{Text="密码 · 8–128 个字符",FontSize=12,Margin=new(0,15,0,7)});
  stack.Children.Add(password);stack.Children.Add(confirmLabel);stack.Children.Add(confirm);stack.Children.Add(remember);
  submit.Background=(Brush)FindResource("EditorAccent");submit.BorderBrush=submit.Background;submit.Foreground=Brushes.White;submit.FontWeight=FontWeights.SemiBold;
  foreach(var button in new[]{submit,mode}){button.Height=44;button.FontSize=14;button.Margin=new(0,0,0,10);}
  submit.IsDefault=true;
  submit.Click+=async(_,_)=>await SubmitAsync();
  stack.Children.Add(submit);
  // Toggling is ignored while a call runs, and old feedback is cleared so it doesn't carry over to
  // the other mode.
  mode.Click+=(_,_)=>{if(!busy){registering=!registering;UpdateMode();feedback.Text="";}};stack.Children.Add(mode);
  stack.Children.Add(feedback);
  feedback.Text=message??"";
  stack.Children.Add(new TextBlock{Text="使用原官网账号，已有授权继续有效。\n试用期限与套餐信息以官网为准。",FontSize=11,Foreground=muted,TextWrapping=TextWrapping.Wrap,LineHeight=20,Margin=new(0,14,0,0)});
  UpdateMode();
  // A restored session closes the dialog at once with success; otherwise the policy tuple supplies
  // the trial days and the registration flag. Load errors are traced and shown, and a cancellation
  // from closing is ignored; the mode label shows the new trial days the next time UpdateMode
  // runs.
  Loaded+=async(_,_)=>{busy=true;mode.IsEnabled=submit.IsEnabled=false;try{if(autoRestore&&await AccountClient.RestoreAsync(closing.Token)){DialogResult=true;return;}var loginPolicy=await AccountClient.PolicyAsync(closing.Token);registrationOpen=loginPolicy.Item2;trialDays=loginPolicy.Item1;policy.Text=$"使用原官网账号登录，新注册账号可试用 {trialDays} 天。";}catch(Exception ex) when(ex is not OperationCanceledException){Trace.TraceWarning("读取登录信息失败：{0}",ex);policy.Text="使用原官网账号登录马上爆量。";feedback.Text=StudioUserText.Reason(ex);}catch(OperationCanceledException){}finally{busy=false;mode.IsEnabled=submit.IsEnabled=true;}};
  Closed+=(_,_)=>closing.Cancel();
  // A preference path is passed only when rememberWindowSize is true, otherwise null.
  AdaptiveWindow.Apply(this,grid,920,674,minimumWidth:760,minimumHeight:480,preferencePath:rememberWindowSize?WindowPreferences.PathFor("login"):null);
  // Custom chrome is applied once the native window handle exists, which is when SourceInitialized
  // fires.
  SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
 }
 /// <summary>
 /// The trial offer appears only for a positive day count: trialDays 7 gives a seven-day offer,
 /// while null or 0 gives the plain register label.
 /// </summary>
 void UpdateMode(){confirmLabel.Visibility=confirm.Visibility=registering?Visibility.Visible:Visibility.Collapsed;submit.Content=registering?"注册账号并开始使用":"登录并进入工作区  →";mode.Content=registering?"已有账号？返回登录":trialDays is { } days&&days>0?$"没有账号？注册并试用 {trialDays} 天":"没有账号？注册新账号";}
 async Task SubmitAsync(){
  // Stops Enter or a click that arrives while the load step or another submission is still
  // running.
  if(busy)return;
  var name=username.Text.Trim();var secret=password.Password;
  if(name.Length==0){feedback.Text="请输入账号。";username.Focus();return;}
  // Length is checked after trimming, so "  ab " fails as two characters.
  if(name.Length is<3 or>32){feedback.Text="账号长度应为 3–32 位，纯字母、纯数字或混合均可。";username.Focus();return;}
  // \A and \z anchor the whole name, so any inner space or non-ASCII letter fails, as in "lucky
  // 1".
  if(!Regex.IsMatch(name,@"\A[A-Za-z0-9_]+\z")){feedback.Text="账号仅支持英文字母、数字和下划线，请去除空格、中文或其他符号。";username.Focus();return;}
  if(secret.Length==0){feedback.Text="请输入密码。";password.Focus();return;}
  // The password is not trimmed, and its length counts UTF-16 characters.
  if(secret.Length<8){feedback.Text="密码至少需要 8 个字符，请增加密码长度。";password.Focus();return;}
  if(secret.Length>128){feedback.Text="密码不能超过 128 个字符。";password.Focus();return;}
  if(registering&&!registrationOpen){feedback.Text="管理员已暂停新注册，请稍后重试。";return;}
  if(registering&&secret!=confirm.Password){feedback.Text="两次输入的密码不一致。";return;}
  busy=true;mode.IsEnabled=submit.IsEnabled=false;feedback.Text=registering?"正在注册，请稍候。":"正在验证账号，请稍候。";
  try{
   // Mode returns to login once registration returns; a result of 0 stops with a
   // wait-for-activation notice, while any other result goes on to log in with the same name and
   // password.
   if(registering){var result=await AccountClient.RegisterAsync(name,secret,closing.Token);registering=false;UpdateMode();if(result==0){feedback.Text="注册成功，请联系管理员开通后登录。";return;}}
   await AccountClient.LoginAsync(name,secret,remember.IsChecked==true,closing.Token);
   password.Clear();confirm.Clear();DialogResult=true;
  }catch(OperationCanceledException){if(!closing.IsCancellationRequested)feedback.Text=registering?"等待时间较长，注册结果尚未确认。可先尝试登录，账号不存在时再重新注册。":"连接等待时间较长，请检查网络后重试。";}
  catch(Exception ex){feedback.Text=StudioUserText.Reason(ex);}finally{busy=false;mode.IsEnabled=submit.IsEnabled=true;}
 }
}
