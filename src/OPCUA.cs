/*
 * Builds an OPC UA server configuration, passes it to a native library as UTF-8 JSON, and then
 * forwards record updates to that library. createUA posts a gateway id and token to an HTTP
 * endpoint and turns the returned device tree into UADevice objects, each with its tags, appending
 * them to the caller's list. That list can then be handed to ServerStart, which serializes the
 * config and devices, calls native start with a callback and sets serverStart. UpdateData does
 * nothing until that flag is set, so ServerStart must run first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace things2opc
{
    public class OPCUA
    {
        [DllImport("UaSlave.dll", EntryPoint = "start", CallingConvention = CallingConvention.Cdecl)]
        public static extern void start(byte[] config, CallbackDelegate callback);

        [DllImport("UaSlave.dll", EntryPoint = "update", CallingConvention = CallingConvention.Cdecl)]
        public static extern void update(byte[] records);

        /// <summary>
        /// Set only after native start returns and the start message is logged; UpdateData checks
        /// it before calling native update.
        /// </summary>
        private static bool serverStart;

        /// <summary>
        /// Kept in a static field so the delegate passed to native code stays reachable and is not
        /// garbage-collected while the library may still call it.
        /// </summary>
        private static CallbackDelegate callback;

        /// <summary>
        /// Both arguments are marshalled as UTF-8 strings from native code.
        /// </summary>
        public delegate void CallbackDelegate([MarshalAs(UnmanagedType.LPUTF8Str)]string id, [MarshalAs(UnmanagedType.LPUTF8Str)]string value);

        /// <summary>
        /// Writes the id and value to the console, separated by a space.
        /// </summary>
        public static void MyCallback(String id, String value)
        {
            Console.WriteLine(id + " " + value);
        }

        public static void ServerStart(String port, String auth, List<UADevice> task)
        {
            UAConfig config = new UAConfig();
            config.used = true;
            config.port = port;
            config.safePolicy = "none";
            // Any non-empty auth turns on username login, but the credentials come from the "auth"
            // app setting split on commas, so "user,pass" gives username "user" and password
            // "pass".
            if (auth != "")
            {
                String[] login = ConfigurationManager.AppSettings["auth"].Split(',');
                config.securityType = 1;
                config.username = login[0];
                config.password = login[1];
            }
            OPCUAConfig setting = new OPCUAConfig();
            setting.config = config;
            setting.task = task;
            // The config and device list travel together as one JSON object encoded in UTF-8.
            String json = JsonConvert.SerializeObject(setting);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            callback = new CallbackDelegate(MyCallback);
            start(bytes, callback);
            Form1.form1.dataGridViewAddText("OPC UA服务启动，端口号为" + port);
            serverStart = true;
        }

        public static void UpdateData(String records)
        {
            if (serverStart)
            {
                // The records string is not parsed here; it is UTF-8 encoded and passed to native
                // update unchanged.
                byte[] bytes = Encoding.UTF8.GetBytes(records);
                update(bytes);
            }
        }

        public static void createUA(string token, float gatewayId, List<UADevice> devices)
        {
            Http http = new Http();
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("gatewayId", gatewayId.ToString());
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("token", token);
            String resultString = http.Post("http://edge-api.example/edge-data/data/getTagsTreeByGateway", headers, parameters);
            // An empty response adds no devices and shows no message.
            if (resultString != "")
            {
                dynamic result = JsonConvert.DeserializeObject(resultString);
                // A code of 200 means success; any other code shows the response's message in a
                // message box.
                if (result["code"] == 200) {
                    if (result["data"] != null && result["data"].Count > 0)
                    {
                        foreach (var device in result["data"])
                        {
                            UADevice uaDevice;
                            // Devices named "system" are skipped entirely.
                            if (device["name"] != "system")
                            {
                                uaDevice = new UADevice();
                                uaDevice.id = device["name"];
                                uaDevice.name = device["name"];
                                uaDevice.description = device["name"];
                                uaDevice.tags = new List<UATag>();

                                foreach (var tag in device["children"])
                                {
                                    UATag uaTag = new UATag();
                                    // The tag id joins device and tag names with a dot, so device
                                    // "pump" and tag "speed" give "pump.speed"; every tag's data
                                    // type is set to float.
                                    uaTag.id = device["name"] + "." + tag["name"];
                                    uaTag.deviceCode = device["name"];
                                    uaTag.tagCode = tag["name"];
                                    uaTag.name = tag["name"];
                                    uaTag.dataType = "float";
                                    uaDevice.tags.Add(uaTag);
                                }
                                // Devices are appended to the caller's list without clearing it,
                                // so repeated calls accumulate entries.
                                devices.Add(uaDevice);
                            }
                        }
                    }
                } else
                {
                    String message = result["message"];
                    MessageBox.Show(message);
                }
            }
        }
    }
}
