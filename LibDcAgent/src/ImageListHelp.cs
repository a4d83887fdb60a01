/*
 * Appends icons to an image list in argument order, reading each from a named embedded resource of
 * an assembly, or of this library's assembly by default.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;

namespace LibDcAgent
{
	public class ImageListHelp
	{
		public static void AddIcons(ImageList targetImageList, params object[] resourceNames)
		{
			AddIcons(typeof(ImageListHelp).Assembly, targetImageList, resourceNames);
		}

		public static void AddIcons(Assembly assembly, ImageList targetImageList,
			params object[] resourceNames)
		{
			// foreach casts each name to string, so a non-string argument throws.
			foreach (string resouceName in resourceNames)
			{
				Stream s = assembly.GetManifestResourceStream(resouceName);
				Icon ic = new Icon(s);
				s.Close();
				targetImageList.Images.Add(ic);
			}
		}
	}
}
