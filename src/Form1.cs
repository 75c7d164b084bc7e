/*
 * Builds the main window, whose grid logs timestamped text, and on load wires the app settings
 * into the OPC and MQTT parts. Form1_Load fills a DA tag list and a UA device list through
 * createDA and createUA, starts both OPC servers with those lists, and then starts an MQTT client.
 * That client's callback hands every received payload to both UpdateData methods. The static form1
 * field holds the most recently constructed window.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;

namespace things2opc
{
    /// <summary>
    /// The main window: on load it builds the tag lists from the cloud API, starts both OPC servers and
    /// connects to MQTT; its grid logs what happens.
    /// </summary>
    public class Form1 : Form
    {
        public static Form1 form1;
        private readonly DataGridView dataGridView1 = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
        private Mqtt mqtt;

        public Form1()
        {
            form1 = this;
            Text = "things2opc";
            Width = 640;
            dataGridView1.Columns.Add("time", "时间");
            dataGridView1.Columns.Add("text", "内容");
            Controls.Add(dataGridView1);
            Load += Form1_Load;
            // mqtt is still null if the window closes before Load reaches the Mqtt constructor,
            // hence the null-conditional call.
            FormClosing += (sender, e) => mqtt?.StopAsync();
        }

        public void dataGridViewAddText(string text)
        {
            dataGridView1.Rows.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text);
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            var settings = ConfigurationManager.AppSettings;
            Mqtt.mqttBroker = settings["mqttBroker"];
            // A missing or malformed setting makes Parse throw here, so loading stops before any
            // server starts.
            Mqtt.mqttPort = int.Parse(settings["mqttPort"]);
            float gatewayId = float.Parse(settings["gatewayId"]);

            List<DATag> tags = new List<DATag>();
            // Both lists must be filled before the ServerStart calls below, which receive them.
            OPCDA.createDA(settings["token"], gatewayId, tags);
            List<UADevice> devices = new List<UADevice>();
            OPCUA.createUA(settings["token"], gatewayId, devices);
            OPCDA.ServerStart(tags);
            OPCUA.ServerStart(settings["port"], settings["auth"], devices);

            mqtt = new Mqtt(settings["username"], settings["password"], (topic, payload) =>
            {
                OPCDA.UpdateData(payload);
                OPCUA.UpdateData(payload);
            });
            // Topics are formatted after the client is constructed and before StartAsync, the same
            // order the tests use.
            Mqtt.FormatTopic(settings["username"], settings["gateways"]);
            await Mqtt.StartAsync();
        }
    }
}
