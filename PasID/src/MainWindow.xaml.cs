/*
 * Hosts the app's pages in one window, starting on the MRZ scanning page, and manages settings and
 * network state. On load it reads the XML settings file from the user's roaming AppData, or writes
 * defaults if the file is missing. It then chooses a web proxy, either from the stored settings or
 * from the system proxy for the CA host, and stores it for later requests such as CheckProxy. Each
 * proxy string is left as "" when unset. When the window closes, scanning, camera and card work
 * are stopped and the whole application shuts down.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Net.Security;

namespace PasID
{
	/// <summary>
	/// Codes are plain int constants: errOk is 0 and each failure kind has its own value from 1 to
	/// 10.
	/// </summary>
	public static class EnumError
	{
		public const int errCamConnect=1;
		public const int errImageProc=2;
		public const int errCamBusy=3;
		public const int errBreakConnect=4;
		public const int errRecognize=5;
		public const int errCardConnect=6;
		public const int errNoReader=7;
		public const int errCardPosition=8;
		public const int errNoCard=9;
		public const int errNoId = 10;
		public const int errOk=0;
	}

	public partial class MainWindow : Window
	{
		/// <summary>
		/// Both folder paths end with a backslash, so a file name can be appended directly. The
		/// cache is per user, while the trusted folder sits next to the executable.
		/// </summary>
		public static string IntermediateDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\PasID\CacheCertificates\";
		public static string TrustedDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\TrustedCertificates\";
		/// <summary>
		/// SaveConfig creates the parent folder of this file before writing it.
		/// </summary>
		public static string m_sConfigFileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\PasID\PasID.xml";
		public bool exist;

		public MrzPage mrzpage=new MrzPage();
		public DataPage pData = new DataPage();
		public WaitPage pWait=new WaitPage();
		public CertificatePage pCert = new CertificatePage();
		public InfoPage pInfo = new InfoPage();
		
		/// <summary>
		/// A single space " " is the "not set" marker, matching Settings. MainWindow_Loaded turns
		/// it into "" once the proxy is resolved.
		/// </summary>
		public bool systemProxy = true;
		public string proxyHost = " ";
		public int proxyPort;
		public string proxyLogin = " ";
		public string proxyPassword = " ";
		/// <summary>
		/// Static, so the version notice is asked at most once per process, even if the window is
		/// created again.
		/// </summary>
		public static bool alreadyAsk = false;
		/// <summary>
		/// Null is passed to HttpWebRequest.Proxy in CheckProxy, which means a direct connection
		/// with no proxy.
		/// </summary>
		public IWebProxy proxy =null;
		private Settings m_oConfig = new Settings();
		public Settings Config
		{
			get => m_oConfig;
			set => m_oConfig = value;
		}
		public MainWindow()
		{
			this.InitializeComponent();
			frame.Content=this.mrzpage;
			exist=true;
			this.Loaded += this.MainWindow_Loaded;
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// A file that fails to deserialize shows an error and returns early. The proxy then
			// stays null and the version notice is skipped.
			if (File.Exists(MainWindow.m_sConfigFileName))
			{
				StreamReader streamReader = File.OpenText(MainWindow.m_sConfigFileName);
				XmlSerializer xmlSerializer = new XmlSerializer(m_oConfig.GetType());
				try
				{
					m_oConfig = (Settings)xmlSerializer.Deserialize(streamReader);
				}
				catch (Exception)
				{
					streamReader.Close();
					MessagePage messageBox = new MessagePage(){ErrorText = { Text = "Помилка в налаштуваннях проксі-сервера."}}; 
					messageBox.ShowDialog();
					return;
				}
				streamReader.Close();
				// Re-saving right after a successful read rewrites the file in the current
				// serialized form.
				SaveConfig(m_oConfig);
			}
			else
			{
				try
				{
					// If the default file cannot be written, defaults are applied again and the
					// run goes on without a settings file.
					m_oConfig.SetDefaults();
					SaveConfig(m_oConfig);
				}
				catch (Exception)
				{
					m_oConfig.SetDefaults();
				}
			}
			if (!m_oConfig.SystemProxy)
			{
				try
				{
					this.proxyHost = m_oConfig.ProxyHost;
					this.proxyPort = m_oConfig.ProxyPort;
					this.proxyLogin = m_oConfig.ProxyLogin;
					this.proxyPassword = m_oConfig.ProxyPass;
					// An empty or single-space host means no proxy, so requests go direct.
					if ((this.proxyHost != "") && (this.proxyHost != " "))
					{
						this.proxy = new WebProxy(m_oConfig.ProxyHost, m_oConfig.ProxyPort);
						this.proxy.Credentials = new NetworkCredential(m_oConfig.ProxyLogin, m_oConfig.ProxyPass);
					}
					else
					{
						this.proxy = null;
					}
				}
				catch (Exception)
				{
					// A failure here also returns early, so the placeholder clean-up and version
					// notice below do not run.
					MessagePage messageBox = new MessagePage(){ErrorText = { Text = "Помилка в налаштуваннях проксі-сервера."}}; 
					messageBox.ShowDialog();
					return;
				}
			}
			else
			{
				// GetProxy returns the destination URI itself when that host bypasses the proxy. A
				// returned host equal to the CA host therefore means a direct connection, stored
				// as host "" and port 0.
				proxy = WebRequest.GetSystemWebProxy();
				this.proxyHost = proxy.GetProxy(new Uri("https://ca.mvs.gov.ua")).Host;
				if (proxyHost.Contains("ca.mvs.gov.ua"))
				{
					this.proxyHost = "";
					this.proxyPort = 0;
				}
				else
				{
					this.proxyPort = proxy.GetProxy(new Uri("https://ca.mvs.gov.ua")).Port;
				}
				// Credentials may be absent, so each read is guarded. On failure the field keeps "
				// ", which is cleared to "" below.
				try {this.proxyLogin = proxy.Credentials.GetCredential(new Uri("https://ca.mvs.gov.ua"), "").UserName;} catch { }
				try {this.proxyPassword = proxy.Credentials.GetCredential(new Uri("https://ca.mvs.gov.ua"), "").Password;} catch { }
			}

			// The Settings getters return " " for empty values, so copied values are normalised
			// here to "".
			if (this.proxyHost == " ")
			{
				this.proxyHost = "";
			}
			if (this.proxyLogin == " ")
			{
				this.proxyLogin = "";
			}
			if (this.proxyPassword == " ")
			{
				this.proxyPassword = "";
			}
			// Version notice, once a run, until "do not show again" is stored for the running version.
			string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (!alreadyAsk && (m_oConfig.IsAsk || m_oConfig.VersionQuestion != version))
			{
				alreadyAsk = true;
				if (WinVersion.Show(this) == false)
				{
					m_oConfig.IsAsk = false;
					m_oConfig.VersionQuestion = version;
					SaveConfig(m_oConfig);
				}
			}
		}
		/// <summary>
		/// Overwrites the whole file. It writes only when the settings type is marked
		/// [Serializable], which Settings is.
		/// </summary>
		public static void SaveConfig(Settings oConfig)
		{
			if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\PasID\"))
			{
				Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\PasID\");
			}
			StreamWriter streamWriter = File.CreateText(MainWindow.m_sConfigFileName);
			Type type = oConfig.GetType();
			if (type.IsSerializable)
			{
				XmlSerializer xmlSerializer = new XmlSerializer(type);
				xmlSerializer.Serialize(streamWriter, oConfig);
				streamWriter.Close();
			}
		}


		public bool CheckProxy(string  sHostCA)
		{
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
			HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(new Uri("https://" + sHostCA));
			wr.Proxy = proxy;
			try{
				wr.GetResponse().Close();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Stop flags are set first so worker loops can end on their own. Each later stop step has
		/// its own try, so one failure does not skip the rest before Shutdown.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			mrzpage.stopScan=true;
			mrzpage.stopFind=true;
			base.OnClosed(e);
			try{mrzpage.scanThread.Abort();}catch(Exception){}
			try{mrzpage.findThread.Abort();}catch(Exception){}
			try{pData.cardThread.Abort();}catch(Exception){}
			try{mrzpage.recognizer.Kill();}catch(Exception){}
			try
			{
				mrzpage.LocalWebCam.Stop();
				mrzpage.LocalWebCam.NewFrame-= mrzpage.Cam_NewFrame;
				mrzpage.CamExist=false;
			}
			catch(Exception){}
			Application.Current.Shutdown();
			exist=false;
		}
	}
}
