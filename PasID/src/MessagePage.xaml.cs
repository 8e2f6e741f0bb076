using System.Windows;

namespace PasID
{
    public partial class MessagePage : Window
    {
        public MessagePage()
        {
            InitializeComponent();
        }

        // створюе повне вікно повыдомлення помилки
        public static MessageBoxResult Show(string message, Window parent)
        {
            // Modal message box: the text is shown beside one of two icons stacked in the same
            // grid cell, so exactly one icon is made visible.
            MessagePage messageBox = new MessagePage();
            messageBox.Owner = parent;
            messageBox.SizeToContent = SizeToContent.WidthAndHeight;
            messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            //выставлые= текст повидомлення
            messageBox.ErrorText.Text = message;

            //выставлем картынку в залежности вид того, чи фатальна помилка или попередженння
            if (message.Contains("надішліть")||message.Contains("сайтів"))
            {
                //попередження
                // Texts containing "надішліть" or "сайтів" count as warnings and never take the
                // mutex.
                messageBox.imgErr.Visibility = Visibility.Hidden;
                messageBox.imgWarn.Visibility = Visibility.Visible;
            }
            else
            {
                //помилка
                messageBox.imgErr.Visibility = Visibility.Visible;
                messageBox.imgWarn.Visibility = Visibility.Hidden;

                // Errors hold MrzPage.mutexObj, which blocks this thread until another holder
                // releases it, while the dialog is open.
                //доставляем роботу  вікна сканування поки порколюеться не закриеться вікно помилки
                MrzPage.mutexObj.WaitOne();
            }

            //высвечуем вікно
            messageBox.ShowDialog();
            return MessageBoxResult.OK;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
