// Stand-in for the maker's library (TuningLibrary): the brand the program runs under.
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.Entities.Branding
{
    public class Branding
    {
        public Branding(int customerCode)
        {
            CustomerCode = customerCode;
        }

        public int CustomerCode { get; private set; }

        public string TunerName
        {
            get { return "TalvaTra"; }
        }

        /// <summary>The portal's address, from the PortalURL setting.</summary>
        public string PortalURL
        {
            get { return ConfigurationMethods.RetrieveSettings("PortalURL", System.TypeCode.String).TrimEnd('/'); }
        }

        /// <summary>The map files' pattern, as an open-file filter.</summary>
        public string DeviceManagerFileExtensions
        {
            get { return "*.dmm;*.map"; }
        }

        public bool PromptTermsAndConditions
        {
            get { return true; }
        }

        /// <summary>Devices with no customer code (255, 255) may be taken into this brand.</summary>
        public bool CanRebrand
        {
            get { return true; }
        }
    }
}
