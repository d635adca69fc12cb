/*
 * Sends text to a remote text-to-speech endpoint by HTTP POST and saves the audio that comes back
 * to a file. HttpPostJson serializes a Parameter object and base64-encodes it into a header. It
 * signs the request with GetMD5 over the API key, the current second count from TimestampSince1970
 * and that base64 string. A text/plain reply is returned as the result string, while any other
 * reply body is written to strPath and "success" is returned. Exceptions are caught and returned
 * as text, and the request and response fields are shared by every call on one instance.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace rennetec
{
    class XunFeiApi
    {
        /// <summary>
        /// Computed at each read, so every request sends the time of the call as X-CurTime.
        /// </summary>
        public static string TimestampSince1970 { get { return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(); } }
        private HttpWebRequest request;
        private HttpWebResponse response;
        public XunFeiApi()
        { }
        public string HttpPostJson(string APIKey, string APPID, string strText, string strPath)
        {
            string returnValue = "fail";
            try
            {
                string inputData = JsonConvert.SerializeObject(new Parameter());
                string base64Param = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(inputData));

                this.request = (HttpWebRequest)WebRequest.Create("http://api.xfyun.cn/v1/service/v1/tts");

                request.Method = "POST";
                string curTime = TimestampSince1970;
                // curTime is read once so the X-CurTime header and the checksum use the same
                // second; reading TimestampSince1970 twice could straddle a second boundary and
                // make them differ.
                string checkSumInput = APIKey + curTime + base64Param;
                string checkSum = GetMD5(checkSumInput, false, false);
                request.Headers.Add("X-Param", base64Param);
                request.Headers.Add("X-CurTime", curTime);
                request.Headers.Add("X-Appid", APPID);
                request.Headers.Add("X-CheckSum", checkSum);
                request.Headers.Add("X-Real-Ip", "127.0.0.1");
                request.Headers.Add("charset", "utf-8");
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream requestStream = request.GetRequestStream())
                {
                    // The body is form-encoded, so the text is URL-encoded first; for example "a
                    // b&c" is sent as text=a+b%26c.
                    byte[] postBytes = Encoding.UTF8.GetBytes(string.Format("text={0}", WebUtility.UrlEncode(strText)));
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                // This is an exact string match, so a type with a suffix such as "text/plain;
                // charset=utf-8" goes to the audio branch.
                if (response.ContentType == "text/plain")
                {
                    returnValue = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                }
                else
                {
                    //读WAV文件
                    BinaryReader reader = new BinaryReader(stream);
                    // A reply sent without a length reports -1 and is read to its end.
                    Int32 length = Convert.ToInt32(response.ContentLength);
                    MemoryStream all = new MemoryStream();
                    if (length < 0) stream.CopyTo(all);
                    // With a known length, ReadBytes stops at that count or at the stream's end,
                    // so a short reply yields fewer bytes without an error.
                    Byte[] mp3Bytes = length < 0 ? all.ToArray() : reader.ReadBytes(length);
                    // FileMode.Create overwrites any existing file at strPath.
                    using (FileStream fs = new FileStream(strPath, FileMode.Create))
                    {
                        BinaryWriter sw = new BinaryWriter(fs);
                        for (int i = 0; i < mp3Bytes.Length; i++)
                        {
                            sw.Write(mp3Bytes[i]);
                        }
                        sw.Close();
                    }
                    reader.Close();
                    returnValue = "success";
                }
            }
            catch (Exception ex)
            {
                returnValue = ex.ToString();
            }
            finally
            {
                // Closing in finally releases the connection whether the call succeeded or threw.
                if (response != null) response.Close();
            }
            return returnValue;
        }
       
        /// <summary>
        /// Hashes the UTF-8 bytes of source with MD5 and returns them as hex. An empty source
        /// returns an empty string without hashing, and any exception during hashing also yields an
        /// empty string.
        /// </summary>
        public static String GetMD5(String source, Boolean need16, Boolean toUpper)
        {
            need16 = false; toUpper = false;
            string formatString = (toUpper) ? "X2" : "x2";
            if (source == "")
                return string.Empty;

            String returnValue = String.Empty;
            try
            {
                //将传入的输入字符串，计算Hash值，返回字节数组
                Byte[] bytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(source));
                //返回的字节数组转为字符串
                for (int i = 0; i < bytes.Length; i++)
                {
                    // The two-digit format pads each byte, so byte 10 becomes "0a" and the 16
                    // bytes always give 32 characters.
                    returnValue += bytes[i].ToString(formatString);
                }
                if (need16)
                    returnValue = returnValue.Substring(8, 16);
            }
            catch { }
            return returnValue;
        }
    }
}
