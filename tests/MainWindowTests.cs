using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using OfflineDVD.NET.Classes;
using static OfflineDVD.NET.Tests.Harness;

namespace OfflineDVD.NET.Tests
{
	public class MainWindowTests
	{
		[Test]
		public void StartListsTheDrivesAndSelectsTheSavedIndex()
		{
			Settings("BurnerID=1");
			using (var form = new frmOfflineDVD())
			{
				var burners = Field<ComboBox>(form, "cmdBurners");
				Assert.That(burners.Items.Count, Is.EqualTo(2));
				Assert.That(burners.SelectedIndex, Is.EqualTo(1));
				Assert.That(burners.Text, Does.StartWith("E "));
				Assert.That(form.Text, Does.Match(@" v\.\d+\.\d+"));
			}
		}

		[Test]
		public void ClosingSavesTheSelectedIndex()
		{
			Settings("BurnerID=0");
			var form = new frmOfflineDVD();
			form.Show();
			Field<ComboBox>(form, "cmdBurners").SelectedIndex = 1;
			form.Close();
			Assert.That(form.IsDisposed);
			Assert.That(File.ReadAllLines(Tools.GetApplicationPath() + "OfflineDVD.NET.ini"), Does.Contain("BurnerID=1"));
		}
	}
}
