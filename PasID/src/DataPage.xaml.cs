/*
 * Reads a document already connected on the card reader and presents it. MrzPage calls ReadCard on
 * the UI thread, and ReadCard starts cardThread. That thread warns when the CA host cannot be
 * reached, sets the online certificate sources and runs collectData. If the read fails, the error
 * code goes through ErrorCode and ErrorText to MrzPage.ShowError, and the app returns to scanning.
 * If it succeeds, the worker builds OutData, decodes frozen images and fills listCert and
 * maskCert. Only after that does it switch to the UI thread, to either save XML and close (in -a
 * mode) or show the data.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using UaIdRLib;

namespace PasID
{
    /// <summary>
    /// Reads and validates the document on the reader and shows its data, photo and signature.
    /// </summary>
    public partial class DataPage : Page
    {
        // The CA that gives the signer certificates of the Ukrainian data files.
        const string HostCA = "ca.mvs.gov.ua";

        /// <summary>
        /// A new thread replaces this reference on every ReadCard call.
        /// </summary>
        public Thread cardThread;

        MainWindow win;
        IdCardReader reader;
        /// <summary>
        /// Set by ReadCard before cardThread starts, which is why the worker can read these without
        /// locking.
        /// </summary>
        string mrz;
        // One slot per CertificatePage header: main data, address, family status, register number.
        byte[][] listCert = new byte[4][];
        /// <summary>
        /// A slot holds 1 when listCert has a signer certificate for it and 0 otherwise; CertClick
        /// passes both arrays together.
        /// </summary>
        byte[] maskCert = new byte[4];

        public DataPage()
        {
            InitializeComponent();
        }

        // Called by MrzPage on the UI thread with the connected reader and the scanned MRZ.
        public void ReadCard(IdCardReader ir, string mrzText)
        {
            reader = ir;
            mrz = mrzText;
            // Application.MainWindow may only be read on the UI thread, so it is captured here for
            // the worker.
            win = (MainWindow)Application.Current.MainWindow;
            cardThread = new Thread(ReadThread);
            // As a background thread, a read still running does not keep the process alive after
            // the window closes.
            cardThread.IsBackground = true;
            cardThread.Start();
        }

        // cardThread: reads the document with full validation, then shows the data, or with -a
        // writes it to the XML file and closes the program. On an error scanning starts again.
        void ReadThread()
        {
            // A failed check only warns; reading goes on anyway.
            if (!win.CheckProxy(HostCA))
            {
                MrzPage.ShowWarning("Немає доступу до сайтів ЦСК МВС (" + HostCA + "). Перевірте підключення до мережі "
                    + "та налаштування проксі-сервера. Підписи додаткових даних буде перевірено лише за збереженими раніше сертифікатами.");
            }
            // CreateDirectory does nothing when the folder exists, so it is safe on every read.
            Directory.CreateDirectory(MainWindow.IntermediateDir);
            reader.setOnlineSources(MainWindow.TrustedDir, MainWindow.IntermediateDir, HostCA,
                win.proxyHost, win.proxyPort, win.proxyLogin, win.proxyPassword);
            try
            {
                // Failure comes as an exception; the reason is then taken from getLastErrorCode.
                reader.collectData(IdCardReader.CM_PHOTOSIG, IdCardReader.VM_FULL, mrz);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                int er = reader.getLastErrorCode();
                // ShowError blocks until the message is closed, and in -a mode it also closes the
                // window.
                MrzPage.ShowError(ErrorCode(er), ErrorText(er));
                Dispatcher.Invoke(new Action(() =>
                {
                    // The window may have closed while the error was shown.
                    if (win.exist)
                    {
                        win.frame.Content = win.mrzpage;
                    }
                }));
                return;
            }

            OutData od = new OutData(reader);
            // Decoding runs on this thread; frozen images can then be handed to the UI thread.
            BitmapImage photo = ImageFromBytes(reader.getPortrait());
            BitmapImage sign = ImageFromBytes(reader.getSignatureOrMark());
            // Runs before the UI-thread step, so CertClick later sees the arrays already filled.
            SetCertificates();
            Dispatcher.Invoke(new Action(() =>
            {
                if (!win.exist)
                {
                    return;
                }
                // In -a mode nothing is shown: the data is written and the program ends.
                if (((App)Application.Current).IsArg)
                {
                    SaveXml(od);
                    win.Close();
                    return;
                }
                ShowData(od, photo, sign);
                win.frame.Content = this;
            }));
        }

        // The signers come in the order SodEngine checked them: the ICAO data, then each Ukrainian
        // file present (32 address, 33 family status, 34 register number). Absent ones keep mask 0.
        void SetCertificates()
        {
            // Example: three signers, with address and register number present and family status
            // absent, give slots 0, 1 and 3 the signers 0, 1 and 2; slot 2 keeps mask 0.
            byte[][] signers = reader.getSignedByCertificates();
            bool[] present = { true, reader.getUaRegistrationAddressList() != null,
                reader.getUaFamilyStatusList() != null, reader.getUaINN() != null };
            int k = 0;
            for (int i = 0; i < listCert.Length; i++)
            {
                // Cleared on every read, so a slot from the previous document cannot remain.
                listCert[i] = null;
                maskCert[i] = 0;
                // When signers runs out before the present files do, the remaining slots stay
                // empty.
                if (present[i] && signers != null && k < signers.Length)
                {
                    listCert[i] = signers[k++];
                    maskCert[i] = 1;
                }
            }
        }

        void ShowData(OutData od, BitmapImage photo, BitmapImage sign)
        {
            // Each row pairs a caption with its value; the rows appear in this order.
            string[,] rows = {
                { "Прізвище", od.SurnameD },
                { "Ім'я", od.NameData },
                { "Інші імена", od.OtherNData },
                { "Повне ім'я", od.FullNameD },
                { "Стать", od.SexD },
                { "Дата народження", od.BirthDateD },
                { "Місце народження", od.PlaceOfBirthD },
                { "Громадянство", od.NationalityD },
                { "Номер документа", od.DocNumD },
                { "Дата видачі", od.DateOfIssueD },
                { "Дійсний до", od.ValidUntilD },
                { "Орган, що видав", od.IssuerD },
                { "Персональний номер", od.PersonalNumberD },
                { "Індивідуальний номер", od.IndividualNumberD },
                { "Адреса реєстрації", od.AdressRegistrationD },
                { "Сімейний стан", od.MaritalStatusD },
                { "MRZ", od.MrzD },
            };
            // Both are cleared so that showing another document replaces the rows instead of
            // adding to them.
            gridData.Children.Clear();
            gridData.RowDefinitions.Clear();
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // Auto height lets a wrapped value grow its row.
                gridData.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                Label title = new Label() { Content = rows[i, 0] + ":" };
                TextBox value = new TextBox() { Text = rows[i, 1], IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) };
                Grid.SetRow(title, i);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                gridData.Children.Add(title);
                gridData.Children.Add(value);
            }
            imgPhoto.Source = photo;
            imgSign.Source = sign;
        }

        void CertClick(object sender, RoutedEventArgs e)
        {
            // The arrays themselves are handed over, not copies.
            win.pCert.ShowData(listCert, maskCert);
            win.frame.Content = win.pCert;
        }

        void ScanClick(object sender, RoutedEventArgs e)
        {
            win.frame.Content = win.mrzpage;
        }

        /// <summary>
        /// A frozen image (usable from any thread), or null when there are no bytes or no decoder
        /// for them.
        /// </summary>
        public static BitmapImage ImageFromBytes(byte[] data)
        {
            // With no bytes, null is returned, so the Image shows nothing.
            if (data == null)
            {
                return null;
            }
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets Freeze succeed and the
                // image cross threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (FileFormatException)
            {
                return null;
            }
        }

        // -a mode: the data or the error code goes to the XML file named on the command line.
        public static void SaveXml(OutData od)
        {
            XmlSerializer xs = new XmlSerializer(typeof(OutData));
            // The file is overwritten, not appended to.
            using (StreamWriter sw = new StreamWriter(((App)Application.Current).pathXML, false, Encoding.UTF8))
            {
                xs.Serialize(sw, od);
            }
        }

        // The EnumError code for an IdCardReader error code.
        public static int ErrorCode(int er)
        {
            // ER_UNSUPPORTED_CARD and ER_UNSUPPORTED_ID have their own text in ErrorText but get
            // the default code here.
            switch (er)
            {
                case IdCardReader.ER_NO_READERS:
                case IdCardReader.ER_NO_HIGHSPEED:
                    return EnumError.errNoReader;
                case IdCardReader.ER_NO_CARD:
                    return EnumError.errNoCard;
                case IdCardReader.ER_CONNECTION_LOST:
                    return EnumError.errCardPosition;
                case IdCardReader.ER_INCORRECT_CAN:
                case IdCardReader.ER_INCORRECT_MRZ:
                    return EnumError.errRecognize;
                case IdCardReader.ER_AUTH_GENARAL:
                case IdCardReader.ER_VALIDATION_DATA:
                case IdCardReader.ER_VALIDATION_ICAO:
                case IdCardReader.ER_VALIDATION_UA:
                case IdCardReader.ER_VALIDATION_CLONE:
                    return EnumError.errNoId;
                default:
                    return EnumError.errCardConnect;
            }
        }

        public static string ErrorText(int er)
        {
            string text;
            switch (er)
            {
                case IdCardReader.ER_NO_READERS:
                case IdCardReader.ER_NO_HIGHSPEED:
                    text = "Зчитувач карток не знайдено. Підключіть зчитувач і спробуйте ще раз.";
                    break;
                case IdCardReader.ER_NO_CARD:
                    text = "Документ не знайдено на зчитувачі. Покладіть документ на зчитувач і спробуйте ще раз.";
                    break;
                case IdCardReader.ER_CONNECTION_LOST:
                    text = "Зв'язок з документом перервано. Перевірте положення документа на зчитувачі і не рухайте його під час читання.";
                    break;
                case IdCardReader.ER_INCORRECT_CAN:
                case IdCardReader.ER_INCORRECT_MRZ:
                    text = "Документ не прийняв розпізнану машинозчитувану зону (MRZ). Відскануйте документ ще раз.";
                    break;
                case IdCardReader.ER_UNSUPPORTED_CARD:
                case IdCardReader.ER_UNSUPPORTED_ID:
                    text = "Картка на зчитувачі не є підтримуваним документом.";
                    break;
                case IdCardReader.ER_VALIDATION_DATA:
                    text = "Цілісність даних документа не підтверджено: дані змінено або пошкоджено.";
                    break;
                case IdCardReader.ER_VALIDATION_ICAO:
                    text = "Підпис даних документа не підтверджено: сертифікат підписувача недовірений або недійсний.";
                    break;
                case IdCardReader.ER_VALIDATION_UA:
                    text = "Підпис додаткових даних документа (адреса, сімейний стан, номер ЄДДР) не підтверджено.";
                    break;
                case IdCardReader.ER_AUTH_GENARAL:
                case IdCardReader.ER_VALIDATION_CLONE:
                    text = "Справжність чипа документа не підтверджено.";
                    break;
                default:
                    text = "Помилка з'єднання з документом.";
                    break;
            }
            // The raw reader code is appended in brackets after the text, whatever the case.
            return text + " (код " + er + ")";
        }
    }
}
