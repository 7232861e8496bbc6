using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace BrinoRia
{
    /// <summary>
    /// SNMP client static container
    /// </summary>
    public class SnmpClient
    {
        // Defaults
        private static VersionCode _ver = VersionCode.V2;
        /// <summary>
        /// These static settings are shared by every caller in the process, and Configure
        /// overwrites all of them.
        /// </summary>
        private static int _port = 161;
        private static string _community = "public";
        private static int _timeout = 1000;

        /// <summary>
        /// SNMP version
        /// </summary>
        public static VersionCode Ver { get { return _ver; } set { _ver = value; } }
        /// <summary>
        /// Port SNMP server is listening on
        /// </summary>
        public static int Port { get { return _port; } set { _port = value; } }
        /// <summary>
        /// SNMP community string
        /// </summary>
        public static string Community { get { return _community; } set { _community = value; } }
        /// <summary>
        /// Timeout in milliseconds
        /// </summary>
        public static int Timeout { get { return _timeout; } set { _timeout = value; } }
        /// <summary>
        /// configures the SNMP protocol settings
        /// </summary>
		/// <param name="vrs">SNMP version (1 or 2). Leave null to use default</param>
		/// <param name="cmty">SNMP comunity. Leave null to use default</param>
		/// <param name="prt">SNMP port. Leave null to use default</param>
		/// <param name="to">SNMP timeout. Leave null to use default (in milliseconds)</param>
        public static void Configure(int? vrs, string cmty, int? prt, int? to)
        {
            // 1 selects v1; 2, null or any other value selects the default, v2c.
            Ver = vrs == 1 ? VersionCode.V1 : VersionCode.V2;
            // A null argument restores the default rather than keeping the current value.
            if (cmty != null)
            {
                Community = cmty;
            }
            else
                Community = "public";
            if (to != null)
            {
                Timeout = (int)to;
            }
            else Timeout = 1000;

            if (prt != null)
            {
                Port = (int)prt;
            }
            else Port = 161;

        }
        /// <summary>
        /// Obtains a printer's manufacturer via SNMP
        /// </summary>
        /// <param name="remoteIp">REMOTE IP to query</param>
        /// <returns>Manufacturer</returns>
		public static string GetEntMfg(IPAddress remoteIp)
        {
            const string id_ppmPrinterIEEE1284DeviceId = ".1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1"; // Pulled from DUMP: might be different than other devices.
            string retval = "";
            string deviceId = "";
            try
            {
                IPEndPoint endpoint = new IPEndPoint(remoteIp, Port);
                OctetString community = new OctetString(Community);

                // Timeout is in milliseconds; a timeout or any other failure lands in the catch
                // and yields an empty result.
                IList<Variable> result = Messenger.Get(
                    Ver,
                    endpoint,
                    community,
                    new List<Variable> {
                            new Variable(new ObjectIdentifier(id_ppmPrinterIEEE1284DeviceId)),
                    },
                    Timeout);
                // Only the first returned variable is parsed.
                foreach (Variable variable in result)
                {
                    // ... Process first variable
                    deviceId = variable.Data.ToString();
                    string findText = "MFG:";
                    // The search is case-sensitive; "MFG:" is tried first, then "MANUFACTURER:".
                    int begin = deviceId.IndexOf(findText, 0);
                    if (begin < 0)
                    {
                        findText = "MANUFACTURER:";
                        begin = deviceId.IndexOf(findText, 0);
                    }
                    if (begin < 0)
                        break;
                    int end = deviceId.IndexOf(";", begin + findText.Length);
                    if (end < 0)
                        break;
                    // Takes the text between the tag and the next ';' as is, spaces included. For
                    // example, "MFG:ABC;MDL:X1;" gives "ABC".
                    retval = deviceId.Substring(begin + findText.Length, end - (begin + findText.Length));

                    break;
                }
            }
            catch (Exception) { /* do nothing */ }
            // Empty when no tag is found, there is no closing ';', or the query failed.
            return retval;
        }

    }
}
