using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Aldaren.NmeaDemo.Tests{
 /// <summary>
 /// Runs the bridge exe as a host program does: lines in on standard input, lines out on standard output.
 /// </summary>
 sealed class Host:IDisposable{
  public static readonly string Bridge=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"AldarenNmeaBridge.exe");
  public readonly Process Process;public readonly List<string> Lines=new List<string>();
  public Host(string file,string args,string directory=null){
   Process=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,WorkingDirectory=directory??Environment.CurrentDirectory});
   Process.OutputDataReceived+=(s,e)=>{if(e.Data!=null)lock(Lines)Lines.Add(e.Data);};Process.BeginOutputReadLine();
  }
  public int WaitFor(string prefix){
   for(var watch=Stopwatch.StartNew();watch.ElapsedMilliseconds<20000;Thread.Sleep(20))lock(Lines){int i=Lines.FindIndex(x=>x.StartsWith(prefix));if(i>=0)return i;}
   lock(Lines)throw new Exception("No "+prefix+" in:\n"+string.Join("\n",Lines));
  }
  public void Send(string line){Process.StandardInput.WriteLine(line);Process.StandardInput.Flush();}
  public void Dispose(){if(!Process.HasExited)Process.Kill();Process.Dispose();}
 }
 public class BridgeJobTests{
  /// <summary>
  /// The host's session with an NGT profile: mode 1 is switched to 2, a message arrives, a transmit is
  /// sent, a bad command is refused and STOP restores mode 1.
  /// </summary>
  static void Converse(Host h){
   h.WaitFor("READY|115200|14|1|2");h.WaitFor("RX|127250|");
   h.Send("TX|59904|255|6|00EE00");h.WaitFor("SENT|59904");
   h.Send("TX|59904");h.WaitFor("ERROR|");
   h.Send("STOP");Assert.True(h.WaitFor("RESTORED|1")<h.WaitFor("CLOSED"));
   Assert.True(h.Process.WaitForExit(10000));Assert.Equal(0,h.Process.ExitCode);
  }
  [Fact] public void SelfTestPasses(){
   using(var h=new Host(Host.Bridge,"--self-test")){h.WaitFor("PASS: ");Assert.True(h.Process.WaitForExit(30000));Assert.Equal(0,h.Process.ExitCode);}
  }
  [Fact] public void MockGatewaySession(){using(var h=new Host(Host.Bridge,"--mock NGT"))Converse(h);}
  [Fact] public void ConnectThroughGatewayStandIn(){
   string root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..",".."));
   string directory=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
   using(var h=new Host(Path.Combine(root,"stubs","gateway","run"),"COM7 NGT mono \""+Host.Bridge+"\" --connect COM7",directory)){
    // The stand-in sends bus traffic four times a second, so 1.5 s after READY several messages are in.
    h.WaitFor("READY|");Thread.Sleep(1500);lock(h.Lines)Assert.True(h.Lines.Count(x=>x.StartsWith("RX|"))>=3);
    Converse(h);
   }
  }
  [Fact] public void ListAndUsage(){
   using(var h=new Host(Host.Bridge,"--list")){Assert.True(h.Process.WaitForExit(20000));Assert.Equal(0,h.Process.ExitCode);}
   using(var h=new Host(Host.Bridge,"")){h.WaitFor("FAIL|");Assert.True(h.Process.WaitForExit(20000));Assert.Equal(2,h.Process.ExitCode);}
  }
 }
}
