using System.Windows.Forms;

namespace OfflineDVD.NET.Forms
{
	public class fConfig : Form
	{
	}
}
