/*
 * Downloads a clip file from a video page address typed into a small fixed-size window. The form's
 * start button first checks connectivity, then hands the address to the downloader. The downloader
 * extracts a clip code with a regex, probes the storage servers in turn for the matching file,
 * asks where to save it and starts an asynchronous WebClient download. Progress and status text
 * flow back through controls the form exposes as static fields, which the downloader writes to
 * directly. The start button stays disabled from the click until a failure path or the completion
 * handler enables it again, so it cannot begin a second download meanwhile.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Net;

namespace vbox.Sources
{
/// <summary>
/// Because the shared controls are static, each new instance of this form replaces them, and the
/// downloader always updates the controls of the form built last.
/// </summary>
class gui : Form
{     
      private Button cancel_dl; 
      /// <summary>
      /// Public static so the downloader can disable and re-enable it without holding a reference
      /// to the form.
      /// </summary>
      public static Button start_dl; 
      private Label url_lb; 
      public static Label prg_lb; 
      private TextBox url_txt; 
      private ToolTip url_ttip; 
      /// <summary>
      /// Its scale of 0 to 100 matches the percentage the download progress event reports.
      /// </summary>
      public static ProgressBar prgBar_dl;
      public static Label prgStatus_lb;
      private Label status_dl;
    
      private StatusBar statusBar;
      
      /// <summary>
      /// It is created after the controls exist, and the click handlers that use it can fire only
      /// once the constructor has finished.
      /// </summary>
      downloader dl;

      
      public gui()
      {
        Text = "vBox7/Zazz Downloader";

        // Equal minimum and maximum sizes lock the window at 300 by 300, so the fixed control
        // positions below never have to adapt.
        MaximumSize = new System.Drawing.Size(300, 300);
        MinimumSize = new System.Drawing.Size(300, 300);
        Size        = new System.Drawing.Size(300, 300);

        // The icon is read relative to the working directory. If it is missing or invalid, the
        // form keeps the default icon instead of failing to open.
        try 
        {  
            Icon = new System.Drawing.Icon("kiss.ico");
        }
        catch
        {}

        StartPosition = FormStartPosition.CenterScreen;

        Name = "vboxAppz"; 

        MaximizeBox = false;

        InitializeControls(); 
        dl = new downloader();
      }
      
      private void InitializeControls()
      {
        cancel_dl = new Button(); 
        cancel_dl.Name = "Cancel_Button";
        cancel_dl.Text = "Прекъсни";
        cancel_dl.Location = new System.Drawing.Point(20, 200); 
        cancel_dl.Size = new System.Drawing.Size(100, 30); 
        cancel_dl.TabIndex = 10;
        cancel_dl.Click += new EventHandler(cancel_dl_Click);

        start_dl = new Button(); 
        start_dl.Name = "Start_Button";
        start_dl.Text = "Свали";
        start_dl.Location = new System.Drawing.Point(160, 200); 
        start_dl.Size = new System.Drawing.Size(100, 30); 
        start_dl.TabIndex = 9;
        start_dl.Click += new EventHandler(start_dl_Click);

        url_lb = new Label(); 
        url_lb.Name = "URL_Label";
        url_lb.Text = "Въведи адрес: ";
        url_lb.Location = new System.Drawing.Point(10, 12); 
        url_lb.Size = new System.Drawing.Size(95, 20);
        // Clicking the caption moves the caret into the address box.
        url_lb.Click += new EventHandler(url_lb_Click);
        url_lb.TabIndex = 8;

        prg_lb = new Label(); 
        prg_lb.Name = "ProgressBar_Label";
        prg_lb.Text = "Развитие: ...";
        prg_lb.Location = new System.Drawing.Point(10, 42); 
        prg_lb.Size = new System.Drawing.Size(95, 20);

        url_txt = new TextBox(); 
        url_txt.Name        = "URL_Text";
        url_txt.Location    = new System.Drawing.Point(110, 10); 
        url_txt.Size        = new System.Drawing.Size(160, 20);
        url_txt.TabIndex    = 0;
        url_txt.Text        = "";
        
        url_ttip = new ToolTip();
        url_ttip.IsBalloon      = true;
        url_ttip.ToolTipTitle   = "Тук, за да ти помогна!";
        url_ttip.SetToolTip(this.url_txt, "Въведете адрес от типа: http://www.zazz.bg/play:xxxxx\nКъдето xxxxx е кода на клипчето.");
        
        prgBar_dl = new ProgressBar(); 
        prgBar_dl.Name = "ProgressBar";
        prgBar_dl.Location = new System.Drawing.Point(110, 40); 
        prgBar_dl.Size = new System.Drawing.Size(160, 20);
        prgBar_dl.Maximum = 100;  
        prgBar_dl.Minimum = 0;
        prgBar_dl.Step = 1;
        prgBar_dl.Value = 0;

        status_dl = new Label(); 
        status_dl.Name = "DownloadStatusLabel";
        status_dl.Text = "Осведомяване: ";
        status_dl.Location = new System.Drawing.Point(12, 70); 
        status_dl.Size = new System.Drawing.Size(100, 20);

        prgStatus_lb = new Label(); 
        prgStatus_lb.Name = "ProgressStatus";
        prgStatus_lb.Text = "Няма налична информация...";
        prgStatus_lb.Location = new System.Drawing.Point(110, 70); 
        prgStatus_lb.Size = new System.Drawing.Size(160, 40);

        statusBar = new StatusBar(); 
        statusBar.Name = "Status_Bar";
        statusBar.Text = " vbox7 downloader by Mitko!";
        statusBar.Size = new System.Drawing.Size(300, 20);
        statusBar.Click += new EventHandler(statusBar_Click);

        Controls.Add(cancel_dl);
        Controls.Add(start_dl);
        Controls.Add(url_lb);
        Controls.Add(prg_lb);
        Controls.Add(url_txt);
        Controls.Add(prgBar_dl);
        Controls.Add(status_dl);
        Controls.Add(prgStatus_lb);
        Controls.Add(statusBar);
      } 
    
      /// <summary>
      /// This only requests cancellation. The WebClient then raises its completion event with
      /// Cancelled set, and that handler re-enables the start button and offers to delete the
      /// partial file.
      /// </summary>
      private void cancel_dl_Click(System.Object sender, System.EventArgs e)
      {
        dl.cancelDownload();
      }

      private void start_dl_Click(System.Object sender, System.EventArgs e)
      {
        // Blocking probe on the UI thread; on failure it calls Application.Exit and no download starts.
        if (!downloader.isAllowed())
        {
          return;
        }
        // The button is disabled before anything else runs. The failure paths in DownloadClip and
        // the completion handler re-enable it.
        start_dl.Enabled = false;
        prgStatus_lb.Text = "Свалянето започна...";
        dl.DownloadClip(url_txt.Text);
      }

      private void url_lb_Click(System.Object sender, System.EventArgs e)
      {
        url_txt.Focus();
      }

      private void statusBar_Click(System.Object sender, System.EventArgs e)
      {
        MessageBox.Show("Written by: Mitko\t\t\t\nMany thanks to Gosho", "About the author...", MessageBoxButtons.OK);
      }
}

class vbox
{
      /// <summary>
      /// WinForms and the save file dialog need a single-threaded apartment on the main thread.
      /// </summary>
      [STAThread]
      public static int Main(string[] args)
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the form closes; the method then returns 0 regardless of what happened.
        Application.Run(new gui()); 

        return 0;
      }
}

class downloader
{
      /// <summary>
      /// Tried in this order by getClipLocation, with flvPath appended to each prefix.
      /// </summary>
      private string[] storages = new string[] 
      {
        "http://media.vbox7.com/s/",
        "http://media04.vbox7.com/s/"
      };
      /// <summary>
      /// Index of the storage prefix currently being probed.
      /// </summary>
      private int counter;
      private string flvPath;
      /// <summary>
      /// Chosen in saveDownloadFile; the completion handler also uses it to delete a partial file.
      /// </summary>
      private string savePath;
      
      private HttpWebRequest clipRequest;
      private HttpWebResponse clipResponse;
      private Regex rgUrl;
      private Uri dlUrl;
      private WebClient dlClip;
      private SaveFileDialog saveFile;
      
      public downloader()
      {
        // Matches anywhere in the input. The code group needs at least two lowercase letters or
        // digits, which keeps the two-character Substring in prepareUrl in range. Matching is
        // case-sensitive, so an address whose code starts with capitals does not match.
        rgUrl = new Regex(@".*(vbox7.com|zazz.bg)/play:([a-z0-9]{2,})");
        
        // One WebClient is reused for every download, so the handlers are attached only once.
        dlClip = new WebClient();
        dlClip.DownloadProgressChanged += new DownloadProgressChangedEventHandler(dlClip_DownloadProgressChanged);
        dlClip.DownloadFileCompleted += new AsyncCompletedEventHandler(dlClip_DownloadFileCompleted);
      }
      
      /// <summary>
      /// The download is started from the UI thread, so WebClient raises this event through that
      /// thread's synchronization context, letting it touch the form's controls directly.
      /// </summary>
      private void dlClip_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
      {
        gui.start_dl.Enabled = true;
          
        // A cancelled or failed download leaves a partial file at savePath, so the user is offered
        // to delete it.
        if (e.Cancelled || e.Error != null)
        {
          gui.prgStatus_lb.Text = e.Cancelled ? "Свалянето беше спряно!" : "Свалянето беше неуспешно!";
          if (!e.Cancelled)
          {
            MessageBox.Show(e.Error.Message, "Грешка:");
          }
          
          if (MessageBox.Show("Клипчето не беше свалено напълно, възможно е да е повредено,\nДа го изтрия ли?", "Премахване на...", MessageBoxButtons.YesNo) == DialogResult.Yes)
          {
            try
            {
              File.Delete(savePath);
            }
            catch (Exception ex)
            {
		MessageBox.Show(ex.Message, "Грешка:");
            }
          }
        }
        else
        {
              gui.prgStatus_lb.Text = "Свалянето завърши успешно.";
              // saveFile still holds this download's dialog, so its FileName equals savePath.
              MessageBox.Show("Клипчето: " + saveFile.FileName, "Информация:");
        }
      }
      
      private void dlClip_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
      {
          gui.prg_lb.Text = "Развитие: " + e.ProgressPercentage.ToString() + "%";
          gui.prgBar_dl.Value = e.ProgressPercentage; 
      }

      /// <summary>
      /// Runs the synchronous steps on the UI thread in order: parse the address, probe the
      /// servers, ask for a save location, then start the asynchronous transfer. A failure at any
      /// step stops the chain, writes a status message and re-enables the start button.
      /// </summary>
      public void DownloadClip(string url)
      {
        if (prepareUrl(url))
        {
          gui.prgStatus_lb.Text = "Клипчето е локализирано...";

          // Every clip is probed from the first storage server on; when none holds it, the status
          // tells so and no save dialog opens.
          counter = 0;
          if (!getClipLocation())
          {
            gui.start_dl.Enabled = true;
            return;
          }
          
          if (saveDownloadFile())
          {
            proceedDownload();
          }
          else
          {
            gui.prgStatus_lb.Text = "Трябва да изберете къде да бъде записан файла.\nСвалянето е прекъснато...";
            gui.start_dl.Enabled = true;
          }
        }
        else
        {
          gui.prgStatus_lb.Text = "Грешен адрес, моля пробвайте отново!\nСвалянето е прекъснато...";
          MessageBox.Show("Моля, въведете съществуващ адрес!", "Фатална грешка:");
          gui.start_dl.Enabled = true;
        }
      }
      
      /// <summary>
      /// Each call makes a new dialog. Cancelling it returns false and leaves savePath unchanged.
      /// RestoreDirectory keeps the working directory from following the folder the user browsed
      /// to.
      /// </summary>
      private bool saveDownloadFile()
      {
	saveFile = new SaveFileDialog();
        saveFile.Filter = "FLV Video *.flv|*.flv";
        saveFile.Title = "Запиши клипчето като...";

        saveFile.RestoreDirectory = true;

        if (saveFile.ShowDialog() == DialogResult.OK)
        {
            savePath = saveFile.FileName;
            return true;
        }
        
        return false;
      }
      
      /// <summary>
      /// Sends a blocking GET to a fixed address. Any exception, including an HTTP error status,
      /// counts as no connection: the method shows an error, asks the application to exit and
      /// returns false. Exit takes effect only once control returns to the message loop, so the
      /// caller still sees false and stops.
      /// </summary>
      public static bool isAllowed()
      {       
        try
        {
            HttpWebRequest zReq = (HttpWebRequest)WebRequest.Create("http://www.google.com");
            HttpWebResponse zResp = (HttpWebResponse)zReq.GetResponse();
            zResp.Close();
            return true;
        }
        catch
        {
            MessageBox.Show("Не мога да осъществя връзка с интернет.\nПроверете настройките на firewall и/или Интернет връзката си.", "Фатална грешка:");
            Application.Exit();
            return false;
        }

      }

      /// <summary>
      /// CancelAsync only signals the transfer to stop. The progress display is reset here at once,
      /// while the status text is set later by the completion handler.
      /// </summary>
      public void cancelDownload()
      {
        dlClip.CancelAsync();
        gui.prg_lb.Text = "Развитие: ...";
        gui.prgBar_dl.Value = 0;
      }

      /// <summary>
      /// Returns at once; progress and completion arrive through the handlers attached in the
      /// constructor. It relies on dlUrl and savePath from the preceding steps.
      /// </summary>
      public void proceedDownload()
      {
          gui.prgStatus_lb.Text = "В процес на сваляне...\nМоля, изчакайте да прикючи.";
          dlClip.DownloadFileAsync(dlUrl, savePath);
      }

      /// <summary>
      /// Probes storages[counter] and recurses to the next index on a WebException, which
      /// GetResponse also throws for error statuses such as 404. With two servers, if the first
      /// fails, counter becomes 1; if the second then succeeds, dlUrl points there. If both fail,
      /// counter reaches 2 and the method returns false. Other exception types are not caught here.
      /// </summary>
      public bool getClipLocation()
      {
          gui.prgStatus_lb.Text = "Определяне на местоположението на клипчето...";

          try
          {
          clipRequest = (HttpWebRequest)WebRequest.Create(storages[counter] + this.flvPath);
          // The body is never read; only a success status matters, since the WebClient fetches the
          // file again.
          clipResponse = (HttpWebResponse)clipRequest.GetResponse();
          // dlUrl is set only when the probe succeeds.
          dlUrl = new Uri(storages[counter] + this.flvPath);
          clipResponse.Close();
          gui.prgStatus_lb.Text = "Местоположението определено...";
          return true;
          }
          catch (System.Net.WebException) 
          {
            counter++;

            if (counter < storages.Length)
            {
            return getClipLocation();
            }
            else
            {
            gui.prgStatus_lb.Text = "Клипчето не може да бъде свалено!";
            return false;
            }
          }
      }

      /// <summary>
      /// Fills flvPath from the address and reports whether it matched. On no match, flvPath keeps
      /// its previous value.
      /// </summary>
      private bool prepareUrl(string fullUrl)
      {
	  gui.prgStatus_lb.Text = "Обработване на адреса...";

          if (rgUrl.IsMatch(fullUrl))
          {    
              // Split on a regex with capture groups returns the captured groups between the
              // pieces, so index 2 holds the clip code from the second group. The first two
              // characters become a folder: code "ab12cd" gives "ab/ab12cd.flv".
              this.flvPath = rgUrl.Split(fullUrl)[2].Substring(0, 2)+"/"+rgUrl.Split(fullUrl)[2]+".flv";
              return true;
          }
          
          return false;
      }
}
}
