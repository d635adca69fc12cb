/*
 * Exercises the speech calls end to end: Baidu Tts, the token-gated GetBaiduUri download,
 * HttpPost, and HttpPostJson on both BaiduAI and XunFeiApi. Each success writes an mp3 checked by
 * size and header, and each failure must return an error reply or an empty string without leaving
 * a file behind.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace rennetec.Tests
{
    /// <summary>
    /// These call the speech services, so they run through stubs/run.
    /// </summary>
    public class SpeechServiceTests
    {
        /// <summary>
        /// HttpPostJson must succeed with this pair, while a wrong key must fail.
        /// </summary>
        const string XunFeiAppId = "stubappid";
        const string XunFeiApiKey = "stubapikey";

        static string Temp()
        {
            return Path.Combine(Path.GetTempPath(), "rennetec-" + Guid.NewGuid().ToString("N") + ".mp3");
        }

        static void AssertMp3(string path)
        {
            byte[] audio = File.ReadAllBytes(path);
            Assert.True(audio.Length > 1000);
            // An mp3 opens either with an ID3 tag or with an MPEG frame sync: 0xFF followed by a
            // byte whose top three bits are set.
            Assert.True((audio[0] == 'I' && audio[1] == 'D' && audio[2] == '3') || (audio[0] == 0xFF && (audio[1] & 0xE0) == 0xE0));
        }

        [Fact]
        public void TtsWritesMp3AndFailsOnEmptyText()
        {
            var ai = new BaiduAI();
            string path = Temp(), empty = Temp();
            Assert.Equal("success", ai.Tts("你好，世界", path, "zh", "4", "5", "5", "5"));
            AssertMp3(path);
            // Empty text must give something other than "success" and must not create the target
            // file.
            Assert.NotEqual("success", ai.Tts("", empty, "zh", "4", "5", "5", "5"));
            Assert.False(File.Exists(empty));
        }

        [Fact]
        public void AccessTokenOpensBaiduUri()
        {
            var ai = new BaiduAI();
            using (var client = new WebClient())
            {
                // Without a token the URI answers with a JSON error holding err_no; after
                // getAccessToken the same URI gives audio.
                Assert.Contains("\"err_no\"", client.DownloadString(ai.GetBaiduUri("hello")));
                ai.tok = ai.getAccessToken();
                Assert.NotEqual("", ai.tok);
                string path = Temp();
                client.DownloadFile(ai.GetBaiduUri("hello"), path);
                Assert.StartsWith("audio/", client.ResponseHeaders["Content-Type"]);
                AssertMp3(path);
            }
        }

        [Fact]
        public void HttpPostReturnsReplyOrEmptyOnFailure()
        {
            var ai = new BaiduAI();
            const string url = "https://aip.baidubce.com/oauth/2.0/token";
            string reply = ai.HttpPost(url, "grant_type=client_credentials&client_id=YOUR_API_KEY&client_secret=YOUR_SECRET_KEY");
            Assert.NotEqual("", ai.GetJsonValue(reply, "access_token"));
            // A wrong secret makes HttpPost return an empty string rather than the service's error
            // body.
            Assert.Equal("", ai.HttpPost(url, "grant_type=client_credentials&client_id=YOUR_API_KEY&client_secret=wrong"));
        }

        [Fact]
        public void HttpPostJsonWritesXunFeiAudioOrReturnsItsReply()
        {
            // Both classes share the signature (apikey, appid, text, path) and must behave alike.
            var posts = new Func<string, string, string, string, string>[] { new BaiduAI().HttpPostJson, new XunFeiApi().HttpPostJson };
            foreach (var post in posts)
            {
                string path = Temp(), refused = Temp();
                Assert.Equal("success", post(XunFeiApiKey, XunFeiAppId, "你好", path));
                AssertMp3(path);
                // A wrong key returns the reply text, which holds 10105, and writes no file.
                Assert.Contains("10105", post("wrong", XunFeiAppId, "你好", refused));
                Assert.False(File.Exists(refused));
            }
            // X-CurTime is the time of each request, not of the first one.
            string first = XunFeiApi.TimestampSince1970;
            // Sleeping past one second means a value counted in whole seconds must change.
            Thread.Sleep(1100);
            Assert.NotEqual(first, XunFeiApi.TimestampSince1970);
        }
    }
}
