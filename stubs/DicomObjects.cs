// Plain stand-in for DicomObjects, a commercial COM DICOM toolkit. Only CreateDicomDIR and
// CopyStudies use it, and nothing calls them: the objects can be made, and every operation
// reports that this stand-in does not support it. The program's DICOMDIR comes from dcmgpdir.
using System;

namespace DicomObjects
{
	public class DicomImage
	{
		public object ReceivedSyntax
		{
			get { throw new NotSupportedException("DicomObjects stand-in"); }
		}

		public void WriteFile(string fileName, bool isPart10, string transferSyntax, int quality)
		{
			throw new NotSupportedException("DicomObjects stand-in");
		}
	}

	public class DicomImages
	{
		public DicomImage this[int index]
		{
			get { throw new NotSupportedException("DicomObjects stand-in"); }
		}

		public DicomImage ReadFile(string fileName)
		{
			throw new NotSupportedException("DicomObjects stand-in");
		}

		public void Clear()
		{
		}
	}

	public class DicomDataSet
	{
		public DicomDataSet AddToDirectory(DicomImage image, string fileName, object transferSyntax)
		{
			throw new NotSupportedException("DicomObjects stand-in");
		}

		public void WriteDirectory(string fileName)
		{
			throw new NotSupportedException("DicomObjects stand-in");
		}
	}
}
