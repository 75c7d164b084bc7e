/*
 * Sends one form-encoded POST through WebClient and returns the response body decoded as UTF-8.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace things2opc
{
    public class Http
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Posts param as a form body with the headers and returns the response body, or "" when the request fails.
        /// </summary>
        public string Post(string url, Dictionary<string, string> headers, Dictionary<string, string> param)
        {
            try
            {
                using (var client = new WebClient())
                {
                    var form = new NameValueCollection();
                    foreach (var header in headers)
                    {
                        client.Headers.Add(header.Key, header.Value);
                    }
                    foreach (var item in param)
                    {
                        form.Add(item.Key, item.Value);
                    }
                    // UploadValues posts the collection as application/x-www-form-urlencoded and
                    // blocks until the whole response arrives.
                    return Encoding.UTF8.GetString(client.UploadValues(url, form));
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and turned into "", including a null headers or param
                // argument and an HTTP error status. Callers therefore cannot tell a failure from
                // an empty body.
                logger.Error($"请求失败 {url}: {ex.Message}");
                return "";
            }
        }
    }
}
