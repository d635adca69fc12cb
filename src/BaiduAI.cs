/*
 * Turns text into speech audio and offers small HTTP and JSON helpers. Tts synthesizes through the
 * Baidu speech SDK with the stored client id and secret, then writes the returned bytes to a file.
 * HttpPostJson posts text to a second speech endpoint with signed headers and either saves the
 * binary reply or returns a text reply. GetBaiduUri builds a GET query from the voice fields and
 * the public tok; getAccessToken can supply tok by exchanging the same credentials and extracting
 * access_token with GetJsonValue. Tts and HttpPostJson return "success", "fail" or exception text
 * instead of throwing, while getAccessToken lets errors propagate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Baidu.Aip.Speech;
using Newtonsoft.Json;

namespace rennetec
{

    public class BaiduAI
    {
        /// <summary>
        /// Shared by getAccessToken and HttpPostJson, so each call replaces what the previous one
        /// left here; HttpPost declares locals of the same names and leaves these fields untouched.
        /// </summary>
        HttpWebRequest request;
        HttpWebResponse response;
        /// <summary>
        /// Must be set, for example from getAccessToken, before GetBaiduUri is called; it goes into
        /// the query without URL encoding.
        /// </summary>
        public string tok = "";
        /// <summary>
        /// Voice defaults read only by GetBaiduUri; Tts takes its own arguments of the same names
        /// instead.
        /// </summary>
        string lan = "zh";
        string per = "4";
        string ctp = "1";
        string spd = "3";
        string pit = "4";
        string vol = "5";
        string cuid = "";
        /// <summary>
        /// Placeholders {0} to {8} take tex, lan, per, ctp, cuid, tok, spd, pit, vol in that order,
        /// which GetBaiduUri must follow. tex is URL-encoded; the other values are inserted verbatim.
        /// </summary>
        const string rest = "tex={0}&lan={1}&per={2}&ctp={3}&cuid={4}&tok={5}&spd={6}&pit={7}&vol={8}";
        public string TOKEN = "YOUR_ACCESS_TOKEN";
        /// <summary>
        /// Used both by the SDK client in Tts and by the token URL in getAccessToken, where they
        /// are appended to the query without URL encoding.
        /// </summary>
        private string clientId = "YOUR_API_KEY";
        private string clientSecret = "YOUR_SECRET_KEY";

        /// <summary>
        /// The parameters shadow the fields of the same name. Returns "success" once the file is
        /// written, "fail" when the service answers with an error code, or the exception text.
        /// </summary>
        public string Tts(string Text, string mp3Path, string lan, string per, string spd, string pit, string vol)
        {
            // Stays "fail" when the service returns a non-zero error code, because only the
            // success branch changes it.
            string ret = "fail";
            try
            {
                var options = new Dictionary<string, object>();
                options["lan"] = lan;
                options["spd"] = spd;
                options["pit"] = pit;
                options["vol"] = vol;
                options["per"] = per;
                // A new SDK client is built on every call, so nothing is cached between synthesis
                // requests.
                var client = new Tts(clientId, clientSecret); // 语音合成的client

                TtsResponse result = client.Synthesis(Text, options); // 发送请求
                if (result.ErrorCode == 0)
                {
                    // Overwrites any existing file at mp3Path with the raw audio bytes.
                    File.WriteAllBytes(mp3Path, result.Data);
                    ret = "success";
                }
            }
            catch (Exception ex)
            {
                ret = ex.ToString();
            }
            return ret;
        }
        public string getAccessToken()
        {
            string ret = "";
            // 获取token地址
            string authHost = "https://aip.baidubce.com/oauth/2.0/token?&grant_type=client_credentials&client_id=" + clientId + "&client_secret=" + clientSecret;
            // The credentials travel in the query string, and no body is written despite the POST
            // method.
            request = (HttpWebRequest)WebRequest.Create(authHost);
            request.Method = "POST";
            // There is no try block here, so network and HTTP errors reach the caller.
            response = (HttpWebResponse)request.GetResponse();
            ret = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
            response.Close();
            // For a reply like {"access_token":"abc","expires_in":1} this yields abc; when the key
            // is absent the result is an empty string.
            ret = GetJsonValue(ret, "access_token");
            return ret;
        }
        public string HttpPostJson(string APIKey, string APPID, string strText, string strPath)
        {
            string ret = "fail";
            try
            {
                //参数
                Parameter p = new Parameter();
                //转换为json字符串
                string jsonStr = JsonConvert.SerializeObject(p);

                //转换为base64字符串
                byte[] Paras = Encoding.UTF8.GetBytes(jsonStr);
                // The header carries the Base64 form of a default Parameter's JSON, so the voice
                // settings come from that type and not from this method's arguments.
                string paramBase64Str = System.Convert.ToBase64String(Paras);

                //创建请求
                request = (HttpWebRequest)WebRequest.Create("http://api.xfyun.cn/v1/service/v1/tts");
                request.Method = "POST";
                //写入header.
                string curTime = XunFeiApi.TimestampSince1970;
                // The checksum input is the API key, the timestamp and the Base64 parameter,
                // concatenated in that order; it must use the same timestamp string that is sent
                // in X-CurTime.
                string checkSum = XunFeiApi.GetMD5(APIKey + curTime + paramBase64Str, false, false);
                request.Headers.Add("X-Param", paramBase64Str);
                request.Headers.Add("X-CurTime", curTime);
                request.Headers.Add("X-Appid", APPID);
                request.Headers.Add("X-CheckSum", checkSum);
                request.Headers.Add("X-Real-Ip", "127.0.0.1");
                request.Headers.Add("charset", "utf-8");
                request.ContentType = "application/x-www-form-urlencoded";
                //写入body.
                using (Stream writer = request.GetRequestStream())
                {
                    // The text goes into the body URL-encoded after "text=".
                    byte[] data = UTF8Encoding.UTF8.GetBytes("text=" + WebUtility.UrlEncode(strText));
                    writer.Write(data, 0, data.Length);
                }
                //获得响应流.
                response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                // A text/plain reply is returned verbatim instead of "success", so the caller sees
                // the service's own text.
                if (response.ContentType == "text/plain")
                {
                    //响应正文
                    ret = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                }
                else
                {
                    //合成音频
                    BinaryReader br = new BinaryReader(stream);
                    // An unknown length arrives as -1, and then the stream is read to its end.
                    int length = Convert.ToInt32(response.ContentLength);
                    // Convert.ToInt32 throws on a length above int.MaxValue, and the catch below
                    // turns that into returned exception text.
                    MemoryStream all = new MemoryStream();
                    if (length < 0) stream.CopyTo(all);
                    // With a known length such as 5000, ReadBytes(5000) returns up to 5000 bytes,
                    // fewer if the stream ends early; with -1 the MemoryStream copy already holds
                    // the whole body.
                    byte[] buf = length < 0 ? all.ToArray() : br.ReadBytes(length);

                    using (FileStream fs = new FileStream(strPath, FileMode.Create))
                    {
                        BinaryWriter w = new BinaryWriter(fs);
                        for (int i = 0; i < buf.Length; i++)
                        {
                            w.Write(buf[i]);
                        }
                        w.Close();
                    }
                    br.Close();
                    ret = "success";
                }
            }
            catch (Exception ex)
            {
                ret = ex.ToString();
            }
            finally
            {
                // Closes whatever response the shared field holds, on the exception path as well.
                if (response != null) response.Close();
            }
            return ret;
        }
        public string GetBaiduUri(string tex)
        {
            // With tex "a b" and the default fields, the query begins
            // tex=a+b&lan=zh&per=4&ctp=1&cuid=&tok=, followed by the tok value and then
            // &spd=3&pit=4&vol=5.
            return "http://tsn.baidu.com/text2audio?" + string.Format(rest, WebUtility.UrlEncode(tex), lan, per, ctp, cuid, tok, spd, pit, vol);
        }

        public string HttpPost(string posturl, string postData)
        {
            Stream outstream = null;
            Stream instream = null;
            StreamReader sr = null;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Encoding encoding = Encoding.UTF8;
            byte[] data = encoding.GetBytes(postData);
            // 准备请求...
            try
            {
                // 设置参数
                request = WebRequest.Create(posturl) as HttpWebRequest;
                // A fresh container per call keeps cookies set during this request's redirects,
                // but none carry over to later calls.
                CookieContainer cookieContainer = new CookieContainer();
                request.CookieContainer = cookieContainer;
                request.AllowAutoRedirect = true;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The length is the byte count of the UTF-8 data, not the character count; for
                // example, two Chinese characters give six bytes.
                request.ContentLength = data.Length;
                outstream = request.GetRequestStream();
                outstream.Write(data, 0, data.Length);
                outstream.Close();
                //发送请求并获取相应回应数据
                response = request.GetResponse() as HttpWebResponse;
                //直到request.GetResponse()程序才开始向目标网页发送Post请求
                instream = response.GetResponseStream();
                sr = new StreamReader(instream, encoding);
                //返回结果网页（html）代码
                string content = sr.ReadToEnd();
                return content;
            }
            catch (Exception)
            {
                // Any failure, including an HTTP error status, yields an empty string that a
                // caller cannot tell apart from an empty reply.
                return string.Empty;
            }
            finally
            {
                // Runs after either return, so the reader and the response are closed on success
                // and on failure alike.
                if (sr != null) sr.Close();
                if (response != null) response.Close();
            }
        }
        /// <summary>
        /// 获取json中某个key的值
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetJsonValue(string jsonStr, string key)
        {
            string ret = string.Empty;
            if (!string.IsNullOrEmpty(jsonStr))
            {
                //取key
                key = "\"" + key.Trim('"') + "\"";
                //Json串中每一个 key,value对结尾是:“,” 或者是:“}”
                int index = jsonStr.IndexOf(key) + key.Length + 1;
                // A missing key makes IndexOf return -1, so index equals key.Length and fails this
                // check. For {"access_token":"abc","x":1}, the quoted key has length 14 and starts
                // at 1, so index is 16, just past the colon. The next comma is at 21, so
                // Substring(16,5) is "abc" with its quotes.
                if (index > (key.Length + 1))
                {
                    //从指定下标处开始  获取第一个“,”的下标 
                    int end = jsonStr.IndexOf(',', index);
                    if (end == -1)
                    {
                        // The last pair in an object ends at the closing brace instead of at a
                        // comma.
                        end = jsonStr.IndexOf('}', index);
                    }
                    if (end == -1)
                    {
                        end = jsonStr.Length;
                    }
                    ret = jsonStr.Substring(index, end - index);
                    // Stripping quotes and spaces lets string and numeric values both come back as
                    // bare text, so "abc" becomes abc and 1 stays 1.
                    ret = ret.Trim(new char[] { '"', ' ', '\'' }); //过滤引号或空格
                }
            }
            return ret;
        }
    }
}
