using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;
using System.Reflection;

namespace com.galnoria.iqFirmwareUpdate.Files
{
	/// <summary>
	/// Firmware images shipped with the program as embedded .bin resources.
	/// </summary>
	public static class Loader
	{
		/// <summary>
		/// Every shipped image, parsed and grouped by the gadget it is for.
		/// </summary>
		public static Dictionary<Iq2GadgetIdentity, List<FirmwareFile>> LoadBinaryFiles()
		{
			var assembly = Assembly.GetExecutingAssembly();
			return assembly.GetManifestResourceNames()
				.Where(name => name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
				.Select(name => new FirmwareFile(Utils.LoadBinaryFilesFromResource(assembly, name)))
				.GroupBy(file => file.Identity)
				.ToDictionary(group => group.Key, group => group.ToList());
		}
	}
}
