using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace rennetec.Example
{
    /// <summary>
    /// Speaks its argument through each service, then joins the files in the current folder.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe TEXT");
                return;
            }
            string text = args[0];
            BaiduAI ai = new BaiduAI();
            ai.tok = ai.getAccessToken();
            Console.WriteLine("getAccessToken: " + ai.tok);
            Console.WriteLine("Tts: " + ai.Tts(text, "tts.mp3", "zh", "4", "5", "5", "5"));
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(ai.GetBaiduUri(text), "uri.mp3");
                bool audio = client.ResponseHeaders["Content-Type"].StartsWith("audio/");
                Console.WriteLine("GetBaiduUri: " + (audio ? "success" : File.ReadAllText("uri.mp3")));
            }
            // The XunFei appid and apikey that the stand-in in stubs/ registers.
            Console.WriteLine("HttpPostJson: " + ai.HttpPostJson("stubapikey", "stubappid", text, "xunfei.mp3"));
            new CombineFile(new List<string> { "tts.mp3", "uri.mp3", "xunfei.mp3" }).Combine("combined.mp3");
            Console.WriteLine("Combine: combined.mp3");
        }
    }
}
