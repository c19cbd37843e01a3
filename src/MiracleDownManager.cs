/*
 * Runs the startup resource-update flow for a Unity client and shows its progress on an NGUI
 * panel. After a splash fade, it copies packaged config files from streaming assets into a
 * writable folder when the saved version is below the built-in one, and it may download and unpack
 * a zip package. It then fetches a version text from a list of version URLs and compares it with
 * the saved local version. When only the third version part is newer, it downloads the server
 * bundle list and diffs it against the stream, persistent, zip and partly downloaded lists. It
 * downloads the changed bundles, at most three coroutines at a time, trying each host in turn,
 * then writes the merged list and the new version and adds an AssemblyLoader to the object tagged
 * Loading. The steps share instance dictionaries, string builders and counters that Update reads
 * each frame to draw progress; DownServerVersion and ShowErrorTips stop all coroutines, so every
 * retry restarts from the version check.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class MiracleDownManager : MonoBehaviour
{
    private float starttime;
    /// <summary>
    /// Reset to zero by Clear.
    /// </summary>
    private int connecttimes;

    private int downall;   //需下載總個數
    private int down;    //已下載個數
    private uint zipcount;//zip文件的總數量
    private uint unzip;   //已解壓文件的數量

    private bool beginUnzip;
    private bool downSlider;
    private bool unzipSlider;
    private bool downcdnfiles;

    /// <summary>
    /// Set while DownResource is fetching bundles; Update then redraws the download label and
    /// slider from hasDownList and the live requests in cdnbundles.
    /// </summary>
    private bool isDownResource;

    /// <summary>
    /// Total size of the files being fetched, stored in megabytes rounded down to two decimals by
    /// Mathf.Floor(bytes / 1024 * 0.1f) * 0.01f: 5,242,880 bytes gives 5120, times 0.1 is 512,
    /// floored 512, times 0.01 is 5.12. cursize stays in bytes and is converted the same way each
    /// time progress is drawn.
    /// </summary>
    private float allsize;
    private float cursize;

    /// <summary>
    /// Static copy of the active version; Awake sets it to initversion, GetLocalVersion replaces it
    /// with non-empty file text, and SaveNewVersionToLocal replaces it with each version written.
    /// </summary>
    public static string versionNumber;

    /// <summary>
    /// Version built into the package; it is the fallback when the saved version is missing or
    /// malformed, and DetectIsNewStreamData compares it with the saved version to decide whether
    /// packaged config must be copied again.
    /// </summary>
    public static string initversion = "1.0.2";

    /// <summary>
    /// Host roots; the RemotePath properties append the platform folder, and the version properties
    /// append a version-file path to centerHost.
    /// </summary>
    public static string staticHost = "https://static.game-cdn.example/";
    public static string static2Host = "https://static2.game-cdn.example/";
    public static string centerHost = "https://center.game-cdn.example:8443/";

    private GameObject m_SliderParent;

    private UISlider m_Slider;
    private UILabel  m_Label;

    private GameObject m_DownTips;
    private GameObject m_Btn;

    private UILabel m_beforedownLab;

    private UILabel m_downingLab;

    private GameObject m_ErrorTips;
    private GameObject m_ErrorTipsOkBtn;
    private GameObject m_ErrorReTryBtn;
    private UIGrid m_ErrorGrid;
    private UILabel m_ErrorTextLabel;

    private enum UnZipStep
    {
        None = 0,
        Stream,
        Bundle
    }

    private UnZipStep step = UnZipStep.None;

    private UIPanel downPanel;
    private UIPanel shirePanel;

    private GameObject garreDexObj;
    private int tryDownCount;

    /// <summary>
    /// Counts the extra attempts DownServerBundle made after the bundle list failed on every host;
    /// after three, the error dialog appears instead. Clear does not reset it, so the budget covers
    /// every attempt made by this component.
    /// </summary>
    private int countDownBundleData;

    /// <summary>
    /// When this child is active, DownServerVersion uses the test version files, error text keeps
    /// the full URL, and ShowErrorTips logs every stored per-file CDN error.
    /// </summary>
    private GameObject isTestDownObj;

    private GameObject m_DownNewVersionTip;
    private GameObject m_DownNewVersionTipOKBtn;
    private GameObject m_DownNewVersionTipCancelBtn;

    public static string UnZipFileName = string.Empty;

    /// <summary>
    /// Set by DownRemoteVersionAndCompare; when true, LoadScenes shows text0 instead of
    /// sceneInitStr.
    /// </summary>
    private bool isIOSForCheckVersion = false;

    /// <summary>
    /// Filled by Java2Unity_Memory and zero until that call arrives; the zip package is downloaded
    /// only when it is above 1024, in whatever unit the Android side reports.
    /// </summary>
    private long _memorySize;

    /// <summary>
    /// Created anew by each DownLoadZipFile; UpdateZipBundleData reads isNetError and the two
    /// length fields from it every frame while isDownZipBundleData is set.
    /// </summary>
    private MyHttpDownLoad myHttpDownLoader;
    /// <summary>
    /// Zip download fraction from 0 to 1 reported through GetProcessValue; once it reaches 1, the
    /// label switches from the percentage text to the unzip text.
    /// </summary>
    private float zipFileProcess = 0;
    /// <summary>
    /// True while DownConfigTable copies packaged config files; it drives
    /// UpdateDownStreamConfigData.
    /// </summary>
    private bool isDownStreamConfig = false;
    /// <summary>
    /// Set when the zip download starts and cleared by the unzip callback only when zipfileName is
    /// not empty; GetSDkMsg checks it so it does not start a second zip download.
    /// </summary>
    private bool isDownZipBundleData = false;

    /// <summary>
    /// Set by the unzip-finish callback; DownServerVersionCoroutine waits on it frame by frame, and
    /// UpdateZipBundleData shows text19 whenever it is true.
    /// </summary>
    private bool isZipBundleReleaseOK = false;

    /// <summary>
    /// Number of Down2Persistent and DownServer2Persistent coroutines still running; each
    /// increments it on entry and decrements it on exit, and the schedulers start a new one only
    /// while it is below 3.
    /// </summary>
    private int coroutineCount;

    /// <summary>
    /// Looks up UI children by fixed hierarchy paths; a path that does not match the prefab makes
    /// Find return null and the following .gameObject or GetComponent throw. The download panel
    /// starts transparent and the splash panel opaque until StopShireStartDown swaps them.
    /// </summary>
    private void Init()
    {
        Transform thisTrans = transform;
        isTestDownObj = thisTrans.Find("IsTestDownLoadObj").gameObject;

        m_SliderParent = thisTrans.FindChild("DownPanle/Sprite").gameObject;
        m_Slider = thisTrans.FindChild("DownPanle/Sprite/Slider").GetComponent<UISlider>();
        m_Label = thisTrans.FindChild("DownPanle/loadLab").GetComponent<UILabel>();

        m_DownTips = thisTrans.FindChild("DownPanle/UIDownTips").gameObject;
        m_Btn = thisTrans.FindChild("DownPanle/UIDownTips/Btn").gameObject;

        m_beforedownLab = thisTrans.FindChild("DownPanle/UIDownTips/Label_Info01").GetComponent<UILabel>();
        m_downingLab = thisTrans.FindChild("DownPanle/UIDownTips/Label_Info02").GetComponent<UILabel>();

        downPanel = thisTrans.Find("DownPanle").GetComponent<UIPanel>();
        downPanel.alpha = 0;
        shirePanel = thisTrans.Find("ShirePanle").GetComponent<UIPanel>();
        shirePanel.alpha = 1;

        garreDexObj = shirePanel.transform.Find("GarreDexObj").gameObject;

        m_ErrorTips = thisTrans.FindChild("DownPanle/ErrorDownTips").gameObject;
        m_ErrorTipsOkBtn = thisTrans.FindChild("DownPanle/ErrorDownTips/Grid/Btn").gameObject;
        m_ErrorReTryBtn = thisTrans.FindChild("DownPanle/ErrorDownTips/Grid/RetryBtn").gameObject;
        m_ErrorGrid = thisTrans.FindChild("DownPanle/ErrorDownTips/Grid").GetComponent<UIGrid>();
        m_ErrorTextLabel = thisTrans.FindChild("DownPanle/ErrorDownTips/Label_Info02").GetComponent<UILabel>();

        m_DownNewVersionTip = thisTrans.FindChild("DownPanle/AppleDownTips").gameObject;
        m_DownNewVersionTipOKBtn = thisTrans.FindChild("DownPanle/AppleDownTips/Grid/RetryBtn").gameObject;
        m_DownNewVersionTipCancelBtn = thisTrans.FindChild("DownPanle/AppleDownTips/Grid/Btn").gameObject;

        m_SliderParent.SetActive(false);
        m_Slider.gameObject.SetActive(false);
    }

    /// <summary>
    /// Handler for the OK button of the new-version tip; it opens the store page and leaves the tip
    /// visible.
    /// </summary>
    void OnOKDownNewVersion(GameObject go)
    {
        Debug.Log("----OnOKDownNewVersion");
        Application.OpenURL("itms-apps://itunes.apple.com/app/idYOUR_APP_ID?mt=8");

    }
    void OnCancelDownNewVersion(GameObject go)
    {
        m_DownNewVersionTip.SetActive(false);
    }

    /// <summary>
    /// Writable root for every downloaded or copied file; Awake fixes it before any path below is
    /// built.
    /// </summary>
    private string savepath = String.Empty;
    private string PERSISTENTDATAPATH = String.Empty;
    /// <summary>
    /// Bundle list parsed from the copy of the packaged bundle data in savepath, keyed by bundle
    /// name.
    /// </summary>
    public Dictionary<string, BundleDataInfo> streamBundleData = new Dictionary<string, BundleDataInfo>();
    /// <summary>
    /// Bundle list read from bundledata.txt in savepath, which DownResource rewrites after a fully
    /// successful update.
    /// </summary>
    public Dictionary<string, BundleDataInfo> presistenData = new Dictionary<string, BundleDataInfo>();
    /// <summary>
    /// Bundle list parsed from the server's bundledata.a for the current server version.
    /// </summary>
    public Dictionary<string, BundleDataInfo> serverBundleData = new Dictionary<string, BundleDataInfo>();
    string streamBundleDataInpersistent = String.Empty;
    /// <summary>
    /// Cached and reused by every download loop, so waiting a frame allocates nothing new.
    /// </summary>
    WaitForEndOfFrame m_endFrame = new WaitForEndOfFrame();
    /// <summary>
    /// Host fallback order for the bundle list and bundle downloads; the first host that answers
    /// without error or stall wins.
    /// </summary>
    private List<string> RemotePathList = new List<string>();

    string streamBundleDataUrl = string.Empty;
    string persistentBundleDataPath = string.Empty;
    string zipBundleDataUrl = string.Empty;
    /// <summary>
    /// Directory prefixes of the zip URLs that ParseZipUrl found, without duplicates; the zip
    /// downloader gets the whole list.
    /// </summary>
    private List<string> urlPath = new List<string>();
    string zipFileUrl = string.Empty;

    /// <summary>
    /// Seconds a request may go without any change in progress before it counts as timed out; the
    /// timer restarts whenever progress moves, so a slow download that keeps moving never times
    /// out.
    /// </summary>
    float timeout = 20;
    /// <summary>
    /// Splitting on both characters turns each CRLF into an empty entry between the two parts,
    /// which every parser skips.
    /// </summary>
    char[] splitletters = new char[] { '\r', '\n' };

    string connectpath = String.Empty;

    /// <summary>
    /// Builds every file path under savepath before Init and before any coroutine runs, because all
    /// later steps read these fields.
    /// </summary>
    void Awake()
	{
        versionNumber = initversion;
		savepath = Application.persistentDataPath;
        PERSISTENTDATAPATH = "/storage/emulated/0/Android/data/com.talletec.mu/files";
        // The comparison only decides whether to assign; either way savepath ends equal to the
        // fixed external path, so every file below lives there.
        if (savepath != PERSISTENTDATAPATH)
        {
            savepath = PERSISTENTDATAPATH;
        }
        hadDownPath = savepath + "/hadDownFile.txt";
        streamBundleDataInpersistent = savepath + "/streambundledata.txt";
        streamBundleDataUrl = StreamPath + "bundledata.txt";
        persistentBundleDataPath = savepath + "/bundledata.txt";
        splitBundleDataPath = savepath + "/splitbundledata.txt";
		versionPath = savepath + "/currentVersion.txt";
        zipFilePath = savepath + "/zipFile.txt";
        zipurlPath = savepath + "/zipurl.txt";
        zipBundleDataUrl = string.Empty;
        zipBundleDataPath = savepath + "/zipbundledata.txt";
        zipFileUrl = string.Empty;

        
        // Caps the frame rate and keeps the screen awake during long downloads.
        Application.targetFrameRate = 30;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        Init();

        // Reports the start event to the native side, then asks it for free storage; the answer
        // arrives later as a separate call to Java2Unity_Memory.
        this.Unity2Java_SDKBreakPoint((int)GamePoint_SdkCall.Game_Start);
        CheckInternalStorage();
    }


    /// <summary>
    /// Live WWW requests; the progress updaters add progress times bytesDownloaded for each one to
    /// the size of the completed files.
    /// </summary>
    private List<WWW> cdnbundles = new List<WWW>();

    /// <summary>
    /// UI strings; those with {0}, {1} and {2} are string.Format patterns, so their placeholders
    /// must match the call sites: text4 takes two values, text6 one, and text18 three.
    /// </summary>
    string text0 = "Chào mừng đến với MU Strongest";
    string text1 = "Đang tải tài nguyên (Không tốn lưu lượng)...";
    string text2 = "Tải phiên bản thất bại, hãy kiểm tra đường truyền";
    string text3 = "Đang giải nén...";//"正在解析文件，请稍等...";
    string text4 = "Đang tải: {0}M / {1}M"; //"资源文件：{0}M/{1}M";
    string text5 = "Kiểm tra phiên bản...";//"并配置资源，请稍等";
    string text6 = "Nội dung cập nhật lần này là {0} M, bắt đầu tải?";//"本次需更新下载{0}M文件，确认下载";
    string text7 = "Chưa tìm thấy file để tải, hệ thống bị lỗi";//"没有发现需要下载的文件，系统错误";
    string text8 = "Kiểm tra cần cập nhật...";//"列表更新中..."
    string text9 = "Phiên bản quá cũ, hãy thoát và tải bản cập nhật mới nhất";//"版本太老，请退出，到商店下载最新版";
    private string wwwErrorTipStr = "Tải thất bại, hãy kiểm tra đường truyền hoặc thử lại";//"下载资料失败，请检查网络或重试下载";
    private string wwwCountOutString = "Cập nhật thất bại, hãy thoát khỏi game";//"重试不成功,";
    private string sceneInitStr = "Đang khởi tạo, hãy đợi giây lát...";//"游戏初始化中...";
	private string strError0 = "Tải thất bại";
	private string text15 = "Chờ hệ thống phản hồi...";//"正在获取文件...";
	private string text16 = "Không gian lưu trữ không đủ, hãy kiểm tra";//"内部存储空间不足...";
    private string text17 = "Mạng bị lỗi, hãy kiểm tra đường truyền";
    private string text18 = "Tải tài nguyên: {0}%  ({1}M/{2}M)";
    private string text19 = "Đã giải nén tài nguyên, đang khởi tạo...";

    /// <summary>
    /// Failure count per file name: set to 0 on the first failure, raised by one on each later
    /// failure, and removed on success. GetNeedDownBundleName retries only while the count is below
    /// 3, so a file is attempted at most four times: the first try, then retries at counts 0, 1 and
    /// 2.
    /// </summary>
    private Dictionary<string, int> m_wwwIsErrorDict = new Dictionary<string, int>();
    /// <summary>
    /// First error text recorded for each file, kept until that file succeeds; ShowErrorTips logs
    /// these and ShowReTryDown lists them.
    /// </summary>
    private Dictionary<string, string> m_wwwCdnError = new Dictionary<string, string>();

    /// <summary>
    /// Starts true, so without an InitFail message from the SDK the flow never waits.
    /// </summary>
    bool SDKInitSuccess = true;

    /// <summary>
    /// Bundles chosen for download, keyed by name with their server info; DownResource builds the
    /// URLs and sizes from it.
    /// </summary>
    Dictionary<string, BundleDataInfo> needUpdateBundleInfoDict = new Dictionary<string, BundleDataInfo>();
    Dictionary<string, BundleDataInfo> hadDownBundleDict = new Dictionary<string, BundleDataInfo>();
    Dictionary<string, BundleDataInfo> splitBundleDict = new Dictionary<string, BundleDataInfo>();

    /// <summary>
    /// Same keys as needUpdateBundleInfoDict, holding each file's state: 0 pending, 1 downloading,
    /// 2 done, 3 failed.
    /// </summary>
    Dictionary<string, int> needUpdateDict = new Dictionary<string, int>();
    /// <summary>
    /// Text that replaces bundledata.txt after a fully successful download, one
    /// "version&amp;name&amp;size" line per bundle.
    /// </summary>
    StringBuilder sbPersistentBundle = new StringBuilder();
    /// <summary>
    /// Lines for each file finished this pass; the whole builder is rewritten to hadDownFile.txt
    /// after every success, so an interrupted update can skip those files next time.
    /// </summary>
    StringBuilder sbHadUpdateBundle = new StringBuilder();
    /// <summary>
    /// Names completed in the current pass; each scheduling loop ends once its count reaches the
    /// size of the state dictionary.
    /// </summary>
    List<string> hasDownList = new List<string>();
    string hadDownPath = string.Empty;
    string splitBundleDataPath = string.Empty;
    string versionPath = string.Empty;
    string zipFilePath = string.Empty;
    string zipurlPath = string.Empty;
    private string zipfileName = String.Empty;
    string zipBundleDataPath = string.Empty;
    string suffix = ".zip";
    /// <summary>
    /// One parsed line of a bundle list, "version&amp;name&amp;size". Because it is a struct, a
    /// failed TryGetValue leaves a default with a null name and version 0, which FillUpdateData
    /// relies on.
    /// </summary>
    public struct BundleDataInfo
    {
        public string bundleName;
        public long bundleVersion;
        public long bundleSize;
    }


    /// <summary>
    /// Numeric codes the native SDK passes as text to GetSDkMsg.
    /// </summary>
    private enum SDK_ReturnCode
    {
        InitSucess = 1,
        InitFail = 2,
    }
    /// <summary>
    /// Version string taken from the second '|' field of the version text, or "0.0.0" when the text
    /// has no separator.
    /// </summary>
    private string serverNewVersion = string.Empty;
    private bool isShowCdnDetail = true;

    /// <summary>
    /// Splash timing: after 1.5 s the logo fades over 1.5 s, and after another 1.5 s the panels
    /// swap and the update starts. Invoke finds methods by their string names, so renaming those
    /// methods stops the chain without a compile error.
    /// </summary>
    void Start()
    {
        Invoke("StartShireFirst1", 1.5f);
    }

    void StartShireFirst1()
    {
        TweenAlpha.Begin(garreDexObj, 1.5f, 0.001f);
        Invoke("StopShireStartDown", 1.5f);
    }

    void StopShireStartDown()
    {
        shirePanel.alpha = 0;
        downPanel.alpha = 1;
        StartDown();
    }

    /// <summary>
    /// Binds all button handlers before any download; assigning with = replaces any earlier handler
    /// on the same listener.
    /// </summary>
    void StartDown()
    {
        UIEventListener.Get(m_Btn).onClick = ClickDownCdnFile;
        UIEventListener.Get(m_ErrorTipsOkBtn).onClick = ClickQuitGame;
        UIEventListener.Get(m_ErrorReTryBtn).onClick = ClickRetryGame;
        UIEventListener.Get(m_DownNewVersionTipOKBtn).onClick = OnOKDownNewVersion;
        UIEventListener.Get(m_DownNewVersionTipCancelBtn).onClick = OnCancelDownNewVersion;
        StartDownConfig();
	}

    /// <summary>
    /// 点击退出游戏
    /// </summary>
    /// <param name="go"></param>
    void ClickQuitGame(GameObject go)
    {
        Application.Quit();
    }

    /// <summary>
    /// 点击重下载
    /// </summary>
    /// <param name="go"></param>
    void ClickRetryGame(GameObject go)
    {
        // Retry restarts from the version check, not from the config-copy or zip phase.
        DownServerVersion();
    }

    /// <summary>
    /// Stops every coroutine on this component first, so any downloads in progress are abandoned;
    /// their WWW objects stay in cdnbundles until Clear runs. The retry button is shown or hidden
    /// as requested, and repositionNow relays out the grid after that change.
    /// </summary>
    void ShowErrorTips(bool showRetryBtn,string errorText)
    {
        StopAllCoroutines();
        if (m_DownTips.activeSelf)
        {
            m_DownTips.SetActive(false);
        }
        if (showRetryBtn != m_ErrorReTryBtn.activeSelf)
        {
            m_ErrorReTryBtn.SetActive(showRetryBtn);
        }
        m_ErrorTips.SetActive(true);
        m_ErrorTextLabel.text = errorText;
        m_ErrorGrid.repositionNow = true;
		if (isTestDownObj.activeSelf) 
		{
			foreach (KeyValuePair<string,string> keyValue in m_wwwCdnError)
			{
				Debug.LogError(keyValue.Value);
			}
		}
    }

    void HideErrorTips()
    {
        m_ErrorTips.SetActive(false);
    }
    
    /// <summary>
    /// Fixes the host order used later by CheckResourcesFileList and DownResource, then starts
    /// phase one.
    /// </summary>
    void StartDownConfig()
    {
        RemotePathList.Clear();
        RemotePathList.Add(RemotePath);
        RemotePathList.Add(RemotePathTwo);
        RemotePathList.Add(RemotePathThree);
        StartCoroutine(DownServerVersionCoroutine());
    }

    /// <summary>
    /// Phase one: when the saved version is below the built-in one or the stream list copy is
    /// missing, it waits for the SDK, copies packaged files, drops stale lists and copies config.
    /// Then, if a zip package is pending, it downloads and unpacks it, and after one second it
    /// moves on to the version check.
    /// </summary>
    IEnumerator DownServerVersionCoroutine()
    {
        if (DetectIsNewStreamData() || !File.Exists(streamBundleDataInpersistent))
        {
            Debug.Log("Wait for SDK Authorise Permission,then downLoad");
            // Yielding a plain value waits one frame, so this polls each frame until GetSDkMsg
            // reports success.
            while (!SDKInitSuccess)
            {
                yield return SDKInitSuccess;
            }

            if (!Directory.Exists(savepath))
            {
                Directory.CreateDirectory(savepath);
                Debug.Log("Create Application.persistentDataPath: " + savepath);
            }
            // Both copies finish before the old lists are deleted below, because each yield waits
            // for the nested coroutine.
            yield return StartCoroutine(this.CopyStreamingAssets2PersistentPath("logic.bytes.a"));
            yield return StartCoroutine(this.CopyStreamingAssets2PersistentPath("zipurl.txt"));

            // Deleted so that DownConfigTable writes a fresh copy rather than reading an old one.
            if (File.Exists(streamBundleDataInpersistent))
            {
                File.Delete(streamBundleDataInpersistent);
            }
            
            // The persistent list is kept only when zipfile.txt exists, because the unpacked zip
            // was recorded against it; otherwise FillUpdateData starts its diff without it.
            if (File.Exists(persistentBundleDataPath)&&!File.Exists(zipFilePath))
            {
                File.Delete(persistentBundleDataPath);
            }
            // The record of partly downloaded files refers to older data, so it is dropped.
            if (File.Exists(hadDownPath))
            {
                File.Delete(hadDownPath);
            }
            
            yield return StartCoroutine(this.DownConfigTable());
        }

        // Callback the zip downloader calls with the names of the unpacked files; it writes them
        // to zipfile.txt, whose presence later marks the zip phase as done, then copies the bundle
        // list and removes the zip and its folder.
        Action<HashSet<string>> onUnZipFinish = (hashSet) =>
        {
            isZipBundleReleaseOK = true;
            //write zipfile.txt
            StringBuilder zipFileListContentSb = new StringBuilder();
            foreach (string str in hashSet)
            {
                zipFileListContentSb.AppendLine(str);
            }
            zipFileListContentSb.Append("UnZip finish write fileList zipfile.txt");
            byte[] bytes = Encoding.UTF8.GetBytes(zipFileListContentSb.ToString());
            using (FileStream fs = new FileStream(zipFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
                fs.Dispose();
            }
            // Fallback when the stream write left no file: it rewrites until the file is seen,
            // with the give-up check passing after the 21st write that does not throw.
            if (!File.Exists(zipFilePath))
            {
                int tryTimes = 0;
                int max = 20;
                bool zipFile = false;
                while (!zipFile)
                {
                    if(!File.Exists(zipFilePath))
                    {
                        try
                        {
                            tryTimes++;
                            File.WriteAllBytes(zipFilePath, Encoding.UTF8.GetBytes(zipFileListContentSb.ToString()));
                            if (tryTimes > max)
                            {
                                Debug.LogError("tryTimes:" + tryTimes);
                                zipFile = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogError("Exception:" + e.Message);
                        }
                    }
                    else
                    {
                        zipFile = true;
                    }
                    
                }

            }
            else
            {
                Debug.Log("zipfile.txt write success:" + zipFilePath);
            }
            
            //copy bundledata.txt -> zipbundledata.txt
            if (File.Exists(persistentBundleDataPath))
            {
                File.Copy(persistentBundleDataPath, zipBundleDataPath);
                Debug.LogError("copy bundledata.txt -> zipbundledata.txt");
            }

            zipFileListContentSb = null;
            //delete zipFile
            if (!string.IsNullOrEmpty(zipfileName))
            {
                string zipfileNamePath = string.Format("{0}/{1}.zip", savepath, zipfileName);
                if (File.Exists(zipfileNamePath))
                {
                    try
                    {
                        File.Delete(zipfileNamePath);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.ToString());
                    }
                }
                if (Directory.Exists(savepath + "/" + zipfileName))
                {
                    try
                    {
                        Directory.Delete(savepath + "/" + zipfileName, true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.ToString());
                    }

                }
                if (File.Exists(zipurlPath))
                {
                    File.Delete(zipurlPath);
                }
                isDownZipBundleData = false;
                GC.Collect();
            }
        };

        // The zip phase runs only while zipurl.txt exists and zipfile.txt does not; the unzip
        // callback deletes zipurl.txt, so the phase runs once.
        if (File.Exists(zipurlPath) && !File.Exists(zipFilePath))
        {
            if (!SDKInitSuccess)
            {
                Debug.LogError("SDK Init Fail,No Write Permission Can't Download ZipPackage.");
                m_Label.text = text15;
                yield break;
            }
            string[] urlAndZipFile = this.ParseZipUrl();
            if (urlAndZipFile.Length == 0)
            {
                yield return null;
            }
            else if (urlAndZipFile.Length > 0)
            {
                // A first field of "0" in zipurl.txt means this build needs no zip package.
                if (urlAndZipFile[0] == "0")
                {
                    Debug.LogError("Not is Little package,need't download ZipPackage");
                }
                else
                {
                    // The Android reply comes back through Java2Unity_Memory as a separate call,
                    // so this request alone does not change _memorySize before the check below.
                    if (_memorySize == 0)
                    {
                        CheckInternalStorage();
                    }
                    if (_memorySize > 1024)
                    {
                        // The download runs outside this coroutine; the loop waits until the unzip
                        // callback sets isZipBundleReleaseOK.
                        this.DownLoadZipFile(onUnZipFinish);
                        if (myHttpDownLoader != null)
                        {
                            while (!isZipBundleReleaseOK)
                            {
                                yield return new WaitForEndOfFrame();
                            }

                        }
                    }
                    else
                    {
                        Debug.LogError("內部存儲空間不足，請檢查");
                        m_Label.text = text16;
                        yield break;
                    }
                    
                }
            }
        }
        else
        {
            Debug.LogError("Need't download zippackage!");
        }
        
         // One-second pause before the version check begins.
         yield return new WaitForSeconds(1.0f);
        DownServerVersion();
    }


    /// <summary>
    /// Only sends the request to the Android activity; _memorySize changes when Java2Unity_Memory
    /// is called.
    /// </summary>
    public void CheckInternalStorage()
    {
        AndroidJavaClass android = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = android.GetStatic<AndroidJavaObject>("currentActivity");
        activity.Call("GetLeftMemory");
    }
    /// <summary>
    /// long.Parse throws when the text is not a whole number.
    /// </summary>
    public void Java2Unity_Memory(string memorySize)
    {
        _memorySize = long.Parse(memorySize);

        Debug.Log("_memorySize:" + _memorySize);
    }

    /// <summary>
    /// On InitSucess it also restarts phase one when a zip package is pending and not already
    /// downloading, so a flow stopped for lack of SDK permission can resume. InitFail makes phase
    /// one wait at its loop and refuse the zip download.
    /// </summary>
    public void GetSDkMsg(string returnCoder)
    {
        switch ((SDK_ReturnCode)int.Parse(returnCoder))
        {
            case SDK_ReturnCode.InitSucess:
                {
                    SDKInitSuccess = true;
                    if (File.Exists(zipurlPath) && !File.Exists(zipFilePath) && !isDownZipBundleData)
                    {
                        Debug.Log("SDK Init OK,Start DownLoad ZipPackage");
                        StartCoroutine(DownServerVersionCoroutine());
                    }
                }
                break;
            case SDK_ReturnCode.InitFail:
                {
                    SDKInitSuccess = false;
                }
                break;
            default:
                break;
        }
        Debug.Log(string.Format("GetSDkMsg>>>>>>>>>>>>>>>>>>SDKInitSuccess:{0}", SDKInitSuccess));
    }

    /// <summary>
    /// Reads through WWW because on Android the streaming assets sit inside the package and are
    /// reached by a jar: URL rather than by File. When the request fails nothing is written, and
    /// any existing target stays as it was.
    /// </summary>
    public IEnumerator CopyStreamingAssets2PersistentPath(string fileName)
    {
        Debug.Log(string.Format("大版本更新需复制{0}到persistent目录下", fileName));
        string targetPath = savepath + "/" + fileName;
        string url = StreamPath + fileName;
        WWW www = new WWW(url);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            Debug.LogError("www.error:" + www.error);
        }
        else
        {
            // The else branch only logs; the target is created in both cases.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }
            else
            {
                Debug.LogError(targetPath + " is not exists");
            }
            FileStream fs = File.Create(targetPath);
            fs.Write(www.bytes, 0, www.bytes.Length);
            fs.Flush();
            fs.Close();
            if (File.Exists(targetPath))
            {
                Debug.Log(string.Format("<color=yellow>copy {0} to {1} success!</color>", fileName, targetPath));
            }
            else
            {
                Debug.Log(string.Format("<color=yellow>copy {0} to {1} fail!</color>", fileName, targetPath));
            }
        }
        www.Dispose();
    }

    /// <summary>
    /// 下载ZipFile
    /// </summary>
    public void DownLoadZipFile(Action<HashSet<string>> callback)
    {
        Debug.Log("<color=yellow>Start DownLoad ZipFile</color>");
        if (File.Exists(zipurlPath) && !File.Exists(zipFilePath))
        {
            isDownZipBundleData = true;
            List<string> downFiles = new List<string>();
            myHttpDownLoader = new MyHttpDownLoad();
            myHttpDownLoader.persistancePath = savepath;
            string[] urlAndZipfile = this.ParseZipUrl();
            if (urlAndZipfile.Length > 0)
            {
                if (!string.IsNullOrEmpty(urlAndZipfile[1]))
                {
                    int index = urlAndZipfile[1].LastIndexOf('/');
                    zipfileName = urlAndZipfile[1].Substring(index + 1);
                    downFiles.Add(zipfileName + suffix);
                    myHttpDownLoader.Download(urlPath, savepath, downFiles, callback, GetProcessValue);
                }
            }
            
        }
        else
        {
            Debug.LogError("zipurl.txt is not find!!!");
        }
    }
    /// <summary>
    /// 读取指定文件
    /// </summary>
    /// <returns>返回指定文件的一个域名</returns>
    public string[] ParseZipUrl()
    {
        string[] content = new string[2];
        if (File.Exists(zipurlPath))
        {
            string text = File.ReadAllText(zipurlPath);
            string[] files = text.Split(splitletters);
            foreach (string line in files)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    content = files[0].Split(new char[] { '&' });
                    string[] kv = line.Split(new char[] { '&' });
                    if (kv.Length > 0)
                    {
                        int index = kv[1].LastIndexOf('/');
                        if (index != -1)
                        {
                            zipfileName = content[1].Substring(index + 1);
                            zipBundleDataUrl = content[1].Substring(0, index) + "/zipBundleData.txt";
                            Debug.LogError("zipfileName:" + zipfileName);
                            if (!urlPath.Contains(kv[1].Substring(0, index + 1)))
                            {
                                urlPath.Add(kv[1].Substring(0, index + 1));
                            }
                        }
                    }
                }
            }
        }
        return content;
    }

    /// <summary>
    /// Progress callback handed to the zip downloader; Update turns the value into the slider and
    /// label.
    /// </summary>
    public void GetProcessValue(float process)
    {
        zipFileProcess = process;
    }

    /// <summary>
    /// Fetches zipBundleData.txt from the zip's directory into savepath; it does nothing until
    /// ParseZipUrl has set zipBundleDataUrl, and a failed request writes nothing.
    /// </summary>
    public IEnumerator DownLoadZipBundleData()
    {
        if (!string.IsNullOrEmpty(zipBundleDataUrl))
        {
            Debug.Log(string.Format("<color=yellow>download zipBundleData.txt:{0}</color>", zipBundleDataUrl));
            WWW www = new WWW(zipBundleDataUrl);
            yield return www;
            if (www.error == null)
            {
                if (!Directory.Exists(savepath))
                {
                    Directory.CreateDirectory(savepath);
                }
                File.WriteAllBytes(savepath + "/zipBundleData.txt", www.bytes);
            }
            www.Dispose();
        }
    }

    /// <summary>
    /// Entry point for phase two and for the retry button: it stops every coroutine, empties all
    /// lists and builders, hides the error dialog and tries three version URLs in order, using the
    /// test set when the test object is active.
    /// </summary>
    private void DownServerVersion()
    {
        StopAllCoroutines();
        Clear();
        HideErrorTips();

        List<string> versionUrls = new List<string>();
		if(isTestDownObj.activeSelf)
		{
			versionUrls.Add(VersionTestFile);
            versionUrls.Add(VersionTestFileTwo);
            versionUrls.Add(VersionTestFileThree);
		}
		else
		{
			versionUrls.Add(VersionFile);
            versionUrls.Add(VersionFileTwo);
            versionUrls.Add(VersionFileThree);
		}
        StartCoroutine(DownUrl(versionUrls));
    }

    /// <summary>
    /// Acts on DetectNewVersion: 1 means a patch update, so the server list is fetched and diffed;
    /// 0 means nothing to do; 2 means the major or minor part is newer, so the user is told to get
    /// a new build and no retry is offered.
    /// </summary>
    IEnumerator DownServerBundle()
    {
        int type = DetectNewVersion();
        if (type == 1)
        {
            bLoadBundleDataFail = false;
            yield return StartCoroutine(this.CheckResourcesFileList());
            // The server list failed on every host, so the whole step reruns itself, up to three
            // extra times across the component's life.
            if (bLoadBundleDataFail)
            {
                if (countDownBundleData < 3)
                {
                    countDownBundleData++;
                    StartCoroutine(DownServerBundle());
                }
                else
                {
                    ShowErrorTips(true, wwwErrorTipStr);
                }
                yield break;
            }
            DownServerAssetBundle();
            
        }
        else if (type == 0)
        {
            LoadScenes();
        }
        else if (type == 2)
        {
            ShowErrorTips(false, text9);
        }
    }

	/// <summary>
	/// On mobile data it first shows the size and a confirm button through ShowCdnDetail; on Wi-Fi
	/// or LAN it starts at once; with no network it only logs and leaves the screen as it is.
	/// </summary>
	void DownServerAssetBundle()
	{
        FillUpdateData();

        if (needUpdateBundleInfoDict.Count > 0)
		{
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                ShowCdnDetail();
            }
            else if(Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                ClickDownCdnFile(null);
            }
            else
            {
                Debug.LogError("Application.internetReachability : " + Application.internetReachability);
            }
			
		}
        else
        {
            LoadScenes();
        }
	}

	/// <summary>
	/// Hands control to the next stage by adding AssemblyLoader to the object tagged Loading, only
	/// when none is there, so repeated calls do not add a second one. FindGameObjectWithTag returns
	/// null when no object has the tag, and GetComponent then throws.
	/// </summary>
	void LoadScenes()
	{
        if(isIOSForCheckVersion)
        {
            m_Label.text = text0;
        }
        else
        {
            m_Label.text = sceneInitStr;
        }

		GameObject loading = GameObject.FindGameObjectWithTag("Loading");
		AssemblyLoader assemblyLoader = loading.GetComponent<AssemblyLoader>();
		if (null == assemblyLoader)
		{
            loading.AddComponent<AssemblyLoader>();
		}
	}

    void OnDestroy()
	{
        StopAllCoroutines();
		Clear();
	}
    
    //游戏打点
    public void Unity2Java_SDKBreakPoint(int gamePoint)
    {
        string gameEvent = string.Empty;
        switch ((GamePoint_SdkCall)gamePoint)
        {
            case GamePoint_SdkCall.Game_Start:
                gameEvent = "Game_Start";
                break;
            case GamePoint_SdkCall.Game_Check_Update:
                gameEvent = "Game_Check_Update";
                break;
            case GamePoint_SdkCall.Game_Check_Update_Fail:
                gameEvent = "Game_Check_Update_Fail";
                break;
            case GamePoint_SdkCall.Game_Start_Update:
                gameEvent = "Game_Start_Update";
                break;
            case GamePoint_SdkCall.Game_End_Update:
                gameEvent = "Game_End_Update";
                break;
            case GamePoint_SdkCall.Game_Get_Announcement:
                gameEvent = "Game_Get_Announcement";
                break;
            default:
                break;
        }
        AndroidJavaClass android = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = android.GetStatic<AndroidJavaObject>("currentActivity");
        activity.Call("Unity2Java_BreakPoint", gameEvent);
    }


    /// <summary>
    /// Platform folder used in remote and streaming paths; any platform other than Android or
    /// iPhone, the editor included, maps to "pc".
    /// </summary>
    public string RuntimePlat
    {
        get
        {
            string plat = "pc";
            if (Application.platform == RuntimePlatform.Android)
            {
                plat = "android";
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                plat = "ios";
            }
            return plat;
        }
    }


    /// <summary>
    /// Each updater draws only while its own flag is set, so more than one can draw in a frame when
    /// flags overlap.
    /// </summary>
    private void Update()
    {
        UpdateDownServerBundleProcess();
        UpdateDownStreamConfigData();
        UpdateZipBundleData();
	}

    /// <summary>
    /// Every fifth frame it adds the listed sizes of copied files to each live request's progress
    /// times bytesDownloaded, converts the total to megabytes like allsize and clamps it. For
    /// example, 2.56 of 5.12 MB shows 50 percent.
    /// </summary>
    void UpdateDownStreamConfigData()
    {
        if (isDownStreamConfig)
        {
            m_SliderParent.SetActive(true);
            m_Slider.gameObject.SetActive(true);
            if (Time.frameCount % 5 == 0)
            {
                cursize = 0;
                for (int i = 0; i < hasDownList.Count; i++)
                {
                    var key = hasDownList[i];
                    cursize += streamBundleData[key].bundleSize;
                }
                for (int i = cdnbundles.Count - 1; i >= 0; i--)
                {
                    if (cdnbundles[i] != null)
                    {
                        cursize += cdnbundles[i].progress * cdnbundles[i].bytesDownloaded;
                    }
                }
                float currentSize = Mathf.Floor(cursize / 1024 * 0.1f) * 0.01f;
                if (currentSize >= allsize)
                {
                    currentSize = allsize;
                }
                m_Label.text = text0 + ":" + (int)((currentSize/allsize)*100) + "%";
                m_Slider.value = currentSize / allsize;
            }
        }
    }

    /// <summary>
    /// Runs every frame while bundles download; the finished names are looked up in
    /// serverBundleData, which is where needUpdateDict's keys come from. When the slider reaches 1,
    /// the tip panel is hidden.
    /// </summary>
    void UpdateDownServerBundleProcess()
    {
        if (isDownResource)
        {
            m_SliderParent.SetActive(true);
            m_Slider.gameObject.SetActive(true);
            cursize = 0;
            for (int i = 0; i < hasDownList.Count; i++)
            {
                var key = hasDownList[i];
                cursize += serverBundleData[key].bundleSize;
            }
            for (int i = cdnbundles.Count - 1; i >= 0; i--)
            {
                if (cdnbundles[i] != null)
                {
                    cursize += cdnbundles[i].progress * cdnbundles[i].bytesDownloaded;
                }
            }
            float currentSize = Mathf.Floor(cursize / 1024 * 0.1f) * 0.01f;

            if (currentSize > allsize)
            {
                currentSize = allsize;
            }
            m_downingLab.text = string.Format(text4, currentSize, allsize);
            m_Slider.value = currentSize / allsize;
            if (m_Slider.value >= 1)
            {
                m_DownTips.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Label priority: with no network it shows the network message; below completion it shows the
    /// percentage and megabytes from the downloader, or the network message when the downloader
    /// reports an error; at completion it shows the unzip text. The "#.##" format turns 1,572,864
    /// bytes into "1.5" and zero into an empty string.
    /// </summary>
    void UpdateZipBundleData()
    {
        if (isDownZipBundleData)
        {
            m_SliderParent.SetActive(true);
            m_Slider.gameObject.SetActive(true);
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                m_Label.text = text17;
            }
            else
            {
                if (zipFileProcess < 1f)
                {
                    if (myHttpDownLoader.isNetError)
                    {
                        m_Label.text = text17;
                    }
                    else
                    {
                        m_Label.text = string.Format(text18, (int)(zipFileProcess * 100), (myHttpDownLoader.allFileLength / 1024f / 1024f).ToString("#.##"), (myHttpDownLoader.allTotalLength / 1024f / 1024f).ToString("#.##"));
                    }
                }
                else
                {
                    m_Label.text = text3;
                }
                m_Slider.value = zipFileProcess;
            }
        }

        // Checked after the block above, so once unpacking is finished this text replaces whatever
        // it wrote.
        if (isZipBundleReleaseOK)
        {
            m_Label.text = text19;
        }
    }

	/// <summary>
	/// Copies the packaged bundle list, then every .bin, .txt or .xml file it names, from streaming
	/// assets into savepath with up to three copies at once. On full success it drops the
	/// partial-download record and saves initversion when the saved version is older; with
	/// noNeedCopyConfig it only reads the list.
	/// </summary>
	IEnumerator DownConfigTable(bool noNeedCopyConfig = false)
	{
        m_Label.text = text0;
        allsize = 0;
        cdnbundles.Clear();
        streamBundleData.Clear();
        m_wwwIsErrorDict.Clear();
        
        // The list copy gets no file name, so its own failure is not entered in m_wwwIsErrorDict.
        yield return StartCoroutine(
            Down2Persistent(streamBundleDataUrl, streamBundleDataInpersistent)
        );

        if (noNeedCopyConfig)
        {
            streamBundleData = ReadBundleData(streamBundleDataInpersistent);
            Debug.Log("Current Version for IOS Check,need't copy Configtable load from StreamingAssets,read streamBundleDataing... ");
            yield break;
        }

        // Builds the label as "index. name" followed by the failure text for each failed file.
        if (m_wwwIsErrorDict.Count > 0)
        {
            string textTemp = string.Empty;
            int i = 0;
            foreach (var str in m_wwwIsErrorDict.Keys)
            {
                textTemp = textTemp + i + ". " + str + strError0;// "下载失败";
                i++;
                Debug.LogError(str + "  can not load");
            }

            m_Label.text = textTemp;
        }
        else
        {
            streamBundleData = ReadBundleData(streamBundleDataInpersistent);
            Dictionary<string, int> urlDict = new Dictionary<string, int>();
            using (var iter = streamBundleData.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    // Only these three extensions are copied; the remaining packaged entries are
                    // not copied here.
                    if (kv.Key.EndsWith(".bin") || kv.Key.EndsWith(".txt") || kv.Key.EndsWith(".xml"))
                    {
                        urlDict[kv.Key] = 0;
                        allsize += kv.Value.bundleSize;
                    }
                }
            }

            allsize = Mathf.Floor(allsize / 1024 * 0.1f) * 0.01f;

            if (urlDict.Count > 0)
            {
                isDownStreamConfig = true;
            }
            hasDownList.Clear();
            m_wwwIsErrorDict.Clear();
            // Scheduling loop: in each frame where fewer than three copies run, it marks one
            // pending or retryable file as downloading and starts it, so at most one new copy
            // starts per frame. When nothing can be picked and none is in state 1, every remaining
            // file has used up its retries and the loop ends early.
            while (urlDict.Count > hasDownList.Count)
            {
                if (coroutineCount < 3)
                {
                    string fileName = GetNeedDownBundleName(urlDict, m_wwwIsErrorDict);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string urlTemp = StreamPath + fileName;
                        urlDict[fileName] = 1;
                        StartCoroutine(this.Down2Persistent(urlTemp, savepath + "/" + fileName, streamBundleData[fileName], fileName, urlDict));
                    }
                    else
                    {
                        bool isLoading = false;
                        foreach (KeyValuePair<string, int> keyValue in urlDict)
                        {
                            if (keyValue.Value  == 1)
                            {
                                isLoading = true;
                                break;
                            }
                        }
                        if (!isLoading)
                        {
                            break;
                        }
                    }
                }
                yield return null;
            }

            // Stops UpdateDownStreamConfigData from drawing.
            isDownStreamConfig = false;

            if (m_wwwIsErrorDict.Count > 0)
            {
                string textTemp = string.Empty;
                int i = 0;
                foreach (var str in m_wwwIsErrorDict.Keys)
                {
                    textTemp = textTemp + i + ". " + str + strError0;// "下载失败";
                    i++;
                    Debug.LogError(str + "  can not load");
                }

                m_Label.text = textTemp;
            }
            else //成功全部下载streambundle
            {
                if (File.Exists(hadDownPath))
                {
                    File.Delete(hadDownPath);
                }
                // The version is written only when it was older, so a newer saved patch version is
                // kept.
                if (DetectIsNewStreamData())
                {
                    SaveNewVersionToLocal(initversion);
                }
            }
        }
    }

    /// <summary>
    /// Set by OnDownServerBundleListData when every host fails; DownServerBundle clears it before
    /// the fetch and reads it afterwards.
    /// </summary>
    bool bLoadBundleDataFail = false;
	/// <summary>
	/// Reloads the stream and persistent lists from disk, builds the list URL by turning the server
	/// version's dots into slashes, for example "1.0.3" into "1/0/3/bundledata.a", and fetches it
	/// over RemotePathList into serverBundleData. The check-update event is reported even when the
	/// fetch fails.
	/// </summary>
	IEnumerator CheckResourcesFileList()
	{
		Debug.LogError("CheckResourcesFileList,first read bundledata.txt second read persistant bundledata.txt");
		serverBundleData.Clear();
		presistenData.Clear();
		streamBundleData.Clear();
		if (File.Exists(streamBundleDataInpersistent))
		{
            streamBundleData = ReadBundleData(streamBundleDataInpersistent);
         }
        else
        {
            Debug.LogError("can not find " + streamBundleDataInpersistent + " please check it ！");
		}
		
		if (File.Exists(persistentBundleDataPath))          
		{
            presistenData = ReadBundleData(persistentBundleDataPath);
        }
        else
        {
            Debug.LogError("bundledat.txt not exist in persistantpath");
        }
		
		m_Label.text = text8;   //"列表更新中..."

		string dirRootPath = serverNewVersion.Replace(".","/");
		string urlServer = dirRootPath+ "/bundledata.a";
		
        Debug.LogError("start download cdn bundledata.a,calculate call size and down bundlefile");
        yield return StartCoroutine(this.OnDownServerBundleListData(RemotePathList, urlServer, serverBundleData));
        this.Unity2Java_SDKBreakPoint((int)GamePoint_SdkCall.Game_Check_Update);
    }

    /// <summary>
    /// Builds the download set and the next bundledata.txt text. It returns at once when the local
    /// major or minor version is higher, or when the server list is empty, leaving both cleared.
    /// Otherwise it seeds sbPersistentBundle with the files already downloaded, then walks the
    /// server list as described below and finally appends the split list entries that were not
    /// downloaded and are not superseded.
    /// </summary>
    void FillUpdateData()
    {
        
        if (LocalVersionIsHigh())
        {
            return;
        }
        if (serverBundleData.Count > 0)
        {
            hadDownBundleDict.Clear();
            sbHadUpdateBundle.Remove(0, sbHadUpdateBundle.Length);

            needUpdateBundleInfoDict.Clear();
            needUpdateDict.Clear();
            sbPersistentBundle.Remove(0, sbPersistentBundle.Length);

            if (File.Exists(hadDownPath))
            {
                hadDownBundleDict = this.ReadBundleData(hadDownPath);
                using (var iter = hadDownBundleDict.GetEnumerator())
                {
                    while (iter.MoveNext())
                    {
                        var kv = iter.Current;
                        sbPersistentBundle.Append(kv.Value.bundleVersion);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.Append(kv.Value.bundleName);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.AppendLine(kv.Value.bundleSize.ToString());
                    }
                }
            }

            Dictionary<string, BundleDataInfo> zipBundleDict = new Dictionary<string, BundleDataInfo>();
            // ParseZipBundleData falls back to bundledata.txt when only zipfile.txt exists.
            if (File.Exists(zipBundleDataPath) || File.Exists(zipFilePath))
            {
                zipBundleDict = this.ParseZipBundleData();
            }
            using (var iter = serverBundleData.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    BundleDataInfo persistentInfo = new BundleDataInfo();
                    BundleDataInfo streamInfo = new BundleDataInfo();
                    BundleDataInfo hadDownInfo = new BundleDataInfo();
                    BundleDataInfo zipInfo = new BundleDataInfo();
                    presistenData.TryGetValue(kv.Key, out persistentInfo);
                    streamBundleData.TryGetValue(kv.Key, out streamInfo);
                    hadDownBundleDict.TryGetValue(kv.Key, out hadDownInfo);
                    zipBundleDict.TryGetValue(kv.Key, out zipInfo);
                    // A bundle not in the packaged list is always listed for persistence and
                    // downloaded unless the zip list holds the same version. For example, server
                    // v5 with zip v5 means no download.
                    if (string.IsNullOrEmpty(streamInfo.bundleName) || streamBundleData.Count == 0)
                    {
                        sbPersistentBundle.Append(kv.Value.bundleVersion);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.Append(kv.Value.bundleName);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.AppendLine(kv.Value.bundleSize.ToString());
                        if (zipInfo.bundleVersion != kv.Value.bundleVersion)
                        {
                            needUpdateBundleInfoDict[kv.Key] = kv.Value;
                            needUpdateDict[kv.Key] = 0;
                        }
                        // zipBundleDict is already loaded, so deleting the file here does not
                        // affect the remaining iterations; the snapshot is used only for this one
                        // diff.
                        if (File.Exists(zipBundleDataPath))
                        {
                            File.Delete(zipBundleDataPath);
                            Debug.LogError("needUpdateList Generate OK,delete zipbundledata.txt");
                        }
                    }
                    else if (streamInfo.bundleVersion != kv.Value.bundleVersion)
                    {
                        sbPersistentBundle.Append(kv.Value.bundleVersion);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.Append(kv.Value.bundleName);
                        sbPersistentBundle.Append("&");
                        sbPersistentBundle.AppendLine(kv.Value.bundleSize.ToString());
                        // persistent<stream<server
                        if (persistentInfo.bundleVersion != kv.Value.bundleVersion)
                        {
                            if (hadDownInfo.bundleVersion != kv.Value.bundleVersion)
                            {
                                needUpdateBundleInfoDict[kv.Key] = kv.Value;
                                needUpdateDict[kv.Key] = 0;
                            }

                        }
                    }
                }
            }

            if (File.Exists(splitBundleDataPath))
            {
                splitBundleDict = this.ReadBundleData(splitBundleDataPath);
                using (var iter = splitBundleDict.GetEnumerator())
                {
                    while (iter.MoveNext())
                    {
                        var kv = iter.Current;
                        // Lines from several sources can repeat a name; ReadBundleData keeps the
                        // last line for a name, so a later line wins when the file is read back.
                        if (!hadDownBundleDict.ContainsKey(kv.Key))
                        {
                            bool canLoad = false;
                            if (serverBundleData.ContainsKey(kv.Key))
                            {
                                BundleDataInfo value = new BundleDataInfo();
                                streamBundleData.TryGetValue(kv.Key, out value);
                                if (value.bundleVersion != kv.Value.bundleVersion)
                                {
                                    canLoad = true;
                                }
                            }
                            if (!canLoad)
                            {
                                sbPersistentBundle.Append(kv.Value.bundleVersion);
                                sbPersistentBundle.Append("&");
                                sbPersistentBundle.Append(kv.Value.bundleName);
                                sbPersistentBundle.Append("&");
                                sbPersistentBundle.AppendLine(kv.Value.bundleSize.ToString());
                            }
                        }
                    }
                }
            }
            Debug.LogError("needupdateBundleCount--" + needUpdateBundleInfoDict.Count);
        }
    }

    /// <summary>
    /// Reads zipbundledata.txt, or bundledata.txt when that is absent, into a dictionary; it
    /// returns an empty one when neither exists. Every non-empty line must have three '&amp;'
    /// fields with numeric version and size, and Add throws on a repeated name.
    /// </summary>
    public Dictionary<string, BundleDataInfo> ParseZipBundleData()
    {
        Dictionary<string, BundleDataInfo> kvDict = new Dictionary<string, BundleDataInfo>();
        if (File.Exists(zipBundleDataPath))
        {
            string text = File.ReadAllText(zipBundleDataPath);
            string[] files = text.Split(splitletters);
            for (int i = 0; i < files.Length; i++)
            {
                if (string.IsNullOrEmpty(files[i]))
                {
                    continue;
                }
                string[] kv = files[i].Split(new char[] { '&' });
                if (kv != null)
                {
                    BundleDataInfo _bundleDataInfo = new BundleDataInfo();
                    _bundleDataInfo.bundleName = kv[1];
                    _bundleDataInfo.bundleVersion = long.Parse(kv[0]);
                    _bundleDataInfo.bundleSize = long.Parse(kv[2]);
                    kvDict.Add(kv[1], _bundleDataInfo);
                }
            }
        }
        else
        {
            if(!File.Exists(persistentBundleDataPath))
            {
                Debug.LogError("Second or... can't find bundledata.txt , path  = " + zipBundleDataPath + " Read BundleData.txt:" + persistentBundleDataPath);
                return kvDict;
            }

            string text = File.ReadAllText(persistentBundleDataPath);
            string[] files = text.Split(splitletters);
            for (int i = 0; i < files.Length; i++)
            {
                if (string.IsNullOrEmpty(files[i]))
                {
                    continue;
                }
                string[] kv = files[i].Split(new char[] { '&' });
                if (kv != null)
                {
                    BundleDataInfo _bundleDataInfo = new BundleDataInfo();
                    _bundleDataInfo.bundleName = kv[1];
                    _bundleDataInfo.bundleVersion = long.Parse(kv[0]);
                    _bundleDataInfo.bundleSize = long.Parse(kv[2]);
                    kvDict.Add(kv[1], _bundleDataInfo);
                }
            }
        }

        return kvDict;
    }

    /// <summary>
    /// 从needLoadDict中取得未下载的包,没有时从loadErrorDict里取得下载失败且失败次数少于3的包
    /// </summary>
    /// <param name="needLoadDict"></param>
    /// <returns></returns>
    private string GetNeedDownBundleName(Dictionary<string, int> needLoadDict,Dictionary<string,int> loadErrorDict)
    {
        string fileName = string.Empty;
        using (var iter = needLoadDict.GetEnumerator())
        {
            while (iter.MoveNext())
            {
                var kv = iter.Current;
                if (kv.Value == 0)//0 当前没有正在下载
                {
                    fileName = kv.Key;
                    break;
                }
            }
        }
        if (string.IsNullOrEmpty(fileName) && loadErrorDict != null)
        {
            using (var iter = loadErrorDict.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    if (kv.Value < 3 && needLoadDict[kv.Key] == 3)//某一个包特定数量，还没有加载成功
                    {
                        fileName = kv.Key;
                        break;
                    }
                }
            }
        }
        return fileName;
    }

    /// <summary>
    /// Uses the same scheduler as the config copy, but each URL is
    /// "&lt;major&gt;/&lt;minor&gt;/&lt;bundleVersion&gt;/&lt;name&gt;" with spaces removed,
    /// fetched over RemotePathList. For example, server "1.0.7" and bundle "ui/main" at version 6
    /// give "1/0/6/ui/main". On full success it rewrites bundledata.txt, saves the server version,
    /// waits three frames and loads; any failure shows the error dialog with retry.
    /// </summary>
    IEnumerator DownResource()
    {
        
        if (needUpdateBundleInfoDict.Count > 0)
        {
            isDownResource = true;
            hasDownList.Clear();
            coroutineCount = 0;
            m_wwwIsErrorDict.Clear();
            while (needUpdateDict.Count > hasDownList.Count)
            {
                if (coroutineCount < 3)
                {
                    string fileName = GetNeedDownBundleName(needUpdateDict, m_wwwIsErrorDict);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string[] dirRootPath = serverNewVersion.Split(new char[] { '.' });
                        string urlTemp = dirRootPath[0] + "/" + dirRootPath[1] + "/" + needUpdateBundleInfoDict[fileName].bundleVersion + "/" + fileName;
                        urlTemp = urlTemp.Replace(" ", string.Empty);
                        needUpdateDict[fileName] = 1;
                        StartCoroutine(this.DownServer2Persistent(RemotePathList, urlTemp, savepath + "/" + fileName, needUpdateBundleInfoDict[fileName], fileName, needUpdateDict));
                    }
                    else
                    {
                        bool isLoading = false;
                        foreach (KeyValuePair<string, int> keyValue in needUpdateDict)
                        {
                            if (keyValue.Value == 1)
                            {
                                isLoading = true;
                                break;
                            }
                        }
                        if (!isLoading)
                        {
                            break;
                        }
                    }
                }
                yield return null;
            }

            isDownResource = false;

            if (m_DownTips.activeSelf)
            {
                m_DownTips.SetActive(false);
            }

            if (m_wwwIsErrorDict.Count > 0)
            {
                Debug.Log("error--DownResource");
                ShowErrorTips(true, wwwErrorTipStr);
            }
            else//成功
            {
                if (File.Exists(hadDownPath))
                {
                    File.Delete(hadDownPath);
                }
                // Writing the merged list before SaveNewVersion means a new version number is
                // never saved without its list.
                if (sbPersistentBundle.Length > 0)
                {
                    File.WriteAllText(persistentBundleDataPath, sbPersistentBundle.ToString());
                }
                this.SaveNewVersion();
                this.Unity2Java_SDKBreakPoint((int)GamePoint_SdkCall.Game_End_Update);
                m_Label.text = "游戏初始化，不同机器时间不同...";//"游戏初始化，不同机器时间不同...";
                yield return null;
                yield return null;
                yield return null;
                LoadScenes();
            }
        }
        else
        {
            LoadScenes();
        }

    }

    /// <summary>
    /// Used for streaming-asset copies. It writes only when the request succeeded and the target
    /// lies under savepath; otherwise it marks the file failed and raises its error count. With
    /// bundleInfo it also appends the line to sbHadUpdateBundle, rewrites hadDownFile.txt and adds
    /// the name to hasDownList, which is what ends the caller's loop.
    /// </summary>
    IEnumerator Down2Persistent(string url, string targetFilePath, BundleDataInfo? bundleInfo = null, string fileName = null, Dictionary<string, int> needLoadDict = null)
    {
        coroutineCount++;
        WWW www = new WWW(url);
        cdnbundles.Add(www);
        yield return www;
        if (www.error == null && IsInsideSaveFolder(targetFilePath))
        {
            string directoryPath = Path.GetDirectoryName(targetFilePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            File.WriteAllBytes(targetFilePath, www.bytes);
            if (bundleInfo != null)
            {
                BundleDataInfo info = bundleInfo.Value;
                sbHadUpdateBundle.Append(info.bundleVersion);
                sbHadUpdateBundle.Append("&");
                sbHadUpdateBundle.Append(info.bundleName);
                sbHadUpdateBundle.Append("&");
                sbHadUpdateBundle.AppendLine(info.bundleSize.ToString());
                if (sbHadUpdateBundle.Length > 0)
                {
                    File.WriteAllText(hadDownPath, sbHadUpdateBundle.ToString());
                }
                hasDownList.Add(info.bundleName);
            }
            if (!string.IsNullOrEmpty(fileName) && needLoadDict != null)
            {
                needLoadDict[fileName] = 2;
                if(m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict.Remove(fileName);
                }
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict.Remove(fileName);
                }
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(fileName) && needLoadDict != null)
            {
                needLoadDict[fileName] = 3;
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict[fileName] = m_wwwIsErrorDict[fileName] + 1;
                }
                else
                {
                    m_wwwIsErrorDict[fileName] = 0;
                }
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict[fileName] = m_wwwIsErrorDict[fileName] + 1;
                }
                else
                {
                    m_wwwIsErrorDict[fileName] = 0;
                }
            }

        }
        cdnbundles.Remove(www);

        coroutineCount--;
        www.Dispose();
        www = null;
    }

    /// <summary>
    /// Resolves both paths and checks the prefix with a separator appended. For example, with
    /// savepath "/d/files" the base is "/d/files/", so "/d/files/../x" resolves to "/d/x" and is
    /// rejected, as is a sibling like "/d/files2/a".
    /// </summary>
    private bool IsInsideSaveFolder(string targetFilePath)
    {
        string basePath = Path.GetFullPath(savepath).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(targetFilePath);
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// 读取指定路径的bundledata文件
    /// </summary>
    /// <param name="readPath"></param>
    /// <returns></returns>
	Dictionary<string, BundleDataInfo> ReadBundleData(string readPath)
	{
        Dictionary<string, BundleDataInfo> bundleDatas = new Dictionary<string, BundleDataInfo>();
        if (File.Exists(readPath))
        {
            string text = File.ReadAllText(readPath);
            string[] files = text.Split(splitletters);
            for (int i = 0; i < files.Length; i++)
            {
                if (string.IsNullOrEmpty(files[i]))
                {
                    continue;
                }
                string[] kv = files[i].Split(new char[] { '&' });
                if (kv != null && kv.Length > 2)
                {
                    BundleDataInfo _bundleDataInfo = new BundleDataInfo();
                    _bundleDataInfo.bundleName = kv[1];
                    _bundleDataInfo.bundleVersion = long.Parse(kv[0]);
                    _bundleDataInfo.bundleSize = long.Parse(kv[2]);
                    bundleDatas[kv[1]] = _bundleDataInfo;
                }
            }
        }

        return bundleDatas;
    }

    /// <summary>
    /// Tries each host in order, reusing one WWW through InitWWW, and stops at the first one that
    /// finishes without error or stall; after all fail, the last error text is kept. It records the
    /// result like Down2Persistent and also keeps the first error text per file in m_wwwCdnError,
    /// clearing it on success.
    /// </summary>
    IEnumerator DownServer2Persistent(List<string> connectPathList, string urlWithOutConnectPath, string targetFilePath, BundleDataInfo? bundleInfo, string fileName, Dictionary<string, int> needLoadDict)
    {
        coroutineCount++;
        WWW www = null;
        byte[] wwwbytes = null;
        string wwwError = string.Empty;
        string url = String.Empty;

        bool bTimeOut = false;
        float timeNow = 0;
        float progress = 0;
        for (int i = 0; i < connectPathList.Count; i++)
        {
            bTimeOut = false;
            timeNow = Time.realtimeSinceStartup;
            url = connectPathList[i] + urlWithOutConnectPath;
            if (www == null)
            {
                www = new WWW(url);
                cdnbundles.Add(www);
            }
            else
            {
                www.InitWWW(url);
            }
            progress = www.progress;
            while (!www.isDone && www.error == null)
            {
                // Stall check: with timeout 20, progress stuck at 0.4 from time 100 to 120.1
                // counts as a timeout, while any change in progress restarts the timer.
                if (Time.realtimeSinceStartup - timeNow > timeout && progress == www.progress)
                {
                    bTimeOut = true;
                    break;
                }
                else if (progress != www.progress)
                {
                    timeNow = Time.realtimeSinceStartup;
                    progress = www.progress;
                }
                yield return m_endFrame;
            }

            if (!bTimeOut && string.IsNullOrEmpty(www.error))
            {
                wwwbytes = www.bytes;
                wwwError = string.Empty;
                break;
            }
            else
            {
                if (isTestDownObj.activeSelf)
                {
                    if (!bTimeOut)
                    {
                        wwwError = www.error;
                    }
                    else
                    {
                        wwwError = "connect time out " + fileName;
                    }
                }
                else
                {
                    if (!bTimeOut)
                    {
                        // Outside test mode the URL is removed from the error text and the file
                        // name is appended instead.
                        wwwError = www.error.Replace(url, string.Empty) + " " + fileName;
                    }
                    else
                    {
                        wwwError = "connect time out " + fileName;
                    }
                }
                wwwbytes = null;
                yield return m_endFrame;
            }
        }


        // The path check runs after the download, so a target outside savepath is reported as a
        // failed download for that file.
        if (string.IsNullOrEmpty(wwwError) && !IsInsideSaveFolder(targetFilePath))
        {
            wwwError = "invalid file path " + fileName;
        }

        if (string.IsNullOrEmpty(wwwError) && wwwbytes != null && wwwbytes.Length > 0)
        {
            string directoryPath = Path.GetDirectoryName(targetFilePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            File.WriteAllBytes(targetFilePath, wwwbytes);
            if (bundleInfo != null)
            {
                BundleDataInfo info = bundleInfo.Value;
                sbHadUpdateBundle.AppendLine(info.bundleVersion + "&" + info.bundleName + "&" + info.bundleSize);
                if (sbHadUpdateBundle.Length > 0)
                {
                    File.WriteAllText(hadDownPath, sbHadUpdateBundle.ToString());
                }
                hasDownList.Add(info.bundleName);
            }
            if (!string.IsNullOrEmpty(fileName) && needLoadDict != null)
            {
                needLoadDict[fileName] = 2;
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict.Remove(fileName);
                }
                if (m_wwwCdnError.ContainsKey(fileName))
                {
                    m_wwwCdnError.Remove(fileName);
                }
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict.Remove(fileName);
                }
                if (m_wwwCdnError.ContainsKey(fileName))
                {
                    m_wwwCdnError.Remove(fileName);
                }
            }
        }
        else
        {
            Debug.Log("<color=red> Error  :" + coroutineCount + "    " + wwwError + "</color>");
            if (!string.IsNullOrEmpty(fileName) && needLoadDict != null)
            {
                needLoadDict[fileName] = 3;
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict[fileName] = m_wwwIsErrorDict[fileName] + 1;
                }
                else
                {
                    m_wwwIsErrorDict[fileName] = 0;
                }
                if (!m_wwwCdnError.ContainsKey(fileName))
                {
                    m_wwwCdnError[fileName] = wwwError;
                }
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                if (m_wwwIsErrorDict.ContainsKey(fileName))
                {
                    m_wwwIsErrorDict[fileName] = m_wwwIsErrorDict[fileName] + 1;
                }
                else
                {
                    m_wwwIsErrorDict[fileName] = 0;
                }
                if (!m_wwwCdnError.ContainsKey(fileName))
                {
                    m_wwwCdnError[fileName] = wwwError;
                }
            }
        }
        cdnbundles.Remove(www);

        // The request is disposed only when it was not left behind by a timeout.
        if (www != null && !bTimeOut)
        {
            www.Dispose();
        }
        www = null;
        coroutineCount--;
    }

    /// <summary>
    /// Returns 2 when the server's major*1000+minor is greater than the local one, 1 when major and
    /// minor are not lower and the patch is higher, and 0 otherwise or when the server version
    /// lacks three parts. A missing or short local version, or one below the built-in major or
    /// minor, is replaced by initversion. For example, local "1.0.2" with server "1.0.5" returns 1,
    /// and with server "1.1.0" returns 2.
    /// </summary>
    int DetectNewVersion()
    {
        string current = GetLocalVersion();
        string[] versions = current.Split(new char[] { '.' });

        string[] initversions = initversion.Split(new char[] { '.' });
        if (versions == null || versions.Length < 3 || long.Parse(versions[0]) < long.Parse(initversions[0]) || long.Parse(versions[1]) < long.Parse(initversions[1]))
        {
            versions = initversions;
		}

        string[] serverversions = serverNewVersion.Split(new char[] { '.' });

        if (serverversions == null || serverversions.Length < 3)
        {
            return 0;
        }

        if ((long.Parse(serverversions[0]) * 1000L + long.Parse(serverversions[1])) > (long.Parse(versions[0]) * 1000L + long.Parse(versions[1])))
        {
            return 2;
        }
        if (long.Parse(serverversions[0]) >= long.Parse(versions[0]) && long.Parse(serverversions[1]) >= long.Parse(versions[1]) && long.Parse(serverversions[2]) > long.Parse(versions[2]))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// True when the server version is unusable or its major or minor part is below the local one;
    /// the patch part is ignored. For example, local "1.2.0" with server "1.1.9" returns true.
    /// </summary>
    bool LocalVersionIsHigh()
    {
        string current = GetLocalVersion();

        string[] versions = current.Split(new char[] { '.' });
        if (versions == null || versions.Length < 3 )
        {
            current = initversion;
            versions = current.Split(new char[] { '.' });
        }

        string[] serverversions = serverNewVersion.Split(new char[] { '.' });
        if (serverversions == null || serverversions.Length < 3)
        {
            return true;
        }

        if (long.Parse(serverversions[0]) < long.Parse(versions[0]) || long.Parse(serverversions[1]) < long.Parse(versions[1]))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when no valid saved version exists or any part of initversion is greater than the
    /// matching saved part; the parts are compared one by one, not as one number. For example,
    /// built-in "1.0.2" with saved "1.0.1" returns true.
    /// </summary>
    bool DetectIsNewStreamData()
    {
        string current = GetLocalVersion();
        string[] versions = current.Split(new char[] { '.' });
        if (versions == null || versions.Length < 3)
        {
            return true;
        }
        string[] initversions = initversion.Split(new char[] { '.' });
        if (long.Parse(initversions[0]) > long.Parse(versions[0]) || long.Parse(initversions[1]) > long.Parse(versions[1]) || long.Parse(initversions[2]) > long.Parse(versions[2]))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when any address of the local host is IPv4; the lookup runs synchronously on the
    /// calling thread.
    /// </summary>
    bool IsIpv4()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        var hasIpv4 = false;
        var hasIpv6 = false;
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                hasIpv4 = true;
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                hasIpv6 = true;
            }
        }
        return hasIpv4;
    }


    /// <summary>
    /// Returns its argument unchanged; DownUrl uses the result as the replacement host.
    /// </summary>
    public static string ResolveIPv4Address(string ipv4)
    {
        return ipv4;
    }

    /// <summary>
    /// Appends "?p=" and two random numbers from 1000000 to 7999999, since Random.Range excludes
    /// the int maximum, so each request has a new query and caches do not answer with an older
    /// copy.
    /// </summary>
    public static string URLAntiCacheRandomizer(string url)
    {
        string randomIdentifier = string.Empty;

        randomIdentifier += UnityEngine.Random.Range(1000000, 8000000).ToString();
        randomIdentifier += UnityEngine.Random.Range(1000000, 8000000).ToString();

        return url + "?p=" + randomIdentifier;
    }

    /// <summary>
    /// Tries the version URLs in order. For each one it resolves the host, swaps in the first
    /// resolved address when the device has no IPv4 address, and skips the URL when resolution
    /// throws. It then applies the stall check; the first success goes to ParseWWWVersionText, and
    /// total failure shows the error dialog.
    /// </summary>
    IEnumerator DownUrl(List<string> urlList)
    {
        m_Label.text = text5;//"检查版本更新，请稍等";
        WWW www = null;
        byte[] wwwbytes = null;
        string wwwError = string.Empty;
        string url = string.Empty;

        float progress = 0;
        bool bTimeOut = false;
        float timeNow = 0;

        for (int i = 0; i < urlList.Count; i++)
        {
            url = urlList[i];

            Uri uri = new Uri(url);
            try
            {
                var addresses = Dns.GetHostAddresses(uri.Host);
                if (!IsIpv4() && addresses.Length > 0)
                {
                    url = new UriBuilder(uri) { Host = ResolveIPv4Address(addresses[0].ToString()) }.Uri.AbsoluteUri;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Can't Resolve Address , url = " + url + " exeption = " + e);
                continue;
            }
            if (www == null)
            {
                www = new WWW(URLAntiCacheRandomizer(url));
            }
            else
            {
                www.InitWWW(URLAntiCacheRandomizer(url));
            }
            progress = www.progress;
            bTimeOut = false;
            timeNow = Time.realtimeSinceStartup;
            while (!www.isDone && string.IsNullOrEmpty(www.error))
            {
                if (Time.realtimeSinceStartup - timeNow > timeout && progress == www.progress)
                {
                    bTimeOut = true;
                    break;
                }
                else if (progress != www.progress)
                {
                    timeNow = Time.realtimeSinceStartup;
                    progress = www.progress;
                }

                yield return m_endFrame;
            }
            if (!bTimeOut && string.IsNullOrEmpty(www.error))
            {
                wwwbytes = www.bytes;
                wwwError = string.Empty;
                break;
            }
            else
            {
                if (isTestDownObj.activeSelf)
                {
                    if (!bTimeOut)
                    {
                        wwwError = www.error;
                    }
                    else
                    {
                        wwwError = "connect time out " + url;
                    }
                }
                else
                {
                    if (!bTimeOut)
                    {
                        wwwError = www.error.Replace(url, string.Empty);
                    }
                    else
                    {
                        wwwError = "connect time out " + url;
                    }
                }

                wwwbytes = null;
                yield return m_endFrame;
            }
        }


        if (wwwbytes == null || wwwbytes.Length <= 0 || !string.IsNullOrEmpty(wwwError))
        {
            // url never carries the anti-cache suffix, so this takes the bare file name after the
            // last '/', such as "version.txt".
            int index = url.LastIndexOf("/");
            string tempStr = url.Remove(0, index + 1);
            if (isTestDownObj.activeSelf)
            {
                m_Label.text = tempStr + " " + strError0;
            }
            else
            {
                m_Label.text = tempStr + " " + strError0;
            }
            ShowErrorTips(true, wwwErrorTipStr);
        }
        else
        {
            ParseWWWVersionText(RemotePath, www.text);
        }
        if (www != null && !bTimeOut)
        {
            www.Dispose();
        }
        www = null;
    }

    /// <summary>
    /// The version text is '|'-separated with the version in the second field, so "x|1.0.5" sets
    /// "1.0.5". Empty text skips the update and loads at once.
    /// </summary>
    void ParseWWWVersionText(string url, string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            string[] lines = text.Split(new char[] { '|' });
            if (lines.Length > 1)
            {
                serverNewVersion = lines[1].Trim();
                Debug.Log(serverNewVersion + "***");
            }
            else
            {
                serverNewVersion = "0.0.0";
            }
            StartCoroutine(DownServerBundle());
        }
        else
        {
            LoadScenes();
        }
    }

	/// <summary>
	/// 检查资源配置文件
	/// </summary>
	/// <param name="urlList">bundleData资源的Url列表</param>
	/// <param name="callback">检查成功回调</param>
	/// <returns>A <see cref="IEnumerator"/></returns>
    IEnumerator DownRemoteVersionAndCompare(List<string> urlList, Action<bool> callback)
    {

        WWW www = null;
        byte[] wwwbytes = null;
        string wwwError = string.Empty;
        string url = string.Empty;

        float progress = 0;
        bool bTimeOut = false;
        float timeNow = 0;

        for (int i = 0; i < urlList.Count; i++)
        {
            url = urlList[i];
            Uri uri = new Uri(url);
            try
            {
                var addresses = Dns.GetHostAddresses(uri.Host);
                if (!IsIpv4() && addresses.Length > 0)
                {
                    url = new UriBuilder(uri) { Host = ResolveIPv4Address(addresses[0].ToString()) }.Uri.AbsoluteUri;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Can't Resolve Address , url = " + url + " exeption = " + e);
                continue;
            }

            if (www == null)
            {
				www = new WWW(URLAntiCacheRandomizer(url));
            }
            else
            {

				www.InitWWW(URLAntiCacheRandomizer(url));
            }
            progress = www.progress;
            bTimeOut = false;
            timeNow = Time.realtimeSinceStartup;
            while (!www.isDone && string.IsNullOrEmpty(www.error))
            {
                if (Time.realtimeSinceStartup - timeNow > timeout && progress == www.progress)
                {
                    bTimeOut = true;
                    break;
                }
                else if (progress != www.progress)
                {
                    timeNow = Time.realtimeSinceStartup;
                    progress = www.progress;
                }

                yield return m_endFrame;
            }
            if (!bTimeOut && string.IsNullOrEmpty(www.error))
            {
                wwwbytes = www.bytes;
                wwwError = string.Empty;
                break;
            }
            else
            {
                if (isTestDownObj.activeSelf)
                {
                    if (!bTimeOut)
                    {
                        wwwError = www.error;
                    }
                    else
                    {
                        wwwError = "connect time out " + url;
                    }
                }
                else
                {
                    if (!bTimeOut)
                    {
                        wwwError = www.error.Replace(url, string.Empty);
                    }
                    else
                    {
                        wwwError = "connect time out " + url;
                    }
                }

                wwwbytes = null;
                yield return m_endFrame;
            }
        }


        if (wwwbytes == null || wwwbytes.Length <= 0 || !string.IsNullOrEmpty(wwwError))
        {
            int index = url.LastIndexOf("/");
            string tempStr = url.Remove(0, index + 1);
            if (isTestDownObj.activeSelf)
            {
                m_Label.text = tempStr + " " + strError0;//"报错";
            }
            else
            {
                m_Label.text = tempStr + " " + strError0;//"请检查网络...";
            }
            ShowErrorTips(true, wwwErrorTipStr);
        }
        else
        {
            if (IsRemoteBundleVersionLowerLocalBundleVersion(www.text))
            {
                isIOSForCheckVersion = true;
                if (callback != null)
                {
                    callback(true);
                }
            }
            else
            {
                isIOSForCheckVersion = false;
                if (callback != null)
                {
                    callback(false);
                }
            }
        }
        if (www != null && !bTimeOut)
        {
            www.Dispose();
        }
        www = null;
    }

    /// <summary>
    /// Deletes the stored flag, then compares local a*1000000+b*1000+c with the same sum for the
    /// third '|' field and stores 1 or 0. For example, local "1.0.5" gives 1000005 against remote
    /// "1.0.3" at 1000003, so the result is true. With fewer than three fields the flag stays
    /// deleted and the result is false; malformed numbers make int.Parse throw.
    /// </summary>
    bool IsRemoteBundleVersionLowerLocalBundleVersion(string remoteBundleVersion)
    {
        bool isLower = false;
        if (PlayerPrefs.HasKey("IOSAuditVersion"))
        {
            PlayerPrefs.DeleteKey("IOSAuditVersion");
        }
        string currentBundleVersion = GetLocalVersion();
        if (string.IsNullOrEmpty(currentBundleVersion))
        {
            currentBundleVersion = initversion;
        }
        currentBundleVersion = currentBundleVersion.Trim();
        string[] remotebundleVersionSplit = remoteBundleVersion.Split(new char[] { '|' });
        if (remotebundleVersionSplit.Length > 2)
        {
            string[] currentBundleversion = currentBundleVersion.Split(new char[] { '.' });
            string[] remoteBundleversion = remotebundleVersionSplit[2].Split(new char[] { '.' });
            int currentBundleversion0 = int.Parse(currentBundleversion[0]);
            int currentBundleversion1 = int.Parse(currentBundleversion[1]);
            int currentBundleversion2 = int.Parse(currentBundleversion[2]);
            int remoteBundleversion0 = int.Parse(remoteBundleversion[0]);
            int remoteBundleversion1 = int.Parse(remoteBundleversion[1]);
            int remoteBundleversion2 = int.Parse(remoteBundleversion[2]);
            if (currentBundleversion0 * 1000000 + currentBundleversion1 * 1000 + currentBundleversion2 > remoteBundleversion0 * 1000000 + remoteBundleversion1 * 1000 + remoteBundleversion2)
            {
                isLower = true;
                PlayerPrefs.SetInt("IOSAuditVersion", 1);
            }
            else
            {
                PlayerPrefs.SetInt("IOSAuditVersion", 0);
            }

            Debug.Log(string.Format("LocalBundleVersion:{0} RemoteBundleVersion:{1} islower:{2}", currentBundleVersion, remoteBundleVersion, isLower));
        }
        else
        {
            Debug.LogError("remoteBundleVersion config Error," + remoteBundleVersion);
        }

        return isLower;
    }

    /// <summary>
    /// Switches the tip panel to its downloading state, sums the selected sizes into allsize,
    /// reports the update start and launches DownResource. DownServerAssetBundle also calls it with
    /// null on LAN, which it accepts since go is not read.
    /// </summary>
    void ClickDownCdnFile(GameObject go)
    {
        if (!m_DownTips.activeSelf)
        {
            m_DownTips.SetActive(true);
        }
        if (m_Btn.activeSelf)
        {
            m_Btn.SetActive(false);
        }
        if (m_beforedownLab.gameObject.activeSelf)
        {
            m_beforedownLab.gameObject.SetActive(false);
        }
        if (!m_downingLab.gameObject.activeSelf)
        {
            m_downingLab.gameObject.SetActive(true);
        }


        cursize = 0;

        allsize = 0;

        if (needUpdateBundleInfoDict.Count > 0)
        {
            using (var iter = needUpdateBundleInfoDict.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    allsize += kv.Value.bundleSize;
                }
            }
            allsize = Mathf.Floor(allsize / 1024 * 0.1f) * 0.01f;
        }
        m_downingLab.text = string.Format(text4, 0, allsize);
        this.Unity2Java_SDKBreakPoint((int)GamePoint_SdkCall.Game_Start_Update);

        StartCoroutine(this.DownResource());
    }

    /// <summary>
    /// Pre-download prompt for mobile data: it shows the total size in megabytes and the confirm
    /// button, whose handler is ClickDownCdnFile.
    /// </summary>
    void ShowCdnDetail()
    {
        if (!m_DownTips.activeSelf)
        {
            m_DownTips.SetActive(true);
        }

        if (!m_beforedownLab.gameObject.activeSelf)
        {
            m_beforedownLab.gameObject.SetActive(true);
        }

        if (m_downingLab.gameObject.activeSelf)
        {
            m_downingLab.gameObject.SetActive(false);
        }

        if (!m_Btn.activeSelf)
        {
            m_Btn.SetActive(true);
        }
  
        

        cursize = 0;
        allsize = 0;

        if (needUpdateBundleInfoDict.Count > 0)
        {
            using (var iter = needUpdateBundleInfoDict.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    allsize += kv.Value.bundleSize;
                }
            }
            allsize = Mathf.Floor(allsize / 1024 * 0.1f) * 0.01f;
            m_beforedownLab.text = string.Format(text6,allsize);
        }

        isShowCdnDetail = true;
    }

    /// <summary>
    /// On the first three calls it shows the generic download error; from the fourth call on it
    /// shows the give-up text and the stored error of each file, one per line.
    /// </summary>
    void ShowReTryDown()
    {
        if (!m_DownTips.activeSelf)
        {
            m_DownTips.SetActive(true);
        }

        if (m_beforedownLab.gameObject.activeSelf)
        {
            m_beforedownLab.gameObject.SetActive(false);
        }

        if (!m_downingLab.gameObject.activeSelf)
        {
            m_downingLab.gameObject.SetActive(true);
        }

        if (!m_Btn.activeSelf)
        {
            m_Btn.SetActive(true);
        }
        
        if (tryDownCount < 3)
        {
            m_downingLab.text = wwwErrorTipStr;
        }
        else
        {
            if (!m_beforedownLab.gameObject.activeSelf)
            {
                m_beforedownLab.gameObject.SetActive(true);
                m_beforedownLab.text = wwwCountOutString;//"重试不成功，请退出游戏，";
            }

            string textTemp = string.Empty;
            using (var iter = m_wwwCdnError.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var kv = iter.Current;
                    textTemp = textTemp + kv.Value + "\n";
                }
            }

            m_downingLab.text = textTemp;
        }

        isShowCdnDetail = false;
        tryDownCount++;
    }

    /// <summary>
    /// Fetches a bundle list over the given hosts with the same stall check and fills bundleData,
    /// where a later line for a name overwrites an earlier one. Total failure sets
    /// bLoadBundleDataFail and, in test mode, also shows the label and logs the error. Each
    /// non-empty line must have three fields with numeric version and size.
    /// </summary>
    IEnumerator OnDownServerBundleListData(List<string> connectPathList, string urlWithOutConnectPath, Dictionary<string, BundleDataInfo> bundleData)
    {

        WWW www = null;
        string wwwText = null;
        string wwwError = string.Empty;
        bool bTimeOut = false;
        string url = string.Empty;
        float timeNow = 0;
        float progress = 0;
        for (int i = 0; i < connectPathList.Count; i++)
        {
            bTimeOut = false;
            timeNow = Time.realtimeSinceStartup;

            url = connectPathList[i] + urlWithOutConnectPath;

            if (www == null)
            {
                www = new WWW(url);
            }
            else
            {
                www.InitWWW(url);
            }
            progress = www.progress;
            while (!www.isDone && www.error == null)
            {
                if (Time.realtimeSinceStartup - timeNow > timeout && progress == www.progress)
                {
                    bTimeOut = true;
                    break;
                }
                else if (progress != www.progress)
                {
                    timeNow = Time.realtimeSinceStartup;
                    progress = www.progress;
                }

                yield return m_endFrame;
            }

            // A later host's success clears the error left by an earlier one, so only the final
            // outcome counts.
            if (!bTimeOut && string.IsNullOrEmpty(www.error))
            {
                wwwText = www.text;
                wwwError = string.Empty;
                break;
            }
            else
            {
                if (isTestDownObj.activeSelf)
                {
                    wwwError = url+"  "+www.error;
                }
                else
                {
                    wwwError = www.error.Replace(url, string.Empty);
                }
                wwwText = string.Empty;
                yield return m_endFrame;
            }
           
        }


        if (!string.IsNullOrEmpty(wwwError))
        {
            bLoadBundleDataFail = true;
            if (isTestDownObj.activeSelf)
            {
                m_Label.text = urlWithOutConnectPath + " " + strError0;//"报错";
                Debug.LogError(wwwError);
            }
        }
        else if (!string.IsNullOrEmpty(wwwText))
        {

            string[] files = wwwText.Split(splitletters);
            for (int i = 0; i < files.Length; i++)
            {
                if (string.IsNullOrEmpty(files[i]))
                {
                    continue;
                }
                string[] kv = files[i].Split(new char[] { '&' });
                if (kv != null)
                {
                    BundleDataInfo info = new BundleDataInfo() { bundleName = kv[1], bundleVersion = long.Parse(kv[0]), bundleSize = long.Parse(kv[2]) };
                    bundleData[kv[1]] = info;
                }
            }
        }
        if (www != null && !bTimeOut)
        {
            www.Dispose();
        }
        www = null;

        yield return null;
    }
    /// <summary>
    /// 保存最新的版本信息到本地
    /// </summary>
    private void SaveNewVersion()
    {
        if (DetectNewVersion() == 1)
        {
            SaveNewVersionToLocal(serverNewVersion);
        }
    }

    /// <summary>
    /// 保存指定版本号到versionPath
    /// </summary>
    /// <param name="newVersion">New version.</param>
    public void SaveNewVersionToLocal(string newVersion)
    {
        versionNumber = newVersion;
        File.WriteAllText(versionPath, newVersion);
        Debug.Log("write to currentVersion.txt:" + versionNumber);
    }

    /// <summary>
    /// 从persistan中获取当前版本
    /// </summary>
    /// <returns></returns>
    public string GetLocalVersion()
    {
        if (!File.Exists(versionPath))
        {
            return string.Empty;
        }
        string text = File.ReadAllText(versionPath);
        if (!string.IsNullOrEmpty(text))
        {
            versionNumber = text;
        }
        return text;
    }
	
	/// <summary>
	/// Empties the lists and builders between version checks; hasDownList, the error dictionaries,
	/// the retry counters and the files on disk are left as they are.
	/// </summary>
	void Clear()
	{
        connecttimes = 0;
        serverBundleData.Clear();
        presistenData.Clear();
        streamBundleData.Clear();
		
		hadDownBundleDict.Clear();
        sbHadUpdateBundle.Remove(0, sbHadUpdateBundle.Length);
		
		needUpdateBundleInfoDict.Clear();
        sbPersistentBundle.Remove(0, sbPersistentBundle.Length);
        needUpdateDict.Clear();
		cdnbundles.Clear();
	}

    /// <summary>
    /// Host plus platform folder; DownServer2Persistent and OnDownServerBundleListData append the
    /// versioned path to it.
    /// </summary>
    private string RemotePath
    {
        get
        {
            return staticHost + RuntimePlat + "/";
        }
    }

    private string RemotePathTwo
    {
        get
        {
            return static2Host + RuntimePlat + "/";
        }
    }

    private string RemotePathThree
    {
        get
        {
            return staticHost + RuntimePlat + "/";
        }
    }

    /// <summary>
    /// VersionFile, VersionFileTwo and VersionFileThree build the same address, as do the three
    /// test variants, so DownUrl's three attempts repeat one URL.
    /// </summary>
    private string VersionFile
    {
        get
        {
            return centerHost + "android/version/version.txt";
        }
    }

    private string VersionTestFile
    {
        get
        {
            return centerHost + "android/version/versionTestDownLoad.txt";
        }
    }

    private string VersionFileTwo
    {
        get
        {
            return centerHost + "android/version/version.txt";
        }
    }

    private string VersionTestFileTwo
    {
        get
        {
            return centerHost + "android/version/versionTestDownLoad.txt";
        }
    }

    private string VersionFileThree
    {
        get
        {
            return centerHost + "android/version/version.txt";
        }
    }

    private string VersionTestFileThree
    {
        get
        {
            return centerHost + "android/version/versionTestDownLoad.txt";
        }
    }

    private string StreamPath
    {
        get
        {
            return "jar:file://" + Application.dataPath + "!/assets/" + RuntimePlat + "/";
        }
    }
}
