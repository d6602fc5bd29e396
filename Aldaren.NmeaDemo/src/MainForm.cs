/*
 * A Windows Forms front end for one Session at a time. Start reads the port, baud, adapter, notes
 * and simulation inputs, builds a new Session and starts it. A 500 ms UI timer then redraws the
 * status text, the message table and the event log from each Snapshot. Button states follow the
 * snapshot's Running flag. Closing the window stops the session first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Aldaren.NmeaDemo{
static class Program{[STAThread]static void Main(){Application.EnableVisualStyles();Application.Run(new MainForm());}}
/// <summary>
/// Builds a Session from the inputs and shows its Snapshot every 500 ms.
/// </summary>
public sealed class MainForm:Form{
/// <summary>
/// The port box keeps the editable default style, so a port name that was not enumerated can be
/// typed. The baud box is a drop-down list, so int.Parse only ever sees one of its two entries.
/// </summary>
readonly ComboBox port=new ComboBox{Name="port"},baud=new ComboBox{Name="baud",DropDownStyle=ComboBoxStyle.DropDownList,Width=80},adapter=new ComboBox{Name="adapter",Width=80};
readonly TextBox notes=new TextBox{Name="notes",Width=160};
readonly CheckBox simulation=new CheckBox{Name="simulation",Text="Simulation",AutoSize=true};
readonly Button start=new Button{Name="start",Text="Start"},receiveAll=new Button{Name="receiveAll",Text="Receive all",Enabled=false},stop=new Button{Name="stop",Text="Stop",Enabled=false};
readonly Label status=new Label{Name="status",Dock=DockStyle.Top,Height=110};
readonly ListView rows=new ListView{Name="rows",View=System.Windows.Forms.View.Details,FullRowSelect=true,Dock=DockStyle.Fill};
readonly ListBox events=new ListBox{Name="events",Dock=DockStyle.Bottom,Height=160,HorizontalScrollbar=true};
readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=500};
Session session;
public MainForm(){
 Text="Aldaren NMEA2000 connection demo";Width=1000;Height=700;
 // Falls back to the text COM3 when the machine reports no serial ports.
 port.Items.AddRange(SerialPort.GetPortNames());port.Text=port.Items.Count>0?(string)port.Items[0]:"COM3";
 baud.Items.AddRange(new object[]{"115200","230400"});baud.SelectedIndex=0;
 adapter.Items.AddRange(new object[]{"NGT-1","NGX-1"});adapter.SelectedIndex=0;
 foreach(var c in new[]{"Source","PGN","Name","Count","Length","Last UTC","Latest hex"})rows.Columns.Add(c,c=="Latest hex"?300:c=="Name"?160:c=="Last UTC"?170:60);
 var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};
 top.Controls.AddRange(new Control[]{new Label{Text="Port",AutoSize=true},port,new Label{Text="Baud",AutoSize=true},baud,new Label{Text="Adapter",AutoSize=true},adapter,new Label{Text="Notes",AutoSize=true},notes,simulation,start,receiveAll,stop});
 // The Fill control is added first so that it is docked last, into the space the others leave.
 Controls.AddRange(new Control[]{rows,events,status,top});
 // Each click replaces any earlier session. ShowView then runs at once, so the buttons switch
 // without waiting for the next tick.
 start.Click+=(s,e)=>{session=new Session(port.Text.Trim(),int.Parse(baud.Text),adapter.Text,notes.Text,simulation.Checked);session.Start();ShowView(session.Snapshot());};
 // This button and Stop start disabled. Only ShowView enables them, when a snapshot reports
 // Running, and that needs a session to exist.
 receiveAll.Click+=(s,e)=>session.RequestReceiveAll();
 stop.Click+=(s,e)=>session.Stop();
 // Timer ticks run on the UI thread, so ShowView can touch controls directly. The null check
 // covers ticks before the first Start.
 timer.Tick+=(s,e)=>{if(session!=null)ShowView(session.Snapshot());};timer.Start();
}
void ShowView(View v){
 // Invariant culture keeps a dot as the decimal separator, for example 12.345 becomes "12.3".
 Func<double,string> f=x=>x.ToString("F1",CultureInfo.InvariantCulture);
 status.Text="State: "+v.State+"\nIdentity: "+v.Identity+"\nFolder: "+v.Folder+"\nBytes: "+v.Bytes+"; frames: "+v.Frames+"; messages: "+v.Messages+"; errors: "+v.Errors+"; dropped keys: "+v.DroppedKeys
  +"\nSeconds: "+f(v.Seconds)+"; since last message (-1=none): "+f(v.SecondsSinceMessage)+"; working set MB: "+f(v.WorkingMB)+"; managed heap MB: "+f(v.ManagedMB);
 // The table is rebuilt from scratch on every refresh. BeginUpdate and EndUpdate keep it from
 // repainting once per added row.
 rows.BeginUpdate();rows.Items.Clear();
 // The "o" format writes the round-trip form of the last-seen time.
 foreach(var r in v.Rows)rows.Items.Add(new ListViewItem(new[]{r.Source.ToString(),r.Pgn.ToString(),r.Name,r.Count.ToString(),r.Length.ToString(),r.Seen.ToString("o"),r.Hex}));
 rows.EndUpdate();
 // The log is replaced only when its lines differ, so an unchanged log keeps its scroll position.
 // After a change it scrolls to the newest line.
 if(!events.Items.Cast<string>().SequenceEqual(v.Events)){events.BeginUpdate();events.Items.Clear();events.Items.AddRange(v.Events);events.TopIndex=Math.Max(0,events.Items.Count-1);events.EndUpdate();}
 start.Enabled=!v.Running;receiveAll.Enabled=stop.Enabled=v.Running;
}
/// <summary>
/// Stops a running session and waits up to 5 s, so the original gateway mode is restored and the
/// last report is written before the process ends.
/// </summary>
protected override void OnFormClosing(FormClosingEventArgs e){
 // Polls every 50 ms until Running goes false or 5000 ms pass. This blocks the UI thread, and the
 // form closes either way.
 if(session!=null){session.Stop();var wait=Stopwatch.StartNew();while(session.Snapshot().Running&&wait.ElapsedMilliseconds<5000)Thread.Sleep(50);}
 base.OnFormClosing(e);
}
}
}
