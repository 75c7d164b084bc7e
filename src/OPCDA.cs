/*
 * Builds an OPC DA tag list from a cloud device-and-tag tree, starts the native DA server with a
 * JSON config holding those tags, and then forwards value records to it. The static serverStart
 * flag links the steps: createDA fills the list, ServerStart passes it to the server and sets the
 * flag, and UpdateData passes records on only once the flag is set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace things2opc
{
    public class OPCDA
    {
        /// <summary>
        /// The config reaches the native side as UTF-8 JSON bytes, and the server reports values
        /// back through the callback.
        /// </summary>
        [DllImport("DaSlave.dll", EntryPoint = "start", CallingConvention = CallingConvention.Cdecl)]
        public static extern void start([MarshalAs(UnmanagedType.LPArray)]byte[] config, CallbackDelegate callback);
        [DllImport("DaSlave.dll", EntryPoint = "update", CallingConvention = CallingConvention.Cdecl)]
        public static extern void update([MarshalAs(UnmanagedType.LPUTF8Str)]string records);
        // 声明委托
        public delegate void CallbackDelegate([MarshalAs(UnmanagedType.LPUTF8Str)]string id, [MarshalAs(UnmanagedType.LPUTF8Str)]string value);
        // 实现一个符合此声明的方法
        public static void MyCallback(string id, string value)
        {
            Console.WriteLine(id + " " + value);
        }

        /// <summary>
        /// This flag is set only after start returns.
        /// </summary>
        private static bool serverStart = false;

        // Kept for as long as the native server may call back.
        private static CallbackDelegate callback;

        public static void ServerStart(List<DATag> task)
        {
            
            DAConfig daConfig = new DAConfig()
            {
                used = true,
                vendorName = "VALNORO Gateway",
                driverName = "VALNORO OPC DA",
                description = "VALNORO Gateway OPC DA",
            };

            OPCDAConfig opcdaConfig = new OPCDAConfig()
            {
                config = daConfig,
                task = task
            };

            string json = JsonConvert.SerializeObject(opcdaConfig);

            byte[] bytes = Encoding.UTF8.GetBytes(json);

            // MyCallback only prints each id and value to the console.
            callback = new CallbackDelegate(MyCallback);

            start(bytes, callback);
            // Assumes the static Form1.form1 instance already exists.
            Form1.form1.dataGridViewAddText("OPC DA服务启动");
            serverStart = true;
        }

        public static void UpdateData(string records)
        {
            // Records that arrive before ServerStart has run are dropped without notice.
            if (serverStart)
            {
                update(records);
            }
        }

        //API创建DA
        public static void createDA(string token, float gatewayId, List<DATag> tags)
        {
            Http http = new Http();

            //查询所有设备

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("gatewayId", gatewayId.ToString());

            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("token", token);

            string result = http.Post("http://api.example/edge-data/data/getTagsTreeByGateway", header, param);
            // An empty response adds no tags and shows no message.
            if (result != "")
            {
                dynamic dynamicObj = JsonConvert.DeserializeObject(result);
                // Any code other than 200 shows the server's message and adds nothing.
                if (dynamicObj["code"] == 200)
                {
                    // Null or empty data leaves the list unchanged.
                    if (dynamicObj["data"] != null && dynamicObj["data"].Count != 0)
                    {
                        foreach (dynamic device in dynamicObj["data"])
                        {
                            foreach (dynamic item in device["children"])
                            {
                                DATag daTag = new DATag()
                                {
                                    id = device["name"] + "." + item["name"],
                                    dataType = "float",
                                };

                                // Appends to the caller's list without checking for duplicates, so
                                // calling this twice adds each tag twice.
                                tags.Add(daTag);
                            }

                        }
                    }
                }
                else
                {
                    string message = dynamicObj["message"];
                    MessageBox.Show(message);
                }
            } 
        }
    }
}
