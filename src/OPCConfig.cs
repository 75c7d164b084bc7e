/*
 * Plain public-field records. The DA shape pairs DAConfig's switch and texts with a flat DATag
 * list. The UA shape nests UATag lists under UADevice entries, beside UAConfig's port, security
 * and credentials.
 */
using System.Collections.Generic;

namespace things2opc
{
    // The configs that OPCDA and OPCUA hand to the native servers, written by Json.NET under these names.
    public class DATag
    {
        public string id, dataType;
    }

    public class DAConfig
    {
        public bool used;
        public string vendorName, driverName, description;
    }

    public class OPCDAConfig
    {
        public DAConfig config;
        public List<DATag> task;
    }

    public class UATag
    {
        /// <summary>
        /// In the tests, the tag id "boiler.pressure" splits into deviceCode "boiler" and tagCode
        /// "pressure".
        /// </summary>
        public string id, deviceCode, tagCode, name, dataType;
    }

    public class UADevice
    {
        public string id, name, description;
        public List<UATag> tags;
    }

    public class UAConfig
    {
        public bool used;
        public string port, safePolicy, username, password;
        public int securityType;
    }

    public class OPCUAConfig
    {
        public UAConfig config;
        public List<UADevice> task;
    }
}
