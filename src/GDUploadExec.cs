/*
 * Uploads a list of PDF files to Google Drive one after another, shows progress in a fixed dialog,
 * and leaves the process exit code in rtn. GetCmdLineArgs supplies the refresh token, list file,
 * language code and owner handle. Load then reads app settings, sets up the log, checks that every
 * listed file can be opened, and applies localized texts. Shown calls UploadExec, and
 * InsertDocument starts an async Drive insert for one row at a time; the library's worker-thread
 * events are passed to OnProgress and OnDone through Invoke, and OnDone starts the next row that
 * has no tag. Errors set rtn and call Application.Exit, and FormClosing logs the final code and
 * saves the checkbox state.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v2;
using Google.Apis.Services;
using Google.Apis.Drive.v2.Data;

using Google.Apis.Upload;

namespace GDUploadExec
{
    public partial class GDUploadExec : Form
    {
        #region No-Compile Java Resource from \GDRunUpload\GDRunUpload\multilinualresource.h
        /// <summary>
        /// English defaults for the dialog texts. SetMultilingualResource copies them into the
        /// form_ fields and then replaces each one that has an app-settings key for the current
        /// language. Both FILESIZE arguments are strings already built by getMBFileSize, so that
        /// method decides the displayed precision.
        /// </summary>
        private const string FORM_11 = "Successfully saved to Google Drive.";
        private const string FORM_DOCUMENT = "Document: {0:D}/{1:D}";
        private const string FORM_FILESIZE = "File size: {0:F2}/{1:F2}";
        private const string FORM_MB = "MB";
        /// <summary>
        /// Fallback language code. Only its length of four characters is used to check langstr, and
        /// a langstr of any other length is replaced by this value.
        /// </summary>
        private const string LANG_ENG = "0409";

        /// <summary>
        /// Key prefixes for localized texts in app settings. The full key is prefix plus langstr,
        /// e.g. "ID_40_" + "0409" gives "ID_40_0409".
        /// </summary>
        private const string ID_00_ = "ID_00_";
        private const string ID_10_ = "ID_10_";
        private const string ID_11_ = "ID_11_";
        private const string ID_20_ = "ID_20_";
        private const string ID_30_ = "ID_30_";
        private const string ID_40_ = "ID_40_";
        private const string ID_50_ = "ID_50_";
        private const string ID_60_ = "ID_60_";
        private const string ID_70_ = "ID_70_";
        private const string ID_C0_ = "ID_C0_";
        private const string ID_C1_ = "ID_C1_";

        #endregion

        #region httpupload define
        private const string EXTENTION_PDF = ".pdf";
        private const string EXTENTION_JPEG = ".jpeg";
        private const string EXTENTION_JPG = ".jpg";

        /// <summary>
        /// MIME type given to every Files.Insert call; getContentstype returns it only for the .pdf
        /// extension.
        /// </summary>
        private const string CONTENTTYPE = "application/pdf";
        private const string HTTP_POSTURI = "https://docs.google.com/feeds/upload/create-session/default/private/full?convert=false";
        private const string HTTP_CATE_SCHEMA = "http://schemas.google.com/g/2005#kind";
        private const string HTTP_CATE_PDF = "http://schemas.google.com/docs/2007#document";
        private const string HTTP_CATE_JPG = "http://schemas.google.com/docs/2007#file";

        //chunksize setting
        private const int CONST_Sync = 1;             //sync chunksize
        private const int CONST_NoRetry = 0;

        /// <summary>
        /// Values of uploadStatus. DOING lasts from startup until Cancel is pressed (CANCELED) or
        /// the last file finishes with the dialog kept open (DONE); OnDone and FormClosing branch
        /// on it.
        /// </summary>
        private const int UPLOAD_DOING = 0;
        private const int UPLOAD_CANCELED = 1;
        private const int UPLOAD_DONE = 2;
        #endregion

        /// <summary>
        /// Prefix of the application name sent to Drive, and the source name passed to the log.
        /// </summary>
        private const string CLASSNAME = "GDUploadExec";
        /// <summary>
        /// Integer MB, culture decimal separator, two-digit fraction; e.g. 12, ".", 5 gives
        /// "12.05".
        /// </summary>
        private const string MB_FORMAT = "{0:D}{1}{2:D2}";
        /// <summary>
        /// The two lines writeErrorFile appends to the list file to name the file that failed.
        /// </summary>
        private const string ERROR_FILE_SECTION = "[OUTPUTINFO]";
        private const string ERROR_FILE_FILEKEY = "ErrorFile=";

        /// <summary>
        /// Process exit code, 0 for success. Every error path sets a GDUploadMain code before
        /// calling Application.Exit, and FormClosing logs the final value in hex.
        /// </summary>
        public int rtn { get; set; }            //return value for app exit code
        /// <summary>
        /// Parsed from the fifth command-line argument as hexadecimal; stays 0 when that argument
        /// is missing or cannot be parsed.
        /// </summary>
        public IntPtr ownerHandle { get; set; }    //handle for monitoring the process of owner

        //following variables values in this program are default values for safe
        private object flag;
        /// <summary>
        /// UserState of each upload in flight. Adding, removing and replacing it happen under the
        /// flag lock; OnProgress and OnDone treat element 0 as the current upload.
        /// </summary>
        private List<UserState> queue;
        /// <summary>
        /// Finished reports completion only when both this list and queue are empty.
        /// </summary>
        private List<UserState> retryQueue;
        /// <summary>
        /// One DataRow per non-empty line of the list file, in file order. A row's tag is set once
        /// its upload starts, which is how UploadRow and the scan in OnDone skip it afterwards.
        /// </summary>
        private List<DataRow> datarow;
        /// <summary>
        /// Chunk size in KiB; InsertDocument multiplies it by 1024 to get bytes.
        /// </summary>
        private int ChunkSize;             //fixed value(not cooperation with GD)
        /// <summary>
        /// Limit on uploads in flight. At 1, UploadRow refuses a new upload until OnDone has
        /// removed the previous one from queue, so files go strictly in list order.
        /// </summary>
        private int MaxQueue;            //value is 1 for because of memory size
        private int totalFileNumber;       //initialize is 0 because of check file existance in shown event
        /// <summary>
        /// 1-based number of the document shown as "Document: n/m"; OnDone raises it only while it
        /// is below totalFileNumber.
        /// </summary>
        private int fileNumber;
        /// <summary>
        /// Byte total of all listed files, summed in ReadAndSetFileList; it sets
        /// progressBar1.Maximum in KiB and the total MB text.
        /// </summary>
        private long totalFileSize;
        private string totalFileSizeMBstr;
        /// <summary>
        /// Bytes of files already finished. OnProgress adds the current file's BytesSent to it to
        /// place the overall bar, and OnDone adds each finished file's size.
        /// </summary>
        private long baseFileSize;
        private int logsize;
        private int loglevel;
        private int logintvl;
        private int uploadStatus;    //0:processing 1:cancel clicked 2:end of upload
        private string appname;
        private string form_11;
        private string form_Document;
        private string form_Filesize;
        private string form_MB;
        private string filelistpath;
        private string langstr;
        /// <summary>
        /// Refresh token from the first command-line argument; InsertDocument builds a new
        /// credential from it for every file.
        /// </summary>
        private string refreshToken;
        private LOG log;

        /// <summary>
        /// Replaced with a new source for each upload in InsertDocument. The progress and response
        /// handlers stop passing events to the UI once it is canceled.
        /// </summary>
        private CancellationTokenSource cancelSource;
        /// <summary>
        /// Set by ResponseReceived on a worker thread, then read and cleared by ProgressChanged
        /// after its one-second wait.
        /// </summary>
        private Google.Apis.Drive.v2.Data.File sentFile;

        /// <summary>
        /// Sets defaults that hold until command-line arguments and settings override them. The log
        /// is created here with the default size so that LoadAppSettings can already write
        /// warnings.
        /// </summary>
        public GDUploadExec()
        {
            InitializeComponent();

            //initial value
            this.rtn = 0;
            this.ownerHandle = (IntPtr)0;
            this.ChunkSize = GDUploadMain.CHUNKSIZE_DEFAULT;
            this.MaxQueue = 1;
            this.totalFileNumber = 0;   //initialize is 0 because of check file existance in shown event
            // Starts at 1 because the first document is shown before any upload finishes.
            this.fileNumber = 1;
            this.totalFileSize = 0L;
            this.baseFileSize = 0L;
            this.loglevel = LOG.LOG_LEVEL_ERROR;
            this.uploadStatus = 0;
            this.form_11 = "";
            this.form_Document = "";
            this.form_MB = "";
            this.filelistpath = null;
            this.langstr = "";

            // Lock object guarding every change to queue.
            this.flag = new object();

            //appname
            AssemblyInformationalVersionAttribute ainfo = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(),
                    typeof(AssemblyInformationalVersionAttribute));
            // Application name reported to Drive: CLASSNAME followed by the assembly's
            // informational version.
            this.appname =  GDUploadExec.CLASSNAME + ainfo.InformationalVersion;

            // Size, level and check interval are changed later in Load, after the settings have
            // been read.
            this.log = new LOG("GDUploadExec.log", GDUploadExec.CLASSNAME, GDUploadMain.LOGSIZE_DEFAULT);

        }


        //read applicatin parameter
        public void GetCmdLineArgs()
        {
            // args[0] is the executable. Positions 1 to 4 are refresh token, list file path,
            // language code and owner handle. Missing trailing arguments keep the defaults; a null
            // filelistpath makes ReadAndSetFileList fail with a parameter error.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                this.refreshToken = args[1];
            }
            if (args.Length > 2)
            {
                this.filelistpath = args[2];
            }
            if (args.Length > 3)
            {
                this.langstr = args[3];
            }
            if (args.Length > 4)
            {
                try
                {
                    // Base-16 parse, e.g. "1A2B" gives 6699. A parse failure is swallowed by the
                    // empty catch, so ownerHandle stays 0.
                    int handleInt = Convert.ToInt32(args[4],16);
                    this.ownerHandle = (IntPtr)handleInt;
                }
                catch
                {
                }
            }
            rtn = 0;

        }

        /// <summary>
        /// Order matters: settings, then log setup, then the file list (which may set rtn and stop
        /// here), texts, checkbox, progress scales and finally the queues. Any exception is
        /// classified by ErrorHandringforAuth into rtn before exiting.
        /// </summary>
        private void GDUploadExec_Load(object sender, EventArgs e)
        {
            try
            {
                LoadAppSettings();

                this.log.setSize(this.logsize);
                // A registry value LogLevel of 1 forces information-level logging, whatever the
                // configured level is.
                if (Utility.getLocalRegKeyValueInt(
                    "Software\\TELDANEX\\ScanSnap Manager", "LogLevel", 0) == 1)
                {
                    this.log.setLevel(LOG.LOG_LEVEL_INFORMATION);
                }
                else
                {
                    this.log.setLevel(this.loglevel);
                }
                this.log.setCheckInterval(this.logintvl);

                this.log.writeInformation("START GDUploadExec");

                ReadAndSetFileList();    //set totalFileNumber
                // ReadAndSetFileList reports failure only through rtn and Application.Exit. Exit
                // does not stop this method, so Load returns here before it can use a missing or
                // partial datarow.
                if (rtn != 0)
                {
                    return;
                }

                SetMultilingualResource();

                //restore from settings
                this.ID_CB_70.Checked = global::GDUploadExec.Properties.Settings.Default.CB70; 

                this.fileNumber = 1;

                // With a single file the document label keeps its designer text.
                if (this.totalFileNumber > 1)
                {
                    this.IDC_STATIC_40.Text = string.Format(this.form_Document, this.fileNumber, this.totalFileNumber);
                }
                // The bar counts KiB plus one, so even an empty total gives a Maximum of at least
                // 1. E.g. 5,000,000 bytes gives 4882 + 1 = 4883. OnProgress and OnDone use the
                // same scale.
                this.progressBar1.Maximum = (int)(this.totalFileSize / 1024L) + 1;  
                this.totalFileSizeMBstr = getMBFileSize(this.totalFileSize);

                //gdrw requires the upload and response order. assure it.
                this.queue = new List<UserState>();
                // Created only after the file list succeeded. UploadExec and the callbacks use
                // these lists, so Load must have reached this point.
                this.retryQueue = new List<UserState>();
            }
            catch (Exception ex)
            {
                 //BadAuthentication   - token不正
                 //NotACredentialsList - token不正
                 //Forbidden           - (403)許可されていません。
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());

                GDErrorHandling errhandling = new GDErrorHandling();
                rtn = errhandling.ErrorHandringforAuth(ex, log);

                // rtn now holds the code ErrorHandringforAuth chose from the exception type.
                Application.Exit();               
            }
        }

        private void LoadAppSettings()
        {
            // Each setting is parsed on its own. A missing key gives null, int.Parse throws on it,
            // and the catch falls back to the default with a warning.
            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            try
            {
                this.ChunkSize = int.Parse(appSettings["ChunkSize"]);  //fixed value(not cooperation with GD)
                // An out-of-range chunk size is reset to the default rather than clamped.
                if (ChunkSize < GDUploadMain.CHUNKSIZE_MINIMUM || ChunkSize > GDUploadMain.CHUNKSIZE_MAXIMAM)
                {
                    this.ChunkSize = GDUploadMain.CHUNKSIZE_DEFAULT;
                    this.log.writeWarning("Chunksize is unexpected value");
                }
            }
            catch
            {
                this.ChunkSize = GDUploadMain.CHUNKSIZE_DEFAULT;
                this.log.writeWarning("can not get chunksize");
            }

            try
            {
                // LogSize is used as parsed; no range is checked.
                this.logsize = int.Parse(appSettings["LogSize"]);  
            }
            catch
            {
                this.logsize = GDUploadMain.LOGSIZE_DEFAULT;
                this.log.writeWarning("can not get logsize");
            }

            try
            {
                this.loglevel = int.Parse(appSettings["LogLevel"]);
            }
            catch
            {
                this.loglevel = LOG.LOG_LEVEL_ERROR;
                this.log.writeWarning("can not get loglevel");
            }

            try
            {
                this.logintvl = int.Parse(appSettings["LogIntvl"]);
            }
            catch
            {
                this.logintvl = GDUploadMain.LOGINTVL_DEFAULT;
                this.log.writeWarning("can not get logintvl");
            }
 
        }

        /// <summary>
        /// Reads the list file as UTF-8 with one path per line and skips blank lines. Each path is
        /// opened once for reading to probe it; the first failure logs, sets a code, appends an
        /// error record to the list file and exits. Sizes of the files that pass are summed for the
        /// progress display.
        /// </summary>
        private void ReadAndSetFileList()
        {
            // Null when fewer than three command-line arguments were given.
            if (this.filelistpath == null)
            {
                this.log.writeError("filelistpath is null");
                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_PARAMETA;
                Application.Exit();
                return;
            }
            
            //datalist作成
            string itemdata = "";
            try
            {
                this.datarow = new List<DataRow>();
                using (System.IO.StreamReader sr = new System.IO.StreamReader(this.filelistpath, Encoding.UTF8))
                {
                    while ((itemdata = sr.ReadLine()) != null)
                    {
                        if (itemdata.Length > 0)
                        {
                            try
                            {
                                // Probes only. A missing file and a denied access get different
                                // exit codes; other I/O errors, such as a missing directory, reach
                                // the outer catch and get the file-list code.
                                FileStream fsprobe = new FileStream(itemdata, FileMode.Open, FileAccess.Read);
                                fsprobe.Close();
                            }
                            catch (FileNotFoundException ex)
                            {
                                this.log.writeError(ex.Message);
                                rtn = GDUploadMain.CODE_ERROR_NOFILE;
                                // The reader is closed before writeErrorFile because that method
                                // appends to this same list file, which the open reader still
                                // holds.
                                sr.Close();
                                writeErrorFile(itemdata);
                                Application.Exit();
                                return;
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                this.log.writeError(ex.Message);
                                rtn = GDUploadMain.CODE_ERROR_FILE_AUTH;
                                sr.Close();
                                writeErrorFile(itemdata);
                                Application.Exit();
                                return;
                            }
                            catch (System.Security.SecurityException ex)
                            {
                                this.log.writeError(ex.Message);
                                rtn = GDUploadMain.CODE_ERROR_FILE_AUTH;
                                sr.Close();
                                writeErrorFile(itemdata);
                                Application.Exit();
                                return;
                            }


                            DataRow dr = new DataRow(itemdata);
                            // The file name becomes the Drive title and the text shown during
                            // upload; the size drives both progress bars.
                            dr.filename = Path.GetFileName(itemdata);
                            FileInfo fi = new FileInfo(itemdata);
                            dr.filesize = fi.Length;
                            this.totalFileSize += dr.filesize;         //to display the progress by bytesize
                            this.datarow.Add(dr);
                        }
                    }
                }

                // Every line blank means nothing to upload, which is treated as a file-list error.
                if (this.datarow.Count == 0)
                {
                    this.log.writeError("Upload file is not found. path=" + this.filelistpath);
                    rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_FILELIST;
                    Application.Exit();
                    return;
                }
                // Set only on success; any failure leaves it at 0.
                this.totalFileNumber = this.datarow.Count;

            }
            catch (OutOfMemoryException ex)
            {
                // Out-of-memory gets its own exit code, separate from the generic file-list error
                // below.
                this.log.writeError(ex.Message);
                rtn = GDUploadMain.CODE_ERROR_MEMORY;
                Application.Exit();
            }
            catch (Exception ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());
                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_FILELIST;
                Application.Exit();
            }

        }
        
        /// <summary>
        /// The defaults are assigned first, so any key missing from app settings leaves that text
        /// in English.
        /// </summary>
        private void SetMultilingualResource()
        {
            //set default values in English
            this.form_11 = GDUploadExec.FORM_11;
            this.form_Document = GDUploadExec.FORM_DOCUMENT;
            this.form_Filesize = GDUploadExec.FORM_FILESIZE;
            this.form_MB = GDUploadExec.FORM_MB;

            // Only the length is checked: a four-character code is used as given, while e.g. "en"
            // is replaced by "0409".
            if (this.langstr.Length != GDUploadExec.LANG_ENG.Length)
            {
                this.langstr = GDUploadExec.LANG_ENG;
                this.log.writeWarning("Langstr is unexpected value");
            }
            NameValueCollection appSettings = ConfigurationManager.AppSettings;
            // A null lookup means the key is not configured; that control keeps its designer or
            // default text.
            if (appSettings[GDUploadExec.ID_00_ + this.langstr] != null)
            {
                this.Text = appSettings[GDUploadExec.ID_00_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_10_ + this.langstr] != null)
            {
                this.IDC_STATIC_10.Text = appSettings[GDUploadExec.ID_10_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_11_ + this.langstr] != null)
            {
                this.form_11 = appSettings[GDUploadExec.ID_11_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_20_ + this.langstr] != null)
            {
                this.IDC_STATIC_20.Text = appSettings[GDUploadExec.ID_20_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_30_ + this.langstr] != null)
            {
                this.IDC_STATIC_30.Text = appSettings[GDUploadExec.ID_30_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_40_ + this.langstr] != null)
            {
                this.form_Document = appSettings[GDUploadExec.ID_40_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_50_ + this.langstr] != null)
            {
                this.form_Filesize = appSettings[GDUploadExec.ID_50_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_60_ + this.langstr] != null)
            {
                this.form_MB = appSettings[GDUploadExec.ID_60_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_70_ + this.langstr] != null)
            {
                this.ID_CB_70.Text = appSettings[GDUploadExec.ID_70_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_C0_ + this.langstr] != null)
            {
                this.ID_CANCEL.Text = appSettings[GDUploadExec.ID_C0_ + this.langstr];
            }
            if (appSettings[GDUploadExec.ID_C1_ + this.langstr] != null)
            {
                this.ID_CLOSE.Text = appSettings[GDUploadExec.ID_C1_ + this.langstr];
            }

        }
        
        //gdrwの蓄積が完了したか判定
        private bool Finished()
        {
            //All the file has been send to the server when the queue is empty.
            if (this.queue.Count == 0 && this.retryQueue.Count == 0)
            {
                return true;
            }
            return false;
        }

        private void EnableCancelButton(bool value)
        {
            // Enabled and Visible change together; OnDone uses this pair to replace Cancel with
            // Close once all uploads finish.
            this.ID_CANCEL.Enabled = value;
            this.ID_CANCEL.Visible = value;
        }

        private void EnableCloseButton(bool value)
        {
            this.ID_CLOSE.Enabled = value;
            this.ID_CLOSE.Visible = value;
        }

        private void GDUploadExec_Shown(object sender, EventArgs e)
        {
            // Application.Exit in Load has closed and disposed the form already. Windows then
            // raises no Shown; Mono still does, and nothing is left to upload.
            if (this.IsDisposed)
            {
                return;
            }
            // Only the first row actually starts here, because MaxQueue is 1; the rest are started
            // one at a time from OnDone.
            UploadExec();
        }

        private void UploadExec()
        {
            try
            {
                // Every row is passed to UploadRow, but after the first one is queued the rest
                // return false at once. Exceptions while building a request are mapped to exit
                // codes, with a separate code for an assembly that fails to load.
                foreach (DataRow dr in datarow)
                {
                    UploadRow(dr);
                }
            }
            catch (FileLoadException ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());
                this.log.writeError("File load failed. Filename=" + ex.FileName);
                rtn = GDUploadMain.CODE_ERROR_LOAD_ASSEMBLY;
                Application.Exit();
                return;
            }
            catch (Exception ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());
                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;
                Application.Exit();
                return;
            }

        }
        /// <summary>
        /// Returns true only when InsertDocument actually started an upload. It returns false when
        /// the queue is full, the row was already started (tag set), or the file type was rejected;
        /// OnDone relies on the true result to stop its scan.
        /// </summary>
        private bool UploadRow(DataRow row)
        {
            // Abort if we have too many requests in progress or workers
            if (this.queue.Count >= this.MaxQueue)
            {
                return false;
            }

            // Abort if we're uploading this already
            UserState us = row.tag as UserState;
            if (us != null)
            {
                return false;
            }

            // 1 marks the first attempt for this row.
            return InsertDocument(row, 1);
        }

        /// <summary>
        /// Delegate OnProgress handler for the request.
        ///     UploadAsyncの場合uploadStatusでrtn設定・終了制御を行うこと。
        /// </summary>
        /// <param name="obj"> A upload progress event. </param>
        private void OnProgress(IUploadProgress obj)
        {
            // Runs on the UI thread through Invoke. When the upload has completed, both bars are
            // set from the final byte count and it returns before using queue; OnDone does the
            // rest.
            if (obj.Status == UploadStatus.Completed)
            {
                // Same KiB-plus-one scale as progressBar1.Maximum. ProgressBar throws if Value
                // goes above Maximum.
                progressBar1.Value = (int)((this.baseFileSize + obj.BytesSent) / 1024L) + 1;
                progressBar2.Value = progressBar2.Maximum;
                return;
            }

            // With MaxQueue at 1 the head of the queue is the upload that raised this event.
            UserState us = this.queue[0];
            // On failure the error text is stored and the row's tag is set so it is not started
            // again. rtn is classified from the exception, an error record is appended to the list
            // file, and the application exits.
            if (obj.Status == UploadStatus.Failed)
            {
                if (obj.Exception != null)
                {
                    this.log.writeError("Exception=" + obj.Exception.ToString());

                    us.Error = obj.Exception.Message;
                    us.Row.tag = us;

                    try
                    {
                        GDErrorHandling errhandling = new GDErrorHandling();
                        rtn = errhandling.ErrorHandringforUpload(obj.Exception, log);

                        this.log.writeError("filename=" + us.Row.filename + ", message=" + obj.Exception.Message);
                        writeErrorFile(us.Row.datapath);

                    }
                    catch { 
                        // If the error handler threw before assigning rtn, a generic internal code
                        // is used so the exit does not look like success.
                        if (rtn == 0){
                            rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;              //STILL_ACTIVE以外をセット
                        }
                    }
                }
                else
                {
                    try
                    {
                        this.log.writeError("Upload failed for unknown reason ");
                        writeErrorFile(us.Row.datapath);

                        rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;              //STILL_ACTIVE以外をセット
                    }
                    catch
                    {
                        if (rtn == 0)
                        {
                            rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;              //STILL_ACTIVE以外をセット
                        }
                    }
                }
                Application.Exit();

                return;
            }

            // Overall position in KiB plus one. E.g. 2,097,152 bytes already done plus 524,288
            // sent gives 2,621,440 / 1024 + 1 = 2561.
            long bytes = obj.BytesSent;
            int onepersizepos = (int)((this.baseFileSize + bytes) / 1024L) + 1;

            // The label and bar are updated only when the position moves forward, so the bar never
            // goes back and the label is rebuilt at most once per KiB step.
            if (progressBar1.Value < onepersizepos)
            {
                try
                {
                    this.IDC_STATIC_50.Text = string.Format(this.form_Filesize + " " + this.form_MB,
                        getMBFileSize(this.baseFileSize + bytes), this.totalFileSizeMBstr);
                }
                catch (Exception ex)
                {
                    this.log.writeWarning(ex.Message);
                }
                // While the status is Starting, only the label changes; the bar waits for real
                // progress.
                if (obj.Status != UploadStatus.Starting)
                {
                    progressBar1.Value = onepersizepos;
                }
            }

            IDC_TEXT_1.Text = us.Row.filename;

            if (obj.BytesSent > 0)
            {
                // Percentage of the current file, computed in long before the cast. E.g. 300,000
                // of 1,200,000 bytes gives 25.
                int percentComplete = (int)((obj.BytesSent * 100) / us.Row.filesize);
                this.progressBar2.Value = percentComplete;
            }
            else
            {
                this.progressBar2.Value = 0;
            }
        }

        /// <summary>
        /// Delegate for the resumable create session request.
        /// </summary>
        private void OnDone(Google.Apis.Drive.v2.Data.File obj)
        {
            // Runs on the UI thread after a completed upload. The finished upload is still
            // queue[0] because it is removed only further down.
            UserState us = this.queue[0];

            //for file number display
            if (this.fileNumber < this.totalFileNumber)
            {
                // The counter stops at totalFileNumber, so the last file leaves the label at n/n.
                // The size label here already includes the file that just finished.
                this.fileNumber++;
                try
                {
                    this.IDC_STATIC_40.Text = string.Format(this.form_Document,
                                  this.fileNumber, this.totalFileNumber);
                    this.IDC_STATIC_50.Text = string.Format(this.form_Filesize + " " + this.form_MB,
                                  getMBFileSize(this.baseFileSize + us.Row.filesize), this.totalFileSizeMBstr);
                }
                catch (Exception ex)
                {
                    this.log.writeWarning(ex.Message);
                }
            }

            // Must happen before the next upload starts so that its progress is offset by all
            // finished files.
            this.baseFileSize += us.Row.filesize;

            //for progressbar display
            progressBar1.Value = (int)(this.baseFileSize / 1024L) + 1;
            progressBar2.Value = progressBar2.Maximum;

            try
            {
                // Removing the finished entry frees the single slot, so that UploadRow can accept
                // the next row.
                RemoveFromProcessingQueue(us);
            }
            catch (Exception ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());

                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;             //STILL_ACTIVE以外をセット
                Application.Exit();
                return;
            }

            try
            {
                // Starts the first row whose tag is still null and stops there. Finished rows keep
                // their tag and are skipped.
                foreach (DataRow dr in datarow)
                {
                    if (UploadRow(dr))
                    {
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());

                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;             //STILL_ACTIVE以外をセット
                Application.Exit();
                return;
            }

            // If no new row was started, both lists are now empty and this was the last file.
            if (Finished()){
                // Still DOING: with the checkbox unchecked the dialog stays open with the
                // completion message and a Close button; with it checked the process exits at once
                // with 0. Otherwise the upload was canceled and rtn already holds the cancel code.
                if (this.uploadStatus == UPLOAD_DOING)
                {
                    if (ID_CB_70.Checked == false)         //keep UI in continuous
                    {
                        EnableCancelButton(false);
                        EnableCloseButton(true);
                        ID_CLOSE.Focus();

                        progressBar1.Value = progressBar1.Maximum;
                        progressBar2.Value = progressBar2.Maximum;
                      
                        try
                        {
                            this.IDC_STATIC_50.Text = string.Format(this.form_Filesize + " " + this.form_MB,
                                this.totalFileSizeMBstr, this.totalFileSizeMBstr);
                        }
                        catch (Exception ex)
                        {
                            this.log.writeWarning(ex.Message);
                        }
                        IDC_STATIC_10.Text = this.form_11;

                        // DONE makes FormClosing save the checkbox state when the dialog is
                        // closed.
                        this.uploadStatus = UPLOAD_DONE;

                    }
                    else
                    {
                        this.uploadStatus = UPLOAD_DONE;
                        this.rtn = 0;
                        Application.Exit();
                        return;
                    }
                }
                else
                {
                    Application.Exit();
                }
            }
        }

        private void Retrytimer_Tick(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Also called by FormClosing with null arguments. The null e is what keeps the "button was
        /// pushed" warning out of the log in that case.
        /// </summary>
        private void CancelAsync_Click(object sender, EventArgs e)
        {
            try
            {
                // Set before cancelling, so anything that checks uploadStatus afterwards sees the
                // cancel.
                this.uploadStatus = UPLOAD_CANCELED;

                // Disabled right away, so a second click cannot repeat the cancel.
                ID_CANCEL.Enabled = false;
                CancelProcessingQueue();

                if (e != null)
                {
                    this.log.writeWarning("Cancel button was pushed");
                }
                // The cancel code is kept unless an exception below replaces it with an internal
                // error.
                rtn = GDUploadMain.CODE_CANCEL;
            }
            catch (Exception ex)
            {
                this.log.writeError(ex.Message);
                this.log.writeError("Type = " + ex.GetType().ToString());
                rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;           //STILL_ACTIVE以外をセット
            }
        }

        /// <summary>
        /// Closing after a finished upload counts as success. FormClosing then sees
        /// ApplicationExitCall with DONE and rtn 0 and saves the checkbox state.
        /// </summary>
        private void ID_CLOSE_Click(object sender, EventArgs e)
        {
            rtn = 0;
            Application.Exit();
        }

        /// <summary>
        /// Closing by the user cancels a running upload or saves the checkbox after completion.
        /// Closing by the system or by the owner form records a forced-exit code. Closing through
        /// Application.Exit saves the checkbox only after a clean finish. The final code is logged
        /// in every case.
        /// </summary>
        private void GDUploadExec_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                switch (this.uploadStatus)
                {
                    case UPLOAD_DOING:       //request of canceling the upload processing
                        CancelAsync_Click(null, null);
                        //at this time, aplication does not exit.
                        this.log.writeWarning("cancel with form closed");
                        break;

                    case UPLOAD_DONE:         // Upload compleated

                        //no keep message dialog
                        try
                        {
                            global::GDUploadExec.Properties.Settings.Default.CB70 = this.ID_CB_70.Checked;
                            global::GDUploadExec.Properties.Settings.Default.Save();
                        }
                        catch (Exception ex)
                        {
                            this.log.writeError(ex.Message);
                            this.log.writeError("Type = " + ex.GetType().ToString());
                            rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;           //STILL_ACTIVE以外をセット
                        }
                        break;
                }
            }
            else if (e.CloseReason == CloseReason.TaskManagerClosing)
            {
                // Task Manager, Windows shutdown and owner-form closing all overwrite rtn with the
                // forced-exit code.
                rtn = GDUploadMain.CODE_ERROR_FORCE;
                this.log.writeError("Task Manager is going to terminate an application.");
            }
            else if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                rtn = GDUploadMain.CODE_ERROR_FORCE;
                this.log.writeError("Windows is going to do Shutdown.");
            }
            else if (e.CloseReason == CloseReason.FormOwnerClosing)
            {
                rtn = GDUploadMain.CODE_ERROR_FORCE;
                this.log.writeError("Closed by Form Owner closing.");
            }
            else if (e.CloseReason == CloseReason.ApplicationExitCall)
            {
                // Error exits have a nonzero rtn, so the checkbox is saved only when the run ended
                // in success.
                if (this.uploadStatus == UPLOAD_DONE && rtn == 0)
                {
                    try
                    {
                        global::GDUploadExec.Properties.Settings.Default.CB70 = this.ID_CB_70.Checked;
                        global::GDUploadExec.Properties.Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        this.log.writeError(ex.Message);
                        this.log.writeError("Type = " + ex.GetType().ToString());
                        rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;           //STILL_ACTIVE以外をセット
                    }
                }
                this.log.writeInformation("Formclosing ApplicationExitCall");
            }

            // Hex form of the exit code; e.g. 0 is logged as "0x00000000".
            this.log.writeInformation("END   GDUploadExec 0x" + (this.rtn).ToString("X8")); 
        }

        //displaying 10.00MB form
        private string getMBFileSize(long liFileSize)
        {
            // Converts bytes to MiB, keeps two decimals, and rounds up when anything remains. E.g.
            // 1,500,000 bytes is 1.4305 MiB: integer part 1, 143 hundredths giving 43, remainder
            // above 0 so 44, result "1.44". 0 bytes gives "0.00".
            double douFileSize = liFileSize / 1048576.0;
            int intFileSize = (int)douFileSize;
            double douWork = douFileSize * 100;
            int intWork = (int)(douWork);
            int intAfterDecimalPoint = intWork - intFileSize * 100;
            if (douWork - intWork > 0)    //round up
            {
                // Carry into the integer part, e.g. 199.5 hundredths gives 99 + 1 = 100, so the
                // result becomes 2 and 00.
                intAfterDecimalPoint++;
                if (intAfterDecimalPoint > 99)
                {
                    intFileSize++;
                    intAfterDecimalPoint = 0;
                }
            }
            return string.Format(MB_FORMAT, intFileSize, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, intAfterDecimalPoint);    //for perfomance
        }
 
        private void writeErrorFile(string filepath) 
        {
/*
[OUTPUTINFO]
ErrorFile=xxxx
*/
            if (filepath == null) return;

            // Write failures are swallowed, so a failed error record cannot replace the code the
            // caller has already set.
            try
            {
                // Opens the input list file for append; the file therefore ends with the section
                // header and the failing path after the original list.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(this.filelistpath, true, Encoding.UTF8))
                {
                    sw.WriteLine(GDUploadExec.ERROR_FILE_SECTION);
                    sw.WriteLine(GDUploadExec.ERROR_FILE_FILEKEY + filepath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the .pdf extension, in any letter case, gets a MIME type. Anything else sets the
        /// file-list error and requests exit; Application.Exit does not end this call, so the empty
        /// string returned is what stops InsertDocument.
        /// </summary>
        private string getContentstype(string datapath)
        {
            string contentstype = "";
            string extention = Path.GetExtension(datapath).ToLower();
            if (extention == GDUploadExec.EXTENTION_PDF)
            {
                contentstype = GDUploadExec.CONTENTTYPE;
            }
            else
            {
                this.log.writeError("It is extension of non-support. " + extention);
                this.rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_FILELIST;
                Application.Exit();
            }
            return contentstype;
        }

        /// <summary>
        /// Inserts a new job.
        /// </summary>
        /// <param name="row">Document row to upload.</param>
        /// <param name="retryCounter">Indicates how many times this method has been called for the same request.</param>
        private bool InsertDocument(DataRow row, int retryCounter)
        {

            // An empty type means the file was rejected and exit is already requested; no upload
            // is started.
            string contentstype = getContentstype(row.datapath);
            if (contentstype.Length == 0)
            {
                return false;
            }

            //Create the Drive Service credential
            ClientSecrets credentialInfo = new ClientSecrets
            {
                ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                ClientSecret = "YOUR_CLIENT_SECRET"
            };
            // Only the refresh token is supplied. The credential gets access tokens from the token
            // server chosen by TokenServerInitializer.
            TokenResponse rtokenResponse = new TokenResponse
            {
                RefreshToken = this.refreshToken
            };
            UserCredential credential = new UserCredential(
                new GoogleAuthorizationCodeFlow(
                 new TokenServerInitializer
                 {
                     ClientSecrets = credentialInfo
                 }),
                "user", rtokenResponse
                );

            // A new service is built for each file and disposed, together with the stream and the
            // flow, when its upload task ends.
            DriveService service = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = this.appname,
                BaseUri = GDOAuth.API_URL + "/drive/v2/",
            });

            //file upload task
            string extention = Path.GetExtension(row.datapath).ToLower();
            if (extention != GDUploadExec.EXTENTION_PDF)
            {
                this.log.writeError("It is extension of non-support. " + extention);
                this.rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_FILELIST;
                Application.Exit();
                return false;
            }
            // Held open for the whole async upload; it is closed by the second continuation, not
            // here.
            var uploadStream = new FileStream(row.datapath, FileMode.Open, FileAccess.Read);

            // The Drive title is the bare file name without its directory.
            var insertRequest = service.Files.Insert(
               new Google.Apis.Drive.v2.Data.File { Title=row.filename}, uploadStream, GDUploadExec.CONTENTTYPE
               );

            // KiB to bytes, e.g. 256 becomes 262,144.
            insertRequest.ChunkSize = ChunkSize * 1024;
            // These events fire on worker threads, which is why both handlers pass their work to
            // the UI thread with Invoke.
            insertRequest.ProgressChanged += insertRequest_ProgressChanged;
            insertRequest.ResponseReceived += insertRequest_ResponseReceived;

            // Queued under the lock before the upload starts, so the first progress event already
            // finds this entry at queue[0].
            UserState us = new UserState(row);
            us.RetryCounter = retryCounter;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.flag, ref lockTaken);
                this.queue.Add(us);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.flag);
            }

            // Each upload gets its own source; CancelProcessingQueue cancels whichever one is
            // current.
            cancelSource = new CancellationTokenSource();

            // UploadAsync returns at once, so this method returns before the upload finishes; the
            // result arrives through the two event handlers.
            var task = insertRequest.UploadAsync(cancelSource.Token);

            // Runs only when the task did not run to completion: cancellation is logged as a
            // warning and a fault as an error with the exception.
            task.ContinueWith(t =>
            {
                if (task.IsCanceled)
                {
                    this.log.writeWarning("Upload Canceled. "); 
                }
                else
                { 
                    this.log.writeError("Upload Failed. " + t.Exception);
                }
            }, TaskContinuationOptions.NotOnRanToCompletion);

            //file stream close
            task.ContinueWith(t =>
            {
                // Runs after any outcome on a pool thread and releases the stream, service and
                // flow that belong to this upload.
                log.writeTrace("Closing the stream. ");

                uploadStream.Dispose();
                service.Dispose();
                credential.Flow.Dispose();

                log.writeTrace("The stream was closed.");
            });

            row.status = "";
            // The tag marks the row as started, so UploadRow will not start it again.
            row.tag = us;

            return true;
        }

        /// <summary>
        /// Runs on a worker thread; Invoke blocks until OnProgress has finished on the UI thread.
        /// On completion it waits one second for ResponseReceived to set sentFile, checks
        /// cancellation again, and passes the result to OnDone. If the response arrives later than
        /// that, OnDone gets null and a warning is logged.
        /// </summary>
        private void insertRequest_ProgressChanged(IUploadProgress obj)
        {
            if (!cancelSource.IsCancellationRequested)
            { 
                OnProgressCallback d = new OnProgressCallback(OnProgress);
                this.Invoke(d, new object[] { obj });
                if (obj.Status == UploadStatus.Completed)
                {
                    Thread.Sleep(1000);                //wait until sentFile is assigned
                    if (!cancelSource.IsCancellationRequested)
                    {
                        if (sentFile == null)
                        {
                            log.writeWarning("ResponseReceived not called.");
                        }
                        OnDoneCallback done = new OnDoneCallback(OnDone);
                        this.Invoke(done, new object[] { sentFile });
                        // Cleared so the next file's completion cannot pick up this response.
                        sentFile = null;
                    }
                }
            }

        }
        private void insertRequest_ResponseReceived(Google.Apis.Drive.v2.Data.File obj)
        {
            // Responses arriving after a cancel are dropped.
            if (!cancelSource.IsCancellationRequested)
            {
                sentFile = obj;
            }
        }

        private void RemoveFromProcessingQueue(UserState u)
        {
            bool lockTaken = false;
            try
            {
                // Same lock as the insert in InsertDocument, so an add and a remove never overlap.
                Monitor.Enter(this.flag, ref lockTaken);
                this.queue.Remove(u);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.flag);
            }
        }

        private void CancelProcessingQueue()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.flag, ref lockTaken);
                // The timer is stopped and the pending uploads are cancelled inside one lock,
                // together with the queue swap.
                this.RetryTimer.Enabled = false;
                foreach(var user in queue){
                    // Every queued entry shares the one current cancelSource; calling Cancel again
                    // on an already canceled source has no further effect.
                    cancelSource.Cancel();
                }
                // A new empty list replaces the queue, so Finished can report true afterwards.
                this.queue = new List<UserState>();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this.flag);
            }
        }

        /// <summary>
        /// Google's flow settings with the token server of the GoogleApiUrl setting, the same
        /// TOKEN_URL that sign-in uses. The library lets only a subclass set it.
        /// </summary>
        private class TokenServerInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            internal TokenServerInitializer()
                : base(GoogleAuthConsts.OidcAuthorizationUrl, GDOAuth.TOKEN_URL, GoogleAuthConsts.RevokeTokenUrl)
            {
            }
        }

        /// <summary>
        /// Signatures used with Control.Invoke to run OnProgress and OnDone on the UI thread.
        /// </summary>
        private delegate void OnProgressCallback(
            Google.Apis.Upload.IUploadProgress obj);

        private delegate void OnDoneCallback(
             Google.Apis.Drive.v2.Data.File obj);

        /// <summary>
        /// Per-upload record tying a DataRow to its retry count and error text; the queue holds one
        /// of these for each upload in flight.
        /// </summary>
        internal class UserState
        {
            private DataRow row;
            private long currentPosition;
            private string httpVerb;
            private Uri resumeUri;
            private int retryCounter;
            private string errorText;

            /// <summary>
            /// Position and counter start at 0; InsertDocument then sets RetryCounter to its own
            /// argument.
            /// </summary>
            internal UserState(DataRow r)
            {
                this.row = r;
                this.currentPosition = 0;
                this.retryCounter = 0;
            }

            internal DataRow Row { get { return this.row; } }

            internal long CurrentPosition{
                get { return this.currentPosition; }
                set { this.currentPosition = value; }
            }

            internal string Error{
                get { return this.errorText; }
                set { this.errorText = value; }
            }

            internal int RetryCounter
            {
                get { return this.retryCounter; }
                set { this.retryCounter = value; }
            }

            internal string HttpVerb
            {
                get { return this.httpVerb; }
                set { this.httpVerb = value; }
            }

            internal Uri ResumeUri
            {
                get { return this.resumeUri; }
                set { this.resumeUri = value; }
            }

        }

    }

}
