/*
 * Maps a stored assembly name to the CustomAssembly subclass that knows how to locate and install
 * it.
 */
using System;

namespace cipupdater
{
	class CustomAssemblyFactory
{
	private const string CipDeviceDriverPrefix = "cipdevice";

	public static CustomAssembly GetCustomAssembly(string name)
	{
		CustomAssembly ca = null;

		// Names starting with "cipdevice" in any letter case become drivers named after the full
		// name; Name is not assigned on this branch.
		if (name.StartsWith(CipDeviceDriverPrefix, true, System.Globalization.CultureInfo.CurrentCulture))
		{
			ca = new AssDriver(name);
		}
		else
		{
				// Other names match case-insensitively, and unknown ones fall back to the base
				// CustomAssembly.
				switch (name.ToLower())
				{
					case "chargeitproupdater2":
					case "cipupdater2":
						ca = new AssUpdater2();
						break;
					case "cipserver":
						ca = new AssCipserver();
						break;
					case "chargeitproeiserver":
						ca = new AssEasyIntegrator();
						break;
					case "chargeitprowebdriver":
						ca = new AssCipWebDriver();
						break;
					case "cipcmd":
						ca = new AssCipCmd();
						break;
					case "cyredex":
						ca = new AssCyredex();
						break;
					case "cipwin32":
						ca = new AssCipwin32();
						break;
					default:
						ca = new CustomAssembly();
						break;
					}

			ca.Name = name;
		}

		return ca;
	}
}
}
