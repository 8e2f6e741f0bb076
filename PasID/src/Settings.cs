/*
 * Holds the persisted proxy and version-notice settings for XML serialisation. The string
 * properties never return null or empty: they map such values to a single space " ", which the
 * reading code later turns back into "". The two flags are serialised through string wrapper
 * properties. GetSettingProxy builds a WebProxy from the stored host and port.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.ComponentModel;

namespace PasID
{
	[Serializable]
	public class Settings
	{	
		[XmlIgnore]
		public bool IsAsk{ get; set;} = true;

		[XmlIgnore]
		public bool SystemProxy{ get; set;} = true;

		private string host = " ";
		private string login = " ";
		private string pass = " ";
		private string VerLast = " ";

		public Settings()
		{

		}

		public void SetDefaults()
		{
			SystemProxySerializable = "true";
			ProxyHost = " ";
			ProxyPort = 0;
			ProxyLogin = " ";
			ProxyPass = " "; 
			SystemProxy = true;
			VersionQuestion = " ";
			IsAsk = true;
		}

		public string VersionQuestion
		{
			// The getter also writes " " back into the field, so the stored value is normalised on
			// first read.
			get { return VerLast = string.IsNullOrEmpty(VerLast) ? " " : VerLast; }
			set { VerLast = string.IsNullOrEmpty(value) ? " " : value;  }
		}
		public string ProxyHost
		{
			get { return host = string.IsNullOrEmpty(host) ? " " : host; }
			set { host = string.IsNullOrEmpty(value) ? " " : value;  }
		}
		
		public int ProxyPort
		{
			get;
			set;
		}

		public string ProxyLogin
		{
			get { return login = string.IsNullOrEmpty(login) ? " " : login; }
			set { login = string.IsNullOrEmpty(value) ? " " : value;  }
		}

		public string ProxyPass
		{
			get { return pass = string.IsNullOrEmpty(pass) ? " " : pass; }
			set { pass = string.IsNullOrEmpty(value) ? " " : value;  }
		}

		[DefaultValue("true")]
		[XmlElement("IsAsk")]
		public string IsAskSerializable
		{
			get
			{
				return IsAsk.ToString();
			}
			set
			{
				// Convert.ToBoolean accepts "True"/"false" in any case and throws on other text.
				// During load, that throw ends in MainWindow's deserialisation error path.
				IsAsk = Convert.ToBoolean(value);
			}
		}

		[XmlElement("SystemProxy")]
		public string SystemProxySerializable
		{
			get
			{
				return SystemProxy.ToString();
			}
			set
			{
				SystemProxy = Convert.ToBoolean(value);
			}
		}

		public IWebProxy GetSettingProxy()
		{
			// The " " placeholder host counts as whitespace, so no proxy is returned.
			if (string.IsNullOrWhiteSpace(ProxyHost))
			{
				return null;
			}

			IWebProxy proxy = new WebProxy(ProxyHost, ProxyPort);
			if (ProxyLogin != "")
			{
				proxy.Credentials = new NetworkCredential(this.ProxyLogin, this.ProxyPass);
			}
			return proxy;
		}
	}
}
