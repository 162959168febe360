// Stand-in for System.Runtime.InteropServices.Marshal, in the global namespace so that the program
// finds it before the imported one. Mono has no COM: the stand-ins are plain objects, and the real
// ReleaseComObject throws for them. Each member passes on to the real Marshal, and the release of
// a plain object counts as done.
using System;
using Real = System.Runtime.InteropServices.Marshal;

public static class Marshal
{
	public static int ReleaseComObject(object o)
	{
		return Real.IsComObject(o) ? Real.ReleaseComObject(o) : 0;
	}

	public static int FinalReleaseComObject(object o)
	{
		return Real.IsComObject(o) ? Real.FinalReleaseComObject(o) : 0;
	}

	public static IntPtr AllocHGlobal(int cb)
	{
		return Real.AllocHGlobal(cb);
	}

	public static void FreeHGlobal(IntPtr hglobal)
	{
		Real.FreeHGlobal(hglobal);
	}

	public static IntPtr AllocCoTaskMem(int cb)
	{
		return Real.AllocCoTaskMem(cb);
	}

	public static int SizeOf(Type t)
	{
		return Real.SizeOf(t);
	}

	public static IntPtr GetIUnknownForObject(object o)
	{
		return Real.GetIUnknownForObject(o);
	}

	public static int AddRef(IntPtr pUnk)
	{
		return Real.AddRef(pUnk);
	}

	public static int Release(IntPtr pUnk)
	{
		return Real.Release(pUnk);
	}
}
