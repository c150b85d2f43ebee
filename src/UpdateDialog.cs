/*
 * Shows update notes and runs a two-click flow: the first click downloads the package on a worker
 * thread, and the next re-checks it, starts it with msiexec and exits the process. The file field
 * keeps the package path between clicks. The busy and installerStarted flags let the closing
 * handlers block closing during an operation and delete a package that was never started.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Feijian {
 internal sealed class UpdateDialog:Form {
  private readonly UpdateInfo info;
  private readonly Button action;
  private readonly Label status;
  private readonly ProgressBar progress;
  private string file;
  private bool busy,installerStarted;
  internal UpdateDialog(UpdateInfo value){
   info=value;Text="飞笺更新";ClientSize=new Size(470,260);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
   TextBox notes=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Left=15,Top=42,Width=440,Height=110,Text=info.notes};
   Label name=new Label{Left=15,Top=15,Width=440,Text="发现新版本 "+info.version+"（当前 "+Updates.CurrentVersion+"）"};
   status=new Label();status.SetBounds(15,160,440,25);progress=new ProgressBar();progress.SetBounds(15,190,300,20);action=new Button();action.SetBounds(325,185,130,30);action.Text="下载更新";
   // Cleanup errors are swallowed. Directory.Delete is not recursive, so the folder stays if
   // anything else is left in it.
   Controls.AddRange(new Control[]{name,notes,status,progress,action});action.Click+=async delegate{await Execute();};FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy&&!installerStarted)e.Cancel=true;};FormClosed+=delegate{if(!installerStarted&&file!=null){try{File.Delete(file);Directory.Delete(Path.GetDirectoryName(file));}catch{}}};
  }
  private async Task Execute(){
   if(busy)return;busy=true;action.Enabled=false;
   try{
    // Progress<int> is created on the UI thread, so reports from the download thread update the
    // bar there. Returning leaves file set, so the next click verifies and installs.
    if(file==null){status.Text="正在下载并校验…";var p=new Progress<int>(n=>progress.Value=n);file=await Task.Run(()=>Updates.Download(info,n=>((IProgress<int>)p).Report(n)));status.Text="校验完成，请确认启动安装。";action.Text="启动安装";return;}
    bool ok=await Task.Run(()=>Updates.VerifyFile(file,info));
    // A failed check throws the package away and clears file, so the next click downloads it
    // again.
    if(!ok){try{File.Delete(file);Directory.Delete(Path.GetDirectoryName(file));}catch{}file=null;action.Text="重新下载";status.Text="更新失败：安装包已变化，请重新下载。";return;}
    ProcessStartInfo startInfo=new ProcessStartInfo();startInfo.FileName=Path.Combine(Environment.SystemDirectory,"msiexec.exe");startInfo.Arguments="/i \""+file+"\"";startInfo.UseShellExecute=true;Process.Start(startInfo);installerStarted=true;Environment.Exit(0);
   }catch(Exception e){status.Text="更新失败："+e.Message;if(file==null)action.Text="重试下载";}
   finally{busy=false;action.Enabled=true;}
  }
 }
}
