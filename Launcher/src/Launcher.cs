/*
 * Runs a desktop window that starts a local ledger server as a child process, waits until it
 * answers, and then shows it in an embedded WebView2. A separate settings form can switch the
 * server into a local-network mode. Before that mode starts, a certificate authority and a server
 * certificate are generated for the machine's private IPv4 addresses. Phone links and QR images
 * are then built for those addresses. The same form also restores backups through a script. Every
 * server restart goes through StopLedger and then StartLedger, which share the single `server`
 * process field. Messages from the ledger page can trigger theme changes and an account recovery
 * that is gated by a Windows password check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.VisualBasic;

/// <summary>
/// The credential-UI and logon imports below back ConfirmWindowsOwner, which shows the Windows
/// credential prompt, unpacks what was entered, and logs on with it to compare identities.
/// </summary>
class Launcher:Form{[DllImport("credui.dll",CharSet=CharSet.Unicode)]static extern int CredUIPromptForWindowsCredentialsW(ref PromptInfo ui,int error,ref uint package,IntPtr input,uint inputSize,out IntPtr output,out uint length,ref bool save,uint flags);
[DllImport("credui.dll",CharSet=CharSet.Unicode)]static extern bool CredUnPackAuthenticationBufferW(uint flags,IntPtr input,uint length,StringBuilder user,ref uint userLength,StringBuilder domain,ref uint domainLength,IntPtr password,ref uint passwordLength);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool LogonUserW(string name,string domain,IntPtr password,int type,int provider,out IntPtr token);
[DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
/// <summary>
/// `startup` is raised whenever the code itself changes the checkbox, so CheckedChanged does not
/// start a second restart. `originalColors` keeps each control's first-seen back and fore colors so
/// the light theme can put them back.
/// </summary>
readonly string root,data;const string origin="http://127.0.0.1:8765";Label status=new Label(),mobile=new Label();Button copyLink=new Button(),cert=new Button();CheckBox enable=new CheckBox();Process server;bool startup=true;WebView2 ledgerView=new WebView2();CoreWebView2Environment engine;Form settings=new Form();Dictionary<Control,Color[]> originalColors=new Dictionary<Control,Color[]>();ComboBox urls=new ComboBox(),numbers=new ComboBox();PictureBox qr=new PictureBox();Label scanHelp=new Label();readonly Color pine=Color.FromArgb(23,72,59),paper=Color.FromArgb(244,247,243);
/// <summary>
/// The two-argument form only writes loopback-only certificates into the given folder and exits
/// without showing any window. Otherwise a session-local named mutex allows one instance; a second
/// instance activates the window by the title PrepareDesktop sets and returns.
/// </summary>
[STAThread]static void Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);if(args.Length==2&&args[0]=="--prepare-certificate")MakeCertificate(args[1],new[]{"127.0.0.1"});else{bool fresh;using(Mutex one=new Mutex(true,@"Local\AmanaMosqueFinanceV1",out fresh)){if(!fresh){try{Interaction.AppActivate("أمانة · دفتر الجامع");}catch(ArgumentException){}return;}Application.Run(new Launcher());}}}
static string[] Addresses(){return NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(a=>a.Address).Where(a=>a.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a)).Select(a=>a.ToString()).Where(a=>a.StartsWith("192.168.")||a.StartsWith("10.")||(a.StartsWith("172.")&&int.Parse(a.Split('.')[1])>=16&&int.Parse(a.Split('.')[1])<=31)).Distinct().OrderBy(a=>a).ToArray();}
/// <summary>
/// Der writes a tag, a length and the content. Lengths under 128 take one byte; longer ones use the
/// long form, so 300 bytes gives 0x82 0x01 0x2C. Integer strips leading zero bytes, always keeping
/// at least one, and re-adds a single zero when the top bit is set. That keeps the value positive:
/// {00,00,85} becomes 02 02 00 85.
/// </summary>
static byte[] Der(byte tag,byte[] x){var o=new List<byte>();o.Add(tag);if(x.Length<128)o.Add((byte)x.Length);else{var bytes=new List<byte>();for(int n=x.Length;n>0;n>>=8)bytes.Insert(0,(byte)n);o.Add((byte)(128+bytes.Count));o.AddRange(bytes);}o.AddRange(x);return o.ToArray();}static byte[] Integer(byte[] x){int i=0;while(i<x.Length-1&&x[i]==0)i++;var v=x.Skip(i).ToList();if((v[0]&128)!=0)v.Insert(0,0);return Der(2,v.ToArray());}
/// <summary>
/// Existing files are reused only when all four exist, the stored address list equals the new one
/// exactly, and the server certificate stays valid for more than two more days. Otherwise a fresh
/// authority and leaf are made, so phones that trusted the old authority must install the new one.
/// Both certificates start one day back. The leaf carries hand-built authority-key-identifier and
/// subject-alternative-name extensions that list only IP addresses. Its serial is a GUID's 16
/// bytes. The private key is written as a PKCS#1 sequence: version 0 followed by the eight RSA
/// parameters. The address file is written last.
/// </summary>
static string Pem(string type,byte[] data){return "-----BEGIN "+type+"-----\r\n"+Convert.ToBase64String(data,Base64FormattingOptions.InsertLineBreaks)+"\r\n-----END "+type+"-----\r\n";}static void MakeCertificate(string dir,string[] ips){Directory.CreateDirectory(dir);string addresses=Path.Combine(dir,"addresses.txt"),ca=Path.Combine(dir,"amana-ca.cer"),cert=Path.Combine(dir,"server.crt"),key=Path.Combine(dir,"server.key");if(File.Exists(ca)&&File.Exists(cert)&&File.Exists(key)&&File.Exists(addresses)&&File.ReadAllText(addresses)==String.Join(",",ips)&&new X509Certificate2(cert).NotAfter>DateTime.Now.AddDays(2))return;using(var issuer=new RSACng(3072))using(var leaf=new RSACng(2048)){var root=new CertificateRequest("CN=Amana Local Ledger CA "+Guid.NewGuid().ToString("N").Substring(0,8),issuer,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);root.CertificateExtensions.Add(new X509BasicConstraintsExtension(true,true,0,true));root.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign|X509KeyUsageFlags.CrlSign,true));var issuerKeyId=new X509SubjectKeyIdentifierExtension(root.PublicKey,false);root.CertificateExtensions.Add(issuerKeyId);DateTimeOffset notBefore=DateTimeOffset.UtcNow.AddDays(-1);using(var authority=root.CreateSelfSigned(notBefore,notBefore.AddYears(4))){var req=new CertificateRequest("CN=Amana Local Ledger",leaf,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1")},false));req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey,false));byte[] keyIdentifier=Enumerable.Range(0,issuerKeyId.SubjectKeyIdentifier.Length/2).Select(i=>Convert.ToByte(issuerKeyId.SubjectKeyIdentifier.Substring(i*2,2),16)).ToArray();req.CertificateExtensions.Add(new X509Extension("2.5.29.35",Der(0x30,Der(0x80,keyIdentifier)),false));req.CertificateExtensions.Add(new X509Extension("2.5.29.17",Der(0x30,ips.SelectMany(ip=>Der(0x87,IPAddress.Parse(ip).GetAddressBytes())).ToArray()),false));using(var issued=req.Create(authority,notBefore,notBefore.AddDays(180),Guid.NewGuid().ToByteArray())){var p=leaf.ExportParameters(true);var values=new[]{new byte[]{0},p.Modulus,p.Exponent,p.D,p.P,p.Q,p.DP,p.DQ,p.InverseQ};File.WriteAllText(key,Pem("RSA PRIVATE KEY",Der(0x30,values.SelectMany(Integer).ToArray())),Encoding.ASCII);File.WriteAllText(cert,Pem("CERTIFICATE",issued.Export(X509ContentType.Cert)),Encoding.ASCII);File.WriteAllBytes(ca,authority.Export(X509ContentType.Cert));File.WriteAllText(addresses,String.Join(",",ips));}}}}
/// <summary>
/// The data folder comes from AMANA_DATA when set, otherwise from a folder under local application
/// data. Every script launched later receives this same value.
/// </summary>
public Launcher(){root=AppDomain.CurrentDomain.BaseDirectory;data=Environment.GetEnvironmentVariable("AMANA_DATA")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AmanaLedger");
// Title, layout direction and sizes set here are overwritten by PrepareDesktop a few lines on.
Text="أمانة · تشغيل دفتر مالية الجامع";RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;Font=new Font("Segoe UI",10F);Size=new Size(570,420);MinimumSize=new Size(500,390);StartPosition=FormStartPosition.CenterScreen;
// BuildSettings runs before PrepareDesktop because it is the argument. On Shown, the saved mobile
// flag is applied while `startup` is still true, so CheckedChanged does not start a server;
// exactly one start then follows with the view opened.
BackColor=Color.FromArgb(245,248,244);PrepareDesktop(BuildSettings());Shown+=delegate{enable.Checked=File.Exists(Path.Combine(data,"mobile.enabled"));startup=false;StartLedger(true);};enable.CheckedChanged+=delegate{if(!startup)StartLedger(false);};FormClosing+=delegate{StopLedger();};
}
/// <summary>
/// Builds a flat white button that runs the given action on click.
/// </summary>
Button MakeButton(string name,Action action){var button=new Button(){Text=name,AutoSize=true,Padding=new Padding(10,3,10,3),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Color.FromArgb(31,75,58),FlatAppearance={BorderColor=Color.FromArgb(190,210,195)}};button.Click+=delegate{action();};return button;}
/// <summary>
/// Cancelling either dialog returns before the server is touched. Once confirmed, the server is
/// stopped so restore.py runs without it. A non-zero exit turns the script's stderr text into the
/// error message. The server is restarted whether or not restore succeeded, with open false, so the
/// current view is not re-navigated.
/// </summary>
void RestoreBackup(){using(var picker=new OpenFileDialog{Filter="نسخة أمانة (*.sqlite3)|*.sqlite3"}){if(picker.ShowDialog()!=DialogResult.OK)return;if(MessageBox.Show("ستحل بيانات النسخة وحساباتها محل جميع الدفاتر المحفوظة على هذا الحاسوب. سيُحفظ الدفتر الحالي في مجلد «قبل الاستعادة». هل تريد المتابعة؟","استعادة نسخة احتياطية",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;StopLedger();ProcessStartInfo psi;try{psi=new ProcessStartInfo(Path.Combine(root,"runtime","python.exe"),"\""+Path.Combine(root,"app","restore.py")+"\" \""+picker.FileName+"\"");psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardError=true;psi.StandardErrorEncoding=Encoding.UTF8;psi.EnvironmentVariables["AMANA_DATA"]=data;psi.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";using(var p=Process.Start(psi)){string output=p.StandardError.ReadToEnd();p.WaitForExit();if(p.ExitCode!=0)throw new Exception(output);}MessageBox.Show("تمت الاستعادة. سجّل الدخول ببيانات حساب من النسخة المستعادة.","أمانة");}catch(Exception ex){MessageBox.Show(ex.Message,"تعذّرت الاستعادة");}StartLedger(false);}}
/// <summary>
/// Safe to call repeatedly: it does nothing when `server` is null. It waits up to four seconds
/// after Kill, and treats an already-vanished process as stopped.
/// </summary>
void StopLedger(){if(server!=null){try{if(!server.HasExited){server.Kill();server.WaitForExit(4000);}}catch(InvalidOperationException){}server.Dispose();server=null;}}
/// <summary>
/// Always stops any running server first. Network mode needs at least one private address, and
/// certificates are prepared before the server is launched with --lan. Readiness polls /health up
/// to 45 times, each with a 230 ms timeout and a 135 ms pause, which comes to roughly 16 seconds at
/// most. The loop ends early if the process exits. The proxy is cleared so loopback requests go
/// direct, and a reply counts only if it contains the quoted marker.
/// </summary>
void StartLedger(bool open){try{StopLedger();Directory.CreateDirectory(data);bool lan=enable.Checked;string[] addresses=lan?Addresses():new string[0];if(lan&&addresses.Length==0)throw new Exception("لم يتم العثور على شبكة محلية. اتصل بالشبكة ثم أعد المحاولة.");if(lan)MakeCertificate(data,addresses);var psi=new ProcessStartInfo(Path.Combine(root,"runtime","pythonw.exe"),"\""+Path.Combine(root,"app","server.py")+"\""+(lan?" --lan":""));psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.WorkingDirectory=root;psi.EnvironmentVariables["AMANA_DATA"]=data;server=Process.Start(psi);bool ready=false;for(int attempt=0;attempt<45&&!server.HasExited;attempt++){try{var request=WebRequest.Create(origin+"/health");request.Proxy=null;request.Timeout=230;using(var response=request.GetResponse())using(var answer=new StreamReader(response.GetResponseStream()))ready=answer.ReadToEnd().Contains("\"amana\"");if(ready&&!server.HasExited)break;}catch(WebException){}Thread.Sleep(135);}if(!ready||server.HasExited)throw new Exception("تعذر تشغيل الدفتر. تحقق من إتاحة المنفذين 8765 و8766 ومن وجود مجلدي app وruntime بجوار المشغّل.");
// The mobile flag file is written or removed only after a successful start, so it records the last
// mode that actually worked. If network mode fails, the box is unchecked under `startup` and one
// local-only start is tried. That retry cannot recurse again because the box is then clear.
status.Text="الدفتر يعمل. أبقِ هذه النافذة مفتوحة أثناء الاستخدام.";mobile.Text=lan?"اتصال الهاتف مُفعّل":"الدخول متاح من هذا الحاسوب.";DisplayLinks(addresses);string flag=Path.Combine(data,"mobile.enabled");if(lan)File.WriteAllText(flag,"1");else if(File.Exists(flag))File.Delete(flag);if(open)OpenLedger();}catch(Exception ex){status.Text="تعذّر التشغيل";DisplayLinks(new string[0]);MessageBox.Show(ex.Message,"أمانة",MessageBoxButtons.OK,MessageBoxIcon.Warning);if(enable.Checked){startup=true;enable.Checked=false;startup=false;StartLedger(open);}}}
/// <summary>
/// Skips the two web/image controls and walks children recursively. Original colors are captured
/// the first time a control is seen, so a later light message restores them rather than a fixed
/// palette. PrepareDesktop turns the startup window into the full ledger window and makes the
/// settings form reusable.
/// </summary>
void ThemeControl(Control control,bool dark){if(control==ledgerView||control==qr)return;if(!originalColors.ContainsKey(control))originalColors[control]=new[]{control.BackColor,control.ForeColor};var original=originalColors[control];control.BackColor=dark?(control is Button||control is ComboBox?Color.FromArgb(49,73,65):Color.FromArgb(30,46,40)):original[0];control.ForeColor=dark?Color.FromArgb(225,234,226):original[1];foreach(Control child in control.Controls)ThemeControl(child,dark);}void PrepareDesktop(Control options){
// A user close of the settings form only hides it, so its controls and their state survive between
// openings. Other close reasons, such as application exit, are allowed through.
Text="أمانة · دفتر الجامع";RightToLeftLayout=false;Size=new Size(1220,820);MinimumSize=new Size(640,480);WindowState=FormWindowState.Maximized;settings.Size=new Size(655,555);settings.MinimumSize=new Size(620,500);settings.Font=Font;settings.RightToLeft=RightToLeft.Yes;settings.StartPosition=FormStartPosition.CenterParent;settings.Controls.Add(options);settings.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;settings.Hide();}};Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);settings.Icon=Icon;settings.Text="أمانة · إعدادات الحاسوب والهاتف";
FlowLayoutPanel top=new FlowLayoutPanel{Dock=DockStyle.Top,RightToLeft=RightToLeft.Yes,WrapContents=false,AutoSize=true,BackColor=Color.FromArgb(238,244,238),Padding=new Padding(12,5,12,5)};
// The settings button asks the running server whether the license is active before opening the
// form modally. The Fill view is added before the Top bar, so the bar claims its strip during
// docking and the view takes the rest.
PictureBox mark=new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(34,34),Margin=new Padding(4,3,9,3)};top.Controls.Add(mark);top.Controls.Add(BarButton("إعدادات الحاسوب والهاتف",true,delegate{if(LicenseActive())settings.ShowDialog(this);else MessageBox.Show(this,"أكمل تفعيل أمانة على هذا الحاسوب أولاً.","تفعيل أمانة");}));top.Controls.Add(BarButton("دليل الاستخدام",false,delegate{ShowPage("دليل أمانة",null);}));ledgerView.Dock=DockStyle.Fill;ledgerView.RightToLeft=RightToLeft.No;Controls.Add(ledgerView);Controls.Add(top);} 
/// <summary>
/// LicenseActive treats any web failure as inactive within two seconds. Configure attaches a view
/// to the shared environment. Only the main view listens for page messages, and only from exactly
/// the ledger root page; those messages trigger recovery or apply the theme to both forms.
/// Navigation is limited to ledger URLs, about:blank and inline HTML. New windows are always
/// suppressed, and only /api/ targets open in a separate page form. Downloads always go through a
/// save dialog, and dismissing it cancels the download.
/// </summary>
bool LicenseActive(){try{var request=WebRequest.Create(origin+"/api/license");request.Proxy=null;request.Timeout=2000;using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream()))return reader.ReadToEnd().Contains("\"active\":true");}catch(WebException){return false;}}Button BarButton(string label,bool primary,Action run){var button=new Button{Text=label,AutoSize=true,FlatStyle=FlatStyle.Flat,Padding=new Padding(12,4,12,4),Margin=new Padding(4,1,4,1),Font=new Font("Segoe UI",10,primary?FontStyle.Bold:FontStyle.Regular),BackColor=primary?Color.FromArgb(22,76,59):Color.White,ForeColor=primary?Color.White:Color.FromArgb(31,75,58),UseVisualStyleBackColor=false,Cursor=Cursors.Hand,FlatAppearance={BorderColor=primary?Color.FromArgb(22,76,59):Color.FromArgb(200,214,203)}};button.Click+=delegate{run();};return button;}async Task Configure(WebView2 view){await view.EnsureCoreWebView2Async(engine);if(view==ledgerView)view.CoreWebView2.WebMessageReceived+=delegate(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(e.Source==origin+"/"&&e.WebMessageAsJson=="\"recover-account\"")RecoverAccount();if(e.Source==origin+"/"&&(e.WebMessageAsJson=="\"theme-dark\""||e.WebMessageAsJson=="\"theme-light\"")){bool dark=e.WebMessageAsJson=="\"theme-dark\"";ThemeControl(this,dark);ThemeControl(settings,dark);}};view.CoreWebView2.Settings.AreDevToolsEnabled=false;view.CoreWebView2.Settings.IsStatusBarEnabled=false;view.CoreWebView2.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){if(!e.Uri.StartsWith(origin+"/",StringComparison.Ordinal)&&e.Uri!="about:blank"&&!e.Uri.StartsWith("data:text/html",StringComparison.Ordinal))e.Cancel=true;};view.CoreWebView2.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;if(e.Uri.StartsWith(origin+"/api/",StringComparison.Ordinal))ShowPage("أمانة · الطباعة",e.Uri);};view.CoreWebView2.DownloadStarting+=delegate(object sender,CoreWebView2DownloadStartingEventArgs e){using(var save=new SaveFileDialog{FileName=Path.GetFileName(e.ResultFilePath)}){e.Handled=true;if(save.ShowDialog(this)==DialogResult.OK)e.ResultFilePath=save.FileName;else e.Cancel=true;}};}
/// <summary>
/// The environment and its user-data folder under the data directory are created once and then
/// shared by every view. Configure runs only the first time. Any failure here is reported as a
/// missing WebView2 runtime.
/// </summary>
async void OpenLedger(){try{if(engine==null)engine=await CoreWebView2Environment.CreateAsync(null,Path.Combine(data,"واجهة التطبيق"));if(ledgerView.CoreWebView2==null)await Configure(ledgerView);ledgerView.CoreWebView2.Navigate(origin+"/");}catch(Exception){MessageBox.Show(this,"تعذّر فتح واجهة أمانة. تأكد من تثبيت Microsoft Edge WebView2 Runtime على ويندوز ثم أعد تشغيل التطبيق.","أمانة");}}
/// <summary>
/// Does nothing until OpenLedger has created the environment. A null url shows guide.html from the
/// application folder, and any failure closes the half-built page.
/// </summary>
async void ShowPage(string title,string url){if(engine==null)return;var page=new Form{Text=title,Width=920,Height=760,StartPosition=FormStartPosition.CenterParent};var view=new WebView2{Dock=DockStyle.Fill};page.Controls.Add(view);page.Show(this);try{await Configure(view);if(url==null)view.NavigateToString(File.ReadAllText(Path.Combine(root,"guide.html")));else view.CoreWebView2.Navigate(url);}catch(Exception){page.Close();MessageBox.Show(this,"تعذّر فتح الصفحة.","أمانة");}}

/// <summary>
/// Needs the main view ready. A blank name cancels before the Windows check. The name is sent to
/// recovery.py on stdin with a newline rather than as an argument, and stdin is closed before
/// stdout is read so the script sees end of input. Only output starting with "#reset=" is used; it
/// is appended to the ledger root so the navigation stays inside the allowed origin.
/// </summary>
void RecoverAccount(){if(ledgerView.CoreWebView2==null)return;string login=Interaction.InputBox("أدخل اسم الدخول للحساب المطلوب. ستُفتح شاشة الاستعادة في هذا التطبيق.","استعادة كلمة المرور","").Trim();if(login.Length==0)return;if(!ConfirmWindowsOwner())return;var psi=new ProcessStartInfo(Path.Combine(root,"runtime","python.exe"),"\""+Path.Combine(root,"app","recovery.py")+"\"");psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardInput=true;psi.RedirectStandardOutput=true;psi.EnvironmentVariables["AMANA_DATA"]=data;try{using(Process p=Process.Start(psi)){byte[] input=Encoding.UTF8.GetBytes(login+"\n");p.StandardInput.BaseStream.Write(input,0,input.Length);p.StandardInput.Close();string output=p.StandardOutput.ReadToEnd().Trim();p.WaitForExit();if(p.ExitCode!=0||!output.StartsWith("#reset=")){MessageBox.Show(this,"تحقق من اسم الدخول ومن أن الحساب نشط.","أمانة");return;}ledgerView.CoreWebView2.Navigate(origin+"/"+output);}}catch(Exception){MessageBox.Show(this,"تعذّر فتح استعادة الحساب.","أمانة");}}
bool ConfirmWindowsOwner(){PromptInfo info=new PromptInfo{size=Marshal.SizeOf(typeof(PromptInfo)),parent=Handle,caption="أمانة · استعادة الحساب",message="أكّد هوية حساب ويندوز الذي يشغّل أمانة باستخدام كلمة مرور ويندوز."};uint package=0;uint inputSize=0;bool save=false;IntPtr input=IntPtr.Zero,token=IntPtr.Zero,password=IntPtr.Zero;try{int result=CredUIPromptForWindowsCredentialsW(ref info,0,ref package,IntPtr.Zero,0,out input,out inputSize,ref save,1);if(result!=0)return false;StringBuilder user=new StringBuilder(512),domain=new StringBuilder(512);uint userLength=512,domainLength=512,passwordLength=1024;password=Marshal.AllocHGlobal(2048);bool packed=CredUnPackAuthenticationBufferW(1,input,inputSize,user,ref userLength,domain,ref domainLength,password,ref passwordLength);string name=user.ToString(),host=domain.ToString();int split=name.IndexOf('\\');if(split>=0){host=name.Substring(0,split);name=name.Substring(split+1);}if(packed&&LogonUserW(name,host.Length==0?null:host,password,3,0,out token)){using(WindowsIdentity actual=new WindowsIdentity(token))using(WindowsIdentity running=WindowsIdentity.GetCurrent()){if(actual.User.Equals(running.User))return true;}}MessageBox.Show(this,"تعذّر التحقق من حساب ويندوز. يستطيع مدير مسجّل الدخول إصدار كلمة مؤقتة للحساب النشط.","أمانة");return false;}finally{if(password!=IntPtr.Zero){for(int i=0;i<2048;i++)Marshal.WriteByte(password,i,0);Marshal.FreeHGlobal(password);}if(input!=IntPtr.Zero){for(long i=0;i<inputSize;i++)Marshal.WriteByte(input,(int)i,0);Marshal.FreeCoTaskMem(input);}if(token!=IntPtr.Zero)CloseHandle(token);}}
/// <summary>
/// A maximum height of 0 with a 590-pixel width lets the label wrap and grow downward.
/// </summary>
Label Caption(string text,float size,Color color,bool bold=false){return new Label{Text=text,AutoSize=true,MaximumSize=new Size(590,0),ForeColor=color,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),Margin=new Padding(3,5,3,5)};}
/// <summary>
/// Creates a white, scrolling top-down panel for a settings tab.
/// </summary>
FlowLayoutPanel Stack(){return new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new Padding(15)};}
Control BuildSettings(){
// The first column's 200 pixels hold the 196-pixel QR box, and the second holds the link controls.
// Changing the selected link regenerates the QR image. A busy clipboard is reported instead of
// thrown. The trust-certificate button copies the authority file from the data folder, and it is
// visible only after DisplayLinks receives addresses, which happens only after MakeCertificate has
// run in network mode.
Panel desktop=new Panel{Dock=DockStyle.Fill,BackColor=paper,Padding=new Padding(12)};TabControl tabs=new TabControl{Dock=DockStyle.Fill,Font=new Font("Segoe UI",11),Padding=new Point(16,5),RightToLeftLayout=true};TabPage mobilePage=new TabPage("اتصال الهاتف"),storagePage=new TabPage("العرض والنسخ الاحتياطي");tabs.TabPages.Add(mobilePage);tabs.TabPages.Add(storagePage);FlowLayoutPanel mobilePane=Stack();mobilePage.Controls.Add(mobilePane);enable.Text="إتاحة الدفتر للهواتف على الشبكة المحلية";enable.AutoSize=true;enable.Font=new Font("Segoe UI",12,FontStyle.Bold);mobilePane.Controls.Add(enable);mobilePane.Controls.Add(mobile);mobile.AutoSize=true;mobile.ForeColor=pine;mobile.MaximumSize=new Size(560,0);TableLayoutPanel linkPane=new TableLayoutPanel{AutoSize=true,ColumnCount=2,RowCount=1,Margin=new Padding(2,14,2,8)};linkPane.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200));linkPane.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,302));mobilePane.Controls.Add(linkPane);qr.BackColor=Color.White;qr.BorderStyle=BorderStyle.FixedSingle;qr.Size=new Size(196,196);qr.SizeMode=PictureBoxSizeMode.CenterImage;qr.AccessibleName="رمز QR لرابط الهاتف";linkPane.Controls.Add(qr,0,0);FlowLayoutPanel textPane=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Padding=new Padding(7)};linkPane.Controls.Add(textPane,1,0);scanHelp.AutoSize=true;scanHelp.MaximumSize=new Size(260,0);scanHelp.ForeColor=pine;textPane.Controls.Add(scanHelp);urls.Width=260;urls.DropDownStyle=ComboBoxStyle.DropDownList;urls.RightToLeft=RightToLeft.No;urls.AccessibleName="رابط اتصال الهاتف";urls.SelectedIndexChanged+=delegate{UpdateCode();};textPane.Controls.Add(urls);copyLink.Text="نسخ رابط الهاتف";copyLink.AutoSize=true;copyLink.Padding=new Padding(9,2,9,2);copyLink.Click+=delegate{if(urls.SelectedItem!=null){try{Clipboard.SetText(urls.SelectedItem.ToString());mobile.Text="نُسخ الرابط المحدّد.";}catch(ExternalException){mobile.Text="الحافظة مشغولة. أعد النسخ.";}}};textPane.Controls.Add(copyLink);cert.Text="حفظ شهادة الثقة للهاتف";cert.AutoSize=true;cert.Click+=delegate{using(var save=new SaveFileDialog{FileName="Amana-CA.cer",Filter="شهادة الثقة العامة (*.cer)|*.cer"})if(save.ShowDialog(settings)==DialogResult.OK)File.Copy(Path.Combine(data,"amana-ca.cer"),save.FileName,true);};textPane.Controls.Add(cert);mobilePane.Controls.Add(Caption("في أول اتصال، احفظ شهادة الثقة وثبّتها على الهاتف وفق دليل التشغيل، ثم امسح الرمز بكاميرا الهاتف.",10F,Color.DimGray));
// Each time the settings form becomes visible, the page's `digits` global is read, falling back to
// 'arab' when it is undefined. The script result comes back as JSON text, hence Contains.
// SelectionChangeCommitted fires only on user choice, so setting SelectedIndex here does not call
// setDigits back.
FlowLayoutPanel storagePane=Stack();storagePage.Controls.Add(storagePane);storagePane.Controls.Add(Caption("شكل الأرقام",13F,pine,true));numbers.DropDownStyle=ComboBoxStyle.DropDownList;numbers.Width=230;numbers.Items.AddRange(new object[]{"عربية · ٠١٢٣٤٥٦٧٨٩","إنجليزية · 0123456789"});storagePane.Controls.Add(numbers);settings.VisibleChanged+=async delegate{if(settings.Visible&&ledgerView.CoreWebView2!=null){string current=await ledgerView.ExecuteScriptAsync("typeof digits==='undefined'?'arab':digits");numbers.SelectedIndex=current.Contains("latn")?1:0;}};numbers.SelectionChangeCommitted+=async delegate{if(ledgerView.CoreWebView2!=null)await ledgerView.ExecuteScriptAsync(numbers.SelectedIndex==1?"setDigits('latn')":"setDigits('arab')");};storagePane.Controls.Add(Caption("النسخ الاحتياطي",13F,pine,true));storagePane.Controls.Add(Caption("لحفظ نسخة، افتح «المستخدمون والإعدادات» من حساب المدير. لاستعادة دفتر محفوظ على هذا الحاسوب اختر ملف النسخة.",10F,Color.DimGray));storagePane.Controls.Add(MakeButton("استعادة نسخة احتياطية",RestoreBackup));
FlowLayoutPanel banner=new FlowLayoutPanel{Dock=DockStyle.Top,Height=65,BackColor=pine,Padding=new Padding(12,7,12,5)};banner.Controls.Add(Caption("إعدادات الحاسوب والهاتف",17F,Color.White,true));banner.Controls.Add(BarButton("؟",false,delegate{ShowPage("دليل أمانة",null);}));
// Tabs are added first so the Top banner and Bottom bar dock before the Fill tabs. The initial
// empty DisplayLinks hides the phone controls until network mode succeeds.
FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(3,5,3,2)};bottom.Controls.Add(BarButton("العودة إلى الدفتر",true,delegate{settings.Hide();Activate();}));status.AutoSize=true;status.MaximumSize=new Size(350,0);status.Margin=new Padding(10,8,10,4);bottom.Controls.Add(status);desktop.Controls.Add(tabs);desktop.Controls.Add(banner);desktop.Controls.Add(bottom);DisplayLinks(new string[0]);return desktop;}
/// <summary>
/// Each address becomes an https link on port 8766. A previously selected link is kept if it is
/// still listed, otherwise the first is chosen. Items.Clear resets the selection, so setting
/// SelectedIndex always fires UpdateCode. With no links, UpdateCode is called directly to clear the
/// old image.
/// </summary>
void DisplayLinks(string[] ips){string previous=urls.SelectedItem as string;urls.Items.Clear();urls.Items.AddRange(ips.Select(ip=>"https://"+ip+":8766").ToArray());bool has=urls.Items.Count>0;qr.Visible=cert.Visible=copyLink.Visible=urls.Visible=has;scanHelp.Text=has?"امسح الرمز، أو انسخ الرابط لفتحه على هاتف متصل بالشبكة نفسها.":"فعّل اتصال الهاتف لعرض الرابط ورمز QR.";if(has)urls.SelectedIndex=(previous!=null&&urls.Items.Contains(previous))?urls.Items.IndexOf(previous):0;else UpdateCode();} 
/// <summary>
/// The previous image is disposed before any new one is made. phoneqr.py receives the link as an
/// argument, and its raw stdout bytes are read as an image. The decoded bitmap is copied so the
/// memory stream can be disposed while the picture stays valid. On failure the box stays empty and
/// the help text points to copying the link.
/// </summary>
void UpdateCode(){Image previous=qr.Image;qr.Image=null;if(previous!=null)previous.Dispose();if(urls.SelectedItem==null)return;var psi=new ProcessStartInfo(Path.Combine(root,"runtime","python.exe"),"\""+Path.Combine(root,"app","phoneqr.py")+"\" "+urls.SelectedItem);psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardOutput=true;try{using(Process p=Process.Start(psi))using(MemoryStream image=new MemoryStream()){p.StandardOutput.BaseStream.CopyTo(image);p.WaitForExit();image.Position=0;using(Bitmap source=new Bitmap(image))qr.Image=new Bitmap(source);}}catch(Exception){scanHelp.Text="تعذّر عرض الرمز. يمكنك نسخ رابط الهاتف.";}}
/// <summary>
/// Passed by reference to the credential prompt, so the field order and sequential Unicode layout
/// must stay as declared; `size` is filled from Marshal.SizeOf.
/// </summary>
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct PromptInfo{public int size;public IntPtr parent;public string message;public string caption;public IntPtr banner;}
}
