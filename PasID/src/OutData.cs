/*
 * Builds an XML-serialisable record of identity-document data, with element names fixed by
 * XmlElement attributes. Every text field starts as placeholder text and is overwritten only when
 * the card reader returns a non-null value. The reader constructor copies and reformats each
 * value. Dates go from YYYYMMDD to DD-MM-YYYY, the document number is cut from the MRZ, and
 * surname and given name are split from the full name. For registration address and marital
 * status, the entry with the latest change date is chosen.
 */
using System;
using System.Xml.Serialization;

namespace PasID
{
	[Serializable]
	public class OutData
	{
		/// <summary>
		/// 0 after a reader-based build. The int constructor stores any other code.
		/// </summary>
		[XmlElement("Error")]
		public int Error;

		[XmlElement("Surname")]
		public string SurnameD="Інформація відсутня";

		[XmlElement("Name")]
		public string NameData="Інформація відсутня";

		[XmlElement("OtherName")]
		public string OtherNData="Інформація відсутня";

		[XmlElement("Nationality")]
		public string NationalityD="Інформація відсутня";

		[XmlElement("DateOfBirth")]
		public string BirthDateD="Інформація відсутня";

		[XmlElement("Sex")]
		public string SexD="Інформація відсутня";

		[XmlElement("FullName")]
		public string FullNameD="Інформація відсутня";

		[XmlElement("PlaceOfBirth")]
		public string PlaceOfBirthD="Інформація відсутня";

		[XmlElement("PersonalNumber")]
		public string PersonalNumberD="Інформація відсутня";

		[XmlElement("DateOfIssue")]
		public string DateOfIssueD="Інформація відсутня";

		[XmlElement("DateOfExpiry")]
		public string ValidUntilD="Інформація відсутня";

		[XmlElement("Authority")]
		public string IssuerD="Інформація відсутня";

		[XmlElement("DocumentNo")]
		public string DocNumD="Інформація відсутня";

		[XmlElement("RegistrationAddress")]
		public string AdressRegistrationD="Інформація відсутня";

		[XmlElement("MaritalStatus")]
		public string MaritalStatusD="Інформація відсутня";

		[XmlElement("IndividualNumber")]
		public string IndividualNumberD="Інформація відсутня";

		[XmlElement("MRZ")]
		public string MrzD="Інформація відсутня";

		[XmlElement("Photo")]
		public string photo="Інформація відсутня";

		[XmlElement("Sign")]
		public string sign="Інформація відсутня";

		/// <summary>
		/// Parameterless constructor needed by XmlSerializer.
		/// </summary>
		public OutData()
		{

		}

		/// <summary>
		/// Only the code is set; every text field keeps its placeholder.
		/// </summary>
		public OutData(int err)
		{
			this.Error=err;
		}

