using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace things2opc
{
    public class OPCUA
    {
        [DllImport("UaSlave.dll", EntryPoint = "start", CallingConvention = CallingConvention.Cdecl)]
        public static extern void start(byte[] task, OPCUA.CallbackDelegate callback);

        [DllImport("UaSlave.dll", EntryPoint = "update", CallingConvention = CallingConvention.Cdecl)]
        public static extern void update(byte[] records);

        private static bool serverStart;

        private static CallbackDelegate callback;

        public delegate void CallbackDelegate([MarshalAs(UnmanagedType.LPUTF8Str)]string id, [MarshalAs(UnmanagedType.LPUTF8Str)]string value);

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
                byte[] bytes = Encoding.UTF8.GetBytes(records);
                update(bytes);
            }
        }

        public static void createUA(string token, float gatewayId, List<UADevice> devices)
        {
            Http http = new Http();
            Dictionary<string, string> parameters1 = new Dictionary<string, string>();
            parameters1.Add("gatewayId", gatewayId.ToString());
            Dictionary<string, string> headers1 = new Dictionary<string, string>();
            headers1.Add("token", token);
            String resultString = http.Post("http://edge-api.example/edge-data/data/getTagsTreeByGateway", headers1, parameters1);
            if (resultString != "")
            {
                dynamic result = JsonConvert.DeserializeObject(resultString);
                if (result["code"] == 200) {
                    if (result["data"] != null && result["data"].Count > 0)
                    {
                        foreach (var device in result["data"])
                        {
                            UADevice task;
                            if (device["name"] != "system")
                            {
                                task = new UADevice();
                                task.id = device["name"];
                                task.name = device["name"];
                                task.description = device["name"];
                                task.tags = new List<UATag>();

                                foreach (var tag in device["children"])
                                {
                                    UATag tag2 = new UATag();
                                    tag2.id = device["name"] + "." + tag["name"];
                                    tag2.deviceCode = device["name"];
                                    tag2.tagCode = tag["name"];
                                    tag2.name = tag["name"];
                                    tag2.dataType = "float";
                                    UATag tag3 = tag2;
                                    task.tags.Add(tag3);
                                }
                                devices.Add(task);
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
