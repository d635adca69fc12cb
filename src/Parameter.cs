namespace rennetec
{
    /// <summary>
    /// The XunFei TTS parameters, sent as base64 of their JSON in the X-Param header.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// audio sampling rate
        /// </summary>
        public string auf = "audio/L16;rate=16000";
        /// <summary>
        /// audio encoding: lame is mp3, raw is PCM
        /// </summary>
        public string aue = "lame";
        public string voice_name = "xiaoyan";
        public string engine_type = "intp65";
    }
}
