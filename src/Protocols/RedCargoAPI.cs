/*
 * Uploads an instrument log to a caller-given URL as one multipart form POST. The file name,
 * serial number and instrument address details go in custom request headers, and the raw response
 * is handed back without checking its status.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    internal class RedCargoAPI
    {
        /// <summary>
        /// A new HttpClient is created and disposed per call; the caller owns the returned response
        /// and must dispose it.
        /// </summary>
        public static async Task<HttpResponseMessage> UploadInstrumentLog(
            string apiURL,
            byte[] instrumentLog,
            string filename,
            string serialNumber,
            string instrumentIp,
            string instrumentPort,
            string instrumentConnection = "tcp")
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));

                // The boundary includes the current time, so it differs between calls made in
                // different seconds.
                using (var content = new MultipartFormDataContent("FormData----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
                {
                    content.Add(new StreamContent(new MemoryStream(instrumentLog)), "instrumentLog", filename);

                    var requestMessage = new HttpRequestMessage
                    {
                        RequestUri = new Uri(apiURL),
                        Method = HttpMethod.Post,
                        Content = content
                    };

                    requestMessage.Headers.Add("filename", filename);
                    requestMessage.Headers.Add("instrument_ip", instrumentIp);
                    requestMessage.Headers.Add("instrument_port", instrumentPort);
                    requestMessage.Headers.Add("instrument_connection", instrumentConnection);
                    requestMessage.Headers.Add("serial_num", serialNumber);

                    // Awaiting inside both using blocks keeps the client and content alive until
                    // the response arrives; returning the bare task would dispose them mid-send.
                    return await client.SendAsync(requestMessage);
                }
            }
        }
    }
}
