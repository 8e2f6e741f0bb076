using System.Windows.Controls;


namespace PasID
{
	/// <summary>
	/// Логика взаимодействия для WaitPage.xaml
	/// </summary>

	public partial class WaitPage:Page
	{
		/// <summary>
		/// Waiting page whose content is the spinner canvas in its XAML.
		/// </summary>
		public WaitPage()
		{
			this.InitializeComponent();
		} 
	}
}
