/*
 * Builds a Windows Forms window that writes an embedded firmware package to a board over a chosen
 * serial port, using an embedded esptool run as a child process. RefreshPorts fills the port list
 * by pairing serial port names with device names from WMI, and the install button is enabled only
 * when a port is selected and both check boxes are ticked. InstallAsync extracts every embedded
 * resource into a fresh temp folder and checks each file's minimum size. It then runs the tool
 * three times in order (connect check, full erase, write) and stops at the first nonzero exit
 * code. The busy flag and the workDirectory field are shared by the install run, the tool
 * launcher, cleanup and the close guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LANTETIA.PrimaUpdater {
 internal sealed class MainForm : Form {
  /// <summary>
  /// The version string appears in the window title, button text, dialogs and the manual's file
  /// name, so the PDF shipped beside the executable must carry the same version.
  /// </summary>
  const string ReleaseVersion="2.0.25";
  ComboBox ports; Button refreshButton, flashButton, manualButton, supportButton;
  /// <summary>
  /// workDirectory holds the temp folder of the current install run and is null between runs. busy
  /// is true only while InstallAsync is running and gates both the install button and closing the
  /// window.
  /// </summary>
  CheckBox safetyCheck,resetCheck; Label status; ProgressBar progress; TextBox log; string workDirectory; bool busy;
  /// <summary>
  /// All controls are created here in code, and the install button starts disabled until
  /// UpdateFlashButton decides otherwise.
  /// </summary>
  public MainForm(){
   Text="LANTETIA Prima Updater "+ReleaseVersion; ClientSize=new Size(760,650); MinimumSize=new Size(720,600); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",9F); BackColor=Color.FromArgb(245,247,250); FormClosing+=OnFormClosing;
   var title=new Label{Text="LANTETIA Prima Firmware Updater",Font=new Font("Segoe UI Semibold",20F),ForeColor=Color.FromArgb(24,48,72),AutoSize=true,Location=new Point(26,20)}; Controls.Add(title);
   var subtitle=new Label{Text="Factory firmware "+ReleaseVersion+"  |  Offline USB update",AutoSize=true,ForeColor=Color.FromArgb(75,90,105),Location=new Point(30,63)}; Controls.Add(subtitle);
   var warning=new Panel{BackColor=Color.FromArgb(255,244,214),BorderStyle=BorderStyle.FixedSingle,Location=new Point(30,94),Size=new Size(700,126),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; Controls.Add(warning);
   var warningText=new Label{Text="Before updating\r\nDisconnect DCC and the external 5 V supply. Power the Prima by USB only.\r\nThis is a complete factory flash: all saved settings and Wi-Fi details will be erased.",AutoSize=false,Size=new Size(664,72),Location=new Point(15,10),Font=new Font("Segoe UI Semibold",10F),ForeColor=Color.FromArgb(95,58,8)}; warning.Controls.Add(warningText);
   // Each of the two check boxes and the port list re-evaluates the install button whenever it
   // changes.
   safetyCheck=new CheckBox{Text="I have disconnected DCC and external 5 V power; USB is the only power source.",AutoSize=true,Location=new Point(17,86)}; safetyCheck.CheckedChanged+=(_,__)=>UpdateFlashButton(); warning.Controls.Add(safetyCheck);
   var selectLabel=new Label{Text="Prima USB connection",AutoSize=true,Font=new Font("Segoe UI Semibold",10F),Location=new Point(30,242)}; Controls.Add(selectLabel);
   ports=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(30,268),Size=new Size(570,28),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; ports.SelectedIndexChanged+=(_,__)=>UpdateFlashButton(); Controls.Add(ports);
   refreshButton=new Button{Text="Refresh",Location=new Point(612,267),Size=new Size(118,30),Anchor=AnchorStyles.Top|AnchorStyles.Right}; refreshButton.Click+=(_,__)=>RefreshPorts(); Controls.Add(refreshButton);
   resetCheck=new CheckBox{Text="I understand this update erases the existing configuration and restores factory defaults.",AutoSize=true,Location=new Point(33,312)}; resetCheck.CheckedChanged+=(_,__)=>UpdateFlashButton(); Controls.Add(resetCheck);
   // The async lambda lets the awaits inside InstallAsync return control to the UI thread, so the
   // window keeps painting and logging while the tool runs.
   flashButton=new Button{Text="Install firmware "+ReleaseVersion,Font=new Font("Segoe UI Semibold",11F),BackColor=Color.FromArgb(20,105,170),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Location=new Point(30,349),Size=new Size(270,43),Enabled=false}; flashButton.FlatAppearance.BorderSize=0; flashButton.Click+=async(_,__)=>await InstallAsync(); Controls.Add(flashButton);
   manualButton=new Button{Text="Open manual",Location=new Point(310,355),Size=new Size(110,32)}; manualButton.Click+=(_,__)=>OpenManual(); Controls.Add(manualButton);
   supportButton=new Button{Text="Support",Location=new Point(430,355),Size=new Size(96,32)}; supportButton.Click+=(_,__)=>OpenUrl("https://vendor.example/contact/"); Controls.Add(supportButton);
   status=new Label{Text="Connect the Prima by USB, then select its COM port.",AutoSize=false,Location=new Point(30,410),Size=new Size(700,22),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; Controls.Add(status);
   progress=new ProgressBar{Location=new Point(30,437),Size=new Size(700,19),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; Controls.Add(progress);
   log=new TextBox{Location=new Point(30,470),Size=new Size(700,150),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Font=new Font("Consolas",8.5F),BackColor=Color.White}; Controls.Add(log);
   // Ports are listed once the form is first shown, not during construction.
   Shown+=(_,__)=>RefreshPorts(); }

  /// <summary>
  /// The previous selection is captured before the list is cleared so that Refresh can restore it.
  /// Keys ignore case, so "com3" and "COM3" match.
  /// </summary>
  void RefreshPorts(){ var previous=ports.SelectedItem is PortChoice p?p.Port:null; ports.Items.Clear(); var details=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   // Takes the text between the last "(COM" and the last ")" as the port. For example, "USB Serial
   // Device (COM5)" maps COM5 to the full name. Any WMI failure is swallowed, and the list then
   // falls back to bare port names.
   try{ using(var s=new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'")) foreach(ManagementObject mo in s.Get()){ var n=Convert.ToString(mo["Name"]); int i=n.LastIndexOf("(COM",StringComparison.OrdinalIgnoreCase), j=n.LastIndexOf(')'); if(i>=0&&j>i){var port=n.Substring(i+1,j-i-1);details[port]=n;}}}catch{}
   // Only ports reported by SerialPort are listed, sorted numerically, and the WMI name is used as
   // the label when one exists.
   foreach(var port in SerialPort.GetPortNames().OrderBy(PortNumber)){ string label; details.TryGetValue(port,out label); if(string.IsNullOrWhiteSpace(label))label=port; ports.Items.Add(new PortChoice(port,label));}
   if(ports.Items.Count==0){status.Text="No serial port found. Connect the Prima USB cable, then click Refresh.";UpdateFlashButton();return;}
   // A matching previous port sets the index, but a label that looks like a USB serial adapter
   // overrides it. Because the loop keeps going, the last matching item wins. With no match, index
   // 0 is selected.
   int found=0; for(int i=0;i<ports.Items.Count;i++){var c=(PortChoice)ports.Items[i]; if(string.Equals(c.Port,previous,StringComparison.OrdinalIgnoreCase))found=i; if(LooksLikeEspAdapter(c.Label))found=i;}
   ports.SelectedIndex=found; status.Text="Ready. Confirm both safety boxes before installing."; UpdateFlashButton(); }
  /// <summary>
  /// Skips leading non-digits and parses the rest. For example, "COM12" gives 12, so it sorts after
  /// "COM3". A name with no digits, or with digits followed by text, gives int.MaxValue and sorts
  /// last.
  /// </summary>
  static int PortNumber(string port){int n; return int.TryParse(new string(port.SkipWhile(c=>!char.IsDigit(c)).ToArray()),out n)?n:int.MaxValue;}
  /// <summary>
  /// Matching is a case-insensitive substring test on the label. A null label is treated as empty
  /// and never matches.
  /// </summary>
  static bool LooksLikeEspAdapter(string text){string t=(text??"").ToLowerInvariant(); return t.Contains("cp210")||t.Contains("ch340")||t.Contains("ch910")||t.Contains("usb serial")||t.Contains("silicon labs")||t.Contains("espressif");}

  /// <summary>
  /// All four conditions must hold, so SetBusy(true) alone is enough to disable the button during a
  /// run.
  /// </summary>
  void UpdateFlashButton(){flashButton.Enabled=!busy&&ports.SelectedItem!=null&&safetyCheck.Checked&&resetCheck.Checked;}
  /// <summary>
  /// The confirmation dialog defaults to Cancel (Button2), so pressing Enter does not start the
  /// flash.
  /// </summary>
  async Task InstallAsync(){ var choice=ports.SelectedItem as PortChoice; if(choice==null)return; DialogResult confirm=MessageBox.Show("Install firmware "+ReleaseVersion+" on "+choice.Port+"?\r\n\r\nThis will erase the complete ESP32 flash, including all existing Prima settings. Do not disconnect USB until the updater reports success.","Confirm complete factory flash",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2); if(confirm!=DialogResult.OK)return;
   SetBusy(true); log.Clear(); AppendLog("LANTETIA Prima factory updater "+ReleaseVersion); AppendLog("Target: "+choice.Port); AppendLog("No network settings on this computer will be changed.");
   try{
    // A new GUID-named folder per run keeps runs apart. Extraction and size checks happen before
    // the board is touched, so a broken package fails without any erase.
    workDirectory=Path.Combine(Path.GetTempPath(),"LANTETIA-Prima-Updater-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(workDirectory); SetStage("Preparing verified firmware package...",5); ExtractResources(workDirectory); VerifyResources(workDirectory);
    // The first call only reads the chip ID. A nonzero exit here means the board never answered,
    // and nothing has been changed yet.
    SetStage("Checking the ESP32 connection...",12); int connect=await RunToolAsync("esptool.exe","--chip esp32 --port "+Quote(choice.Port)+" --baud 115200 chip_id"); if(connect!=0)throw new InvalidOperationException("The ESP32 did not respond. Check the selected COM port and USB cable, then try again.");
    // The erase runs only after a successful connect check, and a failure stops the sequence
    // before anything is written.
    SetStage("Erasing the complete flash...",25); int erase=await RunToolAsync("esptool.exe","--chip esp32 --port "+Quote(choice.Port)+" --baud 115200 --before default_reset --after hard_reset erase_flash"); if(erase!=0)throw new InvalidOperationException("The ESP32 flash could not be erased. Nothing further was written.");
    SetStage("Installing firmware and web interface...",45);
    // Arguments are address and file pairs for a single write call. All paths point into
    // workDirectory and are quoted because the temp path can contain spaces.
    string arguments="--chip esp32 --port "+Quote(choice.Port)+" --baud 115200 --before default_reset --after hard_reset write_flash --compress --flash_mode dio --flash_freq 80m --flash_size detect "
     +"0x1000 "+Quote(Path.Combine(workDirectory,"bootloader.bin"))+" 0x8000 "+Quote(Path.Combine(workDirectory,"partitions.bin"))+" 0xe000 "+Quote(Path.Combine(workDirectory,"boot_app0.bin"))
     +" 0x10000 "+Quote(Path.Combine(workDirectory,"firmware.bin"))+" 0x290000 "+Quote(Path.Combine(workDirectory,"littlefs.bin"));
    // A nonzero exit code raises an exception, and its message becomes the dialog text in the
    // catch block.
    int write=await RunToolAsync("esptool.exe",arguments); if(write!=0)throw new InvalidOperationException("Firmware installation failed. Keep the board connected and run the updater again.");
    SetStage("Firmware "+ReleaseVersion+" installed successfully.",100); AppendLog("SUCCESS: factory firmware and web interface installed and verified."); SystemSounds.Asterisk.Play(); MessageBox.Show("LANTETIA Prima firmware "+ReleaseVersion+" was installed successfully.\r\n\r\nYou can now disconnect USB and reconnect the Prima normally. The unit is at factory defaults and must be configured again.","Update complete",MessageBoxButtons.OK,MessageBoxIcon.Information);
   }catch(Exception ex){ status.Text="Update failed — see the log below."; AppendLog("ERROR: "+ex.Message); progress.Value=0; SystemSounds.Hand.Play(); MessageBox.Show(ex.Message+"\r\n\r\nDo not reconnect DCC power if the update was interrupted. Run this updater again using USB power only.","Update failed",MessageBoxButtons.OK,MessageBoxIcon.Error); }
   finally{ Cleanup(); SetBusy(false); }
  }
  /// <summary>
  /// Every input except the install button is disabled directly. The install button follows busy
  /// through UpdateFlashButton.
  /// </summary>
  void SetBusy(bool value){busy=value; ports.Enabled=!value; refreshButton.Enabled=!value; safetyCheck.Enabled=!value; resetCheck.Enabled=!value; manualButton.Enabled=!value; supportButton.Enabled=!value; UpdateFlashButton();}
  /// <summary>
  /// The percent is clamped to the bar's range, so 120 becomes 100 and -5 becomes 0 with the
  /// default 0–100 range. Each stage is logged after a blank line.
  /// </summary>
  void SetStage(string message,int percent){status.Text=message; progress.Value=Math.Max(progress.Minimum,Math.Min(progress.Maximum,percent)); AppendLog(""); AppendLog("== "+message);}
  /// <summary>
  /// Resolves the executable inside workDirectory, so it must be called only after ExtractResources
  /// has run in this install.
  /// </summary>
  async Task<int> RunToolAsync(string executable,string arguments){
   string path=Path.Combine(workDirectory,executable); AppendLog("> "+executable+" "+HidePaths(arguments));
   var startInfo=new ProcessStartInfo{FileName=path,Arguments=arguments,WorkingDirectory=workDirectory,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   var process=new Process{StartInfo=startInfo,EnableRaisingEvents=true};
   // The stdout and stderr lines arrive on background threads, so they go through AppendLogSafe. A
   // null Data marks the end of a stream and is not logged.
   DataReceivedEventHandler toLog=(_,e)=>{if(e.Data!=null)AppendLogSafe(e.Data);}; process.OutputDataReceived+=toLog; process.ErrorDataReceived+=toLog;
   // The Exited event completes the task with the exit code, which lets the caller await the
   // process without blocking the UI thread. This event fires only because EnableRaisingEvents is
   // set.
   var completion=new TaskCompletionSource<int>(); process.Exited+=delegate{try{completion.TrySetResult(process.ExitCode);}catch(Exception ex){completion.TrySetException(ex);}};
   // The parameterless WaitForExit after the await also waits for redirected output to be fully
   // read, so trailing tool lines reach the log before the result is returned.
   try{if(!process.Start())throw new InvalidOperationException("Could not start "+executable+".");process.BeginOutputReadLine();process.BeginErrorReadLine();int code=await completion.Task;process.WaitForExit();return code;}finally{process.Dispose();}
  }
  /// <summary>
  /// Output can arrive after the form is closed, so logging stops once it is disposed. BeginInvoke
  /// queues the text to the UI thread without waiting.
  /// </summary>
  void AppendLogSafe(string text){ if(IsDisposed)return; if(InvokeRequired)BeginInvoke(new Action<string>(AppendLog),text); else AppendLog(text); }
  /// <summary>
  /// A newline goes before every entry except the first, and the caret is moved to the end so the
  /// box scrolls to the latest line.
  /// </summary>
  void AppendLog(string text){ if(log.TextLength>0)log.AppendText(Environment.NewLine); log.AppendText(text); log.SelectionStart=log.TextLength; log.ScrollToCaret(); }
  /// <summary>
  /// GetTempPath ends with a backslash, so the replacement keeps the separator. For example,
  /// "...\Temp\LANTETIA-..." becomes "%TEMP%\LANTETIA-...". This affects only the logged text, not
  /// the real arguments.
  /// </summary>
  static string HidePaths(string args){ return args.Replace(Path.GetTempPath(),"%TEMP%\\"); }
  /// <summary>
  /// Wraps the value in double quotes and escapes embedded quotes with a backslash. For example,
  /// COM3 becomes "COM3".
  /// </summary>
  static string Quote(string value){return "\""+value.Replace("\"","\\\"")+"\"";}
  /// <summary>
  /// The fixed file names written here are the same ones that VerifyResources checks and the write
  /// arguments reference.
  /// </summary>
  static void ExtractResources(string directory){
   Extract("Prima.Esptool",Path.Combine(directory,"esptool.exe"));
   Extract("Prima.Bootloader",Path.Combine(directory,"bootloader.bin"));
   Extract("Prima.Partitions",Path.Combine(directory,"partitions.bin"));
   Extract("Prima.BootApp",Path.Combine(directory,"boot_app0.bin"));
   Extract("Prima.Firmware",Path.Combine(directory,"firmware.bin"));
   Extract("Prima.LittleFs",Path.Combine(directory,"littlefs.bin"));
  }
  /// <summary>
  /// A missing resource stops the run with a named error. An existing destination file is
  /// overwritten by File.Create.
  /// </summary>
  static void Extract(string resource,string destination){ Assembly asm=Assembly.GetExecutingAssembly(); using(Stream input=asm.GetManifestResourceStream(resource)){ if(input==null)throw new InvalidOperationException("Updater resource is missing: "+resource); using(FileStream output=File.Create(destination))input.CopyTo(output);} }
  /// <summary>
  /// Each file must exist and reach its minimum byte count. This catches empty or truncated
  /// resources, not wrong content.
  /// </summary>
  static void VerifyResources(string directory){ RequireFile(directory,"esptool.exe",1000000); RequireFile(directory,"bootloader.bin",1000); RequireFile(directory,"partitions.bin",1000); RequireFile(directory,"boot_app0.bin",1000); RequireFile(directory,"firmware.bin",100000); RequireFile(directory,"littlefs.bin",100000); }
  static void RequireFile(string directory,string name,long minimumLength){ FileInfo info=new FileInfo(Path.Combine(directory,name)); if(!info.Exists||info.Length<minimumLength)throw new InvalidOperationException("The embedded "+name+" image is invalid."); }
  /// <summary>
  /// The manual is looked for next to the executable, and the shell opens it with the default PDF
  /// handler.
  /// </summary>
  void OpenManual(){ string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"LANTETIA-Prima-Complete-Manual-"+ReleaseVersion+".pdf"); if(File.Exists(path))Process.Start(new ProcessStartInfo(path){UseShellExecute=true}); else MessageBox.Show("The manual was not found beside the updater. It is included in the complete updater ZIP package.","Manual",MessageBoxButtons.OK,MessageBoxIcon.Information); }
  /// <summary>
  /// If the shell cannot open the link, the address is shown in a message box instead.
  /// </summary>
  static void OpenUrl(string url){ try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch{MessageBox.Show(url,"LANTETIA support",MessageBoxButtons.OK,MessageBoxIcon.Information);} }
  /// <summary>
  /// Delete errors are ignored so cleanup never hides the outcome of the update. The field is reset
  /// to null only when the folder existed.
  /// </summary>
  void Cleanup(){ if(string.IsNullOrWhiteSpace(workDirectory)||!Directory.Exists(workDirectory))return; try{Directory.Delete(workDirectory,true);}catch{} workDirectory=null; }
  /// <summary>
  /// Closing is refused while busy, because interrupting the erase or write could leave the board
  /// without working firmware.
  /// </summary>
  void OnFormClosing(object sender,FormClosingEventArgs e){ if(!busy)return; e.Cancel=true; MessageBox.Show("The updater cannot be closed while the ESP32 flash is being written.","Update in progress",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
  /// <summary>
  /// Runs without the window. It extracts and size-checks the payload in its own temp folder, then
  /// prints each file's name, length and lowercase SHA-256 hex. It returns 0 on success or 1 on any
  /// exception, and always tries to delete the folder.
  /// </summary>
  public static int SelfTest(){ string directory=Path.Combine(Path.GetTempPath(),"LANTETIA-Prima-SelfTest-"+Guid.NewGuid().ToString("N")); try{Directory.CreateDirectory(directory);ExtractResources(directory);VerifyResources(directory);foreach(string f in Directory.GetFiles(directory).OrderBy(Path.GetFileName)){using(SHA256 sha=SHA256.Create())using(FileStream s=File.OpenRead(f))Console.WriteLine(Path.GetFileName(f)+"  "+s.Length+" bytes  "+BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant());}Console.WriteLine("SELF-TEST PASSED: embedded updater payload is complete.");return 0;}catch(Exception ex){Console.Error.WriteLine("SELF-TEST FAILED: "+ex.Message);return 1;}finally{try{if(Directory.Exists(directory))Directory.Delete(directory,true);}catch{}}}
 }
}
