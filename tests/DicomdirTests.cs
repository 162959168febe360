/*
 * Builds two batch folders under a DVD folder, each holding one file made by dump2dcm from a text
 * dump. It then calls the main window's CreateDicomDIR2 on that folder, checks that the result
 * equals the size of the Dicomdir written there, and checks that dcmdump lists both files.
 */
using System.IO;
using NUnit.Framework;
using static OfflineDVD.NET.Tests.Harness;

namespace OfflineDVD.NET.Tests
{
	public class DicomdirTests
	{
		[Test]
		public void CreateDicomDIR2IndexesBothBatches()
		{
			string dvd = Path.Combine(Work, "dicomdir", "DVD");
			foreach (var batch in new[] { "1", "2" })
			{
				Directory.CreateDirectory(Path.Combine(dvd, batch));
				string dump = Path.Combine(Work, "dicomdir", batch + ".dump");
				File.WriteAllText(dump, "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.3." + batch + ".1]\n(0008,0060) CS [OT]\n(0010,0010) PN [Test]\n(0010,0020) LO [P" + batch + "]\n(0020,000d) UI [1.2.3." + batch + "]\n(0020,000e) UI [1.2.3." + batch + ".0]\n");
				// The name is seven zeros plus the batch digit, so batch 1 yields 1\00000001, the
				// path the dcmdump check expects.
				Run("dump2dcm", "-q " + dump + " " + Path.Combine(dvd, batch, "0000000" + batch));
			}
			using (var form = new frmOfflineDVD())
			{
				Assert.That(Call(form, "CreateDicomDIR2", dvd + "\\"), Is.EqualTo(new FileInfo(Path.Combine(dvd, "Dicomdir")).Length).And.GreaterThan(0));
			}
			Assert.That(Run("dcmdump", Path.Combine(dvd, "Dicomdir")), Does.Contain(@"[1\00000001]").And.Contain(@"[2\00000002]"));
		}
	}
}
