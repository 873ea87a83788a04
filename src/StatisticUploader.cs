/*
 * Shows a small window that reads a locally saved match page and sends it to an FTP server on a
 * timer, logging each step in a text box. The constructor loads the file, shows the two team
 * names, builds the upload file name from them and tries to pick the league from the page. Picking
 * a league unlocks Start. Start runs one upload at once and then one every 15 seconds on worker
 * threads. Each upload sends the page to the league's live folder and then a small PHP result file
 * to its result folder. Worker threads reach the controls, and the shared input and name fields,
 * only through Invoke.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace StatisticUploader
{
  /// <summary>
  /// The window and the whole upload workflow, from reading the file to the FTP transfers and the
  /// log.
  /// </summary>
  public class StatisticUploader : System.Windows.Forms.Form
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button btnStop;
    private System.Windows.Forms.Button btnStart;
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.Timer timer2;
    private System.Windows.Forms.TextBox txtLog;
    private System.Windows.Forms.ComboBox comboBox1;
    private System.Windows.Forms.Label label1;
    
    /// <summary>
    /// The upload file name built by getFileName, for example "crvena_zvezda_fmp.php".
    /// </summary>
    private string name = "";    
    /// <summary>
    /// The last text read by readFile. Every parser below splits this string again.
    /// </summary>
    private string input = "";
    private string message1 = "";
    private string message2 = "";
    
    // LOKALNA PUTANJA DO DATOTEKE ZA UPLOAD (OBICNO C://LIVE//DATA.HTM)
    private string dataPath = "c://live//data.htm";
    
    /// <summary>
    /// The FTP credentials are read once from the application-scoped settings when the form is
    /// built.
    /// </summary>
    private string userName = Properties.Settings.Default.userName;
    private string password = Properties.Settings.Default.password;
    // Held by the running upload, as uploads share input and name.
    private object uploading = new object();

    /// <summary>
    /// Both arrays run parallel to the combo box items, so the selected index picks the folder.
    /// Index 8 is the last item, "Other competition ...".
    /// </summary>
    private string[] livePath = new string[9];
    private string[] resultPath = new string[9];

    // KONSTRUKTOR
    public StatisticUploader()
    {
      InitializeComponent();

      // Parsing runs only when the file holds the completion marker. Otherwise the combo box stays
      // disabled, and Start, which only a league selection enables, can never be pressed.
      if (this.readFile())
      {
        this.comboBox1.Enabled = true;
        this.initParams();
        // getFileName may set the league itself. That fires the selection handler, which enables
        // Start and locks the combo box.
        this.showTeams();
        this.getFileName();
      }
    }

    // INICIJALIZACIJA PUTANJI FTP SERVERA
    private void initParams()
    {
      livePath[0] = "ftp://scores.example/ukkls/live/";
      resultPath[0] = "ftp://scores.example/ukkls/result/";
      livePath[1] = "ftp://scores.example/1zls/live/";
      resultPath[1] = "ftp://scores.example/1zls/result/";
      livePath[2] = "ftp://scores.example/2mls/live/";
      resultPath[2] = "ftp://scores.example/2mls/result/";
      livePath[3] = "ftp://scores.example/2zls/live/";
      resultPath[3] = "ftp://scores.example/2zls/result/";
      livePath[4] = "ftp://scores.example/1mrlc/live/";
      resultPath[4] = "ftp://scores.example/1mrlc/result/";
      livePath[5] = "ftp://scores.example/jls/live/";
      resultPath[5] = "ftp://scores.example/jls/result/";
      livePath[6] = "ftp://scores.example/kls/live/";
      resultPath[6] = "ftp://scores.example/kls/result/";      
      livePath[7] = "ftp://scores.example/zkls/live/";
      resultPath[7] = "ftp://scores.example/zkls/result/";      
      livePath[8] = "ftp://scores.example/live/";
      resultPath[8] = "ftp://scores.example/result/";
    }

    // UCITAVANJE CITAVOG SADRZAJA DATOTEKE
    private bool readFile()
    {
      try
      {
        // Takes a fresh copy of the whole file on every call, so the page can keep changing
        // between uploads.
        StreamReader myFile = File.OpenText(dataPath);
        input = myFile.ReadToEnd();
        myFile.Close();
        if (input.Contains("parent.pageOK = true;</script>"))
          return true;
        else
        {
          // A file without the marker is only logged while an upload session runs, because Stop is
          // enabled only then. Before that, the throw falls into the general catch and is logged
          // as a wrong format.
          if (this.btnStop.Enabled)
            this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Incomplete data in file \r\n");
          else
            throw new Exception();
        }
      }
      catch (DirectoryNotFoundException)
      {
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Directory C:\\live\\ doesn't exist \r\n");
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Can't send statistics !!! \r\n");	
      }
      catch (FileNotFoundException)
      {
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] File data.htm in directory C:\\live\\ doesn't exist \r\n");
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Can't send statistics !!! \r\n");	
      }
      catch
      {
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Wrong file format \r\n");
        this.txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] Can't send statistics !!! \r\n");	
      }
      return false;
    }

    private void showTeams()
    {
      string team1 = "";
      string team2 = "";
      // Takes the text after the first "<DIV id=d>" up to the next semicolon: "<DIV
      // id=d>Partizan;7;..." gives "Partizan". If the marker is missing, index [1] throws.
      team1 = Regex.Split(Regex.Split(input, @"<DIV id=d>")[1], @";")[0];
      team2 = Regex.Split(Regex.Split(input, @"<DIV id=g>")[1], @";")[0];
      this.txtLog.AppendText("\r\n[" + DateTime.Now.ToString("HH:mm:ss") +"] "+team1+" : "+team2+"\r\n");
    }

    // ENKODIRANJE STRINGOVA U ODGOVARAJUCU FORMU
    private string encode(string t)
    {
      // Turns a team name into a file-name part. Spaces and punctuation become "_", and Serbian
      // letters become ASCII, so "Čačak 1950" becomes "cacak_1950".
      StringBuilder text = new StringBuilder(t);
      text.Replace("'", "_");
      text.Replace('"', '_');
      text.Replace(' ', '_');
      text.Replace('-', '_');
      text.Replace('.', '_');
      text.Replace(':', '_');
      text.Replace('/', '_');
      text.Replace('(', '_');
      text.Replace(')', '_');
      text.Replace('[', '_');
      text.Replace(']', '_');
      text.Replace('*', '_');
      text.Replace("Č", "c");
      text.Replace("č", "c");
      text.Replace("Ć", "c");
      text.Replace("ć", "c");
      text.Replace("Š", "s");
      text.Replace("š", "s");
      text.Replace("Ž", "z");
      text.Replace("ž", "z");
      // Đ becomes two letters, so the result can be longer than the input.
      text.Replace("Đ", "dj");
      text.Replace("đ", "dj");
      return text.ToString();
    }

    // GENERISANJE IMENA DATOTEKE (PHP FAJLA) KOJA SE SALJE NA LIVE SERVER
    private void getFileName()
    {
      string fileName = "";
      string team1 = "";
      string team2 = "";

      team1 = Regex.Split(Regex.Split(input, @"<DIV id=d>")[1], @";")[0];
      // The two team parts are joined with "_": "Crvena zvezda" and "FMP" give
      // "crvena_zvezda_fmp.php" after ToLower.
      fileName = fileName + encode(team1) + "_";
      team2 = Regex.Split(Regex.Split(input, @"<DIV id=g>")[1], @";")[0];
      fileName += encode(team2);
      fileName += ".php";
      fileName = fileName.ToLower();
     
      // Matches the competition field after "<DIV id=ut>" exactly. An unknown name leaves the
      // current selection alone, so the user must pick it, and setting an index that is already
      // selected fires no change event.
      switch (Regex.Split(Regex.Split(input, @"<DIV id=ut>")[1], @";")[0])
      {
        case "KOSARKASKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 0; break;
        case "1. ZENSKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 1; break;
        case "2. MUSKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 2; break;
        case "2. ZENSKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 3; break;
        case "1. MRL - CENTAR": this.comboBox1.SelectedIndex = 4; break;
        case "JUNIORSKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 5; break;
        case "KADETSKA LIGA SRBIJE": this.comboBox1.SelectedIndex = 6; break;
        case "ZENSKA KADETSKA LIGA": this.comboBox1.SelectedIndex = 7; break;  
      }
      name = fileName;
    }

    // UPLOAD CELOG SADRZAJA DATOTEKE, AKO DATOTEKA NIJE PRAZNA I POSTOJI
    private void upload()
    {
      // If the previous upload is still running, this call returns at once, so a slow transfer
      // skips ticks instead of stacking them.
      if (!Monitor.TryEnter(this.uploading))
        return;
      try
      {
        // AKO SE UCITA DATOTEKA KOJA IMA SVE POTREBNE ELEMENTE
        if ((bool)this.Invoke(new Func<bool>(this.readFile)))
        {
          // generisanje imena datoteke
          this.Invoke(new MethodInvoker(this.getFileName));
          // otvaranje datotetke
          FileInfo fi = new FileInfo(name);
          // formiranje URI-ja datoteke
          FtpWebRequest myRequest = (FtpWebRequest)WebRequest.Create(livePath[(int)this.Invoke(new Func<int>(() => comboBox1.SelectedIndex))] + fi);
          // prosledjivanje zahteva na server
          myRequest.Method = WebRequestMethods.Ftp.UploadFile;
          // UPLOADIMO DATOTEKU
          myRequest.Credentials = new NetworkCredential(userName, password);
          myRequest.KeepAlive = false;
          // kreiranje bajta od sadrzaja datoteke
          byte[] b = System.Text.Encoding.UTF8.GetBytes(input);
          myRequest.ContentLength = b.Length;
          using (Stream s = myRequest.GetRequestStream())
            s.Write(b, 0, b.Length);
          FtpWebResponse myResponse = (FtpWebResponse)myRequest.GetResponse();
          // 226 is the FTP reply for a completed transfer. Any other reply is closed without a log
          // line.
          if (myResponse.StatusDescription.Substring(0, 3) == "226")
          {
            string statistics1 = "";
            string statistics2 = "";
            // The eleventh semicolon-separated field of each team's segment is logged as that
            // team's score.
            statistics1 = Regex.Split(Regex.Split(input, @"<DIV id=d>")[1], @";")[10];
            statistics2 = Regex.Split(Regex.Split(input, @"<DIV id=g>")[1], @";")[10];
            this.log("[" + DateTime.Now.ToString("HH:mm:ss") + "] File sent successfully (" + statistics1 + ":" + statistics2 + ")\r\n");
          }
          myResponse.Close();
        }
      }
      catch (Exception ex)
      {
        this.log("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + ex.Message + "\r\n");
      }
      // The result file is sent even when the page upload failed or threw. It still runs inside
      // the lock, and Monitor.Exit comes last.
      this.upload_result();
      Monitor.Exit(this.uploading);
    }

    // UPLAOD REZULTATA
    private void upload_result()
    {
      try
      {
        // AKO SE UCITA DATOTEKA KOJA IMA SVE POTREBNE ELEMENTE
        if ((bool)this.Invoke(new Func<bool>(this.readFile)))
        {
          // generisanje imena datoteke
          this.Invoke(new MethodInvoker(this.getFileName));
          // otvaranje datoteke
          FileInfo fi = new FileInfo(name);
          // formiranje URI-ja datoteke
          FtpWebRequest myRequest = (FtpWebRequest)WebRequest.Create(resultPath[(int)this.Invoke(new Func<int>(() => comboBox1.SelectedIndex))] + fi);
          // prosledjivanje zahteva na server
          myRequest.Method = WebRequestMethods.Ftp.UploadFile;
          // ---- UPLOAD ----
          myRequest.Credentials = new NetworkCredential(userName, password);
          myRequest.KeepAlive = false;
          // Drops the four characters of ".php" to get the key, "crvena_zvezda_fmp.php" becomes
          // "crvena_zvezda_fmp".
          string fileID = name.Substring(0, name.Length - 4);
          // Splits only the ut block up to its "</DIV>". With a trailing semicolon, "A;B;C;D;"
          // gives five fields, the last one empty, so the name is "C" and the number is "D". Fewer
          // than three fields throws, and the catch logs it.
          string[] fields = Regex.Split(Regex.Split(Regex.Split(input, @"<DIV id=ut>")[1], @"</DIV>")[0], ";");
          string matchName = fields[fields.Length - 3];
          string matchNumber = fields[fields.Length - 2];
          string Result1 = Regex.Split(Regex.Split(input, @"<DIV id=d>")[1], @";")[10];
          string Result2 = Regex.Split(Regex.Split(input, @"<DIV id=g>")[1], @";")[10];
          string key = phpString(fileID);
          // Builds one line of PHP, for example <?php $r_c['crvena_zvezda_fmp']='C';
          // $r_m['crvena_zvezda_fmp']=12; ... ?>. Each value goes through phpValue, so page text
          // cannot break out of its quotes.
          string content = "<?php $r_c[" + key + "]=" + phpValue(matchName) + "; $r_m[" + key + "]=" + phpValue(matchNumber) + "; $r_d[" + key + "]=" + phpValue(Result1) + "; $r_g[" + key + "]=" + phpValue(Result2) + "; ?>";
          byte[] b = System.Text.Encoding.UTF8.GetBytes(content);
          myRequest.ContentLength = b.Length;
          using (Stream s = myRequest.GetRequestStream())
            s.Write(b, 0, b.Length);
          FtpWebResponse myResponse = (FtpWebResponse)myRequest.GetResponse();
          if (myResponse.StatusDescription.Substring(0, 3) == "226")
          {
            this.log("[" + DateTime.Now.ToString("HH:mm:ss") + "] Result sent successfully (" + Result1 + ":" + Result2 + ")\r\n");
          }
          myResponse.Close();
        }
      }
      catch (Exception ex)
      {
        this.log("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + ex.Message + "\r\n");
      }
    }
    
    // UPIS U LOG IZ NITI ZA UPLOAD, NA NITI PROZORA
    private void log(string text)
    {
      // Once the window is closed, an upload still running has no log to write to.
      if (this.IsHandleCreated)
        this.Invoke(new Action<string>(this.txtLog.AppendText), text);
    }

    // PHP STRING LITERAL U JEDNOSTRUKIM NAVODNICIMA
    private string phpString(string v)
    {
      // Backslashes are doubled before quotes are escaped. The reverse order would double the
      // backslash just added for a quote. O'Neil gives 'O\'Neil'.
      return "'" + v.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
    }

    // BROJ OSTAJE BROJ, SVE OSTALO POSTAJE PHP STRING
    private string phpValue(string v)
    {
      // Only whole-string decimals stay bare: "12" and "-3.5" pass unchanged, while "12a" or ""
      // are quoted.
      if (Regex.IsMatch(v, @"\A-?\d+(\.\d+)?\z"))
        return v;
      return phpString(v);
    }

    // TAJMER 15 S UPLOAD
    private void timer1_Tick(object sender, System.EventArgs e)
    {
      // STVARAMO ZASEBNU NIT KOJA RADI UPLOAD NA SERVER
      Thread thread = new Thread(upload);
      // Each tick starts a new thread, which skips its upload while the previous one still runs.
      thread.Start();
    }

    // TAJMER 3 S ZA STAMPU USPESNOG UPLOADA
    private void timer2_Tick(object sender, System.EventArgs e)
    {
      if (this.message1 != this.message2)
      {
        this.txtLog.AppendText(this.message1 + "\r\n");
        this.timer2.Enabled = false;
      }
      this.message2 = this.message1;
    }

    // DUGME START
    private void btnStart_Click(object sender, System.EventArgs e)
    {
      // STVARAMO ZASEBNU NIT, IZ KOJE SE POZIVA METODA UPLOAD
      Thread thread = new Thread(upload);
      // The first upload starts at once, and the timer adds one more upload every 15 seconds after
      // that.
      thread.Start();
      this.timer1.Enabled = true;
      this.txtLog.AppendText("\r\n[" + DateTime.Now.ToString("HH:mm:ss") + "] UPLOAD STARTED \r\n");
      this.btnStart.Enabled = false;
      // Enabling Stop also makes readFile log incomplete files instead of treating them as wrong
      // format.
      this.btnStop.Enabled = true;
    }

    // DUGME STOP
    private void btnStop_Click(object sender, System.EventArgs e)
    {
      // Only future ticks stop. An upload thread already running finishes its transfers.
      this.timer1.Enabled = false;
      this.txtLog.AppendText("\r\n[" + DateTime.Now.ToString("HH:mm:ss") + "] UPLOAD STOPPED \r\n");
      this.btnStart.Enabled = true;
      this.btnStop.Enabled = false;
    }

    // COMBO BOX
    private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      this.txtLog.AppendText("\r\n[" + DateTime.Now.ToString("HH:mm:ss") + "] SELECTED LEAGUE - " + this.comboBox1.SelectedItem + " \r\n");
      // Start is offered only when no session is running. The combo box then locks, so the league
      // stays fixed for the life of the window.
      if (!btnStop.Enabled)
        this.btnStart.Enabled = true;
      this.comboBox1.Enabled = false;   
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
	
    /// <summary>
    /// Both buttons and the combo box start disabled. The timers are 15 s for uploads and 3 s for
    /// timer2. The item order must match the livePath and resultPath indexes.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StatisticUploader));
      this.btnStop = new System.Windows.Forms.Button();
      this.btnStart = new System.Windows.Forms.Button();
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.timer2 = new System.Windows.Forms.Timer(this.components);
      this.txtLog = new System.Windows.Forms.TextBox();
      this.comboBox1 = new System.Windows.Forms.ComboBox();
      this.label1 = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // btnStop
      // 
      this.btnStop.BackColor = System.Drawing.SystemColors.Control;
      this.btnStop.Enabled = false;
      this.btnStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btnStop.Image = ((System.Drawing.Image)(resources.GetObject("btnStop.Image")));
      this.btnStop.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStop.Location = new System.Drawing.Point(116, 39);
      this.btnStop.Name = "btnStop";
      this.btnStop.Size = new System.Drawing.Size(100, 34);
      this.btnStop.TabIndex = 2;
      this.btnStop.Text = "STOP";
      this.btnStop.UseVisualStyleBackColor = false;
      this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
      // 
      // btnStart
      // 
      this.btnStart.BackColor = System.Drawing.SystemColors.Control;
      this.btnStart.Enabled = false;
      this.btnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btnStart.Image = ((System.Drawing.Image)(resources.GetObject("btnStart.Image")));
      this.btnStart.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStart.Location = new System.Drawing.Point(8, 39);
      this.btnStart.Name = "btnStart";
      this.btnStart.Size = new System.Drawing.Size(100, 34);
      this.btnStart.TabIndex = 1;
      this.btnStart.Text = "START";
      this.btnStart.UseVisualStyleBackColor = false;
      this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
      // 
      // timer1
      // 
      this.timer1.Interval = 15000;
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // timer2
      // 
      this.timer2.Interval = 3000;
      this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
      // 
      // txtLog
      // 
      this.txtLog.BackColor = System.Drawing.Color.White;
      this.txtLog.Location = new System.Drawing.Point(8, 79);
      this.txtLog.Multiline = true;
      this.txtLog.Name = "txtLog";
      this.txtLog.ReadOnly = true;
      this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.txtLog.Size = new System.Drawing.Size(316, 200);
      this.txtLog.TabIndex = 4;
      this.txtLog.TabStop = false;
      // 
      // comboBox1
      // 
      this.comboBox1.DropDownHeight = 120;
      this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBox1.Enabled = false;
      this.comboBox1.FormattingEnabled = true;
      this.comboBox1.IntegralHeight = false;
      this.comboBox1.Items.AddRange(new object[] {
            "Košarkaška Liga Srbije",
            "Prva Ženska Liga Srbije",
            "Druga Muška Liga Srbije",
            "Druga Ženska Liga Srbije",
            "Prva Muška Regionalna Liga - Centar",
            "Juniorska Liga Srbije",
            "Kadetska Liga Srbije",
            "Ženska Kadetska Liga Srbije",
            "Other competition ..."});
      this.comboBox1.Location = new System.Drawing.Point(62, 12);
      this.comboBox1.Name = "comboBox1";
      this.comboBox1.Size = new System.Drawing.Size(262, 21);
      this.comboBox1.TabIndex = 5;
      this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(6, 16);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(56, 13);
      this.label1.TabIndex = 6;
      this.label1.Text = "LEAGUE :";
      // 
      // StatisticUploader
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.WhiteSmoke;
      this.ClientSize = new System.Drawing.Size(331, 286);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.comboBox1);
      this.Controls.Add(this.txtLog);
      this.Controls.Add(this.btnStop);
      this.Controls.Add(this.btnStart);
      this.DoubleBuffered = true;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "StatisticUploader";
      this.Text = "LANRIVEX Uploader 4.2";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

  }
}
