/*
 * Web driver record whose install folder comes from a registry Path value, ignoring the location
 * stored in its XML record.
 */
using System.Xml;

namespace cipupdater
{
    class AssCipWebDriver : CustomAssembly
    {
        public override void SetLocation(XmlElement root)
        {
            // get location from the registry
            Location = AppData.GetRegistryValue("ChargeItPro WebDriver", "Path");
        }

        public override string GetFilename()
        {
            return "ChargeItProWebDriver.exe";
        }
    }
}