		public OutData(UaIdRLib.IdCardReader ir)
		{
			this.Error = 0;

			// A "P<" MRZ takes 8 characters from offset 44, the start of the second 44-character
			// passport line. An "I" or "T" MRZ takes 9 characters from offset 5. Filler '<' is
			// stripped, e.g. "AB123456<" becomes "AB123456". Any other prefix leaves DocNumD as
			// "".
			if(ir.getMRZ() != null)
			{
				string str = ir.getMRZ();
				this.MrzD=str;
				if(str != null)
				{
					string mrzNum="";
					if(str.StartsWith("P<"))
					{
						mrzNum = str.Substring(44,8);
					}
					if(str.StartsWith("I") || str.StartsWith("T"))
					{
						mrzNum = str.Substring(5,9);
					}
					mrzNum = mrzNum.Replace("<","");
					this.DocNumD=mrzNum;
				}
			}

			if(ir.getPortrait() != null)
			{
				// Portrait and signature bytes are stored as Base64 so they fit in an XML text
				// element.
				photo = System.Convert.ToBase64String(ir.getPortrait());
			}
			if(ir.getSignatureOrMark() != null)
			{
				sign = System.Convert.ToBase64String(ir.getSignatureOrMark());
			}

			if(ir.getFullName() != null)
			{
				string strTemp = ir.getFullName();
				string strTemp1 = "";
				int comma = strTemp.IndexOf(","); // delete the part after first comma
				// A comma at index 0 counts as no comma, so the whole string is kept.
				if(comma>0)
				{
					strTemp1 = strTemp.Substring(0, comma);
				}
				else
				{
					strTemp1 = strTemp;
				}

				int surnameEnd = -1;

				if(ir.getSurname() != null)
				{
					string str1 = ir.getSurname();
					// The surname word count is its '<'-separated parts minus its hyphens. The
					// loop moves to that space, e.g. "A<B" with no hyphen gives 2 and stops at the
					// second space. Without a surname, surnameEnd stays -1 and the names keep their
					// placeholders.
					int spaces = str1.Split('<').Length;
					int hyphens = str1.Split('-').Length -1;
					spaces = spaces - hyphens;
					for (int i = 0; i < spaces; i++)
					{
						// Worked case: full name "AAA BBB CCC" and surname "AAA" give one pass, so
						// surnameEnd is 3, the surname is "AAA" and the given name below is "BBB
						// CCC".
						surnameEnd = strTemp1.IndexOf(" ", surnameEnd+1);
					}
					if(surnameEnd >= 0)
					{
						this.SurnameD=strTemp1.Substring(0, surnameEnd);
					}
				}
				if(ir.getGivenName() != null)
				{
					// Depends on surnameEnd from the surname block above, so that block must run first.
					// The given name is everything after that space.
					if(surnameEnd >= 0)
					{
						this.NameData=strTemp1.Substring(surnameEnd+1);
					}
		
				}
				// The full name keeps the text after the comma, e.g. "X,Y" becomes "X /Y".
				strTemp = strTemp.Replace(",", " /");
				this.FullNameD = strTemp;
			}
			else
			{
				// With no full name, surname and given name are copied unchanged.
				if(ir.getSurname() != null)
				{
					this.SurnameD=ir.getSurname();
				}
				if(ir.getGivenName() != null)
				{
					this.NameData=ir.getGivenName();
				}
			}

			if(ir.getNationality() != null)
			{
				this.NationalityD=ir.getNationality();
			}
			if(ir.getDateOfBirth() != null)
			{
				string strT = ir.getDateOfBirth();
				// Expects YYYYMMDD, e.g. "19900131" becomes "31-01-1990". Issue and expiry dates
				// below use the same layout.
				this.BirthDateD=strT.Substring(6,2)+"-"+strT.Substring(4,2)+"-"+strT.Substring(0,4);
			}
			if(ir.getSex() != null)
			{
				string str = ir.getSex();
				// Only "F" and "M" are mapped to local letters; any other code is copied as is.
				if(str == "F")
				{
					this.SexD="Ж";
				}
				else if (str == "M")
				{
					this.SexD="Ч";
				}
				else
				{
					this.SexD=ir.getSex();
				}
			}
			if(ir.getOtherNames() != null)
			{
				this.OtherNData=ir.getOtherNames();
			}
			if(ir.getPlaceOfBirth() != null)
			{
				string pob = ir.getPlaceOfBirth();
				// Slashes get spaces around them, e.g. "A/B" becomes "A / B".
				pob = pob.Replace("/", " / ");
				this.PlaceOfBirthD = pob;
			}
			if(ir.getPersonalNumber() != null)
			{
				this.PersonalNumberD=ir.getPersonalNumber();
			}

			if(ir.getIssuingDate() != null)
			{
				string sdate = ir.getIssuingDate();
				this.DateOfIssueD=sdate.Substring(6,2)+"-"+sdate.Substring(4,2)+"-"+sdate.Substring(0,4);
			}
			if(ir.getDateExpiry() != null)
			{
				string sdate = ir.getDateExpiry();
				this.ValidUntilD=sdate.Substring(6,2)+"-"+sdate.Substring(4,2)+"-"+sdate.Substring(0,4);
			}
			if(ir.getIssuingAuthority() != null)
			{
				this.IssuerD=ir.getIssuingAuthority();
			}
			if(ir.getUaRegistrationAddress() != null)
			{
				// Each entry is split on ';' into text and a YYYYMMDD date. Unparsable date parts
				// become 1, which gives the same value as the starting max, so such an entry never
				// wins. The latest date wins and ties keep the earlier entry. For example,
				// "A;20100101" then "B;20200505" gives B plus a change-date suffix of 05-05-2020.
				string[] array = ir.getUaRegistrationAddressList();
				DateTime max = new DateTime();
				string strdt = "";
				string resStr = "";
				for (int i = 0; i < array.Length; i++)
				{
					string[] specific_array = array[i].Split(';');
					int currentYear=1;
					int currentMonth=1;
					int currentDay=1;
					if (!Int32.TryParse(specific_array[1].Substring(0, 4), out currentYear)) currentYear = 1;
					if (!Int32.TryParse(specific_array[1].Substring(4, 2), out currentMonth)) currentMonth = 1;
					if (!Int32.TryParse(specific_array[1].Substring(6, 2), out currentDay)) currentDay = 1;
					DateTime current = new DateTime(currentYear, currentMonth, currentDay);
					if(current > max)
					{
						max = current;
						resStr = specific_array[0];
						strdt = ". Дата внесення змін: "+specific_array[1].Substring(6,2)+"-"+specific_array[1].Substring(4,2)+"-"+specific_array[1].Substring(0,4);
					}
					// Fallback when no date has won yet: the first non-empty text is kept, with no
					// date suffix.
					if(resStr == "" && specific_array[0] != "" && specific_array[0] != null)
					{
						resStr = specific_array[0];
					}

				}
				this.AdressRegistrationD=resStr+strdt;
			}
			if(ir.getUaFamilyStatus() != null)
			{
				// Chooses an entry the same way as the registration address, but failed date parts
				// fall back to 0.
				string[] array = ir.getUaFamilyStatusList();
				DateTime maxFam = new DateTime();
				string strFam = "";
				string resFam = "";
				for (int i = 0; i < array.Length; i++)
				{
					string[] specific_array = array[i].Split(';');

					int currentFamYear=0;
					int currentFamMonth=0;
					int currentFamDay=0;
					if (!Int32.TryParse(specific_array[1].Substring(0, 4), out currentFamYear)) currentFamYear = 0;
					if (!Int32.TryParse(specific_array[1].Substring(4, 2), out currentFamMonth)) currentFamMonth = 0;
					if (!Int32.TryParse(specific_array[1].Substring(6, 2), out currentFamDay)) currentFamDay = 0;
					DateTime current = new DateTime(currentFamYear, currentFamMonth, currentFamDay);
					if(current > maxFam)
					{
						maxFam = current;
						resFam = specific_array[0];
						strFam = ". Дата внесення змін: "+specific_array[1].Substring(6,2)+"-"+specific_array[1].Substring(4,2)+"-"+specific_array[1].Substring(0,4);
					}
					if(resFam == "" && specific_array[0] != "" && specific_array[0] != null)
					{
						resFam = specific_array[0];
					}

				}
				this.MaritalStatusD=resFam+strFam;
			}
			if(ir.getUaINN() != null)
			{
				this.IndividualNumberD=ir.getUaINN();
			}
		}
	}
}
