using System.IO;

namespace RallaRix.Properties
{
    // The protocol settings of each ECU family, read from the XML files embedded beside this class.
    internal static class Resources
    {
        internal static string AMT_VAZ_Script_Settings => Read("AMT_VAZ_Script_Settings");

        internal static string EMS31xx_ISO15765_Settings => Read("EMS31xx_ISO15765_Settings");

        internal static string EMS31xx_KWP2000_Settings => Read("EMS31xx_KWP2000_Settings");

        internal static string M74_5_ISO15765_Settings => Read("M74_5_ISO15765_Settings");

        internal static string M74_5_KWP2000_Settings => Read("M74_5_KWP2000_Settings");

        internal static string M74_5_Script_Settings => Read("M74_5_Script_Settings");

        internal static string M74_orCAN_Script_Settings => Read("M74_orCAN_Script_Settings");

        internal static string M798_ISO15765_Settings => Read("M798_ISO15765_Settings");

        internal static string M798_Script_Settings => Read("M798_Script_Settings");

        internal static string M7_9_7_KWP2000_Settings => Read("M7_9_7_KWP2000_Settings");

        internal static string M7_9_7_Script_Settings => Read("M7_9_7_Script_Settings");

        internal static string M86_NoProtect_ISO15765_Settings => Read("M86_NoProtect_ISO15765_Settings");

        internal static string ME17971_ISO15765_Settings => Read("ME17971_ISO15765_Settings");

        internal static string ME1797_KWP2000Settings => Read("ME1797_KWP2000Settings");

        internal static string ME28_KWP2000_Settings => Read("ME28_KWP2000_Settings");

        internal static string ME797_KWP2000_Settings => Read("ME797_KWP2000_Settings");

        internal static string MR140HV240_KWP2000_Settings => Read("MR140HV240_KWP2000_Settings");

        internal static string MT05_KWP2000_Settings => Read("MT05_KWP2000_Settings");

        internal static string Simos71or91_KWP2000_Settings => Read("Simos71or91_KWP2000_Settings");

        internal static string SiriusD3xorD4x_Script_Settings => Read("SiriusD3xorD4x_Script_Settings");

        private static string Read(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("RallaRix.Properties." + name + ".xml"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
