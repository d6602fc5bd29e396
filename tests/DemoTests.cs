/*
 * xUnit tests drive the demo through the form with simulation checked, through Session directly in
 * simulation, and through Session over an injected MockConnection. The last test checks Decoder
 * framing and parsing rules. Wait polls Snapshot until a predicate holds. Report stops a session,
 * waits until it is no longer Running, then reads report.txt from the snapshot's Folder, so the
 * report is read only after shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Aldaren.NmeaBridge;
using Xunit;

namespace Aldaren.NmeaDemo.Tests{
 public class DemoTests{
  /// <summary>
  /// Sessions started in the tests write their output folders under this temp directory.
  /// </summary>
  static readonly string Reports=Path.Combine(Path.GetTempPath(),"aldaren-demo-tests");
  static View Wait(Session session,Func<View,bool> predicate){
   // Polls every 20 ms for up to 15 s. On timeout, the exception carries the last state and every
   // event line.
   for(var watch=Stopwatch.StartNew();watch.ElapsedMilliseconds<15000;Thread.Sleep(20)){var v=session.Snapshot();if(predicate(v))return v;}
   var last=session.Snapshot();throw new Exception("Timed out in state "+last.State+":\n"+string.Join("\n",last.Events));
  }
  static string Report(Session session){session.Stop();return File.ReadAllText(Path.Combine(Wait(session,v=>!v.Running).Folder,"report.txt"));}
  [Fact] public void WindowRunsASimulation(){
   using(var form=new MainForm()){
    form.Show();
    Func<string,Control> find=name=>form.Controls.Find(name,true).Single();
    var rows=(ListView)find("rows");var status=(Label)find("status");
    // Application.DoEvents lets the form's timer and click handlers run on the test thread. A
    // stuck wait fails with the current status text as its message.
    Action<Func<bool>> pump=done=>{for(var watch=Stopwatch.StartNew();!done();Thread.Sleep(20)){Assert.True(watch.ElapsedMilliseconds<15000,status.Text);Application.DoEvents();}};
    ((CheckBox)find("simulation")).Checked=true;((Button)find("start")).PerformClick();
    pump(()=>rows.Items.Count>0&&status.Text.Contains("SIMULATION"));
    ((Button)find("stop")).PerformClick();
    pump(()=>find("start").Enabled&&!find("stop").Enabled);
    // Substring(8) drops the eight characters of "Folder: " to leave the path.
    Assert.True(File.Exists(Path.Combine(status.Text.Split('\n').Single(x=>x.StartsWith("Folder: ")).Substring(8),"report.txt")));
   }
  }
  [Fact] public void SimulationSession(){
   var session=new Session("COM3",115200,"NGT-1","",true);session.Start(Reports);
   // Twelve rows matches the four names times the three sources asserted below.
   var v=Wait(session,x=>x.Rows.Length==12);
   Assert.Equal(new[]{"Battery status","Vessel heading","Water depth","Wind"},v.Rows.Select(x=>x.Name).Distinct().OrderBy(x=>x));
   // Distinct keeps first-seen order, so this also checks that the sources appear as 20, 21, 22.
   Assert.Equal(new[]{20,21,22},v.Rows.Select(x=>x.Source).Distinct());
   Assert.Contains("SIMULATION - NOT HARDWARE EVIDENCE",Report(session));
   Assert.True(new FileInfo(Path.Combine(v.Folder,"messages.csv")).Length>100&&new FileInfo(Path.Combine(v.Folder,"raw-rx.bin")).Length>0);
  }
  [Fact] public void ReceiveAllIsTemporaryOverAnInjectedGateway(){
   // The mock's first argument is its starting mode, as the Mode assertions below show.
   var ngt=new MockConnection(1,14);var session=new Session("COM3",115200,"NGT-1","",false,ngt);session.Start(Reports);
   var v=Wait(session,x=>x.Identity.Contains("TEST FIRMWARE")&&x.Rows.Any(r=>r.Name=="Vessel heading"));
   Assert.Contains("Model: NGT-1 MOCK",v.Identity);
   // Receive-all moves the mock to mode 2. After Report stops the session, the mode must be back
   // to 1.
   session.RequestReceiveAll();Wait(session,x=>x.Events.Any(e=>e.Contains("Adapter operating mode=2")));Assert.Equal(2,ngt.Mode);
   var report=Report(session);
   Assert.Equal(1,ngt.Mode);Assert.Contains("restoration confirmed: True",report);Assert.Contains("TEST TRANSPORT - NOT HARDWARE EVIDENCE",report);
   // Mode 4 is no normal gateway mode, so the request is refused and nothing is sent.
   var ngx=new MockConnection(4,59);session=new Session("COM3",115200,"NGX-1","",false,ngx);session.Start(Reports);
   Wait(session,x=>x.Identity.Contains("NGX-1 MOCK"));session.RequestReceiveAll();
   Wait(session,x=>x.Events.Any(e=>e.Contains("Mode 4 is not normal binary gateway mode; no change made")));
   Assert.Contains("change requested: False",Report(session));Assert.Equal(4,ngx.Mode);
  }
  [Fact] public void DecodingRules(){
   var frames=new List<byte[]>();var decoder=new Decoder();decoder.Frame+=frames.Add;
   Action<byte[]> feed=bytes=>decoder.Feed(bytes,bytes.Length);
   // 0x10 in the payload is escaped on the wire and comes back whole.
   var payload=new byte[]{0x10,1,0x10,0x10,2};feed(Decoder.Encode(0x93,payload));
   // The delivered frame carries two bytes ahead of the payload, so bytes 2 to 6 must equal the
   // unescaped payload.
   Assert.Equal(payload,frames.Single().Skip(2).Take(5));
   // Overwriting byte 4 of a valid encoding breaks its checksum.
   var corrupt=Decoder.Encode(0x93,1,2,3);corrupt[4]=9;feed(corrupt);
   feed(Decoder.Wrap(new byte[]{0x93,5,1}));
   feed(new byte[]{0x10,0x02,0x93,0x10,0x55});
   // Each of the three bad inputs raises a different counter by one, and only the first input
   // reaches Frame.
   Assert.Equal(new long[]{1,1,1,1},new[]{decoder.ValidFrames,decoder.BadChecksum,decoder.BadLength,decoder.BadEscape});Assert.Single(frames);
   // A 0x93 message: priority, PGN in three bytes, destination, source, timestamp, length, data, checksum.
   Func<byte,byte,byte,byte,Message> read=(low,format,high,length)=>Decoder.ReadMessage(new byte[]{0x93,11,6,low,format,high,255,7,0,0,0,0,length,0});
   // Format byte 0xEA (234) is below 240, so the low byte is a destination and is dropped:
   // 0x00EA00 is 59904, not 59909.
   Assert.Equal(59904,read(0x05,0xEA,0,0).Pgn);
   // Format 0xF1 (241) is 240 or above, so the low byte stays: 0x01F112 is 65536 + 61696 + 18 =
   // 127250.
   Assert.Equal(127250,read(0x12,0xF1,1,0).Pgn);
   // A declared data length of 5 with no data bytes present yields null.
   Assert.Null(read(0x12,0xF1,1,5));
   // Byte 7 is shown as '?', and both 0 and 255 end the text early.
   Assert.Equal("A?B",PgnNames.Text(new byte[]{65,7,66,0,67},0,5));Assert.Equal("A",PgnNames.Text(new byte[]{65,255,66},0,3));
  }
 }
}
