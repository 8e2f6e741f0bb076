/*
 * Shows up to four certificate sections and can print them. ShowData hides sections 2–4, then
 * walks the certificate byte arrays and places each masked-in entry into the next free section.
 * Each section gets a header, a fixed status text, and the subject and issuer simple names, and
 * the same text is added to an off-screen TextBlock used for printing. The ShowCert handlers open
 * the system certificate viewer on the certificate stored for their section, so ShowData must have
 * filled that section first. The other handlers print the collected text, switch the host
 * MainWindow's frame to pages it already holds, or open a user guide PDF.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Documents;


namespace PasID
{
    public partial class CertificatePage : Page
    {

        /// <summary>
        /// Each field holds the certificate parsed for the section with the same number, and only
        /// ShowData assigns it. A later call that fills fewer sections leaves the older
        /// certificates in the higher fields, but ShowData hides their buttons.
        /// </summary>
        X509Certificate2 cert1;
        X509Certificate2 cert2;
        X509Certificate2 cert3;
        X509Certificate2 cert4;

        /// <summary>
        /// Collects the print version of every filled section across one ShowData call. It is never
        /// attached to the page, so PrintClick has to lay it out itself.
        /// </summary>
        TextBlock printText = new TextBlock();

        public CertificatePage()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Fills up to four sections from the certificates whose mask byte is non-zero; maskData
        /// and headers are indexed in step with listCert, so maskData must be at least as long as
        /// listCert, and a set mask byte past the fourth entry throws on headers[i].
        /// </summary>
        public void ShowData(byte[][] listCert, byte[] maskData)
        {

           // Sections 2–4 start hidden and are shown only when a masked-in entry fills them.
           // Section 1 is never hidden, so it keeps its earlier or default content when no mask
           // byte is set.
           Title2.Visibility= Visibility.Hidden;
		   Title2_1.Visibility = Visibility.Hidden;
		   Title2_2.Visibility = Visibility.Hidden;
		   Title2_3.Visibility =Visibility.Hidden;
		   Label2_1.Visibility = Visibility.Hidden;
		   Label2_2.Visibility = Visibility.Hidden;
		   Label2_3.Visibility =Visibility.Hidden;
		   Button2.Visibility= Visibility.Hidden;

         Title3.Visibility = Visibility.Hidden;
		   Title3_1.Visibility = Visibility.Hidden;
		   Title3_2.Visibility = Visibility.Hidden;
		   Title3_3.Visibility =Visibility.Hidden;
		   Label3_1.Visibility = Visibility.Hidden;
		   Label3_2.Visibility = Visibility.Hidden;
		   Label3_3.Visibility =Visibility.Hidden;
		    Button3.Visibility= Visibility.Hidden;

         Title4.Visibility = Visibility.Hidden;
		   Title4_1.Visibility = Visibility.Hidden;
		   Title4_2.Visibility = Visibility.Hidden;
		   Title4_3.Visibility =Visibility.Hidden;
		   Label4_1.Visibility = Visibility.Hidden;
		   Label4_2.Visibility = Visibility.Hidden;
		   Label4_3.Visibility =Visibility.Hidden;
		   Button4.Visibility= Visibility.Hidden;

          // Setting Text replaces all inlines, which clears the previous call's print content so a
          // repeated ShowData does not append to it.
          printText.Text =""; 

          // i is the position in listCert, headers and maskData; z counts only the sections shown,
          // so the first masked-in entry always fills the first block whatever its index.
          int i =0;
          int z = 0;

          // Headers are chosen by i, not z, so a title names the kind of source entry. For
          // example, with mask {0,1,0,1}, section 1 gets headers[1] and section 2 gets headers[3].
          string[] headers = { "Основні дані", "Адреса проживання", "Сімейний стан", "Номер ЄДДР" };
          foreach (byte[] a in listCert)
          {
              if (maskData[i] != 0)
              {
                  // A fifth or later masked-in entry matches no case and is skipped, though z
                  // still advances.
                  switch (z)
                  {
                      case 0:
                          Title1.Content = headers[i];
                          // The constructor throws if a is not certificate data, which leaves any
                          // sections filled earlier in this loop in place.
                          cert1 = new X509Certificate2(a);
                          label1_1.Text = "Підпис перевірено успішно. Цілістність даних підтверджено.";
                          // With false, GetNameInfo returns the subject's simple name. With true,
                          // it returns the issuer's simple name.
                          label1_2.Text = cert1.GetNameInfo(X509NameType.SimpleName, false);
                          label1_3.Text = cert1.GetNameInfo(X509NameType.SimpleName, true);


                          // Each print block is the header line, then three lines of caption,
                          // seven spaces and value, then a blank line.
                          printText.Inlines.Add(new Run(Title1.Content.ToString()));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title1_1.Content.ToString()+"       "+ label1_1.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title1_2.Content.ToString() + "       " + label1_2.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title1_3.Content.ToString() + "       " + label1_3.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new LineBreak());
                          
                          break;
                      // Same steps as case 0, plus making section 2's title, captions, labels and
                      // button visible, since the start of ShowData hid them.
                      case 1:

                          Title2.Content = headers[i];
                          Title2.Visibility= Visibility.Visible;
						  Title2_1.Visibility = Visibility.Visible;
						  Title2_2.Visibility = Visibility.Visible;
						  Title2_3.Visibility = Visibility.Visible;

                          cert2 = new X509Certificate2(a);
                          Label2_1.Visibility = Visibility.Visible;
						  Label2_2.Visibility = Visibility.Visible;
						  Label2_3.Visibility = Visibility.Visible;
                          


                          Label2_1.Text = "Підпис перевірено успішно. Цілістність даних підтверджено.";
                          Label2_2.Text = cert2.GetNameInfo(X509NameType.SimpleName, false);
                          Label2_3.Text = cert2.GetNameInfo(X509NameType.SimpleName, true);

                          // The button is shown only after cert2 is set, so ShowCert2 runs only
                          // with this call's certificate.
                          Button2.Visibility= Visibility.Visible;



                           printText.Inlines.Add(new Run(Title2.Content.ToString()));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title2_1.Content.ToString() + "       " + Label2_1.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title2_2.Content.ToString() + "       " + Label2_2.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title2_3.Content.ToString() + "       " + Label2_3.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new LineBreak());
                          



                          break;

                      case 2:
                          Title3.Content = headers[i];
                          Title3.Visibility= Visibility.Visible;
						  Title3_1.Visibility = Visibility.Visible;
						  Title3_2.Visibility = Visibility.Visible;
						  Title3_3.Visibility = Visibility.Visible;


                          cert3 = new X509Certificate2(a);
                          Label3_1.Visibility = Visibility.Visible;
						  Label3_2.Visibility = Visibility.Visible;
						  Label3_3.Visibility = Visibility.Visible;

                          


                          Label3_1.Text = "Підпис перевірено успішно. Цілістність даних підтверджено.";
                          Label3_2.Text = cert3.GetNameInfo(X509NameType.SimpleName, false);
                          Label3_3.Text = cert3.GetNameInfo(X509NameType.SimpleName, true);

                           Button3.Visibility= Visibility.Visible;



                            printText.Inlines.Add(new Run(Title3.Content.ToString()));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title3_1.Content.ToString() + "       " + Label3_1.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title3_2.Content.ToString() + "       " + Label3_2.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title3_3.Content.ToString() + "       " + Label3_3.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new LineBreak());

                          


                          break;

                      case 3:

                          Title4.Content = headers[i];
                          Title4.Visibility= Visibility.Visible;
						  Title4_1.Visibility = Visibility.Visible;
						  Title4_2.Visibility = Visibility.Visible;
						  Title4_3.Visibility = Visibility.Visible;

                          cert4 = new X509Certificate2(a);
                          Label4_1.Visibility = Visibility.Visible;
						  Label4_2.Visibility = Visibility.Visible;
						  Label4_3.Visibility = Visibility.Visible;


                          Label4_1.Text = "Підпис перевірено успішно. Цілістність даних підтверджено.";
                          Label4_2.Text = cert4.GetNameInfo(X509NameType.SimpleName, false);
                          Label4_3.Text = cert4.GetNameInfo(X509NameType.SimpleName, true);

                          Button4.Visibility= Visibility.Visible;


                            printText.Inlines.Add(new Run(Title4.Content.ToString()));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title4_1.Content.ToString() + "       " + Label4_1.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title4_2.Content.ToString() + "       " + Label4_2.Text));
                          printText.Inlines.Add(new LineBreak());
                          printText.Inlines.Add(new Run(Title4_3.Content.ToString() + "       " + Label4_3.Text));
                          // The fourth block ends after a single line break, with no blank line
                          // after it.
                          printText.Inlines.Add(new LineBreak());
                          
                          break;
                      
                     
                  }
                  
                  // Only masked-in entries advance z, so sections fill in order with no gaps.
                  z = z + 1;
              }

              i = i + 1;
          }

         

        }


        void CancelClick(object sender, RoutedEventArgs e)
        {
            // Reuses the DataPage instance held by MainWindow instead of creating a new one, so
            // that page keeps its state. The cast throws if the page is hosted by any other window
            // type.
            DataPage page = ((MainWindow)Window.GetWindow(this)).pData;
            ((MainWindow)Window.GetWindow(this)).frame.Content = page;
        }


        void ShowCert1(object sender, RoutedEventArgs e)
        {
            // Section 1's button is never hidden, so this relies on ShowData having set cert1
            // first.
            X509Certificate2UI.DisplayCertificate(cert1);
        }

        void ShowCert2(object sender, RoutedEventArgs e)
        {
            X509Certificate2UI.DisplayCertificate(cert2);
        }

        void ShowCert3(object sender, RoutedEventArgs e)
        {
            X509Certificate2UI.DisplayCertificate(cert3);
        }

        void ShowCert4(object sender, RoutedEventArgs e)
        {
            X509Certificate2UI.DisplayCertificate(cert4);
        }

        void InfoClick(object sender, RoutedEventArgs e)
        {
            // Same navigation as CancelClick, but to the InfoPage instance held by MainWindow.
            InfoPage page = ((MainWindow)Window.GetWindow(this)).pInfo;
            ((MainWindow)Window.GetWindow(this)).frame.Content = page;
        }


        /// <summary>
        /// Moves every child of one grid to the end of another's children, keeping their order. An
        /// empty source changes nothing.
        /// </summary>
        public void ChildrenSwop(Grid from, Grid to)
        {
            // The children are copied out first because a UIElement can have only one parent, so
            // each one must leave from before joining to. Also, changing from.Children while
            // looping over it would throw.
            List<UIElement> elements = new List<UIElement>();

            foreach (UIElement element in from.Children)
            {
                 elements.Add(element);
            }

            from.Children.Clear();

            foreach (UIElement element in elements)
            {
                to.Children.Add(element);
            }
        }


        void PrintClick(object sender, RoutedEventArgs e)
        {
            
            
            PrintDialog printDialog = new PrintDialog();

            
            // ShowDialog returns a nullable bool, and only true prints. Cancelling or closing the
            // dialog gives false or null, and nothing happens.
            if (printDialog.ShowDialog() == true)
            {
                // printText is never placed in the page's visual tree, so it must be measured and
                // arranged by hand before PrintVisual, or it would print with no layout.
                printText.Margin = new Thickness (5);
                printText.TextWrapping= TextWrapping.Wrap;
                // Enlarges the text by 20% in both directions. Because this is a layout transform,
                // the Measure and Arrange calls below include it.
                printText.LayoutTransform = new ScaleTransform(1.2, 1.2);
                // Measuring against the printable area makes the wrapping break lines at the
                // printer's usable width.
                Size pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
                printText.Measure(pageSize);
                printText.Arrange(new Rect(50, 50, pageSize.Width, pageSize.Height));
                // The second argument is the job description shown in the print queue.
                printDialog.PrintVisual(printText, "Друк");

            }
         
            

        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
            // The relative paths resolve against the current working directory. The
            // Ukrainian-named guide wins when both files exist, and if neither exists the click
            // does nothing.
            if (File.Exists("PasID. Настанова користувача.pdf"))
            {
                Process.Start("PasID. Настанова користувача.pdf");
                return;
            }


            if (File.Exists("PasID. User guide.pdf"))
            {
                Process.Start("PasID. User guide.pdf");
            }
        }
    }
}
